/*
 * Parses the arguments after the binding verb and dispatches: unregister-all, installer-check or
 * installer-register via InstallerBinding, or inspect, register and unregister against one
 * family@version with a content root. Inspect is read-only and uses the content root as normalized
 * by LocalPath. Register and unregister must first pass LiveBinding.Authorize and then use
 * LiveBinding.ContentRoot, and --force, accepted only as a seventh argument to register, captures
 * existing foreign CFG content before mutating. The target is chosen from a fresh registry
 * inventory, and its CFG path and content root are printed. Exit codes are 0 for success, 1 for
 * usage or ArgumentException, 2 for a conflict, and 3 for any other failure, including
 * BindingLogException.
 */
namespace GarvaDex; internal static class BindingCommand
{
    internal static int Run(string[] args)
    {
        if (args.Length == 2 && args[1] == "unregister-all")
            return UnregisterAll();
        if (args.Length == 3 && (args[1] == "installer-check" ||
            args[1] == "installer-register"))
            return InstallerBinding.Run(args[1] == "installer-register", args[2]);
        var force = args.Length == 7 && args[1] == "register" && args[6] == "--force";
        if ((args.Length != 6 && !force) ||
            (args[1] != "inspect" && args[1] != "register" && args[1] != "unregister") ||
            args[2] != "--target" || args[4] != "--root")
        {
            Console.Error.WriteLine(
                "Usage: GarvaDex.exe binding <inspect|register|unregister> " +
                "--target <family@version> --root <content-path> " +
                "[--force (register only)]");
            Console.Error.WriteLine(
                "       GarvaDex.exe binding unregister-all");
            return 1;
        }
        var identity = args[3].Split('@');
        if (identity.Length != 2 || identity.Any(string.IsNullOrWhiteSpace))
        {
            Console.Error.WriteLine("Expected exactly one explicit family@version.");
            return 1;
        }
        try
        {
            GraphingsBinding.ExpectedBytes(args[5]);
            var mutate = args[1] != "inspect";
            var rootPath = GraphingsBinding.LocalPath(args[5]);
            if (mutate)
            {
                LiveBinding.Authorize(identity[0], identity[1], rootPath);
                rootPath = LiveBinding.ContentRoot;
            }
            var inventory = BentleyProductDiscovery.Discover();
            var target = LiveBinding.Select(inventory, identity[0], identity[1], mutate);
            var directory = target.ApplicationDirectory;
            Console.WriteLine("Target: " + target.DisplayProductName);
            Console.WriteLine("CFG: " + Path.Combine(directory, GraphingsBinding.FileName));
            Console.WriteLine("Content root: " +
                GraphingsBinding.LocalPath(args[5]));
            if (mutate)
            {
                var stateDirectory = LiveBinding.StateDirectory;
                Console.WriteLine("State directory: " + stateDirectory);
                var foreignContent = force
                    ? LiveBinding.CaptureForeign(target, rootPath)
                    : null;
                var result = LiveBinding.Mutate(
                    args[1] == "register", target, rootPath, foreignContent);
                Console.WriteLine($"Result: {result}");
                if (result == BindingResult.Conflict)
                    Console.Error.WriteLine("Conflict: existing CFG left unchanged.");
                return result == BindingResult.Conflict ? 2 : 0;
            }
            var state = LiveBinding.Inspect(target, rootPath);
            Console.WriteLine($"Binding: {state} (read-only; compatibility not verified)");
            return state == BindingState.Conflict ? 2 : 0;
        }
        catch (BindingLogException e)
        {
            Console.Error.WriteLine(e.Message);
            return 3;
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 3;
        }
    }
    private static int UnregisterAll()
    {
        try
        {
            var result = LiveBinding.UnregisterAll();
            Console.WriteLine($"Result: {result}");
            return result == BindingResult.Conflict ? 2 : 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 3;
        }
    }
}
