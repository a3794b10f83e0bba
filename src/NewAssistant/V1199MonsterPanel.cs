/*
 * Provides a WinForms panel that chooses monster names, skills, range, filter mode and an optional
 * fixed center, and shows a live recommendation from repeated surveys. ObserveBinding is called
 * with each role snapshot: it clears the survey when the session or map changes and starts a scan
 * when the panel is visible and a scan is due. RefreshMonsters runs the injected scan off the UI
 * thread and passes a matching result to SetSurvey. SetSurvey rebuilds the monster and skill lists
 * only when their contents differ, then refreshes the labels. The Value property turns the
 * controls plus marks and skillIds into settings, which UpdateRecommendation passes to
 * V1199MonsterPicker.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NewAssistant;

internal sealed class V1199MonsterPanel : Panel
{
    private readonly CheckedListBox groups = new() { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None };
    private readonly Label recommendation = Ui.Label("等待读取周边怪物。", 760);
    private readonly Label currentTarget = Ui.Label("尚未核对当前目标。", 760);
    private readonly Label nextAction = Ui.Label("等待读取怪物和技能。", 760);
    private readonly NumericUpDown radius;
    private readonly NumericUpDown interval;
    private readonly CheckBox normalAttack;
    private readonly CheckBox patrol;
    private readonly ComboBox mode;
    private readonly Label centerLabel = Ui.Label("以当前角色为范围中心。", 360);
    /// <summary>
    /// Holds the checked monster names, compared ordinally. A name stays here even when the current
    /// survey lacks it, so a check survives list rebuilds and later surveys.
    /// </summary>
    private readonly HashSet<string> marks;
    /// <summary>
    /// Holds the checked skill ids in the order they were checked, since Add appends. That order is
    /// what the skill-order label shows and what Value exports.
    /// </summary>
    private readonly List<int> skillIds;
    private readonly Label skillOrder = Ui.Label("勾选技能以设置优先顺序。", 760);
    private readonly CheckedListBox skills = new() { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None };
    private readonly Func<V1199MonsterSurvey> scan;
    private MonsterGroup[] shownGroups = [];
    private SkillRow[] shownSkills = [];
    private Vec? center;
    private int centerMapId;
    private V1199MonsterSurvey? survey;
    /// <summary>
    /// Set while the lists are refilled from code, so any ItemCheck raised then does not write back
    /// into marks or skillIds.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Prevents overlapping scans. It is read and set on the UI thread before the await, so a
    /// second call returns at once.
    /// </summary>
    private bool scanning;
    private string? session;
    private int mapId;
    /// <summary>
    /// Holds an Environment.TickCount64 deadline. Zero makes the next ObserveBinding start a scan
    /// immediately.
    /// </summary>
    private long nextScan;

    // The caller owns the constructor function: a successful read is exact
    // and may be empty, while an absent result means the value was unknown.
    internal V1199MonsterPanel(
        V1199MonsterSettings settings,
        Func<V1199MonsterSurvey> scan,
        Func<V1199TargetInspection> inspectTarget)
    {
        Dock = DockStyle.Fill;
        this.scan = scan;
        marks = new(settings.Names, StringComparer.Ordinal);
        skillIds = [.. settings.SkillIds];
        center = settings.Center;
        centerMapId = settings.CenterMapId;
        radius = Ui.Number((decimal)settings.Radius, 1, 5000, 100, 1);
        mode = Ui.Combo(["全部怪物", "仅勾选", "排除勾选"], (int)settings.Mode, 140);
        radius.ValueChanged += (_, _) => UpdateRecommendation();
        mode.SelectedIndexChanged += (_, _) => UpdateRecommendation();
        groups.ItemCheck += (_, e) =>
        {
            // ItemCheck fires before the item's state changes, so e.NewValue decides whether the
            // name is added or removed.
            if (loading || groups.Items[e.Index] is not MonsterGroup group) return;
            if (e.NewValue == CheckState.Checked) marks.Add(group.Name);
            else marks.Remove(group.Name);
            UpdateRecommendation();
        };
        skills.ItemCheck += (_, args) =>
        {
            if (loading || skills.Items[args.Index] is not SkillRow row) return;
            if (args.NewValue == CheckState.Checked) skillIds.Add(row.Id);
            else skillIds.Remove(row.Id);
            UpdateRecommendation();
        };
        var refresh = Ui.Button("刷新周边", async () => await RefreshMonsters(), true);
        var inspect = Ui.Button("核对当前目标", () =>
            ControlText.Set(currentTarget, "本次核对 · " + inspectTarget().Describe()));
        var centerNow = Ui.Button("设当前位置为中心", () =>
        {
            var position = survey?.Position;
            // A fixed center needs a valid position and a positive map id from the last survey;
            // otherwise the button throws with a prompt message.
            if (position is null || !position.Valid || survey!.MapId <= 0)
                throw new InvalidOperationException("请先读取角色当前位置。");
            center = position;
            centerMapId = survey.MapId;
            UpdateRecommendation();
        });
        var clearCenter = Ui.Button("取消固定中心", () =>
        {
            // With no center, the range is measured from the character again, and map 0 matches no
            // survey map.
            center = null;
            centerMapId = 0;
            UpdateRecommendation();
        });
        normalAttack = Ui.Check("普通攻击", settings.NormalAttack);
        patrol = Ui.Check("无怪时范围内找怪", settings.Patrol);
        interval = Ui.Number(settings.IntervalMs, 300, 10000, 100);
        var options = Ui.Stack(
            Ui.Row(normalAttack, patrol, Ui.Label("操作间隔ms", 100), interval),
            Ui.Row(Ui.Label("范围", 52), radius, mode, refresh, inspect),
            Ui.Row(centerNow, clearCenter, centerLabel),
            Ui.Row(recommendation),
            Ui.Row(currentTarget),
            Ui.Row(nextAction),
            Ui.Row(skillOrder));
        options.Dock = DockStyle.Top;
        // The two target surfaces have fixed controls, so a grid preserves
        // equal ownership without another nested scrolling region.
        var picker = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
        };
        picker.ColumnStyles.Add(new(SizeType.Percent, 50));
        picker.ColumnStyles.Add(new(SizeType.Percent, 50));
        picker.RowStyles.Add(new(SizeType.Percent, 100));
        picker.Controls.Add(Sport.Card(groups, "周边怪物"), 0, 0);
        picker.Controls.Add(Sport.Card(skills, "角色已学技能"), 1, 0);
        foreach (Control item in picker.Controls) item.Dock = DockStyle.Fill;
        Controls.Add(picker);
        Controls.Add(options);
    }

    internal V1199MonsterSettings Value => new()
    {
        NormalAttack = normalAttack.Checked,
        Patrol = patrol.Checked,
        IntervalMs = (int)interval.Value,
        Radius = (double)radius.Value,
        Mode = (FilterMode)Math.Max(0, mode.SelectedIndex),
        Names = [.. marks.Order(StringComparer.Ordinal)],
        SkillIds = [.. skillIds],
        Center = center,
        CenterMapId = centerMapId,
    };

    internal void ObserveBinding(UiRoleSnapshot role)
    {
        // A disconnected role becomes a null session and map 0. Disconnecting therefore counts as
        // a change and clears the survey, and the null session blocks further scans.
        var roleSession = role.Connected ? role.Session : null;
        var roleMap = role.Connected ? role.MapId : 0;
        if (roleSession != session || roleMap != mapId)
        {
            session = roleSession;
            mapId = roleMap;
            nextScan = 0;
            SetSurvey(null);
        }

        // The task is not awaited; RefreshMonsters catches the listed exception types itself and
        // resets the survey.
        if (session is not null && Visible && Environment.TickCount64 >= nextScan)
            _ = RefreshMonsters();
    }

    private async Task RefreshMonsters()
    {
        if (scanning || session is null) return;
        // The binding is captured before the await, so a result that arrives after a session or
        // map change can be detected and dropped.
        var requestedSession = session;
        var requestedMap = mapId;
        scanning = true;
        // A full interest read is bounded, non-blocking work. The timer keeps
        // this panel current for as long as it remains visible.
        nextScan = Environment.TickCount64 + 1500;
        try
        {
            var observed = await Task.Run(scan);
            // If the panel was disposed, hidden or rebound during the scan, the result is dropped
            // and the existing survey is kept.
            if (IsDisposed || !Visible || requestedSession != session || requestedMap != mapId) return;
            // A survey stamped with a different session or map than the current binding is treated
            // as unknown.
            SetSurvey(observed?.Session == session && observed.MapId == mapId ? observed : null);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or Win32Exception or ArgumentException)
        {
            // Map data, dynamic objects and target state can be replaced while
            // the bound process is read. Treat an invalid sample as unknown
            // instead of leaving an unhandled UI-thread task behind.
            if (!IsDisposed && Visible && requestedSession == session && requestedMap == mapId)
                SetSurvey(null);
        }
        finally { scanning = false; }
    }

    private void SetSurvey(V1199MonsterSurvey? value)
    {
        var old = survey?.Selected;
        survey = value;
        // Actors are grouped by name. For example, three named A and one named B become [A · 3, B
        // · 1] in ordinal order; a null survey or monster list gives an empty array.
        var nextGroups = value?.Monsters?
            .GroupBy(actor => actor.Name)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new MonsterGroup(group.Key, group.Count()))
            .ToArray() ?? [];
        // Rebuilding a list for every process read would reset the user's
        // scroll position and focused row without changing the data.
        if (!shownGroups.SequenceEqual(nextGroups))
        {
            loading = true;
            try
            {
                groups.BeginUpdate();
                groups.Items.Clear();
                foreach (var group in nextGroups)
                    groups.Items.Add(group, marks.Contains(group.Name));
                shownGroups = nextGroups;
            }
            finally
            {
                groups.EndUpdate();
                loading = false;
            }
        }
        UpdateSkills();
        UpdateRecommendation();
        // The target text changes only when the selection differs from the previous survey or the
        // survey was cleared, so a manual inspection result stays until then.
        if (value?.Selected != old || value is null)
            ControlText.Set(currentTarget, value?.Selected.Describe() ?? "尚未核对当前目标。");
    }

    private void UpdateRecommendation()
    {
        // Value reads the live controls, so every call reflects the latest radius, mode, checks
        // and center.
        var settings = Value;
        ControlText.Set(
            centerLabel,
            settings.CenterFor(survey?.MapId ?? 0) is null ? "以当前角色为范围中心。" : "当前地图使用固定中心。");
        var orderedSkills = skillIds.Count == 0
            ? "勾选技能以设置优先顺序。"
            : "技能顺序 · " + string.Join(" → ", skillIds.Select(id => V1199MonsterPicker.SkillName(survey, id)));
        ControlText.Set(skillOrder, orderedSkills);
        var plan = V1199MonsterPicker.Build(survey, settings);
        // Wait and selection are separate facts: the first advances the same
        // live mode a squad follower uses, while the second waits for data.
        ControlText.Set(nextAction, V1199MonsterPicker.DescribeNext(survey, settings, plan));
        // Without a position or a monster list the data is unknown, which is kept separate from an
        // empty result.
        if (survey?.Position is null || survey.Monsters is null)
        {
            ControlText.Set(recommendation, "等待读取周边怪物。");
            return;
        }
        var best = plan.Preferred;
        if (best is null)
        {
            ControlText.Set(recommendation, "范围和名单内暂无符合条件的怪物。");
            return;
        }
        // The prefix says "keep" when the game's current target is already the preferred monster,
        // and "suggest" otherwise.
        var prefix = survey.Selected.Kind == V1199TargetKind.Monster && survey.Selected.Id == best.Id
            ? "保留当前怪物" : "建议目标";
        ControlText.Set(
            recommendation,
            $"{prefix} · {best.Name}  距离 {best.Position!.Distance(survey.Position):0.0}  ·  符合条件 {plan.Candidates.Length} 只");
    }

    private void UpdateSkills()
    {
        // Duplicate skill ids would make ToDictionary throw ArgumentException. During a scan,
        // RefreshMonsters catches that and clears the survey.
        var learned = (survey?.Skills ?? [])
            .ToDictionary(item => item.Id);
        // A configured skill may not be in the live table after another
        // character or equipment changes. Keep it visible for review rather
        // than silently treating an unread value as removed.
        var rows = learned.Keys.Union(skillIds)
            .Select(id =>
            {
                learned.TryGetValue(id, out var skill);
                return new SkillRow(
                    id,
                    V1199MonsterPicker.SkillName(survey, id),
                    skill?.Level ?? 0,
                    skill?.CooldownMs == 0);
            })
            .OrderBy(row => row.Name, StringComparer.Ordinal)
            .ThenBy(row => row.Id)
            .ToArray();
        // Record equality compares the values of each row, so an unchanged table keeps the scroll
        // position and the focused row.
        if (shownSkills.SequenceEqual(rows)) return;

        loading = true;
        skills.BeginUpdate();
        try
        {
            skills.Items.Clear();
            foreach (var row in rows)
                skills.Items.Add(row, skillIds.Contains(row.Id));
            shownSkills = rows;
        }
        finally { skills.EndUpdate(); loading = false; }
    }

    private sealed record MonsterGroup(string Name, int Count)
    {
        public override string ToString() => $"{Name}  ·  {Count} 只";
    }

    private sealed record SkillRow(int Id, string Name, int Level, bool Ready)
    {
        /// <summary>
        /// A level of zero or less marks an id that was not read from the live table, so it shows
        /// as pending instead of a level and a readiness state.
        /// </summary>
        public override string ToString() => Level <= 0
            ? $"{Name}  ·  待读取"
            : $"{Name}  ·  {Level} 级 · {(Ready ? "就绪" : "冷却")}";
    }
}
