namespace NewAssistant;

/// <summary>Keeps the program's actions off players.</summary>
internal static class PvePolicy
{
    internal static ActionResult? Check(GameAction action, Snapshot state, bool replay) => throw new NotImplementedException();
    internal static bool Player(Snapshot state, int id, bool replay) => throw new NotImplementedException();
    internal static bool NativeNpc(int id) => throw new NotImplementedException();
    internal static bool NativePlayer(int id) => throw new NotImplementedException();
}
