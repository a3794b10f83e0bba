namespace NewAssistant;

/// <summary>The bound role at a glance, fed by SessionRuntime.ReadRoleForUi.</summary>
internal sealed class RoleDashboard : UserControl
{
}
