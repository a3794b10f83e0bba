/*
 * Drives automatic healing-potion use for V1199 and provides the panel that configures it. Each
 * Tick of V1199ProtectionCycle checks the role snapshot, then either confirms a pending attempt or
 * works through a chain of guards before calling the use callback; every path returns a status
 * string. A use counts as confirmed only when stock drops by exactly one and HP rises before a
 * deadline. Otherwise the cycle blocks further use until HP leaves the heal range.
 * V1199ProtectionPanel reads the potion on a chosen shortcut key and saves settings built from it.
 */
namespace NewAssistant;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// DurationMs feeds the confirmation timing and is clamped to 0–30000 before use.
/// </summary>
internal sealed record V1199Potion(int ItemId, string Name, int Slot, int Count, int DurationMs);

/// <summary>
/// A null InventoryCount means the stock is unknown and blocks use, while 0 reports the potion as
/// used up; CooldownMs defaults to 0, so omitting it never blocks.
/// </summary>
internal sealed record V1199PotionObservation(
    string Session,
    int MapId,
    int Hp,
    int MaxHp,
    V1199Potion? Potion,
    int? InventoryCount,
    bool InputAvailable,
    int CooldownMs = 0);

internal sealed class V1199ProtectionCycle
{
    /// <summary>
    /// Supplies the heal threshold, shortcut key and expected item id.
    /// </summary>
    private V1199MedicineSettings settings;
    /// <summary>
    /// Non-null exactly while a use waits for confirmation; Tick then only runs Confirm.
    /// </summary>
    private Attempt? attempt;
    /// <summary>
    /// Set after a failed or interrupted attempt and cleared only once HP no longer needs healing,
    /// so a failed potion is never spammed.
    /// </summary>
    private bool needsRecovery;
    /// <summary>
    /// Earliest clock time for the next use; its default of 0 puts no delay on the first use.
    /// </summary>
    private long nextUse;

    public V1199ProtectionCycle(V1199MedicineSettings settings) => this.settings = settings;

    /// <summary>
    /// Returns a status line each call; observe runs at most once per tick and use at most once,
    /// and only after every guard passes.
    /// </summary>
    internal string Tick(
        UiRoleSnapshot role,
        long now,
        Func<V1199PotionObservation?> observe,
        Func<V1199PotionObservation, bool> use,
        Action<string> log)
    {
        // Losing the role or reaching zero HP mid-attempt abandons it and also blocks retries.
        if (!role.Connected || role.Hp <= 0)
        {
            if (attempt is not null)
            {
                needsRecovery = true;
            }

            attempt = null;
            return "等待同一角色的有效生命数据";
        }

        // A role reading older than 1500 ms is treated as stale, for example AtMs 1000 at now
        // 2600.
        if (now - role.AtMs > 1500)
        {
            return "等待生命资料刷新";
        }

        if (attempt is not null)
        {
            return Confirm(observe(), now, log);
        }

        // Leaving the heal range is the recovery signal, so this clears the retry block.
        if (!settings.ShouldHeal(role.Hp, role.MaxHp))
        {
            needsRecovery = false;
            return $"监测中 · 生命低于 {settings.HealthPercent}% 时用药";
        }

        if (needsRecovery)
        {
            return "上次用药未确认，等待生命恢复后重新监测";
        }

        if (now < nextUse)
        {
            return "等待读取下一次可用时机";
        }

        // The fresh observation must match the role's session and map and still show low HP, which
        // guards against acting on another character's or map's data.
        var observation = observe();
        if (observation is null ||
            observation.Session != role.Session ||
            observation.MapId != role.MapId ||
            !settings.ShouldHeal(observation.Hp, observation.MaxHp))
        {
            return "等待有效的低血量状态";
        }
        if (observation.InventoryCount == 0)
        {
            return "回血药已用完";
        }
        // Here Potion is known to match the configured item; a null stock also waits at this
        // point.
        if (observation.Potion?.ItemId != settings.ItemId || observation.InventoryCount is not > 0)
        {
            return $"等待快捷栏 {settings.Key} 与已设置的回血药一致";
        }
        if (!observation.InputAvailable)
        {
            return "等待绑定的游戏窗口进入前台且快捷栏可用";
        }
        if (observation.CooldownMs > 0)
        {
            return "等待回血药冷却";
        }
        // A false result means input was not accepted, so no attempt is recorded and the next tick
        // tries again.
        if (!use(observation))
        {
            return "等待快捷栏输入可用";
        }

        var duration = Math.Clamp(observation.Potion.DurationMs, 0, 30_000);
        // For a 3000 ms potion the deadline is now+5000 and the next use is allowed at now+3000; a
        // 40000 ms potion clamps to 30000, giving now+31000 and now+30000.
        attempt = new Attempt(observation, now + Math.Max(5_000, duration + 1_000), now + Math.Max(1_500, duration));
        log($"V1199 低血量用药 · {observation.Potion.Name}，生命 {observation.Hp}/{observation.MaxHp}，等候游戏结果");
        return "等待药品扣除和生命变化";
    }

    /// <summary>
    /// Confirm compares the current observation against the snapshot taken before the use.
    /// </summary>
    private string Confirm(V1199PotionObservation? current, long now, Action<string> log)
    {
        var pending = attempt!;
        var before = pending.Before;
        // A null reading skips this check; a changed session or map abandons the attempt and
        // blocks retries.
        if (current is not null && (current.Session != before.Session || current.MapId != before.MapId))
        {
            attempt = null;
            needsRecovery = true;
            return "地图已更换，暂停低血量重试";
        }
        // The stock must fall by exactly one, as in 5 to 4; an unknown previous stock makes null
        // arithmetic, which never equals 1.
        var quantityConfirmed = current is { InventoryCount: { } count } && before.InventoryCount - count == 1;
        if (quantityConfirmed && current!.Hp > before.Hp)
        {
            attempt = null;
            nextUse = pending.EarliestNext;
            var message = $"已确认用药 · {before.Potion!.Name}，库存 {before.InventoryCount} → {current.InventoryCount}，生命 {before.Hp} → {current.Hp}";
            log(message);
            return message;
        }
        // Before the deadline a partial result keeps waiting, with a message showing whether the
        // stock drop was already seen.
        if (now < pending.Deadline)
        {
            return quantityConfirmed ? "药品已扣除，等待生命回升" : "等待药品扣除和生命变化";
        }

        attempt = null;
        needsRecovery = true;
        var observed = quantityConfirmed ? "药品已扣除，未确认生命回升" : "未确认药品扣除";
        log($"V1199 低血量用药 · {observed}，暂停重试");
        return $"{observed}，暂停重试";
    }

    private sealed record Attempt(V1199PotionObservation Before, long Deadline, long EarliestNext);
}

/// <summary>
/// The helper layouts and Ui calls build the settings view; the capture and save delegates connect
/// it to the game and to storage.
/// </summary>
internal sealed class V1199ProtectionPanel : Panel
{
    private readonly NumericUpDown health;
    private readonly ComboBox key;
    private readonly Label selection = Ui.Label("尚未读取回血药", 560);
    private V1199MedicineSettings captured;

    internal V1199ProtectionPanel(
        V1199MedicineSettings initial,
        Func<int, V1199Potion?> capture,
        Action<V1199MedicineSettings> save)
    {
        captured = initial;
        Dock = DockStyle.Fill;
        // Stored values are clamped, so an invalid saved key or percent still selects a valid
        // control entry; key 12 selects the entry for 9.
        health = Ui.Number(Math.Clamp(initial.HealthPercent, 1, 100), 1, 100, 100);
        key = Ui.Combo(Enumerable.Range(1, 9).Select(number => number.ToString()).ToArray(), Math.Clamp(initial.Key, 1, 9) - 1, 90);
        // Changing the key refreshes the label, which can drop the captured item through Value.
        key.SelectedIndexChanged += (_, _) => ShowSelection();
        var read = Ui.Button("读取快捷栏", () =>
        {
            var shortcut = key.SelectedIndex + 1;
            // An empty shortcut throws before anything is saved, leaving the previous capture in
            // place.
            var potion = capture(shortcut) ??
                throw new InvalidOperationException("当前快捷栏没有可确认的自用回血药");
            captured = new V1199MedicineSettings(
                shortcut,
                (int)health.Value,
                potion.ItemId,
                potion.Name);
            save(captured);
            ShowSelection();
        }, false);
        Controls.Add(Ui.SettingsScroll("V1199 低血量用药", Ui.Stack(
            Ui.Row(Ui.Label("生命低于 %", 105), health, Ui.Label("快捷栏数字键", 115), key, read),
            Ui.Row(selection),
            Ui.Note("把自用回血药放到当前快捷栏，读取后启动本页。切回绑定的游戏窗口时生效。"))));
        ShowSelection();
    }

    internal V1199MedicineSettings Value
    {
        get
        {
            var shortcut = key.SelectedIndex + 1;
            // The captured item applies only while the same key stays selected; choosing another
            // key yields settings with item 0 and an empty name, so a new read is needed.
            return shortcut == captured.Key
                ? captured with { HealthPercent = (int)health.Value }
                : new V1199MedicineSettings(shortcut, (int)health.Value, 0, "");
        }
    }

    /// <summary>
    /// Value is computed again on each access, so the label reflects the current key and percent.
    /// </summary>
    private void ShowSelection()
    {
        ControlText.Set(selection, Value.HasSelection
            ? $"已设置 {Value.ItemName} · 数字键 {Value.Key}"
            : "尚未读取回血药");
    }
}
