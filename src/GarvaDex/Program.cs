/*
 * Entry point. With no arguments, or a recognized installer language, it opens the GUI, first
 * relaunching an elevated GarvaDex.Gui.exe when the process is not already elevated. --version
 * prints the name, informational version and embedded build marker. binding is handed to its own
 * command. list prints discovered products as text or as indented JSON. Exit codes are 0 on
 * success, 1 for bad usage, and 3 for discovery errors or a failed or declined elevation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.Reflection;

namespace GarvaDex;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        Assembly self = typeof(Program).Assembly;
        string version = self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        using Stream markerStream = self.GetManifestResourceStream("GarvaDex.BuildMarker")
            ?? throw new InvalidOperationException("The GarvaDex Build marker is missing.");
        using StreamReader marker = new(markerStream);
        string build = marker.ReadToEnd().Trim();
        string text = "GarvaDex " + version + " " + build,
            line = "GRAPHINGS STD | " + text;
        // An unrecognized installer language falls through and ends in the usage message with exit
        // code 1, since args[0] is then neither binding nor list.
        if (args.Length == 0 || args is [ "--installer-language", var installerLanguage ] && Localization.UseInstallerLanguage(installerLanguage)) {
            ApplicationConfiguration.Initialize();
            // The unelevated process never shows the form; it passes its own arguments on.
            if (!LiveBinding.IsElevated())
                return StartElevatedGui(args);
            Application.Run(new MainForm(text));
            return 0;
        }
        if (args is ["--version"]) {
            Console.WriteLine(line);
            return 0;
        }
        if (args[0] == "binding") return BindingCommand.Run(args);
        // Only "list" and "list --json" get past here.
        if (args[0] != "list" || args.Length > 2 || args.Length == 2 && args[1] != "--json") {
            Console.Error.WriteLine("Usage: GarvaDex.exe [--version | list [--json] | binding ...]");
            return 1;
        }

        BentleyDiscoveryResult result = BentleyProductDiscovery.Discover();
        if (args.Length == 2)
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        else {
            Console.WriteLine(line);
            Console.WriteLine($"Bentley candidates: {result.Products.Count} (compatibility not verified)");
            foreach (BentleyProduct product in result.Products) {
                Console.WriteLine($"{product.ProductName} | {product.Version} | {product.DisplayProductName}");
                Console.WriteLine("  ProgramPath: " + product.ProgramPath);
                Console.WriteLine("  ProductCode: " + product.ProductCode);
                Console.WriteLine($"  Application: {product.ApplicationDirectory} [{product.DirectoryState}]");
                Console.WriteLine("  GRAPHINGS STD CFG: " + product.BindingState);
            }
            foreach (string error in result.Errors) Console.Error.WriteLine(error);
        }
        // Products are still printed when errors occur; only the exit code reports them.
        return result.Errors.Count == 0 ? 0 : 3;
    }

    private static int StartElevatedGui(string[] args) {
        try {
            string gui = Path.Combine(AppContext.BaseDirectory, "GarvaDex.Gui.exe");
            ProcessStartInfo start = new() {
                FileName = gui,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas"
            };
            foreach (string argument in args)
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start)
                ?? throw new InvalidOperationException("GarvaDex.Gui.exe did not start.");
            return 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
            return 3;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
            SetupDialog.Notice(null, "GRAPHINGS STD", Localization.Get("ElevationTitle"),
                Localization.Get("ElevationFailed"), ex.Message);
            return 3;
        }
    }
}
