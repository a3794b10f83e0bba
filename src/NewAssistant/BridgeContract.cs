/*
 * Shares two versioned name constants, a protocol and a resource.
 */
namespace NewAssistant;

internal static class BridgeContract
{
    internal const string Protocol = "SelviBex.Dispatch.v4";
    internal const string Resource = "SelviBex.NativeBridge.v4";
}
