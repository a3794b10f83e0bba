/*
 * Recognizes game client executables by their SHA-256 hex digest, comparing against a fixed set of
 * known digests without regard to letter case. One check answers whether a digest belongs to a
 * small group kept in a hash set. The broader check accepts a handful of individual digests plus
 * anything the group check accepts.
 */
using System;
using System.Collections.Generic;

namespace DragonLauncher;

internal static class AssistantClientCompatibility
{
    internal const string OriginalClientSha256 = "824391CA5D36E384616D146EDA37F974D7C9345ECC4ACEE39A390EC3EA446C30";
    internal const string Current4678ClientSha256 = "4D23901E2775CAD8FA39AE592433C81AD5BE07C57180AFF8FFE307E7C2F4A618";
    internal const string Alvenix4678Client20261125Sha256 = "AE5432CD9E4E5CB6974646330424EBCBA93F7B4C756D6CBFE21F59DD5B7CE0D0";
    internal const string Alvenix4678Client20261130Sha256 = "F7B04476913014089A301EF95EBCFA7C6AF51EEDA91B1F68CFBBFB03C08672CC";
    internal const string Selriren4678Client20261130Sha256 = "47DAA9122B2FF6D4D4476557A6C32A965FDF8D2928D4458CF1E8F7B9D02FA9AD";
    internal const string CosmeticNullFixClientSha256 = "E3ADB4FBCC7673FACB5740042359D003921E49FB24BA73AAA2C9DC77D265237C";
    internal const string PatchedClient20261005Sha256 = "8B1428D22A308C2CC054EDE596411BB1922DBB82634BF6C31DB4957092862DBF";
    internal const string CosmeticClient20261008Sha256 = "1607B1900A397078133B7805C93D46D132369F87B90436802FDF8C3C68D02FA0";
    internal const string Selriren20261025Sha256 = "915809808E9C0F5F82FE1FA52FD338F85C161196D371EF78BBC46150D23480DC";
    /// <summary>
    /// The case-insensitive comparer lets an upper- or lower-case hex digest match the upper-case
    /// constants.
    /// </summary>
    private static readonly HashSet<string> Alvenix4678Hashes = new(StringComparer.OrdinalIgnoreCase)
    {
        Current4678ClientSha256,
        Alvenix4678Client20261125Sha256,
        Alvenix4678Client20261130Sha256,
        Selriren4678Client20261130Sha256
    };

    /// <summary>
    /// True only for the four digests placed in the set above.
    /// </summary>
    internal static bool Is4678Hash(string hash)
        => Alvenix4678Hashes.Contains(hash);

    /// <summary>
    /// Every group member also counts as supported, so callers need only this check to accept any
    /// known client.
    /// </summary>
    internal static bool IsSupportedHash(string hash)
        => string.Equals(hash, OriginalClientSha256, StringComparison.OrdinalIgnoreCase)
            || string.Equals(hash, CosmeticNullFixClientSha256, StringComparison.OrdinalIgnoreCase)
            || string.Equals(hash, PatchedClient20261005Sha256, StringComparison.OrdinalIgnoreCase)
            || string.Equals(hash, CosmeticClient20261008Sha256, StringComparison.OrdinalIgnoreCase)
            || string.Equals(hash, Selriren20261025Sha256, StringComparison.OrdinalIgnoreCase)
            || string.Equals(hash, "9305E61F89C2F1D427771D6BBF58313F49C8A265C6CF79805BBCF07B7672BF10", StringComparison.OrdinalIgnoreCase)
            || Is4678Hash(hash);
}
