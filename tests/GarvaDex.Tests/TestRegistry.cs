using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace GarvaDex.Tests;

/// <summary>
/// Points Mono's registry at a temporary folder before any test reads it, and installs there two
/// known families, a repeat of one, one without ProgramPath and one unknown family.
/// </summary>
internal static class TestRegistry {
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "garvadex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize() {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root);
        using RegistryKey products = Registry.LocalMachine.CreateSubKey(BentleyProductDiscovery.InstalledProductsKey);
        Install(products, "ord", "OpenRoadsDesigner.exe", "10.17.2.61", @"C:\Bentley\ORD\");
        Install(products, "ms", "MicroStation", "24.0.2.123", @"C:\Bentley\MicroStation\");
        Install(products, "ms-repeat", "MicroStation", "24.0.2.123", @"C:\Bentley\MicroStation\");
        Install(products, "map", "MapStandalone", "10.18.0.7", null);
        Install(products, "pw", "ProjectWiseExplorer", "10.0.3.453", @"C:\Bentley\PW\");
    }

    private static void Install(RegistryKey products, string name, string family, string version, string? programPath) {
        using RegistryKey key = products.CreateSubKey(name);
        key.SetValue("ProductName", family);
        key.SetValue("Version", version);
        key.SetValue("DisplayProductName", family + " " + version);
        key.SetValue("ProductCode", "{" + family + "-" + version + "}");
        if (programPath is not null) key.SetValue("ProgramPath", programPath);
    }

    /// <summary>Runs GarvaDex.exe under mono on this registry.</summary>
    internal static (int ExitCode, string Output, string Error) Run(params string[] args) {
        ProcessStartInfo start = new("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GarvaDex.exe"));
        foreach (string argument in args) start.ArgumentList.Add(argument);
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Root;
        using Process process = Process.Start(start)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
