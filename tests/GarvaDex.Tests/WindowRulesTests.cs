using System.Globalization;
using System.Reflection;

namespace GarvaDex.Tests;

public class WindowRulesTests {
    [Fact]
    public void AvailableAreaKeepsAScaledMarginThatNeverEmptiesTheArea() {
        Assert.Equal(new Rectangle(12, 12, 1896, 1016), MainWindowSize.AvailableArea(new Rectangle(0, 0, 1920, 1040), 96));
        Assert.Equal(new Rectangle(18, 18, 1884, 1004), MainWindowSize.AvailableArea(new Rectangle(0, 0, 1920, 1040), 144));
        Assert.Equal(new Rectangle(9, 0, 2, 1), MainWindowSize.AvailableArea(new Rectangle(0, 0, 20, 1), 96));
    }

    [Fact]
    public void ChosenSizeIsScaledAndClampedToTheArea() {
        Size available = new(1884, 1004);
        Assert.Equal(new Size(1350, 720), MainWindowSize.MinimumSize(available, 144));
        Assert.Equal(new Size(800, 400), MainWindowSize.MinimumSize(new Size(800, 400), 96));
        Assert.Equal(new Size(1770, 930), MainWindowSize.Choose(available, 144, null));
        Assert.Equal(new Size(1500, 750), MainWindowSize.Choose(available, 144, new Size(1000, 500)));
        Assert.Equal(new Size(1884, 720), MainWindowSize.Choose(available, 144, new Size(2000, 300)));
        Assert.Equal(new Size(1180, 620), MainWindowSize.ToLogical(new Size(1770, 930), 144));
        Assert.Equal(new Size(667, 2), MainWindowSize.ToLogical(new Size(1001, 3), 144));
    }

    [Fact]
    public void LanguageIsChosenFromUserMachineThenUiCulture() {
        MethodInfo select = typeof(Localization).GetMethod("SelectCulture", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Chosen(string? user, string? machine, string fallback)
            => ((CultureInfo)select.Invoke(null, [user, machine, CultureInfo.GetCultureInfo(fallback)])!).Name;
        Assert.Equal("sk", Chosen("sk", "cs", "en-US"));
        Assert.Equal("cs", Chosen("de", "cs", "sk-SK"));
        Assert.Equal("sk", Chosen(null, "xx", "sk-SK"));
        Assert.Equal("en", Chosen(null, null, "fr-FR"));
    }

    [Fact]
    public void InstallerLanguageSelectsTranslationsAndMissingKeysFallBack() {
        Assert.False(Localization.UseInstallerLanguage("de"));
        Assert.True(Localization.UseInstallerLanguage("cs"));
        Assert.Equal("Ano", Localization.Get("DialogYes"));
        Assert.True(Localization.UseInstallerLanguage("sk"));
        Assert.Equal("Áno", Localization.Get("DialogYes"));
        Assert.Equal("NoSuchKey", Localization.Get("NoSuchKey"));
        Assert.True(Localization.UseInstallerLanguage("en"));
        Assert.Equal("Yes", Localization.Get("DialogYes"));
        Assert.Equal("en", Localization.Language);
    }
}
