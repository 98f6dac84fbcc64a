/*
 * Maintains one config file, graphings_std_app.cfg, in a Bentley product's application directory
 * so that it defines GRAPHINGS_STD_ROOT and includes a register file from the content root.
 * GraphingsBinding checks that paths are on a local fixed drive and contain no reparse points, and
 * builds the exact expected bytes. It classifies an existing file as Missing, Owned or Conflict by
 * comparing normalized text, and creates, replaces or deletes the file through temp files with a
 * second check before committing. InstallerBinding is a console entry that parses family@version
 * targets and registers each one through LiveBinding. LiveBinding combines policy, elevation and
 * fresh product discovery before handing off to PilotRegistration. Localization chooses the UI
 * culture from the registry and serves resource strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Resources;
using System.Globalization;
namespace GarvaDex;

/// <summary>
/// Link label that draws a 14-unit icon in its left padding, either a book outline or a circle with
/// a dot and a stroke. A click on that icon counts as a click on the first link.
/// </summary>
internal sealed class HelpLinkLabel : LinkLabel
{
    private readonly bool book;
    /// <summary>
    /// The 18-pixel left padding leaves room for the icon plus a gap. OnPaint draws into this space
    /// and OnMouseClick treats clicks in it as link clicks.
    /// </summary>
    internal HelpLinkLabel(bool book = false) { this.book = book; AutoSize = true; Anchor = AnchorStyles.Left; Margin = new Padding(0, 0, 16, 0);
        Padding = new Padding(18, 0, 0, 0); ActiveLinkColor = VisitedLinkColor = LinkColor = SystemColors.HotTrack; LinkBehavior = LinkBehavior.HoverUnderline; Cursor = Cursors.Hand; }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Mono's LinkLabel leaves the clip at the link text, which would hide the icon.
        using (Region clip = e.Graphics.Clip) { base.OnPaint(e); e.Graphics.Clip = clip; }
        // Saving the state lets Restore undo the transforms and smoothing below, so the label's
        // later painting is not drawn shifted or scaled.
        Graphics graphics = e.Graphics; GraphicsState original = graphics.Save();
        // The icon is designed at 96 DPI. At 144 DPI the scale is 1.5, so the 14-unit icon becomes
        // 21 pixels.
        float scale = MainWindowSize.DeviceDpi(this) / 96f;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Centers the scaled icon vertically. With Height 24 and scale 1.5 the offset is (24 - 21)
        // / 2 = 1.5. The translate comes before the scale, so this offset is in device pixels
        // while the drawing coordinates below stay in 96-DPI units.
        graphics.TranslateTransform(0, (Height - 14 * scale) / 2);
        graphics.ScaleTransform(scale, scale);
        // A disabled label draws its icon in GrayText, so it looks the same as the greyed link
        // text.
        Color color = Enabled ? LinkColor : SystemColors.GrayText;
        using Pen pen = new(color, 1.15f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The book is a ten-point outline whose spine runs from 3.5 to 12.5 at x = 7. In the other
        // icon, the tiny 4.5 to 4.6 line together with round caps makes a dot above the vertical
        // stroke.
        if (book)
        {
            graphics.DrawPolygon(pen, [new PointF(7, 3.5f), new(4, 2), new(1, 2), new(1, 11), new(4, 11), new(7, 12.5f), new(10, 11), new(13, 11), new(13, 2), new(10, 2)]);
            graphics.DrawLine(pen, 7, 3.5f, 7, 12.5f);
        }
        else { graphics.DrawEllipse(pen, 1, 1, 12, 12); graphics.DrawLine(pen, 7, 4.5f, 7, 4.6f); graphics.DrawLine(pen, 7, 6.7f, 7, 9.8f); }
        graphics.Restore(original);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // The padding lies outside the link text, so the base class raises no link click there.
        // This forwards left-button clicks left of Padding.Left as a click on Links[0], and does
        // nothing when there are no links.
        if (e.Button == MouseButtons.Left && e.X < Padding.Left && Links.Count > 0)
            OnLinkClicked(new LinkLabelLinkClickedEventArgs(Links[0], e.Button));
    }
}

internal static class GraphingsBinding
{
    /// <summary>
    /// Name of the binding file inside each application directory. Inspect, CaptureForeign,
    /// Register, ReplaceForeign and Unregister all act on this file.
    /// </summary>
    internal const string FileName = "graphings_std_app.cfg";
    /// <summary>
    /// Paths relative to the content root. ValidatePayload requires every entry to exist as an
    /// ordinary file; VerifyInstalledFilesAvailable only requires the ones that exist to be
    /// openable.
    /// </summary>
    internal static readonly string[] PayloadFiles =
    [
        "GraphingsSTD_Register.cfg",
        "GraphingsSTD.cfg",
        "Cell/STN013411.cel",
        "Cell/STN013411_plus.cel",
        "Symb/STN013411.rsc",
        "Symb/STN013411_plus.rsc"
    ];

    /// <summary>
    /// Size cap for reading the binding file. Larger files count as Conflict in Inspect and are
    /// never captured by CaptureForeign.
    /// </summary>
    private const int MaxCfgBytes = 64 * 1024;

    /// <summary>
    /// Accepts only drive-letter paths such as C:\Data\. It rejects relative and UNC forms, text
    /// containing % or $, and drives that are not fixed. It returns the canonical full path without
    /// a trailing separator, so C:\Data\ becomes C:\Data while a bare root such as C:\ stays C:\.
    /// </summary>
    internal static string LocalPath(string path)
    {
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':'
            || !Path.IsPathFullyQualified(path) || path.Contains('%') || path.Contains('$'))
            throw new ArgumentException("Expected an explicit local drive path.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = new DriveInfo(Path.GetPathRoot(full)!);
        if (root.DriveType != DriveType.Fixed)
            throw new ArgumentException("Expected a fixed local drive.");
        return full;
    }

    internal static byte[] ExpectedBytes(string root)
    {
        // Switches to forward slashes with exactly one trailing slash, so
        // $(GRAPHINGS_STD_ROOT)GraphingsSTD_Register.cfg joins into a full path. For example,
        // C:\Program Files\X\Content becomes C:/Program Files/X/Content/.
        root = LocalPath(root).Replace('\\', '/').TrimEnd('/') + '/';
        // Skip(2) passes over the drive letter and colon that LocalPath has already checked. Any
        // other character outside this list, such as # or =, throws before it can reach the CFG
        // text.
        if (root.Skip(2).Any(c => !char.IsAsciiLetterOrDigit(c)
            && c is not '_' and not '.' and not '-' and not ' ' and not '(' and not ')' and not '/'))
            throw new ArgumentException("Content root contains unsupported CFG path characters.");
        // These bytes are both what gets written and the reference for ownership. Any change to
        // this text changes which existing files Normalize treats as Owned.
        return Encoding.ASCII.GetBytes(
            "# GRAPHINGS STD by DORBELIA\r\n"
            + "# Managed by GarvaDex 1.0; template 1\r\n\r\n"
            + $"GRAPHINGS_STD_ROOT = {root}\r\n\r\n"
            + "%include $(GRAPHINGS_STD_ROOT)GraphingsSTD_Register.cfg\r\n");
    }

    /// <summary>
    /// Throws when the path is a reparse point or its directory flag differs from what is expected.
    /// A missing path lets the not-found exception from GetAttributes propagate.
    /// </summary>
    private static FileAttributes CheckOrdinary(string path, bool directory)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0
            || ((attributes & FileAttributes.Directory) != 0) != directory)
            throw new IOException("Unexpected file type or reparse point: " + path);
        return attributes;
    }

    /// <summary>
    /// Walks from the directory up to the drive root, so a junction or symbolic link at any level
    /// throws, not only one at the final directory.
    /// </summary>
    internal static string CheckedDirectory(string path)
    {
        string directory = LocalPath(path);
        for (DirectoryInfo? current = new(directory); current is not null; current = current.Parent)
            CheckOrdinary(current.FullName, true);
        return directory;
    }

    /// <summary>
    /// Recurses to the root first and then checks each level on the way back down. A missing level
    /// at any depth returns false, but a reparse point or a file where a directory is expected
    /// still throws.
    /// </summary>
    internal static bool DirectoryPresent(string path)
    {
        string directory = LocalPath(path);
        DirectoryInfo info = new(directory);
        DirectoryInfo? parent = info.Parent;
        if (parent is not null && !DirectoryPresent(parent.FullName)) return false;
        try { CheckOrdinary(info.FullName, true); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        return true;
    }

    /// <summary>
    /// Throws unless the content root and its Cell and Symb subdirectories are ordinary directories
    /// and every payload file exists as an ordinary file.
    /// </summary>
    internal static void ValidatePayload(string root)
    {
        string directory = CheckedDirectory(root);
        // Called only for its character check; the returned bytes are discarded.
        ExpectedBytes(directory);
        foreach (string name in new[] { "Cell", "Symb" })
            _ = CheckedDirectory(Path.Combine(directory, name));
        foreach (string name in PayloadFiles)
            CheckOrdinary(Path.Combine(directory, name), false);
    }

    /// <summary>
    /// Canonical text used for comparison. It returns null for bytes outside printable ASCII other
    /// than tab, LF and CR, and for a CR without a following LF. Each line is trimmed, blank lines
    /// are dropped and LF endings are used. For example, GRAPHINGS_STD_ROOT = C:/X/ followed by
    /// CRLF becomes GRAPHINGS_STD_ROOT=C:/X/ followed by LF. Case and comment lines are kept
    /// exactly.
    /// </summary>
    private static string? Normalize(byte[] bytes)
    {
        if (bytes.Any(b => b != 9 && b != 10 && b != 13 && (b < 32 || b > 126))) return null;
        string text = Encoding.ASCII.GetString(bytes).Replace("\r\n", "\n");
        // Once every CRLF has been replaced, any remaining CR is a lone CR. That makes the file
        // unnormalizable, so it is a Conflict.
        if (text.Contains('\r')) return null;
        StringBuilder lines = new();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim(' ', '\t');
            if (line.Length == 0) continue;
            int equal = line.IndexOf('=');
            // Only the GRAPHINGS_STD_ROOT assignment has the spaces and tabs around = removed.
            // Other lines keep their inner spacing.
            if (equal >= 0 && line[..equal].TrimEnd(' ', '\t') == "GRAPHINGS_STD_ROOT")
                line = "GRAPHINGS_STD_ROOT=" + line[(equal + 1)..].TrimStart(' ', '\t');
            lines.Append(line).Append('\n');
        }
        return lines.ToString();
    }

    /// <summary>
    /// ExpectedBytes runs first, so a bad root throws before the file is touched. A missing
    /// application directory also throws, from CheckedDirectory.
    /// </summary>
    internal static BindingState Inspect(string applicationDirectory, string root)
    {
        byte[] expected = ExpectedBytes(root);
        string directory = CheckedDirectory(applicationDirectory);
        string path = Path.Combine(directory, FileName);
        FileAttributes attributes;
        // Only FileNotFoundException means Missing. Access errors and other I/O errors propagate
        // to the caller.
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return BindingState.Missing; }
        // A directory or reparse point with the file's name is never followed. It is reported as
        // Conflict.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            return BindingState.Conflict;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = stream.Length;
        if (length > MaxCfgBytes) return BindingState.Conflict;
        // The cast is safe because the length was just capped at 64 KiB.
        byte[] bytes = new byte[(int)length];
        // ReadExactly throws instead of returning a short buffer if the file shrinks while it is
        // being read.
        stream.ReadExactly(bytes);
        string? actual = Normalize(bytes);
        return actual is not null && string.Equals(actual, Normalize(expected), StringComparison.Ordinal)
            ? BindingState.Owned : BindingState.Conflict;
    }

    /// <summary>
    /// Returns the raw bytes only for an ordinary file within the cap whose normalized text differs
    /// from the owned text, including text that cannot be normalized. It returns null when the file
    /// is missing, is a directory or reparse point, is too large, or is already owned.
    /// </summary>
    internal static byte[]? CaptureForeign(string applicationDirectory, string root)
    {
        byte[] expected = ExpectedBytes(root);
        string directory = CheckedDirectory(applicationDirectory);
        string path = Path.Combine(directory, FileName);
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return null;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = stream.Length;
        if (length > MaxCfgBytes) return null;
        byte[] bytes = new byte[(int)length];
        stream.ReadExactly(bytes);
        string? text = Normalize(bytes);
        return text is not null && string.Equals(text, Normalize(expected), StringComparison.Ordinal)
            ? null : bytes;
    }

    /// <summary>
    /// True only when the current foreign file is byte-for-byte the same as the bytes the caller
    /// approved. ReplaceForeign checks this before and after preparing the new file.
    /// </summary>
    internal static bool MatchesForeign(string appl, string root, byte[] approved)
    {
        byte[]? actual = CaptureForeign(appl, root);
        return actual is not null && actual.SequenceEqual(approved);
    }

    /// <summary>
    /// Replaces a foreign file the caller has approved. It validates the payload and directories,
    /// writes the approved bytes to a new .bak file and reports that path. It then writes the owned
    /// bytes to a temp file, checks the approval again, and swaps the temp file in. If the file
    /// changes at either check the result is Conflict, and any backup already written is left in
    /// place.
    /// </summary>
    internal static BindingResult ReplaceForeign(string applicationDirectory, string root,
        byte[] approved, string backupPath, Action<string> backupReady)
    {
        ValidatePayload(root);
        string directory = CheckedDirectory(applicationDirectory);
        string path = Path.Combine(directory, FileName);
        string backup = LocalPath(backupPath);
        // The backup's directory must exist with no reparse points and must differ from the
        // application directory, compared case-insensitively.
        if (string.Equals(CheckedDirectory(Path.GetDirectoryName(backup)!), directory, StringComparison.OrdinalIgnoreCase)
            || !backup.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Backup must be a .bak file outside the application directory.");
        if (!MatchesForeign(directory, root, approved)) return BindingResult.Conflict;
        // CreateNew throws if the backup already exists, so an earlier backup is never
        // overwritten. Flush(true) pushes the data to disk before the original file can be
        // changed.
        using (FileStream backupFile = new(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            backupFile.Write(approved);
            backupFile.Flush(true);
        }
        // Called once the backup is durable and before the binding file is changed, so the caller
        // can record the backup location first.
        backupReady(backup);
        // The temp file goes in the same directory so File.Replace stays on one volume. The GUID
        // name cannot collide with the binding file.
        string temp = Path.Combine(directory, ".graphings-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Tracks whether the temp file exists, so finally removes it after a Conflict or an
        // exception. It is cleared once Replace has consumed the file.
        bool created = false;
        try
        {
            using (FileStream target = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                target.Write(ExpectedBytes(root));
                target.Flush(true);
            }
            if (!MatchesForeign(directory, root, approved)) return BindingResult.Conflict;
            // No backup name is passed because the approved bytes were already saved above.
            File.Replace(temp, path, null);
            created = false;
            return BindingResult.Replaced;
        }
        finally { if (created) File.Delete(temp); }
    }

    /// <summary>
    /// Writes the file only when it is Missing; Owned returns Unchanged and Conflict leaves the
    /// file alone. The content is staged in a temp file and the state is inspected again just
    /// before the move.
    /// </summary>
    internal static BindingResult Register(string applicationDirectory, string root)
    {
        ValidatePayload(root);
        string directory = CheckedDirectory(applicationDirectory);
        string path = Path.Combine(directory, FileName);
        BindingState current = Inspect(directory, root);
        if (current == BindingState.Owned) return BindingResult.Unchanged;
        if (current == BindingState.Conflict) return BindingResult.Conflict;
        string temp = Path.Combine(directory, ".graphings-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool created = false;
        try
        {
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                output.Write(ExpectedBytes(root));
                output.Flush(true);
            }
            if ((current = Inspect(directory, root)) == BindingState.Owned) return BindingResult.Unchanged;
            if (current == BindingState.Conflict) return BindingResult.Conflict;
            // File.Move does not overwrite, so a file that appears after the second inspection
            // makes this throw instead of replacing it.
            File.Move(temp, path);
            created = false;
            return BindingResult.Created;
        }
        finally { if (created) File.Delete(temp); }
    }

    /// <summary>
    /// Deletes the file only when it is Owned. Unlike Register, it does not require the payload
    /// files to exist, so a binding can be removed after the content is gone.
    /// </summary>
    internal static BindingResult Unregister(string applicationDirectory, string root)
    {
        string directory = CheckedDirectory(applicationDirectory);
        string path = Path.Combine(directory, FileName);
        BindingState current = Inspect(directory, root);
        if (current == BindingState.Missing) return BindingResult.AlreadyAbsent;
        if (current == BindingState.Conflict) return BindingResult.Conflict;
        File.Delete(path);
        return BindingResult.Removed;
    }
}

internal static class InstallerBinding
{
    /// <summary>
    /// Accepts none, meaning an empty list, or comma-separated family@version entries. The family
    /// is a letter followed by up to 63 letters or digits, and ProductPolicy checks the version.
    /// Any entry without exactly one @ throws, and so does an empty string, which splits into one
    /// empty entry. Entries that differ only in case count as duplicates.
    /// </summary>
    internal static string[] ParseTargets(string value)
    {
        if (value == "none") return [];
        string[] targets = value.Split(',');
        if (targets.Any(target =>
        {
            string[] parts = target.Split('@');
            return parts.Length != 2 || !Regex.IsMatch(parts[0], "\\A[A-Za-z][A-Za-z0-9]{0,63}\\z")
                || !ProductPolicy.IsVersionIdentifier(parts[1]);
        }) || targets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Length)
            throw new ArgumentException("Expected a comma-separated list of distinct family@version targets, or none.");
        return targets;
    }

    /// <summary>
    /// Carries the conflicting target out of SelectTargets, so Run reports it with the same message
    /// and exit code as a Conflict result.
    /// </summary>
    private sealed class BindingConflictException(BentleyProduct target) : Exception
    {
        internal BentleyProduct Target { get; } = target;
    }

    /// <summary>
    /// Exit codes: 0 for success, 1 for argument errors, 2 for a conflicting CFG, and 3 for
    /// anything else, including failed elevation and running applications. When register is false,
    /// this method only checks that installed files are not in use and changes no bindings.
    /// </summary>
    internal static int Run(bool register, string targetList)
    {
        try
        {
            LiveBinding.AuthorizeMachine();
            string[] requested = ParseTargets(targetList);
            RequireClosedApplications();
            if (!register) { VerifyInstalledFilesAvailable(); return 0; }
            // Every target is resolved and inspected before any is changed, so a known conflict
            // stops the run with nothing written. A Conflict returned during the loop stops there,
            // and earlier targets stay registered.
            var targets = SelectTargets(requested);
            foreach (var target in targets)
            {
                BindingResult result = LiveBinding.Mutate(true, target, LiveBinding.ContentRoot);
                Console.WriteLine($"{target.DisplayProductName}: {result}");
                if (result == BindingResult.Conflict) return Conflict(target);
            }
            return 0;
        }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 1; }
        catch (BindingConflictException ex) { return Conflict(ex.Target); }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 3; }
    }

    /// <summary>
    /// One discovery result is shared by all requests. Each entry is authorized, must match exactly
    /// one product, and throws if its binding file is already in conflict.
    /// </summary>
    private static IReadOnlyList<BentleyProduct> SelectTargets(string[] requested)
    {
        if (requested.Length == 0) return [];
        BentleyDiscoveryResult discovery = BentleyProductDiscovery.Discover();
        List<BentleyProduct> selected = [];
        foreach (string request in requested)
        {
            string[] parts = request.Split('@');
            // Indexing parts[1] is safe because ParseTargets already required exactly one @ in
            // each entry.
            LiveBinding.Authorize(parts[0], parts[1], LiveBinding.ContentRoot);
            BentleyProduct target = LiveBinding.Select(discovery, parts[0], parts[1], true);
            if (LiveBinding.Inspect(target, LiveBinding.ContentRoot) == BindingState.Conflict)
                throw new BindingConflictException(target);
            selected.Add(target);
        }
        return selected;
    }

    private static int Conflict(BentleyProduct target)
    {
        Console.Error.WriteLine("Conflicting CFG: " + Path.Combine(target.ApplicationDirectory, GraphingsBinding.FileName));
        return 2;
    }

    /// <summary>
    /// Throws if any other process has a name known to ProductPolicy or one of the listed names.
    /// The current process is skipped so it does not block itself, but a second instance of the
    /// tool does. Each Process object is disposed.
    /// </summary>
    private static void RequireClosedApplications()
    {
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId) continue;
                string name = process.ProcessName;
                if (ProductPolicy.IsKnown(name)
                    || name.Equals("ustation", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("BentleyMap", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("GarvaDex", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("GarvaDex.Gui", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Close the running application before continuing: " + name);
            }
        }
    }

    /// <summary>
    /// The application files are checked only when the tool runs from somewhere other than the
    /// install directory, the parent of the content root. The payload files are always checked.
    /// </summary>
    private static void VerifyInstalledFilesAvailable()
    {
        string contentRoot = LiveBinding.ContentRoot;
        string? installDirectory = Path.GetDirectoryName(contentRoot);
        if (!string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), installDirectory,
            StringComparison.OrdinalIgnoreCase))
        {
            string[] appFiles =
            [
                "GarvaDex.exe", "GarvaDex.Gui.exe",
                "GarvaDex.dll", "GarvaDex.deps.json",
                "GarvaDex.runtimeconfig.json",
                "cs/GarvaDex.resources.dll", "sk/GarvaDex.resources.dll"
            ];
            foreach (string name in appFiles) VerifyFile(Path.Combine(installDirectory!, name));
        }
        foreach (string name in GraphingsBinding.PayloadFiles)
            VerifyFile(Path.Combine(contentRoot, name));
    }

    /// <summary>
    /// A file that exists must be ordinary and openable with FileShare.None. A handle held
    /// elsewhere makes File.Open throw, which fails the check. Missing files pass.
    /// </summary>
    private static void VerifyFile(string path)
    {
        // Checking the directory first makes a missing directory pass quietly instead of throwing
        // DirectoryNotFoundException. A reparse point in the chain still throws.
        if (!GraphingsBinding.DirectoryPresent(Path.GetDirectoryName(path)!)) return;
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return; }
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Unexpected installed file type: " + path);
        using FileStream probe = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
    }
}

internal static class LiveBinding
{
    /// <summary>
    /// AuthorizeMachine requires a 64-bit process, so ProgramFiles here is the 64-bit Program Files
    /// folder.
    /// </summary>
    internal static string ContentRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "DORBELIA", "GRAPHINGS STD", "Content");

    /// <summary>
    /// A sibling of Content under the same product folder, passed to PilotRegistration and
    /// BindingCleanup.
    /// </summary>
    internal static string StateDirectory => Path.Combine(Path.GetDirectoryName(ContentRoot)!, "State");

    /// <summary>
    /// Used only as an extra location for BindingCleanup to clear during UnregisterAll.
    /// </summary>
    private static string LegacyStateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DORBELIA", "GRAPHINGS STD");

    internal static BindingResult UnregisterAll()
    {
        AuthorizeMachine();
        return BindingCleanup.UnregisterAll(BentleyProductDiscovery.Discover(), ContentRoot, StateDirectory, LegacyStateDirectory);
    }

    internal static bool IsAllowed(string family, string version)
    {
        return ProductPolicy.IsAllowed(family, version);
    }

    /// <summary>
    /// True only when the current token is in the Administrators role. Under UAC, a non-elevated
    /// session of an administrator is not.
    /// </summary>
    internal static bool IsElevated()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Any discovery error aborts. Family and version must match exactly one product, compared
    /// case-insensitively, and its application directory must be verified. With forMutation, the
    /// target is also rejected when another product uses the same directory, since one binding file
    /// would then bind both.
    /// </summary>
    internal static BentleyProduct Select(BentleyDiscoveryResult inventory, string family, string version,
        bool forMutation = false)
    {
        if (inventory.Errors.Count != 0) throw new IOException(string.Join(Environment.NewLine, inventory.Errors));
        var rows = inventory.Products.Where(p => string.Equals(p.ProductName, family, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Version, version, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (rows.Length != 1 || rows[0].DirectoryState != "ApplicationDirectoryPresent")
            throw new ArgumentException("Target not unique or application directory not verified.");
        BentleyProduct target = rows[0];
        if (forMutation && HasSharedApplicationDirectory(inventory, target))
            throw new ArgumentException("Multiple Bentley targets share the same application directory.");
        return target;
    }

    /// <summary>
    /// Compares canonical full paths without trailing separators, ignoring case. The count includes
    /// the target itself, so a count above one means another product shares the directory.
    /// </summary>
    internal static bool HasSharedApplicationDirectory(BentleyDiscoveryResult inventory, BentleyProduct target)
    {
        if (target.DirectoryState != "ApplicationDirectoryPresent") return false;
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.ApplicationDirectory));
        return inventory.Products.Count(product => product.DirectoryState == "ApplicationDirectoryPresent"
            && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(product.ApplicationDirectory)),
                directory, StringComparison.OrdinalIgnoreCase)) > 1;
    }

    internal static BindingState Inspect(BentleyProduct target, string root)
        => GraphingsBinding.Inspect(target.ApplicationDirectory, root);

    internal static byte[]? CaptureForeign(BentleyProduct target, string root)
        => GraphingsBinding.CaptureForeign(target.ApplicationDirectory, root);

    /// <summary>
    /// The root must resolve to ContentRoot, ignoring case, and the family and version must be
    /// allowed. After that the machine checks run.
    /// </summary>
    internal static void Authorize(string family, string version, string root)
    {
        if (!IsAllowed(family, version) || !string.Equals(GraphingsBinding.LocalPath(root),
            ContentRoot, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Mutation requires a supported Bentley target and " + ContentRoot);
        AuthorizeMachine();
    }

    internal static void AuthorizeMachine()
    {
        if (!Environment.Is64BitProcess || !IsElevated())
            throw new UnauthorizedAccessException("Run the machine operation from a 64-bit elevated administrator or SYSTEM session.");
    }

    /// <summary>
    /// Re-authorizes and then discovers and selects the target again. If its directory or product
    /// code differs from the caller's copy it throws, so a stale selection cannot be changed.
    /// </summary>
    internal static BindingResult Mutate(bool register, BentleyProduct selected, string root,
        byte[]? approvedForeign = null)
    {
        Authorize(selected.ProductName, selected.Version, root);
        BentleyDiscoveryResult current = BentleyProductDiscovery.Discover();
        BentleyProduct target = Select(current, selected.ProductName, selected.Version, true);
        if (!string.Equals(target.ApplicationDirectory, selected.ApplicationDirectory,
            StringComparison.OrdinalIgnoreCase) || !string.Equals(target.ProductCode, selected.ProductCode,
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("Target changed. Refresh the product list before retrying.");
        // ContentRoot is passed here rather than root. Authorize has already shown the two are
        // equal ignoring case, so the canonical spelling is what gets written.
        return PilotRegistration.Run(register, target.ApplicationDirectory, ContentRoot, StateDirectory,
            ProductPolicy.EvidenceName(target.ProductName, target.Version), approvedForeign);
    }
}

internal static class Localization
{
    /// <summary>
    /// The name of the active culture, for example sk, cs or en.
    /// </summary>
    internal static string Language => culture.Name;

    /// <summary>
    /// Switches the culture for this process only, without writing to the registry. An unsupported
    /// code returns false and leaves the culture unchanged.
    /// </summary>
    internal static bool UseInstallerLanguage(string language)
    {
        if (!IsSupported(language)) return false;
        culture = CultureInfo.GetCultureInfo(language);
        return true;
    }

    /// <summary>
    /// Saves the choice in the current user's 64-bit registry view first, then switches. Because of
    /// that order, a failed write leaves the culture unchanged.
    /// </summary>
    internal static void SetLanguage(string language)
    {
        if (!IsSupported(language)) throw new ArgumentOutOfRangeException(nameof(language));
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using RegistryKey key = root.CreateSubKey(ProductKey)!;
        key.SetValue(LanguageValue, language, RegistryValueKind.String);
        culture = CultureInfo.GetCultureInfo(language);
    }

    private const string ProductKey = @"Software\DORBELIA\GRAPHINGS STD";
    private const string LanguageValue = "Language";

    /// <summary>
    /// Returns null when the key or value is missing, the value is not a string, or reading fails
    /// with one of the listed errors.
    /// </summary>
    private static string? ReadLanguage(RegistryHive hive)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(ProductKey);
            return key?.GetValue(LanguageValue) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only these three exact lowercase codes are accepted. Values such as SK or en-US count as
    /// unsupported.
    /// </summary>
    private static bool IsSupported(string? language)
        => language is "sk" or "cs" or "en";

    /// <summary>
    /// The order is the user setting, then the machine setting, then the two-letter code of the
    /// current UI culture, then en. For example, with no registry values and a current culture of
    /// sk-SK the result is sk; with de-DE it falls back to en.
    /// </summary>
    private static CultureInfo SelectCulture(string? userLanguage, string? installedLanguage,
        CultureInfo fallback)
        => CultureInfo.GetCultureInfo(IsSupported(userLanguage)
            ? userLanguage!
            : IsSupported(installedLanguage) ? installedLanguage!
            : IsSupported(fallback.TwoLetterISOLanguageName) ? fallback.TwoLetterISOLanguageName : "en");

    /// <summary>
    /// Declared before culture, so static initialization creates it first and it is ready before
    /// Get is first called.
    /// </summary>
    private static readonly ResourceManager Resources = new("GarvaDex.Resources.Strings", typeof(Localization).Assembly);
    /// <summary>
    /// Runs when the type is initialized, so both registry hives are read once. Later changes come
    /// only from SetLanguage or UseInstallerLanguage.
    /// </summary>
    private static CultureInfo culture = SelectCulture(ReadLanguage(RegistryHive.CurrentUser),
                                                       ReadLanguage(RegistryHive.LocalMachine),
                                                       CultureInfo.CurrentUICulture);

    /// <summary>
    /// A missing resource returns the key itself instead of null, so callers always get text.
    /// </summary>
    internal static string Get(string key)
        => Resources.GetString(key, culture) ?? key;

    /// <summary>
    /// Formats with the selected culture, so numbers and dates follow the chosen UI language, not
    /// the thread culture.
    /// </summary>
    internal static string Format(string key, params object[] args)
        => string.Format(culture, Get(key), args);
}
