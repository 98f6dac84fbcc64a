using PrideLin.Compatibility;

namespace GarvaDex.Tests;

public class PolicyTests {
    [Theory]
    [InlineData("MicroStation", "2024.1.0", BentleyHostCompatibilityStatus.CompatibleGeneration)]
    [InlineData("MicroStation", "10.17.0.0", BentleyHostCompatibilityStatus.CompatibleGeneration)]
    [InlineData("MicroStation", "10.16.9.1", BentleyHostCompatibilityStatus.UnsupportedOlderVersion)]
    [InlineData("MicroStation", "26.3", BentleyHostCompatibilityStatus.CompatibleGeneration)]
    [InlineData("MicroStation", "2027.0", BentleyHostCompatibilityStatus.UnverifiedNewerGeneration)]
    [InlineData("Revit", "24.0", BentleyHostCompatibilityStatus.UnsupportedHostFamily)]
    [InlineData("MicroStation", "24-beta", BentleyHostCompatibilityStatus.CompatibleGeneration)]
    [InlineData("MicroStation", "9 Update", BentleyHostCompatibilityStatus.UnsupportedOlderVersion)]
    [InlineData("MicroStation", "beta", BentleyHostCompatibilityStatus.UnknownVersion)]
    [InlineData("MicroStation", "2000.1", BentleyHostCompatibilityStatus.UnknownVersion)]
    public void CompatibilityFollowsTheFloorAndTheGeneration(string family, string version, BentleyHostCompatibilityStatus status)
        => Assert.Equal(status, BentleyHostCompatibility.Evaluate(family, version).Status);

    [Fact]
    public void CompatibilityNormalizesCalendarMajorsAndExecutableNames() {
        BentleyHostCompatibilityResult result = BentleyHostCompatibility.Evaluate("OpenRoadsDesigner.exe", "2024.1.0");
        Assert.Equal("OpenRoadsDesigner", result.ProductFamily);
        Assert.Equal(24, result.MajorVersion);
        Assert.Equal(new Version(24, 1, 0, 0), result.ParsedVersion);
        Assert.Equal(BentleyHostCompatibilityStatus.UnverifiedNewerGeneration, BentleyHostCompatibility.Evaluate("MicroStation", 2027, null).Status);
        Assert.Equal(BentleyHostCompatibilityStatus.UnknownVersion, BentleyHostCompatibility.Evaluate("MicroStation", 2000, null).Status);
    }

    [Theory]
    [InlineData("24", true)]
    [InlineData("10.17.2.61", true)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("9999999999", false)]
    [InlineData("10.9999999999", false)]
    [InlineData("10.x", false)]
    [InlineData("", false)]
    public void VersionIdentifiersHaveOneToFourIntParts(string version, bool valid)
        => Assert.Equal(valid, ProductPolicy.IsVersionIdentifier(version));

    [Fact]
    public void PolicyAllowsCompatibleAndOlderVersionsOnly() {
        Assert.True(ProductPolicy.IsAllowed("MicroStation", "24"));
        Assert.True(ProductPolicy.IsAllowed("MicroStation", "10.16"));
        Assert.False(ProductPolicy.IsAllowed("MicroStation", "27.0"));
        Assert.False(ProductPolicy.IsAllowed("Revit", "24.0"));
        Assert.False(ProductPolicy.IsAllowed("MicroStation", "24-beta"));
    }

    [Fact]
    public void EvidenceNamesUseTheEvaluatedFamily() {
        Assert.Equal("MicroStation-24.0.cfgpath.txt", ProductPolicy.EvidenceName("MicroStation.exe", "24.0"));
        Assert.True(PilotRegistration.IsEvidenceName(ProductPolicy.EvidenceName("OpenBuildingsDesigner", "10.17.2.61")));
        Assert.Throws<ArgumentException>(() => ProductPolicy.EvidenceName("MicroStation", "27.0"));
    }

    [Theory]
    [InlineData("Abc-10.17.cfgpath.txt", true)]
    [InlineData("abc-1.2.3.4.5.6.CFGPATH.TXT", true)]
    [InlineData("Abc-1.2.3.4.5.6.7.cfgpath.txt", false)]
    [InlineData("1bc-10.cfgpath.txt", false)]
    [InlineData("Abc-10.17.cfgpath.txt.bak", false)]
    [InlineData("Abc-10.17-0123.bak", false)]
    [InlineData(@"..\Abc-10.cfgpath.txt", false)]
    [InlineData("A123456789012345678901234567890123456789012345678901234567890123-10.cfgpath.txt", true)]
    [InlineData("A1234567890123456789012345678901234567890123456789012345678901234-10.cfgpath.txt", false)]
    public void EvidenceNamesFollowTheirPattern(string name, bool valid)
        => Assert.Equal(valid, PilotRegistration.IsEvidenceName(name));

    [Fact]
    public void InstallerTargetsAreDistinctFamilyAtVersionPairsOrNone() {
        Assert.Empty(InstallerBinding.ParseTargets("none"));
        Assert.Equal(["MicroStation@24.0", "OpenRoadsDesigner@10.17"], InstallerBinding.ParseTargets("MicroStation@24.0,OpenRoadsDesigner@10.17"));
        foreach (string invalid in new[] { "", "None", "MicroStation@24,microstation@24", "MicroStation@24@1", "MicroStation@x", "1Micro@24", "MicroStation@24," })
            Assert.Throws<ArgumentException>(() => InstallerBinding.ParseTargets(invalid));
    }
}
