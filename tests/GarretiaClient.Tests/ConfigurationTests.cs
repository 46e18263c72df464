/*
 * Runs ConfigurationService against config.json in the per-test folder. It covers the defaults for
 * a missing file, a malformed file and a file holding the literal null. It also covers settings
 * written by one instance and read by a new one, and language codes matched through
 * LanguageService.
 */
using System.IO;
using Garretia.Client.Services;
using Xunit;

namespace Garretia.Client.Tests;

public class ConfigurationTests : TempAppData
{
    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    [InlineData("null")]
    public void MissingOrUnreadableFileGivesDefaults(string? fileContent)
    {
        // With null, the GarretiaClient folder is not even created, so the service must cope with
        // no folder as well as no file.
        if (fileContent != null)
        {
            Directory.CreateDirectory(AppFolder);
            File.WriteAllText(Path.Combine(AppFolder, "config.json"), fileContent);
        }

        var config = new ConfigurationService().Configuration;

        // The defaults must pass Settings' size check and not trigger the wizard's blank checks.
        Assert.False(config.FirstRunCompleted);
        Assert.Equal("en", config.Language);
        Assert.Equal(LanguageService.GetLanguageByCode("en")!.WindowsUrl, config.StartupUrl);
        Assert.True(config.WindowWidth >= 400 && config.WindowHeight >= 300);
        Assert.Equal("dark", config.Theme);
        Assert.True(config.AutoUpdateCheck);
        Assert.True(config.ShowDownloadDialog);
        // Only the ending is checked because the rest of the path depends on the user's profile.
        Assert.EndsWith("Downloads", config.DefaultDownloadPath);
        Assert.Null(config.ApiBaseUrl);
    }

    [Fact]
    public void WizardChoicesAreReadBackByAFreshService()
    {
        // As the first-run wizard saves them, and as App reads them afterwards.
        var wizard = new ConfigurationService();
        wizard.SetLanguage("es");
        wizard.SetRunAtStartup(true);
        wizard.UpdateConfiguration(c => c.Theme = "light");
        wizard.UpdateConfiguration(c => c.FirstRunCompleted = true);

        // A new instance knows only what the first one saved, so this shows that each setter
        // writes the file.
        var config = new ConfigurationService().Configuration;

        Assert.Equal("es", config.Language);
        Assert.Equal(LanguageService.GetLanguageByCode("es")!.WindowsUrl, config.StartupUrl);
        Assert.True(config.RunAtStartup);
        Assert.Equal("light", config.Theme);
        Assert.True(config.FirstRunCompleted);
        // The saved file uses camelCase names and a space after each colon.
        Assert.Contains("\"firstRunCompleted\": true", File.ReadAllText(Path.Combine(AppFolder, "config.json")));
    }

    [Fact]
    public void SetLanguageMatchesAnyCaseAndIgnoresUnknownCodes()
    {
        var service = new ConfigurationService();

        service.SetLanguage("ES");
        Assert.Equal("es", service.GetCurrentLanguage());
        Assert.Equal(LanguageService.GetLanguageByCode("es")!.WindowsUrl, service.GetStartupUrl());

        // "fr" is not listed, so the call changes nothing, and the new service on the next line
        // shows that the file kept "es" too.
        service.SetLanguage("fr");
        Assert.Equal("es", service.GetCurrentLanguage());
        Assert.Equal("es", new ConfigurationService().GetCurrentLanguage());
    }

    [Fact]
    public void LanguageLookupGivesTheListedInstanceOrNull()
    {
        // The combo boxes select what GetLanguageByCode returns among GetAvailableLanguages.
        var spanish = LanguageService.GetLanguageByCode("es");
        // Assert.Same needs the lookup to return the very object held in the available list, not
        // an equal copy.
        Assert.Same(spanish, Assert.Single(LanguageService.GetAvailableLanguages(), l => l.Code == "es"));
        Assert.Equal(spanish!.Name, spanish.ToString());
        // An unknown code, an empty code and a null code all give null rather than throwing.
        Assert.Null(LanguageService.GetLanguageByCode("xx"));
        Assert.Null(LanguageService.GetLanguageByCode(""));
        Assert.Null(LanguageService.GetLanguageByCode(null));
    }
}
