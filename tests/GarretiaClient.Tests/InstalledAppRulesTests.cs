using Xunit;

namespace Garretia.Client.Tests;

// The rules the installed applications grid sorts by and shows its buttons by.
public class InstalledAppRulesTests
{
    [Theory]
    // local, server, CanUpdate, ShowUpdate
    [InlineData("9.41", "10.1", true, true)]      // numeric parts, not text order
    [InlineData("10.1", "9.41", false, true)]     // older on the server: shown, no update
    [InlineData("2.0", "2.0", false, false)]
    [InlineData("", "1.0", true, true)]           // local version unknown
    [InlineData("1.0", "", false, false)]         // nothing known on the server
    [InlineData("1.0", "1.99999999999", false, true)] // a part too long for an int
    public void UpdateRules(string local, string server, bool canUpdate, bool showUpdate)
    {
        var app = new InstalledApp { DisplayVersion = local, LastKnownServerVersion = server };

        Assert.Equal(canUpdate, app.CanUpdate);
        Assert.Equal(showUpdate, app.ShowUpdate);
    }

    [Fact]
    public void HasUrlNeedsAUrlNotJustAnAppId()
    {
        var app = new InstalledApp { GarretiaAppId = 7 };
        Assert.False(app.HasUrl);

        app.LastKnownUrl = "https://client.example/en/apps/7";
        Assert.True(app.HasUrl);
    }
}
