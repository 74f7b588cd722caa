using AppKit;
using VELLAREN.Core;
using VELLAREN.Core.Constants;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.Updater;
using Xunit;

namespace VELLAREN.Tests;

/// <summary>
/// Tests in this collection run one after another, because each one rewrites the static rollout
/// server URL.
/// </summary>
[CollectionDefinition(nameof(UpdaterTests), DisableParallelization = true)]
public class UpdaterCollection
{
}

/// <summary>
/// The update check, the rollout config's fallback rules and the region lookup, against a rollout server
/// on 127.0.0.1. Not run in parallel: RolloutConfigService.RolloutServerUrl is process-wide.
/// </summary>
[Collection(nameof(UpdaterTests))]
public class UpdaterTests : IDisposable
{
    private const string Legacy = "https://legacy.example/appcast.xml";
    private const string Endpoint = "cvpn-endpoint-0123.prod.clientvpn.us-east-1.vendor.example";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and its
    /// own server.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly LocalHttpServer server = new LocalHttpServer();

    public UpdaterTests()
    {
        RolloutConfigService.RolloutServerUrl = server.Url;
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    private void AddProfile(ConnectionProfileManager manager, string remote)
    {
        // Files are numbered by the profile count, so 0.ovpn, 1.ovpn and so on never clash within
        // one manager.
        var config = Path.Combine(dir, $"{manager.GetProfiles().Count}.ovpn");
        File.WriteAllText(config, $"client\nremote {remote} 443\nauth-user-pass\n");
        manager.AddProfile(Path.GetFileNameWithoutExtension(config), config);
    }

    [Fact]
    public async Task UpdateCheck_OffersOnlyTheNewerVersionsOfTheAppcastTheRolloutConfigNames()
    {
        var installed = new OsxAssemblyAccessor().AssemblyVersion;
        // One version above, one equal to and one below the installed version, so only 99.0 may be
        // offered.
        var items = string.Join("", new[] { "99.0", installed, "0.1" }.Select(v => $"<item><description>Notes {v}</description>" +
            $"<enclosure url=\"{server.Url}/update-{v}.sh\" sparkle:version=\"{v}\" sparkle:shortVersionString=\"{v}\" length=\"1\"/></item>"));
        server.Files["/appcast.xml"] = (200, "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" + items + "</channel></rss>");
        // Served under both platform names, so the check finds the config whichever of them the
        // updater asks for.
        foreach (var platform in new[] { "OSX", "OSX_ARM64" })
            server.Files[$"/{platform}/rollout-config.json"] = (200, $"{{\"us-east-1\": \"{server.Url}/appcast.xml\"}}");
        var manager = new ConnectionProfileManager(dir);
        AddProfile(manager, Endpoint);

        new OsxUpdater(dir, manager).StartUpdateChecks();

        UpdateAvailableViewController window = null;
        // Polls for the update window for about 10 seconds, 100 tries of 100 ms each, because the
        // check runs in the background.
        for (int i = 0; i < 100 && window == null; i++)
        {
            await Task.Delay(100);
            window = NSApplication.SharedApplication.DangerousWindows.Select(w => w.ContentViewController)
                .OfType<UpdateAvailableViewController>().FirstOrDefault();
        }
        Assert.NotNull(window);
        // Closed at once so the window doesn't stay open after the test.
        window.View.Window.Close();
        Assert.Equal("99.0", Assert.Single(window.Updates).Version);
    }

    [Theory]
    [InlineData("missing", "us-east-1", Legacy)]
    [InlineData("regions", "us-east-1", "http://us-east-1/appcast.xml")]
    [InlineData("regions", "eu-west-1", Legacy)]
    [InlineData("regions", "", Legacy)]
    [InlineData("default", "eu-west-1", "http://default/appcast.xml")]
    [InlineData("default", "", "http://default/appcast.xml")]
    [InlineData("broken", "us-east-1", Legacy)]
    [InlineData("failing", "us-east-1", Legacy)]
    public async Task RolloutConfig_NamesTheRegionsAppcastElseFallsBackToLegacy(string platform, string region, string expected)
    {
        // missing has no file, so its lookup fails. regions lacks eu-west-1 and the empty region,
        // so those fall back to Legacy. default covers any region it lacks. broken is cut-off JSON
        // and failing answers 500, and both of them fall back.
        server.Files["/regions/rollout-config.json"] = (200, "{\"us-east-1\": \"http://us-east-1/appcast.xml\"}");
        server.Files["/default/rollout-config.json"] = (200, "{\"us-east-1\": \"http://us-east-1/appcast.xml\", \"default\": \"http://default/appcast.xml\"}");
        server.Files["/broken/rollout-config.json"] = (200, "{\"us-east-1\": ");
        server.Files["/failing/rollout-config.json"] = (500, "{\"us-east-1\": \"http://us-east-1/appcast.xml\"}");

        Assert.Equal(expected, await new RolloutConfigService(platform, region).ResolveAppcastUrlAsync(Legacy));
    }

    [Fact]
    public async Task RolloutConfig_UnreachableServerFallsBackToLegacy()
    {
        // Stopping the server first makes the request fail to connect.
        server.Dispose();
        Assert.Equal(Legacy, await new RolloutConfigService("OSX", "us-east-1").ResolveAppcastUrlAsync(Legacy));
    }

    [Fact]
    public void Region_IsTheRegionLabelOfAProfilesRemoteHostAndItsOwnParent()
    {
        var manager = new ConnectionProfileManager(dir);
        Assert.Equal("", RolloutConfigService.GetRegionFromProfiles(manager));
        // A bare address and a hostname with no region label still give an empty region.
        AddProfile(manager, "127.0.0.1");
        AddProfile(manager, "vpn.example.com");
        Assert.Equal("", RolloutConfigService.GetRegionFromProfiles(manager));

        AddProfile(manager, Endpoint);

        Assert.Equal("us-east-1", RolloutConfigService.GetRegionFromProfiles(manager));
        // us-east-1 maps to itself as its own parent.
        Assert.Equal("us-east-1", RegionMapping.GetParentRegion("us-east-1"));
    }
}
