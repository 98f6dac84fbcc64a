/*
 * Accepts a target only if its version is one to four dot-separated numbers and the compatibility
 * library rates it compatible or older, then builds the name of its evidence file.
 */
using System.Text.RegularExpressions;
using PrideLin.Compatibility;

namespace GarvaDex;

internal static class ProductPolicy {
    internal static bool IsKnown(string family) => BentleyHostCompatibility.IsKnownHostFamily(family);
    /// <summary>
    /// The parse rejects what the regex admits but an int cannot hold, such as the ten-digit
    /// 9999999999.
    /// </summary>
    internal static bool IsVersionIdentifier(string version) =>
        Regex.IsMatch(version, @"\A[0-9]{1,10}(\.[0-9]{1,10}){0,3}\z")
        && (version.Contains('.') ? Version.TryParse(version, out _) : int.TryParse(version, out _));

    internal static bool IsAllowed(string family, string version) {
        if (!IsVersionIdentifier(version))
            return false;
        BentleyHostCompatibilityStatus status = BentleyHostCompatibility.Evaluate(family, version).Status;
        // Unverified newer, unknown and other-family results are refused.
        return status is BentleyHostCompatibilityStatus.CompatibleGeneration or BentleyHostCompatibilityStatus.UnsupportedOlderVersion;
    }

    internal static string EvidenceName(string family, string version) {
        if (!IsAllowed(family, version))
            throw new ArgumentException("Target is outside the Bentley compatibility policy.");
        return BentleyHostCompatibility.Evaluate(family, version).ProductFamily + "-" + version + ".cfgpath.txt";
    }
}
