/*
 * Checks that the shared LocalizationService has a text in English and Spanish for every key the
 * windows use. It also checks that unknown or null languages fall back to English and that an
 * unknown key comes back unchanged.
 */
using System;
using Garretia.Client.Services;
using Xunit;

namespace Garretia.Client.Tests;

public class LocalizationTests : IDisposable
{
    // Every key the windows ask for.
    private static readonly string[] Keys =
    {
        "About.VersionPrefix", "Common.Error", "Common.RestartRequired",
        "Settings.Width.Invalid", "Settings.Height.Invalid",
        "Settings.Reset.Confirm.Title", "Settings.Reset.Confirm.Text",
        "Settings.Restart.Language", "Settings.Restart.Theme",
        "Menu.File", "Menu.Settings", "Menu.Exit", "Menu.Tools", "Menu.InstalledApps",
        "Menu.CheckUpdates", "Menu.ActivityHistory", "Menu.StartupManager", "Menu.DriverUtilities",
        "Menu.SystemInfo", "Menu.ApiDiagnostics", "Menu.Help", "Menu.About", "Tray.Open", "Tray.Exit"
    };

    private readonly LocalizationService _loc = LocalizationService.Instance;

    /// <summary>
    /// The instance is a process-wide singleton and xUnit calls Dispose after each test, so English
    /// is restored before the next test starts.
    /// </summary>
    public void Dispose() => _loc.SetLanguage("en");

    [Fact]
    public void EveryKeyHasATextInEnglishAndSpanish()
    {
        foreach (var language in new[] { "en", "es" })
        {
            _loc.SetLanguage(language);
            foreach (var key in Keys)
                Assert.NotEqual(key, _loc.GetString(key));
        }
        _loc.SetLanguage("en");
        var english = _loc.GetString("Settings.Restart.Theme");
        _loc.SetLanguage("es");
        Assert.NotEqual(english, _loc.GetString("Settings.Restart.Theme"));
    }

    [Fact]
    public void UnknownLanguageFallsBackToEnglishAndUnknownKeyToItself()
    {
        _loc.SetLanguage("en");
        var english = _loc.GetString("About.VersionPrefix");

        // Switching to Spanish first shows that "fr" resets the language to English instead of
        // keeping the previous one.
        _loc.SetLanguage("es");
        _loc.SetLanguage("fr");
        Assert.Equal(english, _loc.GetString("About.VersionPrefix"));

        _loc.SetLanguage(null);
        Assert.Equal(english, _loc.GetString("About.VersionPrefix"));
        Assert.Equal("No.Such.Key", _loc.GetString("No.Such.Key"));
    }
}
