/*
 * Builds an inventory of Bentley installs from the 64-bit HKLM Installed_Products registry key and
 * records per-entry failures as text instead of throwing. Discover opens each subkey, reads its
 * string values, and hands them to CreateCandidate. CreateCandidate drops families that
 * ProductPolicy does not know. It also labels the program path, its config\appl directory and the
 * binding CFG file with state strings. SortDistinct then orders and de-duplicates the list, and
 * Errors travels alongside Products so a caller can tell a partial inventory from a complete one.
 */
using Microsoft.Win32;
using System.Runtime.CompilerServices;
namespace GarvaDex; internal sealed record BentleyProduct(string ProductName, string Version,
    string DisplayProductName, string ProgramPath,
    string ProductCode, string ApplicationDirectory, string DirectoryState, string BindingState);
internal sealed class BentleyDiscoveryResult
{
    /// <summary>
    /// Settable so Discover can replace the collected list with its sorted, de-duplicated copy.
    /// </summary>
    public List<BentleyProduct> Products { get; set; } = [];
    public List<string> Errors { get; } = [];
}
internal static class BentleyProductDiscovery
{
    internal const string InstalledProductsKey = @"SOFTWARE\Bentley\Installed_Products";
    internal static BentleyDiscoveryResult Discover()
    {
        var result = new BentleyDiscoveryResult();
        try
        {
            // The 64-bit view is forced so that a 32-bit process reads the same key rather than
            // the WOW6432Node redirect.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var installed = root.OpenSubKey(InstalledProductsKey, false);
            // An absent Installed_Products key means no products and no error.
            if (installed is null) return result;
            foreach (var name in installed.GetSubKeyNames())
            {
                // Each subkey has its own try, so one unreadable entry is logged and the rest are
                // still read.
                try
                {
                    using var key = installed.OpenSubKey(name, false);
                    // The subkey can vanish between GetSubKeyNames and OpenSubKey.
                    if (key is null)
                    {
                        result.Errors.Add($"{name}: Registry entry disappeared.");
                        continue;
                    }
                    // An empty ProductName falls back to the subkey name, e.g. a subkey
                    // "MicroStation" with no ProductName value yields family "MicroStation".
                    var product = CreateCandidate(
                        ReadString(key, "ProductName") is { Length: > 0 } productName
                        ? productName : name,
                        ReadString(key, "Version"),
                        ReadString(key, "DisplayProductName"),
                        ReadString(key, "ProgramPath"),
                        ReadString(key, "ProductCode"));
                    if (product is not null) result.Products.Add(product);
                }
                catch (Exception e)
                {
                    result.Errors.Add($"{name} [Registry64]: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            // Reached only when the root or the key listing fails; any products collected before
            // the failure are still kept and sorted.
            result.Errors.Add($"HKLM\\{InstalledProductsKey} [Registry64]: {e.Message}");
        }
        result.Products = SortDistinct(result.Products);
        return result;
    }
    /// <summary>
    /// Environment names are left unexpanded here; only the program path is expanded later. A
    /// missing value gives an empty string, and non-string values are converted to text and
    /// trimmed.
    /// </summary>
    private static string ReadString(RegistryKey key, string name)
    {
        var value = key.GetValue(name, null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        return Convert.ToString(value)?.Trim() ?? string.Empty;
    }
    /// <summary>
    /// Returns null only for unknown families; otherwise always returns a record, with the state
    /// labels saying how far path checking got.
    /// </summary>
    internal static BentleyProduct? CreateCandidate(string family, string version,
        string displayName, string rawPath, string code)
    {
        family = family.Trim();
        // Lets an executable name count as a family, e.g. "MicroStation.exe" becomes
        // "MicroStation".
        if (family.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            family = family[..^4];
        // Discover skips a null candidate without adding an error.
        if (!ProductPolicy.IsKnown(family)) return null;
        var programPath = string.Empty;
        var applicationDirectory = string.Empty;
        // Kept when the registry has no usable ProgramPath, along with empty path fields.
        var directoryState = "MissingProgramPath";
        var bindingState = "NotChecked";
        if (!string.IsNullOrWhiteSpace(rawPath))
        {
            // Whitespace is trimmed before quotes, so a value like "  \"%ProgramFiles%\\App\"  "
            // loses both and is then expanded.
            programPath = Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"'));
            // Remains the label for UNC, relative, non-letter or non-fixed-drive paths, which skip
            // the existence checks.
            directoryState = "UnverifiedPath";
            try
            {
                if (Path.IsPathFullyQualified(programPath) && programPath.Length >= 3 &&
                    char.IsAsciiLetter(programPath[0]) && programPath[1] == ':' &&
                    new DriveInfo(Path.GetPathRoot(programPath)!).DriveType == DriveType.Fixed)
                {
                    // GetFullPath collapses "." and ".." segments and the trailing separator is
                    // dropped, so equal folders give equal ProgramPath strings for SortDistinct.
                    programPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(programPath));
                    if (Directory.Exists(programPath))
                    {
                        applicationDirectory = Path.Combine(programPath, "config", "appl");
                        directoryState = Directory.Exists(applicationDirectory)
                            ? "ApplicationDirectoryPresent"
                            : "ApplicationDirectoryMissingOrInaccessible";
                        // The CFG file is only probed when config\appl exists; otherwise
                        // bindingState stays NotChecked.
                        if (directoryState == "ApplicationDirectoryPresent")
                        {
                            var cfg = Path.Combine(applicationDirectory,
                                GraphingsBinding.FileName);
                            try
                            {
                                // A directory bearing the CFG file name is reported separately,
                                // and a real file is only known to exist, not to belong to this
                                // tool.
                                bindingState =
                                    (File.GetAttributes(cfg) & FileAttributes.Directory) != 0
                                    ? "UnexpectedDirectory"
                                    : "PresentOwnershipNotChecked";
                            }
                            catch (FileNotFoundException) { bindingState = "NotFound"; }
                            catch (DirectoryNotFoundException) { bindingState = "NotChecked"; }
                            catch (Exception) { bindingState = "InaccessibleOrUnverified"; }
                        }
                    }
                    else
                    {
                        directoryState = "ProgramDirectoryMissingOrInaccessible";
                    }
                }
            }
            catch (Exception) { directoryState = "UnverifiedPath"; bindingState = "NotChecked"; }
        }
        // ProgramPath holds the expanded string even when it could not be verified.
        return new(family, version, displayName, programPath, code, applicationDirectory,
            directoryState, bindingState);
    }
    /// <summary>
    /// Sorts by name ascending and version descending using ordinal text comparison, so "10.9"
    /// sorts before "10.10" because '9' &gt; '1'. The first record per name|version|path|code key
    /// in that order is kept, case-insensitively; the state fields are not part of the key.
    /// </summary>
    internal static List<BentleyProduct> SortDistinct(IEnumerable<BentleyProduct> products)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return products.OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(p => p.Version, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.ProgramPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.ProductCode, StringComparer.OrdinalIgnoreCase)
            .Where(p => seen.Add(string.Join("|", p.ProductName, p.Version,
                p.ProgramPath, p.ProductCode)))
            .ToList();
    }
}
