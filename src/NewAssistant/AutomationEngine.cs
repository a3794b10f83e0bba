/*
 * Runs one page's automation per tick. Tick picks a handler by module, and the handler reads the
 * snapshot and config, may call send, and returns the text that becomes Status. Rule pages go
 * through Rules with a per-page condition, and Fire turns a Response into a command kind and
 * arguments. The lastSent dictionary stores the time of each send under a rule id or a fixed key
 * such as "skill:", "buff:", "attack", "pickup" or "chat", and Due measures intervals against it,
 * so timing carries across ticks. chatIndex keeps the chat rotation position.
 */
namespace NewAssistant;

/// <summary>
/// The behaviour of one module page, ticked by its page loop with a fresh snapshot. Each tick sends
/// at most one action, through the page's send (which applies the player guard and the page's own
/// cancellation). Rule and row intervals are kept here and cleared by Reset when the page restarts.
/// </summary>
internal sealed class AutomationEngine
{
    /// <summary>
    /// Values are the nowMs of the last send. long.MaxValue marks a buff row that is skipped for
    /// good: now minus MaxValue is negative, so Due never passes for that key.
    /// </summary>
    private readonly Dictionary<string, long> lastSent = new(StringComparer.Ordinal);
    private int chatIndex;

    internal string Status { get; private set; } = "";

    /// <summary>
    /// After Reset every key is due on the next tick, the chat rotation restarts at the first line,
    /// and skipped buff rows are logged again.
    /// </summary>
    internal void Reset() { lastSent.Clear(); chatIndex = 0; Status = ""; }

    /// <summary>
    /// All interval checks use the caller's nowMs, so the engine never reads a clock itself.
    /// </summary>
    internal void Tick(ModuleId module, AssistantConfig config, Snapshot state, Func<string, string[], string, ActionResult> send, Action<string> log, long nowMs)
    {
        // Each rule page keeps only rules with its own trigger type. A State rule is met when the
        // presence of its bit equals Exists, and a Timer rule is always met, so only its interval
        // gates it.
        Status = module switch
        {
            ModuleId.Protection => Rules(config.Protection.Where(r => r.Trigger == TriggerType.Resource), state, send, nowMs, ResourceMet),
            ModuleId.States => Rules(config.States.Where(r => r.Trigger == TriggerType.State), state, send, nowMs, (r, s) => (s.States.Contains(r.StateBit) == r.Exists, s.RoleId)),
            ModuleId.Timers => Rules(config.Timers.Where(r => r.Trigger == TriggerType.Timer), state, send, nowMs, (_, s) => (true, s.RoleId)),
            ModuleId.Fight => Fight(config.Fight, config.Pickup, state, send, nowMs),
            ModuleId.Buffs => Buffs(config.Buffs, state, send, log, nowMs),
            ModuleId.Follow => Follow(config.Follow, state, send),
            ModuleId.Chat => Chat(config.Chat, send, nowMs),
            _ => "此分页不由自动调度执行"
        };
    }

    /// <summary>
    /// Whether a monster or drop passes the page's filter. Keys are template ids (or unit ids) as
    /// text, or names saved before an id was known, which must match exactly.
    /// </summary>
    internal static bool MatchFilter(Entity entity, FilterMode mode, List<string> names)
    {
        if (mode == FilterMode.All) return true;
        // Key "1024" matches template id 1024 or unit id 1024. Key "Wolf" matches only a unit
        // whose name is exactly "Wolf", and a name made only of digits can never match by name.
        bool listed = names.Any(key => int.TryParse(key, out var id) ? id == entity.TemplateId || id == entity.Id : key == entity.Name);
        // Any mode other than All and Include inverts the test, so listed units are excluded.
        return mode == FilterMode.Include ? listed : !listed;
    }

    /// <summary>
    /// Builds the X, Y, Z argument array used by every Move command.
    /// </summary>
    private static string[] To(Vec point) => [RuntimeContext.Number(point.X), RuntimeContext.Number(point.Y), RuntimeContext.Number(point.Z)];

    /// <summary>
    /// A key never sent is due at once. With interval 500 and a last send at 1000, now 1400 is not
    /// due and now 1500 is.
    /// </summary>
    private bool Due(string key, int intervalMs, long now) => !lastSent.TryGetValue(key, out var at) || now - at >= intervalMs;

    private string Rules(IEnumerable<Rule> rules, Snapshot state, Func<string, string[], string, ActionResult> send, long now, Func<Rule, Snapshot, (bool Met, int Subject)> condition)
    {
        int enabled = 0;
        // Disabled or invalid rules are neither run nor counted. List order is priority: the first
        // rule that is met, due and actually sends ends the tick.
        foreach (var rule in rules.Where(r => r.Enabled && r.Error().Length == 0))
        {
            enabled++;
            var (met, subject) = condition(rule, state);
            if (!met || !Due(rule.Id.ToString(), rule.IntervalMs, now)) continue;
            var message = Fire(rule.Action, state, subject, send, rule.Condition);
            // When Fire sends nothing, no time is recorded, so this rule retries next tick and
            // later rules still get their turn.
            if (message is null) continue;
            lastSent[rule.Id.ToString()] = now;
            return rule.Condition + " → " + message;
        }
        return enabled == 0 ? "没有启用的规则" : $"监测 {enabled} 条规则";
    }

    /// <summary>HP, MP or Chi of the rule's subject against its threshold, in percent or absolute.</summary>
    private static (bool, int) ResourceMet(Rule rule, Snapshot s)
    {
        double value, maximum;
        int subject;
        // For the character itself Chi gets a maximum of 0, because Chi is never converted to a
        // percentage.
        if (rule.Subject == SubjectType.Self)
        {
            subject = s.RoleId;
            (value, maximum) = rule.Resource switch { ResourceType.Hp => (s.Hp, s.MaxHp), ResourceType.Mp => (s.Mp, s.MaxMp), _ => ((double)s.Chi, 0d) };
            // When MP is neither marked known nor has a positive maximum, the rule is treated as
            // unmet instead of comparing an unread zero.
            if (rule.Resource == ResourceType.Mp && !s.Known.Contains("Mp") && s.MaxMp <= 0) return (false, subject);
        }
        else
        {
            // Other subjects support only HP. A dead or missing unit, including a TargetId of 0,
            // gives unmet.
            subject = rule.Subject == SubjectType.CurrentTarget ? s.TargetId : rule.PlayerId;
            var unit = s.Entities.FirstOrDefault(e => e.Id == subject && !e.Dead);
            if (unit is null || rule.Resource != ResourceType.Hp) return (false, subject);
            (value, maximum) = (unit.Hp, unit.MaxHp);
        }
        // For example, HP 300 of 1200 becomes 25, which meets a Less 30 rule. A zero maximum gives
        // unmet instead of dividing by zero.
        if (rule.Percent && rule.Resource != ResourceType.Chi)
        {
            if (maximum <= 0) return (false, subject);
            value = value * 100 / maximum;
        }
        bool met = rule.Compare switch
        {
            CompareType.Less => value < rule.Threshold,
            CompareType.LessOrEqual => value <= rule.Threshold,
            CompareType.Greater => value > rule.Threshold,
            _ => value >= rule.Threshold
        };
        return (met, subject);
    }

    /// <summary>Sends a response; null when nothing was sent (no target), otherwise the result text.</summary>
    private static string? Fire(Response action, Snapshot s, int triggerSubject, Func<string, string[], string, ActionResult> send, string origin)
    {
        // Any other target type aims at the trigger's subject, so a rule on the current target's
        // HP fires at that target.
        int target = action.Target switch
        {
            TargetType.Self => s.RoleId,
            TargetType.CurrentTarget => s.TargetId,
            TargetType.Player => action.PlayerId,
            _ => triggerSubject
        };
        var (kind, args) = action.Type switch
        {
            ResponseType.Skill => ("Cast", new[] { action.Id.ToString(), target.ToString() }),
            ResponseType.Genie => ("Genie", new[] { action.Id.ToString(), target.ToString() }),
            ResponseType.Item => ("UseItem", new[] { action.Id.ToString() }),
            _ => ("Attack", new[] { target.ToString() })
        };
        // Item use carries no target, so only the other types are dropped when the resolved target
        // id is 0.
        if (action.Type != ResponseType.Item && target == 0) return null;
        return send(kind, args, origin).Message;
    }

    private string Fight(FightSettings fight, PickupSettings pickup, Snapshot s, Func<string, string[], string, ActionResult> send, long now)
    {
        // The radius filter measures from this center, but the nearest monster below is chosen by
        // distance from the character.
        var center = fight.UseAnchor && fight.Anchor.Valid ? fight.Anchor : s.Position;
        var monsters = s.Entities.Where(e => e.Kind == "怪物" && !e.Dead && e.Hp > 0 && MatchFilter(e, fight.Mode, fight.Monsters)
            && e.Position.Distance(center) <= fight.Radius).ToList();
        // The current target is kept only while it still passes the filter and radius; otherwise a
        // new monster is selected.
        var target = monsters.FirstOrDefault(e => e.Id == s.TargetId);
        if (target is null)
        {
            // Pickup runs only while no valid target is held, so it never interrupts an ongoing
            // fight.
            if (pickup.Enabled && Pickup(pickup, s, send, now) is { } picked) return picked;
            var nearest = monsters.OrderBy(e => e.Position.Distance(s.Position)).FirstOrDefault();
            // This tick only selects the monster; attacks start on a later tick once TargetId
            // points at it.
            if (nearest is not null) return "选中 " + nearest.Name + " · " + send("Select", [nearest.Id.ToString()], "挂机选怪").Message;
            // With nothing to fight, the character walks back only when it is more than 1 unit
            // from the anchor.
            if (fight.UseAnchor && fight.ReturnToAnchor && fight.Anchor.Valid && s.Position.Distance(fight.Anchor) > 1)
                return "返回挂机中心 · " + send("Move", To(fight.Anchor), "返回挂机中心").Message;
            return "范围内暂无符合条件的怪物";
        }
        var distance = target.Position.Distance(s.Position);
        if (distance > fight.AttackDistance)
            return fight.Approach
                ? "接近 " + target.Name + " · " + send("Move", To(target.Position), "接近目标").Message
                : $"{target.Name} 超出攻击距离 {distance:0.0} 米";
        // Rows are tried in order. A row fires only when its skill is learned, off cooldown, not
        // blocked by a cast and past its row interval, and the skill's Genie flag picks the
        // command kind.
        if (fight.Skills.Enabled)
            foreach (var row in fight.Skills.Actions.Where(r => r.Enabled && r.Action.Id > 0))
            {
                var skill = s.Skills.FirstOrDefault(a => a.Id == row.Action.Id && a.Learned);
                if (skill is null || skill.RemainingMs > 0 || s.Casting || !Due("skill:" + row.Action.Id, row.IntervalMs, now)) continue;
                // The time is recorded before sending, so the row waits out its interval whatever
                // the send returns.
                lastSent["skill:" + row.Action.Id] = now;
                return $"{skill.Name} → {target.Name} · " + send(skill.Genie ? "Genie" : "Cast", [skill.Id.ToString(), target.Id.ToString()], "挂机技能").Message;
            }
        // Normal attacks use a fixed one-second interval that is not configurable.
        if (fight.NormalAttack && Due("attack", 1000, now))
        {
            lastSent["attack"] = now;
            return "普通攻击 " + target.Name + " · " + send("Attack", [target.Id.ToString()], "挂机普攻").Message;
        }
        return "等待技能间隔 · " + target.Name;
    }

    private string? Pickup(PickupSettings pickup, Snapshot s, Func<string, string[], string, ActionResult> send, long now)
    {
        var drops = s.Entities.Where(e => e.Kind == "掉落" && !e.Dead && MatchFilter(e, pickup.Mode, pickup.Names)
            && e.Position.Distance(s.Position) <= pickup.Radius).OrderBy(e => e.Position.Distance(s.Position)).ToList();
        // The interval is checked only when a drop qualifies, and the time is recorded only when
        // something is sent.
        if (drops.Count == 0 || !Due("pickup", pickup.IntervalMs, now)) return null;
        lastSent["pickup"] = now;
        // Bulk mode sends PickupAll once any matching drop is in range; otherwise only the nearest
        // drop is picked.
        return pickup.PreferBulk
            ? "一键拾取 · " + send("PickupAll", [], "挂机一键拾取").Message
            : "拾取 " + drops[0].Name + " · " + send("Pickup", [drops[0].Id.ToString()], "挂机拾取").Message;
    }

    private string Buffs(List<ActionRow> rows, Snapshot s, Func<string, string[], string, ActionResult> send, Action<string> log, long now)
    {
        int enabled = 0;
        foreach (var row in rows.Where(r => r.Enabled && r.Action.Id > 0))
        {
            enabled++;
            var key = "buff:" + row.Action.Id;
            // Only Skill rows are checked against the profession catalog; Genie and Item rows
            // always pass.
            if (row.Action.Type == ResponseType.Skill && !AssistantSelfBuffCatalog.IsAllowed(row.Action.Id, s.Profession))
            {
                // The MaxValue mark makes the log message appear once per Reset instead of once
                // per tick.
                if (!lastSent.ContainsKey(key)) { lastSent[key] = long.MaxValue; log($"状态技能 · {row.Action.Name} 不是本职业的自用增益技能，已跳过"); }
                continue;
            }
            if (!Due(key, row.IntervalMs, now)) continue;
            // The own role is passed as the trigger subject, so a row with the default target
            // casts on the character itself.
            var message = Fire(row.Action, s, s.RoleId, send, "状态技能");
            if (message is null) continue;
            lastSent[key] = now;
            return $"{row.Action.Name} · {message}";
        }
        return enabled == 0 ? "没有启用的状态技能" : $"维持 {enabled} 项状态技能";
    }

    private static string Follow(FollowSettings follow, Snapshot s, Func<string, string[], string, ActionResult> send)
    {
        // A leader id is trusted only when it is also listed in Team.
        if (s.TeamLeaderId == 0 || !s.Team.Contains(s.TeamLeaderId)) return "没有队伍或队长";
        if (s.TeamLeaderId == s.RoleId) return "本角色是队长，无需跟随";
        if (!s.TeamPositions.TryGetValue(s.TeamLeaderId, out var leader) || !leader.Valid) return "等待读取队长位置";
        var distance = leader.Distance(s.Position);
        // With Distance 5 and the leader 3.2 m away, no Move is sent.
        if (distance <= follow.Distance) return $"已在队长 {distance:0.0} 米内";
        return $"跟随队长 {distance:0.0} 米 · " + send("Move", To(leader), "跟随队长").Message;
    }

    private string Chat(ChatSettings chat, Func<string, string[], string, ActionResult> send, long now)
    {
        // A null Messages is read as empty, and an empty result sends nothing.
        var lines = Ui.Lines(chat.Messages ?? "");
        if (lines.Length == 0) return "没有要发送的消息";
        if (!Due("chat", chat.IntervalMs, now)) return $"共 {lines.Length} 条，等待下次发送";
        lastSent["chat"] = now;
        // The index goes 0, 1, 2, 0, … for three lines. Taking the modulo on each use keeps it in
        // range when lines are removed between ticks.
        var line = lines[chatIndex++ % lines.Length];
        return "喊话 · " + send("Chat", [LegacyScriptCommands.Channel(chat.Channel).ToString(), line], "自动喊话").Message;
    }
}
