namespace NewAssistant;

/// <summary>The command names the script parser knows, their aliases and their states.</summary>
internal static class CommandRouter
{
    internal static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal);
    internal static bool IsRawPacketCommand(string name) => throw new NotImplementedException();
    internal static bool Known(string name) => throw new NotImplementedException();
    internal static bool Removed(string name) => throw new NotImplementedException();
    internal static bool Deferred(string name) => throw new NotImplementedException();
    internal static int Profession(string name) => throw new NotImplementedException();
    internal static int StateId(string name) => throw new NotImplementedException();
}

internal static class LegacySyntax
{
    internal static void ValidateBranches(ScriptDocument document) => throw new NotImplementedException();
}

internal static class LegacyExpressions
{
    internal static void Require(Snapshot state, string key) => throw new NotImplementedException();
    internal static bool Number(double left, string op, double right) => throw new NotImplementedException();
}

/// <summary>A manual UI step of a script: a key or button the player confirms.</summary>
internal sealed class LegacyUiStep
{
    internal bool AutomaticEscape { get; private set; }
    internal string Description { get; private set; } = "";
    internal static bool Recognizes(string name) => throw new NotImplementedException();
    internal static bool HasExpansion(string[] args) => throw new NotImplementedException();
    internal static LegacyUiStep Parse(string name, string[] args) => throw new NotImplementedException();
}

internal static class ReadableRecordingCounter
{
    internal static string Upgrade(string text) => throw new NotImplementedException();
    internal static string UniqueLabel(string text) => throw new NotImplementedException();
}
