using System.Text;
using System.Text.RegularExpressions;

namespace GarvaDex;

internal enum BindingResult {
    Created,
    Unchanged,
    Removed,
    AlreadyAbsent,
    Conflict,
    Replaced
}

internal enum BindingState { Missing, Owned, Conflict }

internal sealed class BindingLogException(string message, BindingResult result) : IOException(message) {
    internal BindingResult Result { get; } = result;
}

internal static class PilotRegistration {
    internal const string LogName = "GarvaDex.log";
    /// <summary>
    /// Accepts a letter-led name of up to 64 characters, a dash, one to six dot-separated numeric
    /// parts, then ".cfgpath.txt", for example "Abc-10.17.cfgpath.txt".
    /// </summary>
    internal static bool IsEvidenceName(string name) => Regex.IsMatch(name,
        @"\A[A-Za-z][A-Za-z0-9]{0,63}-[0-9]{1,10}(\.[0-9]{1,10}){0,5}\.cfgpath\.txt\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Registers (or, with approvedForeign, replaces after a backup) or unregisters the CFG of one
    /// application directory. The evidence file, one CRLF-terminated line naming the CFG, is
    /// written before the CFG is created and dropped once it is gone. Each step is logged.
    /// </summary>
    internal static BindingResult Run(bool register, string applicationDirectory, string root, string state,
        string evidenceName, byte[]? approvedForeign) {
        if (!IsEvidenceName(evidenceName))
            throw new ArgumentException("Invalid binding evidence name: " + evidenceName);
        if (!GraphingsBinding.DirectoryPresent(state)) Directory.CreateDirectory(state);
        state = GraphingsBinding.CheckedDirectory(state);
        string cfg = GraphingsBinding.LocalPath(Path.Combine(applicationDirectory, GraphingsBinding.FileName));
        string evidence = Path.Combine(state, evidenceName);
        // A log that cannot be opened stops the run before anything changes.
        using FileStream log = OpenLog(state);
        bool existed = CheckFileIfPresent(evidence);
        BindingResult result;
        if (register) {
            Step(log, "WriteEvidence", evidence, () => {
                using (FileStream file = new(evidence, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    file.Write(Encoding.UTF8.GetBytes(cfg + "\r\n"));
                    file.Flush(true);
                }
                return "Written";
            });
            // Each backup gets a new name beside the evidence, e.g. "Abc-10.17-<guid>.bak".
            result = approvedForeign is null
                ? Step(log, "Register", cfg, () => GraphingsBinding.Register(applicationDirectory, root))
                : Step(log, "ReplaceForeign", cfg, () => GraphingsBinding.ReplaceForeign(applicationDirectory, root,
                    approvedForeign, Path.Combine(state, $"{evidenceName[..^".cfgpath.txt".Length]}-{Guid.NewGuid():N}.bak"),
                    backup => WriteLog(log, "Backup", backup, "Written")));
        } else
            result = Step(log, "Unregister", cfg, () => GraphingsBinding.Unregister(applicationDirectory, root));
        // Evidence this run created is taken back on a conflict; a removed or absent CFG drops it.
        if (register ? result == BindingResult.Conflict && !existed : result != BindingResult.Conflict && existed)
            Step(log, "DeleteEvidence", evidence, () => { File.Delete(evidence); return "Deleted"; });
        return result;
    }

    /// <summary>
    /// Logs the step's result, or its exception's message before rethrowing. A log failure after
    /// the CFG changed throws BindingLogException with that result.
    /// </summary>
    private static T Step<T>(FileStream log, string operation, string path, Func<T> action) {
        T result;
        try { result = action(); }
        catch (Exception ex) {
            WriteLog(log, operation, path, ex.Message);
            throw;
        }
        try { WriteLog(log, operation, path, result!.ToString()!); }
        catch (Exception ex) when (result is BindingResult changed
            && changed is BindingResult.Created or BindingResult.Removed or BindingResult.Replaced) {
            throw new BindingLogException("The CFG changed, but its log entry failed: " + ex.Message, changed);
        }
        return result;
    }

    /// <summary>
    /// Refuses a directory or reparse point at the log path before appending. The one-byte buffer
    /// sends each write straight to the file.
    /// </summary>
    private static FileStream OpenLog(string state) {
        string path = Path.Combine(state, LogName);
        CheckFileIfPresent(path);
        return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 1);
    }

    private static void WriteLog(FileStream log, string operation, string path, string result) {
        // CR and LF are replaced so every entry stays on one line.
        string line = $"{DateTimeOffset.UtcNow:O} | {operation} | {path} | {result.Replace('\r', ' ').Replace('\n', ' ')}";
        log.Write(Encoding.UTF8.GetBytes(line + Environment.NewLine));
        // Flushing to disk after each entry keeps earlier lines even if a later step fails.
        log.Flush(true);
    }

    /// <summary>
    /// Returns false when the file is absent and true for a plain file. Throws for a directory or
    /// reparse point.
    /// </summary>
    private static bool CheckFileIfPresent(string path) {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) {
            return false;
        }
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Unexpected state file type: " + path);
        return true;
    }
}
