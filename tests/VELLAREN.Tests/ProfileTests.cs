/*
 * Tests IConnectionProfileManager as the Core Autofac module builds it over a temp data folder,
 * which each test gets and Dispose deletes. Helpers write .ovpn text into that folder and add it
 * as a profile. TryAdd also checks that a failed add stores nothing and a successful one stores
 * exactly one profile. The tests cover the live list and its events, persistence across managers,
 * the metadata schema check, and AddProfile's rules for names, files, directives, referenced files
 * and authentication.
 */
using Autofac;
using VELLAREN.Core;
using VELLAREN.Core.DI;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using Xunit;
using static VELLAREN.Core.DataModels.ProfileListChangedEventArgs;

namespace VELLAREN.Tests;

/// <summary>
/// The profile store and AddProfile's validation, each test in a temp data folder.
/// </summary>
public class ProfileTests : IDisposable
{
    /// <summary>
    /// The smallest config these tests treat as valid. Its remote host yields the endpoint id
    /// cvpn-endpoint-0abc, as the first test checks.
    /// </summary>
    private const string Valid = "client\nremote cvpn-endpoint-0abc.prod.example.com 443\nauth-user-pass\n";
    private readonly string dir = Directory.CreateTempSubdirectory("profiles-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The manager as the app's container builds it (the Core's module), over this test's data folder.</summary>
    private IConnectionProfileManager NewManager()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new CoreModule(dir, dir, "", ""));
        return builder.Build().Resolve<IConnectionProfileManager>();
    }

    /// <summary>
    /// With the default name, each call overwrites the same client.ovpn.
    /// </summary>
    private string Config(string text, string name = "client.ovpn")
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Adds a profile from the config text; on failure nothing is stored.</summary>
    private Exception? TryAdd(string config, string name = "P")
    {
        // A new manager per call, so the count reflects only this add.
        var manager = NewManager();
        var ex = Record.Exception(() => manager.AddProfile(name, Config(config)));
        Assert.Equal(ex == null ? 1 : 0, manager.GetProfiles().Count);
        return ex;
    }

    [Fact]
    public void AddProfile_StoresLiveAndPersistentProfileAndRaisesAdded()
    {
        var manager = NewManager();
        // Building the manager creates the ConnectionProfiles folder.
        Assert.True(Directory.Exists(Path.Combine(dir, "ConnectionProfiles")));
        // Taken before the add yet shows the new profile, so GetProfiles returns the live list.
        var view = manager.GetProfiles();
        var raised = new List<ProfileListChangedEventArgs>();
        manager.ProfileListChanged += (_, e) => raised.Add(e);

        manager.AddProfile("Work (VPN) 1", Config(Valid));

        var profile = Assert.Single(view);
        Assert.Same(profile, manager.GetProfiles()[0]);
        Assert.Equal(ProfileOperation.Added, Assert.Single(raised).Operation);
        Assert.Same(profile, raised[0].Profile);
        Assert.Equal(("Work (VPN) 1", Path.Combine(dir, "client.ovpn"), "cvpn-endpoint-0abc"),
            (profile.ProfileName, profile.OvpnConfigFilePath, profile.CvpnEndpointId));
        // A new manager reads the same three values back from the store.
        var reloaded = Assert.Single(NewManager().GetProfiles());
        Assert.Equal((profile.ProfileName, profile.OvpnConfigFilePath, profile.CvpnEndpointId),
            (reloaded.ProfileName, reloaded.OvpnConfigFilePath, reloaded.CvpnEndpointId));
    }

    [Fact]
    public void RemoveProfile_DropsItFromLiveListAndStoreAndRaisesRemoved()
    {
        var manager = NewManager();
        manager.AddProfile("Keep", Config(Valid));
        manager.AddProfile("Drop", Config("remote 127.0.0.1 1194\nauth-user-pass", "local.ovpn"));
        // Index 0 holds the most recently added profile, "Drop". Its plain IP remote gives an
        // empty endpoint id.
        var dropped = manager.GetProfiles()[0];
        Assert.Equal("", dropped.CvpnEndpointId);
        var raised = new List<ProfileListChangedEventArgs>();
        manager.ProfileListChanged += (_, e) => raised.Add(e);

        manager.RemoveProfile("Drop");

        Assert.Equal(ProfileOperation.Removed, Assert.Single(raised).Operation);
        Assert.Same(dropped, raised[0].Profile);
        Assert.Equal("Keep", Assert.Single(manager.GetProfiles()).ProfileName);
        Assert.Equal("Keep", Assert.Single(NewManager().GetProfiles()).ProfileName);
        // Removing a name that is no longer stored throws.
        Assert.ThrowsAny<Exception>(() => manager.RemoveProfile("Drop"));
    }

    [Fact]
    public void CheckMetadataSchemaVersion_RaisesOnlyForNewerStoredSchema()
    {
        var file = Path.Combine(dir, "ConnectionProfiles", ConnectionProfileManager.MetadataFileName);
        // Version 0 means no file is written. The current version raises nothing; one newer raises
        // exactly once.
        foreach (var (version, expected) in new[] { (0, 0), (ConnectionProfileManager.MetadataSchemaVersion, 0),
                     (ConnectionProfileManager.MetadataSchemaVersion + 1, 1) })
        {
            var manager = NewManager();
            if (version > 0)
                File.WriteAllText(file, $"{{\"SchemaVersion\":{version},\"Profiles\":[]}}");
            int raised = 0;
            manager.UnsupportedMetadataSchemaVersionDetected += (_, _) => raised++;
            manager.CheckMetadataSchemaVersion();
            Assert.Equal(expected, raised);
        }
    }

    /// <summary>
    /// Name matching ignores case, so "TAKEN" clashes with "Taken". Slash and dollar are refused,
    /// while accented letters, underscore, hyphen, dot and parentheses are accepted.
    /// </summary>
    [Theory]
    [InlineData("Taken", typeof(DisplayNameTakenException))]
    [InlineData("TAKEN", typeof(DisplayNameTakenException))]
    [InlineData("a/b", typeof(ProfileNameValidationException))]
    [InlineData("a$b", typeof(ProfileNameValidationException))]
    [InlineData("Ünïcode_name-2.(x)", null)]
    public void AddProfile_NameRules(string name, Type? expected)
    {
        var manager = NewManager();
        manager.AddProfile("Taken", Config(Valid));
        var ex = Record.Exception(() => manager.AddProfile(name, Config(Valid)));
        Assert.Equal(expected, ex?.GetType());
        Assert.Equal(expected == null ? 2 : 1, manager.GetProfiles().Count);

        // One character over the limit throws, and the exception reports the limit.
        var tooLong = Assert.Throws<ProfileNameTooLongException>(() =>
            manager.AddProfile(new string('a', ConnectionProfileManager.MaxProfileNameLen + 1), Config(Valid)));
        Assert.Equal(ConnectionProfileManager.MaxProfileNameLen, tooLong.MaxProfileNameLen);
    }

    [Fact]
    public void AddProfile_FileRules()
    {
        var manager = NewManager();
        // A missing file throws with its path and a folder path throws
        // UnauthorizedAccessException. An oversized file reports both the limit and the real size,
        // and none of these store anything.
        Assert.Equal(Path.Combine(dir, "none.ovpn"),
            Assert.Throws<FileNotFoundException>(() => manager.AddProfile("P", Path.Combine(dir, "none.ovpn"))).FileName);
        Assert.Throws<UnauthorizedAccessException>(() => manager.AddProfile("P", dir));
        // Padding alone equals the limit, so the file exceeds it by the length of Valid.
        var big = Config(Valid + new string('#', (int)ConnectionProfileManager.MaxConfigFileSize));
        var ex = Assert.Throws<FileSizeLimitExceededException>(() => manager.AddProfile("P", big));
        Assert.Equal((ConnectionProfileManager.MaxConfigFileSize, new FileInfo(big).Length), (ex.FileSizeLimit, ex.FileSize));
        Assert.Empty(manager.GetProfiles());
    }

    /// <summary>
    /// Directives that run scripts or open management are refused by name, and remote or tls-crypt
    /// without arguments count as malformed. Indented # and ; comments and blank lines are ignored
    /// even when they name refused directives.
    /// </summary>
    [Theory]
    [InlineData("up /bin/sh", "up", typeof(OvpnFlagNotSupportedException))]
    [InlineData("route-pre-down x.sh", "route-pre-down", typeof(OvpnFlagNotSupportedException))]
    [InlineData("script-security 2", "script-security", typeof(OvpnFlagNotSupportedException))]
    [InlineData("management 127.0.0.1 7505", "management", typeof(OvpnFlagNotSupportedException))]
    [InlineData("management-hold", "management-hold", typeof(OvpnFlagNotSupportedException))]
    [InlineData("remote", "remote", typeof(OvpnFlagNotFormattedCorrectlyException))]
    [InlineData("tls-crypt", "tls-crypt", typeof(OvpnFlagNotFormattedCorrectlyException))]
    [InlineData("  # up /bin/sh\n; plugin x.so\n\n", null, null)]
    public void AddProfile_FlagRules(string line, string? flag, Type? expected)
    {
        var ex = TryAdd(Valid + line);
        Assert.Equal(expected, ex?.GetType());
        Assert.Equal(flag, (ex as OvpnFlagNotSupportedException)?.Flag ?? (ex as OvpnFlagNotFormattedCorrectlyException)?.Flag);
    }

    /// <summary>
    /// A backslash path is refused. Relative paths resolve against the config's folder ({dir} is
    /// replaced in the test), and absolute paths are checked as given. A quoted path with a space
    /// in a subfolder passes, and an inline &lt;ca&gt; block needs no file.
    /// </summary>
    [Theory]
    [InlineData("ca C:\\certs\\ca.crt", typeof(BadBackslashUsageException), "C:\\certs\\ca.crt")]
    [InlineData("ca missing.crt", typeof(FileDoesNotExistException), "{dir}/missing.crt")]
    [InlineData("crl-verify /no/such/crl.pem", typeof(FileDoesNotExistException), "/no/such/crl.pem")]
    [InlineData("ca ca.crt\ntls-auth \"sub/t a.key\" 1\nextra-certs ca.crt", null, null)]
    [InlineData("<ca>\n-----BEGIN CERTIFICATE-----\n</ca>", null, null)]
    public void AddProfile_FilesNamedByFlags(string lines, Type? expected, string? filePath)
    {
        Config("", "ca.crt");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        Config("", "sub/t a.key");
        var ex = TryAdd(Valid + lines);
        Assert.Equal(expected, ex?.GetType());
        Assert.Equal(filePath?.Replace("{dir}", dir), (ex as BadBackslashUsageException)?.FilePath ?? (ex as FileDoesNotExistException)?.FilePath);
        if (ex is FileDoesNotExistException missing)
            Assert.Equal(lines.Split(' ')[0], missing.Flag);
    }

    /// <summary>
    /// Authentication can come from cert and key together, auth-user-pass, inline cert and key
    /// blocks, or pkcs12. A pull-filter that ignores or rejects "echo", or a prefix like "ech", is
    /// refused. "echo Welcome" passes, and so does "ignore e" after an earlier "accept echo".
    /// </summary>
    [Theory]
    [InlineData("cert c.crt", typeof(MissingCertOrKeyFlagException))]
    [InlineData("key c.key", typeof(MissingCertOrKeyFlagException))]
    [InlineData("ca c.crt", typeof(MissingAuthException))]
    [InlineData("auth-user-pass\npull-filter ignore \"echo\"", typeof(PullFilterEchoException))]
    [InlineData("auth-user-pass\npull-filter reject ech", typeof(PullFilterEchoException))]
    [InlineData("auth-user-pass\npull-filter accept echo\npull-filter ignore e", null)]
    [InlineData("auth-user-pass\npull-filter ignore \"echo Welcome\"", null)]
    [InlineData("cert c.crt\nkey c.key", null)]
    [InlineData("<cert>\n</cert>\n<key>\n</key>", null)]
    [InlineData("pkcs12 c.crt", null)]
    public void AddProfile_AuthRules(string lines, Type? expected)
    {
        // Empty files, so the referenced-file checks pass and only the auth rules decide.
        Config("", "c.crt");
        Config("", "c.key");
        Assert.Equal(expected, TryAdd("client\nremote 127.0.0.1 1194\n" + lines)?.GetType());
    }
}
