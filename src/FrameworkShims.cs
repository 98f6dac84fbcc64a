// .NET Core members that .NET Framework 4.8 lacks, supplied as C# 14 extension members so that
// their callers stay as written.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { PerMonitorV2 }
}

internal static class FrameworkShims
{
    extension(System.IO.Path)
    {
        /// <summary>
        /// .NET's Windows rule: a drive letter, ':' and a separator, or a UNC path. False wherever
        /// the running system does not count the path as rooted.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            static bool IsSeparator(char c) => c is '\\' or '/';
            return System.IO.Path.IsPathRooted(path) && path.Length >= 2 && (IsSeparator(path[0])
                ? path[1] == '?' || IsSeparator(path[1])
                : path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]));
        }
    }

    extension(System.Windows.Forms.Application)
    {
        /// <summary>.NET Framework has no equivalent call: nothing changes.</summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}
