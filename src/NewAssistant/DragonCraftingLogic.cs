/*
 * Matches inventory items across snapshots, checks engraving material stock and condition groups,
 * and works out which recipe an observed engraving used. ResolveItem and FindEquipmentAt find the
 * same piece of equipment in another list. CountItem and RequiredCount total item stacks and
 * recipe lines; they feed the pre-check EnsureEngraveMaterials and the after-the-fact checks
 * RecordedEngraveCompleted and TryInferRecordedEngrave. Condition matching runs from
 * MatchesAnyEngraveCondition through MatchesEngraveConditionGroup to EngravePropertyValue.
 * BuildEngraveKeywords groups attribute variants under a trimmed name. All methods are static and
 * keep no state.
 */
using System;
using System.Collections.Generic;
using DragonLauncher;

namespace NewAssistant;

internal static class DragonCraftingLogic
{
    /// <summary>
    /// Looks for selected in items using three keys, tried from strongest to weakest: both Guids,
    /// then NativeAddress, then Position. Each key also requires an equal Id, and the method
    /// returns the first hit or null.
    /// </summary>
    internal static AssistantInventoryItem? ResolveItem(List<AssistantInventoryItem> items, AssistantInventoryItem selected)
    {
        if (selected == null)
            return null;
        // The Guid pass is skipped when both are zero, since otherwise any same-Id item with unset
        // Guids would match.
        if (selected.Guid1 != 0 || selected.Guid2 != 0)
        {
            foreach (var candidate in items)
            {
                if (candidate.Id == selected.Id &&
                    candidate.Guid1 == selected.Guid1 &&
                    candidate.Guid2 == selected.Guid2)
                    return candidate;
            }
        }
        foreach (var candidate in items)
        {
            // A zero NativeAddress on selected disables this pass, so unset addresses never pair
            // up.
            if (candidate.Id == selected.Id &&
                selected.NativeAddress != 0 &&
                candidate.NativeAddress == selected.NativeAddress)
                return candidate;
        }
        foreach (var candidate in items)
        {
            if (candidate.Id == selected.Id &&
                candidate.Position == selected.Position)
                return candidate;
        }
        return null;
    }

    internal static void EnsureEngraveMaterials(List<AssistantInventoryItem> items, AssistantEngraveRecipe recipe)
    {
        foreach (var material in recipe.Materials)
        {
            var available = 0;
            // Stacks of the same Id are summed, and checked makes an overflowing total throw
            // OverflowException instead of wrapping.
            foreach (var item in items)
                if (item.Id == material.Id)
                    available = checked(available + item.Count);
            // A material listed on several recipe lines is checked against their combined count;
            // for example, lines of 3 and 2 need 5 in stock.
            if (available < RequiredCount(recipe, material.Id))
                throw new InvalidOperationException($"材料不足：{material}");
        }
    }

    /// <summary>
    /// Groups are OR-ed, so the method returns true at the first group that matches; a null or
    /// empty list gives false.
    /// </summary>
    internal static bool MatchesAnyEngraveCondition(AssistantInventoryItem equipment, List<AssistantEngraveConditionGroup> conditions)
    {
        if (equipment == null || conditions == null || conditions.Count == 0)
            return false;
        foreach (var condition in conditions)
        {
            if (MatchesEngraveConditionGroup(equipment, condition))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Criteria within a group are AND-ed, and each engraved property can satisfy at most one
    /// criterion, tracked in used. Two criteria on the same keyword therefore need two distinct
    /// properties. Matching is greedy: a criterion takes the first unused fitting property in list
    /// order. A group with no criteria gives false.
    /// </summary>
    internal static bool MatchesEngraveConditionGroup(AssistantInventoryItem equipment, AssistantEngraveConditionGroup condition)
    {
        if (condition == null || condition.Criteria.Count == 0)
            return false;
        var used = new bool[equipment.EngravedProperties.Count];
        foreach (var criterion in condition.Criteria)
        {
            var matched = false;
            for (var propertyIndex = 0; propertyIndex < equipment.EngravedProperties.Count; propertyIndex++)
            {
                if (used[propertyIndex])
                    continue;
                var property = equipment.EngravedProperties[propertyIndex];
                AssistantEngraveAttribute target = null!;
                // target is the first variant of the keyword whose Id equals this property's Id; a
                // property with no such variant is skipped.
                foreach (var variant in criterion.Keyword.Variants)
                {
                    if (variant.Id != property.Id)
                        continue;
                    target = variant;
                    break;
                }

                if (target == null)
                    continue;
                // A Minimum of 0 accepts any value of the keyword.
                if (criterion.Minimum == 0 ||
                    EngravePropertyValue(property, target) >= criterion.Minimum)
                {
                    used[propertyIndex] = true;
                    matched = true;
                    break;
                }
            }
            if (!matched)
                return false;
        }
        return true;
    }

    /// <summary>
    /// For FloatValue attributes, Value1's bits are read as a float and multiplied by ValueScale;
    /// otherwise Value1 is used directly. AbsoluteValue then drops the sign.
    /// </summary>
    internal static decimal EngravePropertyValue(AssistantEquipmentProperty property, AssistantEngraveAttribute target)
    {
        decimal value;
        if (target.FloatValue)
        {
            // GetBytes followed by ToSingle reads the same bytes back, so this reinterprets the
            // bits rather than converting the number.
            var code = BitConverter.GetBytes(property.Value1);
            var floatValue = BitConverter.ToSingle(code, 0);
            // NaN and infinity cannot become a decimal, so decimal.MinValue is returned, which
            // fails any minimum above it. Finite floats beyond decimal's range still throw
            // OverflowException on the cast.
            if (float.IsNaN(floatValue) || float.IsInfinity(floatValue))
                return decimal.MinValue;
            value = (decimal)floatValue * target.ValueScale;
        }
        else
        {
            value = property.Value1;
        }
        return target.AbsoluteValue ? Math.Abs(value) : value;
    }

    /// <summary>
    /// Groups recipe attributes case-insensitively by keyword name, keeping the first-seen spelling
    /// and recipe order of variants. The result is sorted by current culture, and a null recipe
    /// gives an empty list.
    /// </summary>
    internal static List<AssistantEngraveKeyword> BuildEngraveKeywords(AssistantEngraveRecipe recipe)
    {
        var result = new List<AssistantEngraveKeyword>();
        if (recipe == null)
            return result;
        var lookup = new Dictionary<string, AssistantEngraveKeyword>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in recipe.Attributes)
        {
            var keywordName = EngraveKeywordName(definition.Name);
            if (!lookup.TryGetValue(keywordName, out var keyword))
            {
                keyword = new AssistantEngraveKeyword { Name = keywordName };
                lookup[keywordName] = keyword;
                result.Add(keyword);
            }
            keyword.Variants.Add(definition);
        }
        result.Sort((left, right) => StringComparer.CurrentCulture.Compare(left.Name, right.Name));
        return result;
    }

    internal static string EngraveKeywordName(string name)
    {
        // Blank names get a fixed placeholder name.
        var clean = string.IsNullOrWhiteSpace(name) ? "未命名屬性" : name.Trim();
        var end = clean.Length;
        // Strips trailing digits, whitespace, signs, dots and ASCII or full-width percent signs,
        // so "Attack +5%" and "Attack +10%" share the keyword "Attack".
        while (end > 0)
        {
            var ch = clean[end - 1];
            if (!(char.IsDigit(ch) || char.IsWhiteSpace(ch) || ch is '+' or '-' or '.' or '%' or '％'))
                break;
            end--;
        }
        var normalized = clean[..end].Trim();
        // If stripping leaves nothing, as with "100%", the whole trimmed name is kept.
        return normalized.Length == 0 ? clean : normalized;
    }

    /// <summary>
    /// The pocket signature must differ. Each material must drop by at least its count (lines of
    /// the same material added up), so a larger drop still passes. The item must still be found by
    /// identity or, with the same Id, at its old position.
    /// </summary>
    internal static bool RecordedEngraveCompleted(AssistantInventorySnapshot before, AssistantInventorySnapshot after,
        AssistantInventoryItem equipment, AssistantEngraveRecipe recipe)
    {
        if (before == null || after == null || equipment == null || recipe == null)
            return false;
        // Equal signatures mean the pockets did not change; a null signature counts as empty.
        if (string.Equals(before.PocketSignature ?? "", after.PocketSignature ?? "", StringComparison.Ordinal))
            return false;
        foreach (var material in recipe.Materials)
        {
            var beforeCount = CountItem(before.AllItems, material.Id);
            var afterCount = CountItem(after.AllItems, material.Id);
            // The drop is before minus after; for example, 10 before and 7 after passes a recipe
            // needing 3.
            if (beforeCount - afterCount < RequiredCount(recipe, material.Id))
                return false;
        }
        return ResolveItem(after.Equipment, equipment) != null ||
               FindEquipmentAt(after.Equipment, equipment.Position)?.Id == equipment.Id;
    }

    /// <summary>
    /// Works back from two snapshots to a single engraving. Exactly one piece of equipment must
    /// have changed engraved properties. Exactly one recipe must fit the material drop, slot mask,
    /// level range and changed property Ids. Any ambiguity returns false with null outputs.
    /// </summary>
    internal static bool TryInferRecordedEngrave(AssistantInventorySnapshot before, AssistantInventorySnapshot after,
        List<AssistantEngraveRecipe> recipes, out AssistantInventoryItem equipment, out AssistantEngraveRecipe recipe)
    {
        equipment = null!;
        recipe = null!;
        if (before == null || after == null || recipes == null || recipes.Count == 0)
            return false;
        if (string.Equals(before.PocketSignature ?? "", after.PocketSignature ?? "", StringComparison.Ordinal))
            return false;

        AssistantInventoryItem targetBefore = null!;
        AssistantInventoryItem targetAfter = null!;
        List<int> changedIds = null!;
        foreach (var candidate in after.Equipment)
        {
            // Pairs each after-item with its before-item by identity, then by plain position;
            // pairs with differing Ids are ignored.
            var previous = ResolveItem(before.Equipment, candidate);
            if (previous == null)
                previous = FindEquipmentAt(before.Equipment, candidate.Position);
            if (previous == null || previous.Id != candidate.Id)
                continue;
            var changed = ChangedEngravePropertyIds(previous, candidate);
            if (changed.Count == 0)
                continue;
            // A second changed item makes the engraving ambiguous, so the inference gives up.
            if (targetAfter != null)
                return false;
            targetBefore = previous;
            targetAfter = candidate;
            changedIds = changed;
        }
        if (targetAfter == null || targetBefore == null || changedIds == null)
            return false;

        // Takes the union of the positive material Ids of all recipes, so a recipe is rejected
        // when some material it does not use also dropped.
        var materialIds = new HashSet<int>();
        foreach (var candidate in recipes)
        {
            foreach (var material in candidate.Materials)
                if (material.Id > 0)
                    materialIds.Add(material.Id);
        }

        var matches = new List<AssistantEngraveRecipe>();
        foreach (var candidate in recipes)
        {
            if (!MatchesEngraveMaterialDelta(before, after, candidate, materialIds))
                continue;
            // A mask of 0 on either side counts as unrestricted; otherwise the two masks must
            // share a bit.
            if (targetAfter.EquipMask != 0 && candidate.EquipMask != 0 &&
                (targetAfter.EquipMask & candidate.EquipMask) == 0)
                continue;
            // An item level of 0 skips the range checks, and a recipe bound of 0 means no bound.
            if (targetAfter.Level > 0)
            {
                if (candidate.MinimumEquipmentLevel > 0 && targetAfter.Level < candidate.MinimumEquipmentLevel)
                    continue;
                if (candidate.MaximumEquipmentLevel > 0 && targetAfter.Level > candidate.MaximumEquipmentLevel)
                    continue;
            }
            if (!RecipeContainsProperties(candidate, changedIds))
                continue;
            matches.Add(candidate);
        }
        // Both zero and several fitting recipes give false.
        if (matches.Count != 1)
            return false;

        equipment = targetAfter;
        recipe = matches[0];
        return true;
    }

    /// <summary>
    /// Returns the Ids of properties on after that have no equal token left on before, matched as a
    /// multiset. For example, before {5:10, 7:3} and after {5:12, 7:3} gives [5]. Removed
    /// properties are not reported, and equal sorted token lists short-circuit to an empty list.
    /// </summary>
    internal static List<int> ChangedEngravePropertyIds(AssistantInventoryItem before, AssistantInventoryItem after)
    {
        var beforeTokens = PropertyTokens(before?.EngravedProperties);
        var afterTokens = PropertyTokens(after?.EngravedProperties);
        if (beforeTokens.Count == afterTokens.Count)
        {
            var same = true;
            for (var i = 0; i < beforeTokens.Count; i++)
            {
                if (!string.Equals(beforeTokens[i], afterTokens[i], StringComparison.Ordinal))
                {
                    same = false;
                    break;
                }
            }
            if (same)
                return new();
        }

        var changed = new List<int>();
        var remaining = new List<string>(beforeTokens);
        foreach (var property in after.EngravedProperties)
        {
            var token = PropertyToken(property);
            // Removing the matched token lets duplicate identical properties each consume one
            // entry.
            var index = remaining.IndexOf(token);
            if (index >= 0)
                remaining.RemoveAt(index);
            else
                changed.Add(property.Id);
        }
        return changed;
    }

    internal static List<string> PropertyTokens(List<AssistantEquipmentProperty> properties)
    {
        var tokens = new List<string>();
        if (properties != null)
            foreach (var property in properties)
                tokens.Add(PropertyToken(property));
        // The ordinal sort makes the equality check ignore property order.
        tokens.Sort(StringComparer.Ordinal);
        return tokens;
    }

    internal static string PropertyToken(AssistantEquipmentProperty property)
    {
        // The token covers the Id and all three values, so any change in value counts.
        return property.Id + ":" + property.Value1 + ":" + property.Value2 + ":" + property.Value3;
    }

    /// <summary>
    /// The recipe's expected use per Id is summed across its lines. For every Id in materialIds,
    /// the actual drop must equal that expectation exactly, which is 0 for materials outside the
    /// recipe. At least one positive use is required. For example, if the recipe needs 2 of A, a
    /// drop of 2 in A with no change in B passes, but B dropping 1 fails.
    /// </summary>
    internal static bool MatchesEngraveMaterialDelta(AssistantInventorySnapshot before, AssistantInventorySnapshot after,
        AssistantEngraveRecipe recipe, HashSet<int> materialIds)
    {
        var expected = new Dictionary<int, int>();
        foreach (var material in recipe.Materials)
        {
            expected.TryGetValue(material.Id, out var total);
            expected[material.Id] = checked(total + material.Count);
        }

        var hasConsumption = false;
        foreach (var id in materialIds)
        {
            var actual = CountItem(before.AllItems, id) - CountItem(after.AllItems, id);
            expected.TryGetValue(id, out var used);
            if (actual != used)
                return false;
            if (used > 0)
                hasConsumption = true;
        }
        return hasConsumption;
    }

    /// <summary>
    /// True only when every changed Id is among the recipe's positive attribute Ids; an empty or
    /// null list gives false.
    /// </summary>
    internal static bool RecipeContainsProperties(AssistantEngraveRecipe recipe, List<int> propertyIds)
    {
        if (propertyIds == null || propertyIds.Count == 0)
            return false;
        var available = new HashSet<int>();
        foreach (var attribute in recipe.Attributes)
            if (attribute.Id > 0)
                available.Add(attribute.Id);
        foreach (var propertyId in propertyIds)
        {
            if (!available.Contains(propertyId))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Sums with checked overflow; an Id not present gives 0.
    /// </summary>
    internal static int CountItem(List<AssistantInventoryItem> items, int id)
    {
        var total = 0;
        foreach (var item in items)
            if (item.Id == id)
                total = checked(total + item.Count);
        return total;
    }

    /// <summary>How many of a material the recipe takes: its lines of that material added up.</summary>
    internal static int RequiredCount(AssistantEngraveRecipe recipe, int materialId) =>
        recipe.Materials.Where(line => line.Id == materialId).Sum(line => line.Count);

    /// <summary>
    /// Returns the first item at that position, or null.
    /// </summary>
    internal static AssistantInventoryItem? FindEquipmentAt(List<AssistantInventoryItem> equipment, int position)
    {
        foreach (var item in equipment)
            if (item.Position == position)
                return item;
        return null;
    }

}
