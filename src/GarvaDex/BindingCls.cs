using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using IOPath = System.IO.Path;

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
    /// Refuses a directory or reparse point at the log path before appending. The one-byte buffer
    /// sends each write straight to the file.
    /// </summary>
    private static FileStream OpenLog(string state) {
        string path = IOPath.Combine(state, LogName);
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
