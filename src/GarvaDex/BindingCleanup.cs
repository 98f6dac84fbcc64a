/*
 * Removes the graphings CFG binding from every config\appl directory the tool may have written to.
 * These come from evidence files in the state directory plus each discovered product's program
 * path. It refuses to start if the inventory has errors, a product path fails normalization, or a
 * legacy evidence location outside that set still holds anything other than Missing. Work runs in
 * three passes: inspect all and stop at the first conflict before touching files, unregister each
 * present directory, then re-inspect to prove all are Missing. The result is Removed if any file
 * was removed, AlreadyAbsent otherwise, or Conflict naming the CFG on standard error.
 */
namespace GarvaDex; internal static class BindingCleanup
{
    private static readonly System.Text.UTF8Encoding EvidenceEncoding =
        new(false, true);
    internal static BindingResult UnregisterAll(
        BentleyDiscoveryResult inventory, string root, string stateDirectory,
        string? legacyDirectory = null)
    {
        if (inventory.Errors.Count != 0)
            throw new IOException(string.Join(Environment.NewLine, inventory.Errors));
        var locations = new SortedSet<string>(
            ReadLocations(stateDirectory), StringComparer.OrdinalIgnoreCase);
        foreach (var product in inventory.Products)
        {
            try
            {
                locations.Add(Path.Combine(GraphingsBinding.LocalPath(
                    product.ProgramPath), "config", "appl"));
            }
            catch (ArgumentException e)
            {
                throw new IOException(
                    $"Unverified Bentley path for {product.ProductName}@{product.Version}.",
                    e);
            }
        }
        if (legacyDirectory is not null)
        {
            foreach (var location in ReadLocations(legacyDirectory))
            {
                if (!locations.Contains(location) &&
                    Inspect(location, root) is not BindingState.Missing)
                {
                    throw new IOException(
                        "Confirm this legacy Bentley path before uninstalling: " +
                        location);
                }
            }
        }
        foreach (var location in locations)
        {
            if (Inspect(location, root) == BindingState.Conflict)
                return Conflict(location);
        }
        var removed = false;
        foreach (var location in locations)
        {
            if (!GraphingsBinding.DirectoryPresent(location)) continue;
            var result = GraphingsBinding.Unregister(location, root);
            if (result == BindingResult.Conflict) return Conflict(location);
            Console.WriteLine($"{result}: {Path.Combine(location, GraphingsBinding.FileName)}");
            removed |= result == BindingResult.Removed;
        }
        foreach (var location in locations)
            if (Inspect(location, root) != BindingState.Missing) return Conflict(location);
        return removed ? BindingResult.Removed : BindingResult.AlreadyAbsent;
    }
    private static BindingResult Conflict(string directory)
    {
        Console.Error.WriteLine("Conflicting binding: " +
            Path.Combine(directory, GraphingsBinding.FileName));
        return BindingResult.Conflict;
    }
    private static BindingState Inspect(string directory, string root)
    {
        return !GraphingsBinding.DirectoryPresent(directory)
            ? BindingState.Missing : GraphingsBinding.Inspect(directory, root);
    }
    private static IEnumerable<string> ReadLocations(string stateDirectory)
    {
        if (!GraphingsBinding.DirectoryPresent(stateDirectory)) yield break;
        foreach (var file in Directory.EnumerateFiles(stateDirectory, "*.cfgpath.txt"))
        {
            if (!PilotRegistration.IsEvidenceName(Path.GetFileName(file)) ||
                (File.GetAttributes(file) &
                 (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Invalid binding evidence file: " + file);
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            if (stream.Length > 128 * 1024)
                throw new IOException("Binding evidence is too large: " + file);
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            var text = EvidenceEncoding.GetString(bytes);
            if (!text.EndsWith("\r\n", StringComparison.Ordinal))
                throw new IOException("Expected one path in binding evidence: " + file);
            var rawPath = text[..^2];
            var normalized = GraphingsBinding.LocalPath(rawPath);
            var parent = Path.GetDirectoryName(normalized);
            if (!string.Equals(text, normalized + "\r\n", StringComparison.OrdinalIgnoreCase) ||
                parent is null || !parent.EndsWith(@"\config\appl",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(normalized), GraphingsBinding.FileName,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unexpected CFG path in binding evidence: " + file);
            yield return parent;
        }
    }
}
