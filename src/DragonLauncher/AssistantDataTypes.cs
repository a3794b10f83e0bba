using System;
using System.Collections.Generic;

namespace DragonLauncher;

/// <summary>One item template from elements.data: its name, kind, equip mask and level.</summary>
internal sealed class AssistantCatalogEntry
{
    public string Name { get; set; } = "";
    public AssistantItemKind Kind { get; set; }
    public long EquipMask { get; set; }
    public int Level { get; set; }
    public override string ToString() => Name;
}

internal sealed class AssistantEngraveAttribute
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool FloatValue { get; set; }
    public decimal ValueScale { get; set; } = 1;
    public bool AbsoluteValue { get; set; }
    public override string ToString() => Name;
}

internal sealed class AssistantEngraveMaterial
{
    public int Id { get; set; }
    public int Count { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name + " ×" + Count;
}

internal sealed class AssistantEngraveRecipe
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int DurationTicks { get; set; }
    public long EquipMask { get; set; }
    public int MinimumEquipmentLevel { get; set; }
    public int MaximumEquipmentLevel { get; set; }
    public List<AssistantEngraveMaterial> Materials { get; set; } = new List<AssistantEngraveMaterial>();
    public List<AssistantEngraveAttribute> Attributes { get; set; } = new List<AssistantEngraveAttribute>();
    public override string ToString() => Name;
}

/// <summary>One engraved property row; Value1 may hold a float's bits.</summary>
internal sealed class AssistantEquipmentProperty
{
    public int Id { get; set; }
    public int Value1 { get; set; }
    public int Value2 { get; set; }
    public int Value3 { get; set; }
}

internal sealed class AssistantInventoryItem
{
    public int Id { get; set; }
    public int Position { get; set; }
    public int Count { get; set; }
    public ulong NativeAddress { get; set; }
    public string Name { get; set; } = "";
    public AssistantItemKind Kind { get; set; }
    public long EquipMask { get; set; }
    public int Level { get; set; }
    public int RefineLevel { get; set; }
    public int SocketCount { get; set; }
    public int EmbeddedCount { get; set; }
    public List<AssistantEquipmentProperty> EngravedProperties { get; set; } = new List<AssistantEquipmentProperty>();
    public int Guid1 { get; set; }
    public int Guid2 { get; set; }
    public bool IsNone { get; set; }
    public override string ToString()
    {
        if (IsNone) return Name;
        string text = Name + (RefineLevel > 0 ? " +" + RefineLevel : "");
        if (SocketCount > 0) text += " · 孔 " + EmbeddedCount + "/" + SocketCount;
        return text + (Count > 1 ? " ×" + Count : "") + " · 格 " + Position;
    }
}

internal sealed class AssistantInventorySnapshot
{
    public DateTime LoadedAt { get; set; }
    public string PocketSignature { get; set; } = "";
    public List<AssistantInventoryItem> AllItems { get; set; } = new List<AssistantInventoryItem>();
    public List<AssistantInventoryItem> Equipment { get; set; } = new List<AssistantInventoryItem>();
    public List<AssistantInventoryItem> SoulStones { get; set; } = new List<AssistantInventoryItem>();
    public List<AssistantInventoryItem> DragonOrbs { get; set; } = new List<AssistantInventoryItem>();
}

internal sealed class AssistantEquippedCharmSnapshot
{
    public int HealthCharmId { get; set; }
    public int ManaCharmId { get; set; }
}

internal sealed class AssistantEquipmentDurabilitySnapshot
{
    public int RepairableCount { get; set; }
    public int DamagedCount { get; set; }
    public long TotalCurrent { get; set; }
    public long TotalMaximum { get; set; }
}

internal sealed class AssistantMaintenanceNpcDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int SellServiceId { get; set; }
    public int RepairServiceId { get; set; }
}

internal sealed class AssistantMaintenanceVendor
{
    public int NpcTemplateId { get; set; }
    public string NpcName { get; set; } = "";
    public int ItemId { get; set; }
    public int VendorIndex { get; set; }
}

internal sealed class AssistantSellServiceDefinition
{
    public Dictionary<int, int> ItemIndexes { get; set; } = new Dictionary<int, int>();
}

internal sealed class AssistantMaintenanceCatalog
{
    public Dictionary<int, string> NpcNames { get; set; } = new Dictionary<int, string>();
    public HashSet<int> RepairNpcIds { get; set; } = new HashSet<int>();
    public HashSet<int> HealthCharmIds { get; set; } = new HashSet<int>();
    public HashSet<int> ManaCharmIds { get; set; } = new HashSet<int>();
    public HashSet<int> TargetHealthCharmIds { get; set; } = new HashSet<int>();
    public HashSet<int> TargetManaCharmIds { get; set; } = new HashSet<int>();
    public List<int> RepairPowderIds { get; set; } = new List<int>();
    public HashSet<int> ReturnItemIds { get; set; } = new HashSet<int>();
    public Dictionary<int, AssistantMaintenanceVendor> PowderVendors { get; set; } = new Dictionary<int, AssistantMaintenanceVendor>();
}

internal sealed class AssistantSelfBuffDefinition
{
    internal AssistantSelfBuffDefinition(int id, int profession, string name, string tooltip, string usageNote, string groupKey, string extra)
    {
        Id = id; Profession = profession; Name = name; Tooltip = tooltip; UsageNote = usageNote; GroupKey = groupKey; Extra = extra;
    }
    public int Id { get; }
    public int Profession { get; }
    public string Name { get; }
    public string Tooltip { get; }
    public string UsageNote { get; }
    public string GroupKey { get; }
    public string Extra { get; }
    public override string ToString() => Name;
}

internal sealed class AssistantEngraveKeyword
{
    public string Name { get; set; } = "";
    public List<AssistantEngraveAttribute> Variants { get; set; } = new List<AssistantEngraveAttribute>();
    public override string ToString() => Name;
}

internal sealed class AssistantEngraveCriterion
{
    public AssistantEngraveKeyword Keyword { get; set; } = new AssistantEngraveKeyword();
    public decimal Minimum { get; set; }
}

internal sealed class AssistantEngraveConditionGroup
{
    public List<AssistantEngraveCriterion> Criteria { get; set; } = new List<AssistantEngraveCriterion>();
}

/// <summary>The lottery session's state; nothing in the tree starts a lottery yet.</summary>
internal sealed class AssistantLotteryState
{
}
