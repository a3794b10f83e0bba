namespace NewAssistant;

/// <summary>
/// Keeps the program's actions off players. The client numbers units by their top bits: players
/// are positive, NPCs and monsters have only the top bit set, and ground matter has both. In the
/// drill the entity's Kind decides.
/// </summary>
internal static class PvePolicy
{
    private const int TopBits = unchecked((int)0xC000_0000);
    private const int NpcBit = unchecked((int)0x8000_0000);

    internal static bool NativePlayer(int id) => id > 0;
    internal static bool NativeNpc(int id) => (id & TopBits) == NpcBit;

    /// <summary>Whether id is another player; the role itself and no target (0) are not.</summary>
    internal static bool Player(Snapshot state, int id, bool replay)
    {
        if (id == 0 || id == state.RoleId) return false;
        var entity = state.Entities.FirstOrDefault(e => e.Id == id);
        return replay ? entity?.Kind == "玩家" : NativePlayer(id) || entity?.Kind == "玩家";
    }

    /// <summary>Null when the action may run; otherwise the refusal. Clearing the target (Select 0) is always allowed.</summary>
    internal static ActionResult? Check(GameAction action, Snapshot state, bool replay)
    {
        int index = action.Kind switch { "Select" or "Attack" or "Hello" or "Pickup" => 0, "Cast" or "Genie" => 1, _ => -1 };
        if (index < 0 || action.Args.Length <= index || !int.TryParse(action.Args[index], out var target)) return null;
        return Player(state, target, replay)
            ? new ActionResult(ResultCode.Rejected, "防误伤：不对玩家执行 " + action.Kind + (action.Origin.Length > 0 ? "（" + action.Origin + "）" : ""))
            : null;
    }
}
