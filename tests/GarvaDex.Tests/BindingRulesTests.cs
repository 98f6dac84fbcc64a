namespace GarvaDex.Tests;

public class BindingRulesTests {
    private static BentleyProduct Product(string family, string directory, string state = "ApplicationDirectoryPresent")
        => new(family, "24.0", family, "", "{" + family + "}", directory, state, "NotChecked");

    private static BentleyDiscoveryResult Inventory(params BentleyProduct[] products) => new() { Products = [.. products] };

    [Fact]
    public void SelectNeedsOneVerifiedProductAndNoErrors() {
        BentleyProduct microStation = Product("MicroStation", "/opt/ms/config/appl");
        Assert.Same(microStation, LiveBinding.Select(Inventory(microStation), "microstation", "24.0", true));
        Assert.Throws<ArgumentException>(() => LiveBinding.Select(Inventory(microStation), "MicroStation", "24.1"));
        Assert.Throws<ArgumentException>(() => LiveBinding.Select(
            Inventory(Product("MicroStation", "", "UnverifiedPath")), "MicroStation", "24.0"));
        Assert.Throws<ArgumentException>(() => LiveBinding.Select(Inventory(microStation, microStation), "MicroStation", "24.0"));
        BentleyDiscoveryResult failed = Inventory(microStation);
        failed.Errors.Add("ms [Registry64]: denied");
        Assert.Contains("denied", Assert.Throws<IOException>(() => LiveBinding.Select(failed, "MicroStation", "24.0")).Message);
    }

    [Fact]
    public void MutationRefusesASharedApplicationDirectory() {
        BentleyProduct microStation = Product("MicroStation", "/opt/Bentley/config/appl");
        BentleyProduct roads = Product("OpenRoadsDesigner", "/opt/bentley/config/appl/");
        BentleyDiscoveryResult inventory = Inventory(microStation, roads);
        Assert.True(LiveBinding.HasSharedApplicationDirectory(inventory, roads));
        Assert.Same(microStation, LiveBinding.Select(inventory, "MicroStation", "24.0"));
        Assert.Throws<ArgumentException>(() => LiveBinding.Select(inventory, "MicroStation", "24.0", true));
        BentleyProduct missing = Product("OpenRoadsDesigner", "/opt/Bentley/config/appl", "ApplicationDirectoryMissingOrInaccessible");
        Assert.False(LiveBinding.HasSharedApplicationDirectory(Inventory(microStation, missing), microStation));
        Assert.False(LiveBinding.HasSharedApplicationDirectory(Inventory(microStation, missing), missing));
    }

    [Fact]
    public void UnregisterAllRefusesAPartialInventory() {
        BentleyDiscoveryResult failed = Inventory();
        failed.Errors.Add("HKLM\\SOFTWARE\\Bentley\\Installed_Products [Registry64]: denied");
        IOException error = Assert.Throws<IOException>(() => BindingCleanup.UnregisterAll(failed, "missing-root", "missing-state"));
        Assert.Contains("denied", error.Message);
    }
}
