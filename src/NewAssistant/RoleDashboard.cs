/*
 * Shows the bound role's name, map, position, health, mana and target in five stacked labels,
 * rewritten on each Display call from a UiRoleSnapshot.
 */
namespace NewAssistant;

/// <summary>The bound role at a glance, fed by SessionRuntime.ReadRoleForUi.</summary>
internal sealed class RoleDashboard : UserControl
{
    private readonly Label name = Big(), place = Small(), health = Small(), mana = Small(), target = Small();

    internal RoleDashboard()
    {
        BackColor = Sport.Dark; Height = 150; Padding = new Padding(18, 12, 18, 12);
        // Top-docked controls stack in reverse of the add order, so adding them back to front puts
        // name at the top and target at the bottom.
        foreach (var label in new[] { target, mana, health, place, name }) Controls.Add(label);
        Display(UiRoleSnapshot.Empty);
    }

    private static Label Big() => new() { Dock = DockStyle.Top, Height = 40, Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold), ForeColor = Sport.Lime };
    private static Label Small() => new() { Dock = DockStyle.Top, Height = 24, Font = Sport.Body, ForeColor = Color.White };

    internal void Display(UiRoleSnapshot role)
    {
        // Without a connection, the three stat labels are blanked rather than keeping stale
        // values.
        if (!role.Connected)
        {
            ControlText.Set(name, "未读取角色"); ControlText.Set(place, "绑定角色或离线演练后显示");
            ControlText.Set(health, ""); ControlText.Set(mana, ""); ControlText.Set(target, "");
            return;
        }
        ControlText.Set(name, $"{role.Name}  ·  ID {role.RoleId}");
        // The map name falls back to the numeric MapId when it is empty.
        ControlText.Set(place, $"地图 {(role.MapName.Length > 0 ? role.MapName : role.MapId.ToString())}  ·  坐标 {role.Position}");
        ControlText.Set(health, $"生命 {role.Hp} / {role.MaxHp}");
        // Mana shows a placeholder until MpKnown is set, and the chi part is appended only when
        // ChiKnown.
        ControlText.Set(mana, (role.MpKnown ? $"真气 {role.Mp} / {role.MaxMp}" : "真气 待读取") + (role.ChiKnown ? $"  ·  元气 {role.Chi}" : ""));
        // TargetId 0 means there is no target.
        ControlText.Set(target, role.TargetId == 0 ? "当前没有目标" : "当前目标 " + role.TargetId);
    }
}
