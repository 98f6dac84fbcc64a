/*
 * Outcomes of checking a host family and version against the compatibility policy.
 */
namespace PrideLin.Compatibility;

public enum BentleyHostCompatibilityStatus {
    CompatibleGeneration,
    UnsupportedOlderVersion,
    UnverifiedNewerGeneration,
    UnknownVersion,
    UnsupportedHostFamily
}
