/*
 * Runs three equipment-crafting loops (refine, embed and engrave) against a backend that reads
 * game samples, sends actions and waits. The order classes are serializable settings that name
 * items by id, slot and guids. Before each step the runner resolves every reference against a
 * fresh inventory sample and replaces it with the live item, so an item that changes slot is still
 * followed. Each sample must match the session and map of the first read. A changed session or
 * map, a failed send, a missing item or an unconfirmed result ends the run with an exception.
 */
using System.Text.Json.Serialization;
using DragonLauncher;

namespace NewAssistant;

public sealed class CraftItemRef
{
    public string Name { get; set; } = ""; public int Id { get; set; } public int Slot { get; set; } public int Guid1 { get; set; } public int Guid2 { get; set; }
    /// <summary>
    /// Not serialized, so a reference loaded from JSON carries 0 here until From refreshes it from
    /// a live item.
    /// </summary>
    [JsonIgnore] public ulong Address { get; set; }
    /// <summary>
    /// Position maps to Slot; From and Native copy the same six fields in opposite directions.
    /// </summary>
    internal static CraftItemRef From(AssistantInventoryItem item) => new() { Id = item.Id, Slot = item.Position, Name = item.Name, Guid1 = item.Guid1, Guid2 = item.Guid2, Address = item.NativeAddress };
    internal AssistantInventoryItem Native() => new() { Id = Id, Position = Slot, Name = Name, Guid1 = Guid1, Guid2 = Guid2, NativeAddress = Address };
    /// <summary>
    /// Returns null when ResolveItem finds no match; callers turn that null into an exception.
    /// </summary>
    internal AssistantInventoryItem? Resolve(List<AssistantInventoryItem> items) => DragonCraftingLogic.ResolveItem(items, Native());
    /// <summary>
    /// Slot is zero-based, so slot 0 is shown as cell 1.
    /// </summary>
    public override string ToString() => $"[背包第 {Slot + 1} 格] {Name}（{Id}）";
}

/// <summary>
/// Count is how many embed passes this equipment and stone pair gets; Key identifies the order in
/// progress callbacks.
/// </summary>
public sealed class CraftEmbedOrder { public Guid Key { get; set; } = Guid.NewGuid(); public CraftItemRef Equipment { get; set; } = new(); public CraftItemRef Stone { get; set; } = new(); public int Count { get; set; } = 1; }
public sealed class CraftCriterion { public string Keyword { get; set; } = ""; public decimal Minimum { get; set; } }
/// <summary>
/// A Minimum of 0 is shown as "any" rather than as a threshold.
/// </summary>
public sealed class CraftCondition { public List<CraftCriterion> All { get; set; } = new(); public override string ToString() => string.Join(" 且 ", All.Select(c => c.Keyword + (c.Minimum == 0 ? "（任意）" : " ≥ " + c.Minimum))); }
public sealed class CraftEngraveOrder
{
    /// <summary>
    /// Attempts is the starting count for the engrave loop, which runs only while it is below
    /// MaximumAttempts, so Attempts 3 with MaximumAttempts 3 sends nothing.
    /// </summary>
    public Guid Key { get; set; } = Guid.NewGuid(); public CraftItemRef Equipment { get; set; } = new(); public int RecipeId { get; set; } public string RecipeName { get; set; } = ""; public int MaximumAttempts { get; set; } = 1;
    public List<CraftCondition> Conditions { get; set; } = new(); public string Label { get; set; } = "手动配置"; public int Attempts { get; set; }
}

internal sealed record CraftingSample(Snapshot State, AssistantInventorySnapshot Inventory, List<AssistantEngraveRecipe> Recipes);

internal interface ICraftingBackend
{
    System.Threading.Tasks.Task<CraftingSample> Read(CancellationToken token);
    System.Threading.Tasks.Task<ActionResult> Send(string kind, string[] args, CraftingSample expected, CancellationToken token);
    System.Threading.Tasks.Task Delay(int ms, CancellationToken token);
}

/// <summary>
/// The progress callback gets the order key, a number (remaining passes for embed, attempts so far
/// for engrave) and a label.
/// </summary>
internal sealed class CraftingRunner(ICraftingBackend backend, Action<string> status, Action<Guid, int, string>? progress = null)
{
    internal bool Running { get; private set; }

    internal async Task Run(string kind, CraftSettings settings, CancellationToken token)
    {
        // A second call while one is active throws; the finally block clears the flag on every
        // exit, including exceptions and cancellation.
        if (Running) throw new InvalidOperationException("装备工作区已有操作正在执行"); Running = true;
        try
        {
            // The session and map from this first read become the fixed reference that Ready
            // checks every later sample against.
            var baseline = await backend.Read(token); var session = baseline.State.Session; var map = baseline.State.MapId;
            async Task<CraftingSample> Ready()
            {
                token.ThrowIfCancellationRequested();
                var sample = await backend.Read(token);
                if (sample.State.Session != session || sample.State.MapId != map) throw new InvalidOperationException("角色或地图已变化，装备工作区已停止");
                return sample;
            }
            // Integer arguments are sent as strings, and a result that is not Ok becomes an
            // exception carrying the backend's message.
            async Task Send(string action, CraftingSample sample, params int[] args)
            {
                token.ThrowIfCancellationRequested();
                var result = await backend.Send(action, args.Select(n => n.ToString()).ToArray(), sample, token);
                if (!result.Ok) throw new InvalidOperationException(result.Message);
            }
            // Waits the initial delay, then polls up to tries times, 400 ms apart, with no wait
            // after the last poll; for delay 900 and 5 tries that is up to 2500 ms of waiting
            // before it throws.
            async Task<CraftingSample> Observe(CraftingSample before, int delay, Func<CraftingSample, bool> ready, int tries)
            {
                await backend.Delay(delay, token);
                for (var i = 0; i < tries; i++)
                {
                    var after = await Ready(); if (ready(after)) return after;
                    if (i + 1 < tries) await backend.Delay(400, token);
                }
                throw new InvalidOperationException("未确认本次" + kind + "结果，已停止；请检查游戏提示与材料");
            }

            if (kind == "精炼")
            {
                if (settings.RefineEquipment.Count == 0) throw new InvalidOperationException("请勾选精炼装备");
                var sent = 0; var finished = 0;
                foreach (var selected in settings.RefineEquipment)
                {
                    var gear = selected;
                    // Refining does not confirm each result; the next pass reads a fresh sample
                    // and stops once RefineLevel reaches TargetLevel.
                    while (true)
                    {
                        var sample = await Ready();
                        var live = gear.Resolve(sample.Inventory.Equipment) ?? throw new InvalidOperationException("找不到勾选装备：" + gear.Name);
                        gear = CraftItemRef.From(live); if (live.RefineLevel >= settings.TargetLevel) break;
                        // The orb is optional; without one, id 0 and position -1 are sent in its
                        // place.
                        var orb = settings.RefineOrb?.Resolve(sample.Inventory.DragonOrbs);
                        if (settings.RefineOrb != null && orb == null) throw new InvalidOperationException("龙珠不足");
                        await Send("Refine", sample, live.Id, orb?.Id ?? 0, live.Position, orb?.Position ?? -1);
                        // finished + 1 is the 1-based index of the item now being refined.
                        sent++; status($"精炼 {finished + 1}/{settings.RefineEquipment.Count} · 已提交 {sent} 次 · 当前 +{live.RefineLevel}");
                        await backend.Delay(settings.RefineIntervalMs, token);
                    }
                    finished++;
                }
                status($"精炼完成 · {finished} 件／{sent} 次"); return;
            }

            if (kind == "融合")
            {
                if (settings.EmbedOrders.Count == 0) throw new InvalidOperationException("请先加入魂石融合工作区");
                // total sums Count across all orders and is the denominator in the status text.
                var finished = 0; var total = settings.EmbedOrders.Sum(o => o.Count);
                foreach (var order in settings.EmbedOrders)
                {
                    var gear = order.Equipment; var stone = order.Stone;
                    for (var n = 0; n < order.Count; n++)
                    {
                        var before = await Ready();
                        var live = gear.Resolve(before.Inventory.Equipment) ?? throw new InvalidOperationException("找不到工作区装备：" + gear.Name);
                        var rune = stone.Resolve(before.Inventory.SoulStones) ?? throw new InvalidOperationException("魂石不足：" + stone.Name);
                        gear = CraftItemRef.From(live); stone = CraftItemRef.From(rune);
                        // A negative SocketCount skips the fullness check. When the sockets are
                        // full, 0 remaining is reported and the run moves to the next order.
                        if (live.SocketCount >= 0 && live.EmbeddedCount >= live.SocketCount) { progress?.Invoke(order.Key, 0, "洞位已满"); break; }
                        await Send("Embed", before, live.Id, rune.Id, live.Position, rune.Position);
                        // The embed counts as done only once PocketSignature differs from the
                        // sample taken before the send.
                        var after = await Observe(before, 900, a => a.Inventory.PocketSignature != before.Inventory.PocketSignature, 5);
                        var next = gear.Resolve(after.Inventory.Equipment) ?? throw new InvalidOperationException("融合后找不到工作区装备"); gear = CraftItemRef.From(next);
                        // Reports the passes left, e.g. Count 3 on its first pass (n = 0) reports
                        // 2.
                        finished++; progress?.Invoke(order.Key, order.Count - n - 1, "融合完成");
                        status($"融合中 {finished}/{total} · {next.Name} · {next.EmbeddedCount}/{next.SocketCount} 洞");
                    }
                }
                status($"融合完成 · {finished} 次"); return;
            }

            if (kind == "雕刻")
            {
                if (settings.EngraveOrders.Count == 0) throw new InvalidOperationException("请先加入雕刻工作区");
                var sent = 0;
                foreach (var job in settings.EngraveOrders)
                {
                    // matched stays false if the loop never runs, so such an order is reported as
                    // reaching the limit.
                    var stone = job.Equipment; var tries = job.Attempts; var matched = false;
                    while (tries < job.MaximumAttempts)
                    {
                        var before = await Ready();
                        var live = stone.Resolve(before.Inventory.Equipment) ?? throw new InvalidOperationException("找不到雕刻装备：" + stone.Name);
                        stone = CraftItemRef.From(live);
                        var recipe = before.Recipes.FirstOrDefault(r => r.Id == job.RecipeId) ?? throw new InvalidOperationException("找不到雕刻配方：" + job.RecipeId);
                        var conditions = NativeConditions(job, recipe);
                        // The check comes before any send, so equipment that already matches costs
                        // no attempt and counts as matched.
                        if (DragonCraftingLogic.MatchesAnyEngraveCondition(live, conditions)) { matched = true; break; }
                        DragonCraftingLogic.EnsureEngraveMaterials(before.Inventory.AllItems, recipe);
                        await Send("Engrave", before, live.Id, recipe.Id, live.Position);
                        tries++; progress?.Invoke(job.Key, tries, "等待结果");
                        status($"雕刻 {live.Name} · {tries}/{job.MaximumAttempts}");
                        // Waits DurationTicks × 50 + 400 ms, but never less than 900: 20 ticks
                        // gives 1400 ms, and 5 ticks gives 650, raised to 900. checked makes an
                        // overflow throw instead of wrapping.
                        var after = await Observe(before, Math.Max(900, checked(recipe.DurationTicks * 50 + 400)),
                            a => DragonCraftingLogic.RecordedEngraveCompleted(before.Inventory, a.Inventory, live, recipe), 8);
                        var resolved = stone.Resolve(after.Inventory.Equipment) ?? throw new InvalidOperationException("雕刻后找不到工作区装备"); stone = CraftItemRef.From(resolved);
                        // Matching is judged on the item resolved after the result was observed,
                        // not on the sample taken before the send.
                        matched = DragonCraftingLogic.MatchesAnyEngraveCondition(resolved, conditions); if (matched) break;
                        // The interval is skipped once the attempt limit is reached, since no
                        // further send follows.
                        if (tries < job.MaximumAttempts) await backend.Delay(settings.EngraveIntervalMs, token);
                    }
                    // sent counts orders that ended matched, not engrave actions sent.
                    if (matched) sent++;
                    progress?.Invoke(job.Key, tries, matched ? "完成" : "达上限");
                    status(stone.Name + " · " + (matched ? "条件达标" : "达到次数上限"));
                }
                status($"雕刻队列结束 · {sent} 件条件达标"); return;
            }
            throw new InvalidOperationException("未知装备工作类型");
        }
        finally { Running = false; }
    }

    /// <summary>
    /// Builds one group per condition, with each criterion bound to the recipe keyword of the same
    /// exact name. An unknown name throws, and conditions with no criteria are left out.
    /// </summary>
    internal static List<AssistantEngraveConditionGroup> NativeConditions(CraftEngraveOrder order, AssistantEngraveRecipe recipe)
    {
        var keywords = DragonCraftingLogic.BuildEngraveKeywords(recipe);
        var groups = new List<AssistantEngraveConditionGroup>();
        foreach (var condition in order.Conditions)
        {
            var group = new AssistantEngraveConditionGroup();
            foreach (var requirement in condition.All)
            {
                var keyword = keywords.FirstOrDefault(k => k.Name == requirement.Keyword) ?? throw new InvalidOperationException("当前配方没有属性：" + requirement.Keyword);
                group.Criteria.Add(new() { Keyword = keyword, Minimum = requirement.Minimum });
            }
            if (group.Criteria.Count > 0) groups.Add(group);
        }
        return groups;
    }
}
