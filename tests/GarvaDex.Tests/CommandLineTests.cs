using System.Text.Json;

namespace GarvaDex.Tests;

public class CommandLineTests {
    [Fact]
    public void VersionPrintsTheVersionAndTheBuildMarker() {
        var (exitCode, output, _) = TestRegistry.Run("--version");
        Assert.Equal(0, exitCode);
        Assert.Matches(@"\AGRAPHINGS STD \| GarvaDex 1\.0\.0 \S+\r?\n\z", output);
    }

    [Fact]
    public void ListShowsKnownFamiliesMergedAndSorted() {
        var (exitCode, output, error) = TestRegistry.Run("list");
        Assert.Equal(0, exitCode);
        Assert.Equal("", error);
        Assert.Contains("Bentley candidates: 3 (compatibility not verified)", output);
        string[] rows = output.Split('\n').Where(line => line.Contains(" | ") && !line.StartsWith("GRAPHINGS")).ToArray();
        Assert.Equal(["MapStandalone | 10.18.0.7", "MicroStation | 24.0.2.123", "OpenRoadsDesigner | 10.17.2.61"],
            rows.Select(row => string.Join(" | ", row.Split([" | "], StringSplitOptions.None).Take(2))));
        Assert.DoesNotContain("ProjectWise", output);
        Assert.Contains("Application:  [MissingProgramPath]", output);
        Assert.Contains("Application:  [UnverifiedPath]", output);
    }

    [Fact]
    public void ListJsonGivesTheSameProducts() {
        var (exitCode, output, _) = TestRegistry.Run("list", "--json");
        Assert.Equal(0, exitCode);
        using JsonDocument json = JsonDocument.Parse(output);
        Assert.Equal(["MapStandalone", "MicroStation", "OpenRoadsDesigner"],
            json.RootElement.GetProperty("Products").EnumerateArray().Select(p => p.GetProperty("ProductName").GetString()));
        Assert.Equal("MissingProgramPath", json.RootElement.GetProperty("Products")[0].GetProperty("DirectoryState").GetString());
        Assert.Equal(0, json.RootElement.GetProperty("Errors").GetArrayLength());
    }

    [Theory]
    [InlineData("list", "extra")]
    [InlineData("binding", "inspect")]
    [InlineData("binding", "inspect", "--target", "MicroStation", "--root", @"C:\Content")]
    [InlineData("binding", "inspect", "--target", "MicroStation@24.0.2.123", "--root", "Content")]
    public void UsageMistakesExitOne(params string[] args) {
        var (exitCode, output, error) = TestRegistry.Run(args);
        Assert.Equal(1, exitCode);
        Assert.NotEqual("", error);
        Assert.DoesNotContain("Target:", output);
    }
}
