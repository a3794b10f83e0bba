/*
 * Keeps the release service endpoint, channel name and two encoded public-key strings as
 * constants. Because they are const, each value is copied into every call site when that site is
 * compiled.
 */
namespace NewAssistant;

internal static class CloudReleaseSettings
{
    internal const string Endpoint = "https://assistant-pilot.example/";
    internal const string Channel = "pilot";
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsQAuuu7ybjvUmjKD+MDJfr8pm6XoV2F2kLnOJFHROTKceIHghT5BZpnUSKTuAPY2xAfHvI75FnFma4sjEB3DBQ==";
    internal const string LeasePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9L16Lb7EznB5PAHaBm3z-Em2_l0uaoGIvW2dlPm_p-7cYjYpRFpYkN8iL9CM1jTv2hxVKfFvgQiAUrbYkuAL2g";
}
