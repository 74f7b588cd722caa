/*
 * Integration tests that drive the client connection code against a real openvpn server on
 * loopback. VpnServerFixture builds a throwaway CA and server certificate with openssl, writes an
 * auth script and a server config into a temp folder, starts the server, waits for its log to
 * report startup, then writes two client profiles: one plain password, one with a static
 * challenge. xUnit creates one fixture per test class and disposes it after the last test. The
 * tests connect either through a ConnectableProfile, as the UI does, or through the Attempt
 * wrapper around OvpnConnectionManager. They check the states raised, the credential prompts, and
 * whether the client openvpn process found under /proc is still alive. The fixture sets the static
 * HelperToolUtil.HelperToolPath, so any test that changes it restores it afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autofac;
using VELLAREN.Core;
using VELLAREN.Core.DI;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.Model;
using VELLAREN.OSX.ViewControllers.Model;
using Xunit;

namespace VELLAREN.Tests;

/// <summary>
/// A real OpenVPN server on 127.0.0.1 with its own PKI (openssl); it accepts alice / secret, with MFA
/// code 123456 when a static challenge answers. Client openvpn runs through stubs/VELLARENHelperTool.
/// </summary>
public sealed class VpnServerFixture : IDisposable
{
    /// <summary>
    /// The server config pushes this with echo, and the tests expect it back as the banner.
    /// </summary>
    public const string Banner = "Welcome to the test VPN";
    /// <summary>
    /// Every generated file lives here. openssl and the server run with it as working directory so
    /// configs can name files relatively, and ClientPid finds the client process by this path in
    /// its command line.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("vellaren-vpn-test-").FullName;
    public readonly string PasswordProfile, ChallengeProfile;
    private readonly Process _server;

    /// <summary>
    /// The steps run in a fixed order: certificates before the config that names them, the server
    /// before the profiles are used, and the Wait makes sure the server is serving before any test
    /// runs.
    /// </summary>
    public VpnServerFixture()
    {
        // Walks up from the test output folder to the folder holding the solution file, from which
        // the stubs folder is found.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VELLAREN.slnx")))
            root = Path.GetDirectoryName(root)!;
        HelperToolUtil.HelperToolPath = Path.Combine(root, "stubs", "VELLARENHelperTool");

        // Shared openssl options: a P-256 EC key, written unencrypted (-nodes), with a certificate
        // valid for 2 days.
        const string ec = "-newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 2";
        // Self-signed CA; client profiles trust it through "ca ca.crt".
        Run($"req -x509 {ec} -keyout ca.key -out ca.crt -subj /CN=test-ca");
        Run($"req {ec} -keyout server.key -out server.csr -subj /CN=server");
        // Extensions for the server certificate. The serverAuth usage is what the client's
        // "remote-cert-tls server" requires.
        File.WriteAllText(InFolder("ext"), "extendedKeyUsage=serverAuth\nkeyUsage=digitalSignature,keyAgreement\n");
        Run("x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 2 -extfile ext");
        // openvpn passes a file whose first line is the username and second the password
        // (via-file). A static-challenge answer arrives as SCRV1:base64(password):base64(code), so
        // the script splits on colons, requires code 123456 and checks the decoded password. The
        // last test's exit status is the verdict. Carriage returns are stripped so the shebang
        // line works whatever the source line endings.
        File.WriteAllText(InFolder("auth.sh"), """
            #!/bin/sh
            user=$(sed -n 1p "$1"); pass=$(sed -n 2p "$1")
            case "$pass" in SCRV1:*)
                code=$(echo "$pass" | cut -d: -f3 | base64 -d); pass=$(echo "$pass" | cut -d: -f2 | base64 -d)
                [ "$code" = 123456 ] || exit 1;;
            esac
            [ "$user" = alice ] && [ "$pass" = secret ]
            """.Replace("\r", ""));
        // Needs the execute bit because openvpn runs the script directly.
        File.SetUnixFileMode(InFolder("auth.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        int port;
        // Binding UDP port 0 on loopback gets a free port from the OS, which is released for the
        // server to take.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // ifconfig-noexec and route-noexec keep the server from changing host networking even
        // though it uses a tun device. verify-client-cert none makes the username and password the
        // only client check. script-security 2 lets it run auth.sh. Clients get 10.231.0.x
        // addresses, which the details test checks.
        File.WriteAllText(InFolder("server.conf"), $"""
            server 10.231.0.0 255.255.255.0
            topology subnet
            proto udp4
            local 127.0.0.1
            port {port}
            dev tun
            ifconfig-noexec
            route-noexec
            ca ca.crt
            cert server.crt
            key server.key
            dh none
            verify-client-cert none
            username-as-common-name
            script-security 2
            auth-user-pass-verify {InFolder("auth.sh")} via-file
            push "echo {Banner}"
            """);
        // Logs to server.log in Folder; the readiness check below reads that file.
        _server = Process.Start(new ProcessStartInfo("openvpn", "--config server.conf --log server.log") { WorkingDirectory = Folder })!;
        // Polls until openvpn logs that its startup finished, failing the fixture after 20 s.
        Wait(() => File.Exists(InFolder("server.log")) && File.ReadAllText(InFolder("server.log")).Contains("Initialization Sequence Completed"));

        // Client profile. dev null and the noexec options mean no real interface is set up. nobind
        // uses an ephemeral local port. auth-user-pass makes the client ask for credentials.
        // explicit-exit-notify 1 tells the server when the client leaves.
        var client = $"client\ndev null\nifconfig-noexec\nroute-noexec\nproto udp4\nremote 127.0.0.1 {port}\nnobind\n" +
                     "ca ca.crt\nremote-cert-tls server\nauth-user-pass\nexplicit-exit-notify 1\n";
        File.WriteAllText(PasswordProfile = InFolder("password.ovpn"), client);
        // The same profile plus static-challenge with echo flag 1; the challenge test expects that
        // text and flag back in the credential request.
        File.WriteAllText(ChallengeProfile = InFolder("mfa.ovpn"), client + "static-challenge \"Enter MFA code\" 1\n");
    }

    /// <summary>
    /// Lets a test confirm that killing client processes left the server alive.
    /// </summary>
    public bool ServerRunning => !_server.HasExited;

    private string InFolder(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Runs one openssl command in Folder and asserts exit code 0. Stderr is drained before
    /// WaitForExit so a full pipe cannot stall the child.
    /// </summary>
    private void Run(string opensslArguments)
    {
        using var openssl = Process.Start(new ProcessStartInfo("openssl", opensslArguments) { WorkingDirectory = Folder, RedirectStandardError = true })!;
        openssl.StandardError.ReadToEnd();
        openssl.WaitForExit();
        Assert.Equal(0, openssl.ExitCode);
    }

    /// <summary>
    /// Checks the condition every 20 ms and fails through Assert once 20 s have passed. The
    /// condition is tested before the deadline, so a condition that is already true returns at
    /// once.
    /// </summary>
    public static void Wait(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Client openvpn processes are ended through the helper first. The server is then killed and
    /// awaited, so nothing still writes server.log when the folder is deleted.
    /// </summary>
    public void Dispose()
    {
        HelperToolUtil.KillAllOpenVpnProcesses();
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// Tests in the same xUnit collection never run in parallel, and these share the static helper path
/// and the openvpn processes.
/// </summary>
[Collection("OpenVPN")]
public class ConnectionTests(VpnServerFixture server) : IClassFixture<VpnServerFixture>
{
    /// <summary>
    /// The login that auth.sh accepts; the empty third field is the MFA code.
    /// </summary>
    private static readonly Credentials Alice = new("alice", "secret", "");

    /// <summary>A manager with what it raised and a login window that gives the queued answers (null: cancel).</summary>
    private sealed class Attempt
    {
        public readonly OvpnConnectionManager Manager;
        /// <summary>
        /// The state handler writes this under lock, and Seen and LastError read it under the same
        /// lock, since events and the test's reads can come from different threads.
        /// </summary>
        public readonly List<ConnectionStateEvent> States = new();
        public readonly List<string?> Banners = new();
        public readonly List<CredentialRequestArgs> Requests = new();
        /// <summary>
        /// One answer per credential request, in order; null cancels that prompt.
        /// </summary>
        private readonly Queue<Credentials?> _answers;

        public Attempt(string profile, IConnectionCoordinator coordinator, params Credentials?[] answers)
        {
            // Handlers are attached before Connect so no early event is missed.
            Manager = new OvpnConnectionManager(new OvpnConnectionProfile { ProfileName = "test", OvpnConfigFilePath = profile }, coordinator);
            Manager.StateHandler += (_, e) => { lock (States) States.Add(e); };
            Manager.BannerMessageHandler += (_, e) => Banners.Add(e.BannerMessage);
            _answers = new Queue<Credentials?>(answers);
        }

        /// <summary>
        /// The manager calls this callback for each credential request with a TaskCompletionSource
        /// to complete. The callback records the request and completes it with the next queued
        /// answer, or cancels it on null. Dequeue throws if more requests come than answers were
        /// queued.
        /// </summary>
        public Task Connect() => Manager.Connect((tcs, args) =>
        {
            Requests.Add(args);
            if (_answers.Dequeue() is { } answer)
                tcs.SetResult(answer);
            else
                tcs.SetCanceled();
        }, 5000);

        /// <summary>
        /// Snapshot copied under lock, so later events don't change an array already returned.
        /// </summary>
        public ConnectionState[] Seen { get { lock (States) return States.Select(e => e.ConnectionState).ToArray(); } }
        /// <summary>
        /// The exception carried by the most recent state event; throws if no event has been raised
        /// yet.
        /// </summary>
        public Exception? LastError { get { lock (States) return States[^1].Exception; } }
    }

    /// <summary>
    /// IO failure reads as empty text, because a /proc entry can vanish while its process exits.
    /// </summary>
    private static string Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return ""; }
    }

    /// <summary>
    /// comm holds the executable name plus a newline. In stat, the state letter follows the
    /// parenthesised name, and Z marks a process that has exited but not yet been reaped.
    /// </summary>
    private static bool OpenVpnRunning(int pid) => Read($"/proc/{pid}/comm") == "openvpn\n" && !Read($"/proc/{pid}/stat").Contains(") Z");

    /// <summary>The one client openvpn running for this fixture's profiles.</summary>
    private int ClientPid() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name!.All(char.IsDigit))
        .Select(int.Parse).Single(pid => OpenVpnRunning(pid) && Read($"/proc/{pid}/cmdline").Contains(server.Folder));

    /// <summary>
    /// The UI path end to end. The first click connects through a single non-challenge prompt and
    /// shows the pushed banner. The second click disconnects and must end that client process.
    /// </summary>
    [Fact]
    public async Task ProfileConnectsThroughLoginShowsBannerAndDisconnects()
    {
        // The profile's events stand in for the login window, the banner view and the alert.
        var profile = ConnectableProfile.Init(new OvpnConnectionProfile { ProfileName = "vpn-test", OvpnConfigFilePath = server.PasswordProfile });
        var requests = new List<GetCredentialEvent>();
        var banners = new List<string>();
        var alerts = new List<string>();
        profile.GetCredentialEventHandler += (_, e) => { requests.Add(e); e.TaskToExecute.SetResult(Alice); };
        profile.BannerAppearEventHandler += (_, e) => banners.Add(e.ComplianceMessage);
        profile.ErrorAlertEventHandler += (_, e) => alerts.Add(e.ErrorMessage);

        // Can return before the connection is up, hence the Wait for Connected.
        await profile.HandleButtonClickedAsync();
        VpnServerFixture.Wait(() => profile.State == ConnectionState.Connected);
        // Taken while connected, so the check after disconnect concerns this same process.
        int pid = ClientPid();
        Assert.False(requests.Single().TaskArgs.ShouldChallenge);
        Assert.Equal(VpnServerFixture.Banner, banners.Single());
        Assert.True(profile.IsConnected && OpenVpnRunning(pid));

        // Asserted right after the await, so disconnect has completed by the time the call
        // returns.
        await profile.HandleButtonClickedAsync();
        Assert.Equal(ConnectionState.Disconnected, profile.State);
        Assert.Empty(alerts);
        Assert.False(OpenVpnRunning(pid));
    }

    [Fact]
    public async Task WrongPasswordAlertsThenAsksAgain()
    {
        var profile = ConnectableProfile.Init(new OvpnConnectionProfile { ProfileName = "vpn-test", OvpnConfigFilePath = server.PasswordProfile });
        // auth.sh rejects the first answer and accepts the second.
        var answers = new Queue<Credentials>(new[] { new Credentials("alice", "wrong", ""), Alice });
        var requests = new List<GetCredentialEvent>();
        var alerts = new List<string>();
        profile.GetCredentialEventHandler += (_, e) => { requests.Add(e); e.TaskToExecute.SetResult(answers.Dequeue()); };
        profile.ErrorAlertEventHandler += (_, e) => alerts.Add(e.ErrorMessage);

        // The manager reports Failed with AuthFailureException; the profile alerts and connects again.
        await profile.HandleButtonClickedAsync();
        VpnServerFixture.Wait(() => profile.State == ConnectionState.Connected);
        Assert.Equal(Strings.UsernamePasswordIncorrectMessage, alerts.Single());
        // The retry prompt carries Failed, telling the login window that the previous attempt
        // failed.
        Assert.Equal(ConnectionState.Failed, requests[1].ConnectionState);
        // Disconnects so the client process does not outlive the test.
        await profile.HandleButtonClickedAsync();
    }

    [Fact]
    public async Task StaticChallengeAsksForTheCodeAndSendsIt()
    {
        // The code sits in the third field; auth.sh accepts only if the manager sends it as a
        // static-challenge answer.
        var attempt = new Attempt(server.ChallengeProfile, new ConnectionCoordinator(), new Credentials("alice", "secret", "123456"));
        await attempt.Connect();

        var request = attempt.Requests.Single();
        Assert.True(request.ShouldChallenge);
        Assert.Equal("Enter MFA code", request.ChallengeText);
        Assert.Equal("1", request.ChallengeEcho);
        // Checked right after Connect returns, with no Wait.
        Assert.Equal(ConnectionState.Connected, attempt.Seen[^1]);
        await attempt.Manager.Disconnect();
    }

    [Fact]
    public async Task AttemptsEndDisconnectedWithTheirCause()
    {
        // The login window is cancelled.
        var cancelled = new Attempt(server.PasswordProfile, new ConnectionCoordinator(), (Credentials?)null);
        await cancelled.Connect();
        Assert.Equal(ConnectionState.Disconnected, cancelled.Seen[^1]);
        // IsAssignableFrom also accepts subclasses such as TaskCanceledException.
        Assert.IsAssignableFrom<OperationCanceledException>(cancelled.LastError);

        // openvpn ends unasked: the helper's kill-all ends only the openvpn processes it started.
        var died = new Attempt(server.PasswordProfile, new ConnectionCoordinator(), Alice);
        await died.Connect();
        // Ends the client without the manager asking, so the manager must notice the exit itself;
        // hence the polling for Disconnected.
        HelperToolUtil.KillAllOpenVpnProcesses();
        VpnServerFixture.Wait(() => died.Seen[^1] == ConnectionState.Disconnected);
        Assert.IsType<OvpnProcessDiedException>(died.LastError);
        // The server survived, so kill-all touched only the client.
        Assert.True(server.ServerRunning);

        // The helper tool is missing.
        var helper = HelperToolUtil.HelperToolPath;
        // Points the helper at a file that does not exist. This attempt queues no answers, so any
        // prompt would throw and fail the test.
        HelperToolUtil.HelperToolPath = Path.Combine(server.Folder, "missing-helper");
        try
        {
            var noHelper = new Attempt(server.PasswordProfile, new ConnectionCoordinator());
            await noHelper.Connect();
            // Only Initial then Disconnected: the failure comes before any authentication.
            Assert.Equal(new[] { ConnectionState.Initial, ConnectionState.Disconnected }, noHelper.Seen);
            Assert.IsType<HelperToolInstallationFailedException>(noHelper.LastError);
        }
        finally
        {
            // Restored even on failure, because the path is static and later tests use it.
            HelperToolUtil.HelperToolPath = helper;
        }
    }

    [Fact]
    public void ButtonCancelsWhileAuthenticatingAndWaitsWhileStartingOrStopping()
    {
        // While Authenticating the button reads Cancel and stays enabled. Failed offers Connect
        // again, ReAuthorizing offers Disconnect, and Initial and Disconnecting disable the
        // button.
        Assert.Equal(Strings.Cancel, UIConverter.ConnectionStateToButtonTextConverter.Convert(ConnectionState.Authenticating));
        Assert.True(UIConverter.ConnectionStateToIsButtonEnabled.Convert(ConnectionState.Authenticating));
        Assert.Equal(Strings.Connect, UIConverter.ConnectionStateToButtonTextConverter.Convert(ConnectionState.Failed));
        Assert.Equal(Strings.Disconnect, UIConverter.ConnectionStateToButtonTextConverter.Convert(ConnectionState.ReAuthorizing));
        Assert.False(UIConverter.ConnectionStateToIsButtonEnabled.Convert(ConnectionState.Initial));
        Assert.False(UIConverter.ConnectionStateToIsButtonEnabled.Convert(ConnectionState.Disconnecting));
    }

    [Fact]
    public async Task SixthConnectionIsRefusedAndQuitDisconnectsAll()
    {
        // All attempts share one coordinator, so they count toward the same limit.
        var coordinator = new ConnectionCoordinator();
        var live = new Attempt(server.PasswordProfile, coordinator, Alice);
        await live.Connect();
        int pid = ClientPid();
        // Fills the remaining slots with registered managers that never connect, so these plus the
        // live connection reach MaxConnections.
        for (int i = 1; i < ConnectionCoordinator.MaxConnections; i++)
            coordinator.RegisterConnectionManager(new Attempt(server.PasswordProfile, coordinator).Manager);

        // With no answers queued, this attempt must fail before any prompt.
        var sixth = new Attempt(server.PasswordProfile, coordinator);
        await sixth.Connect();
        Assert.Equal(new[] { ConnectionState.Initial, ConnectionState.Disconnected }, sixth.Seen);
        Assert.IsType<MaxConnectionRegisteredException>(sixth.LastError);

        // Quitting the app disconnects every registered connection.
        await coordinator.DisconnectAllAsync();
        Assert.Equal(ConnectionState.Disconnected, live.Seen[^1]);
        Assert.False(OpenVpnRunning(pid));
    }

    [Fact]
    public async Task DetailsReportTunnelServerAndBytesUntilEnded()
    {
        var attempt = new Attempt(server.PasswordProfile, new ConnectionCoordinator(), Alice);
        await attempt.Connect();
        var details = new List<string>();
        // Reports can arrive from another thread, so the list is locked.
        attempt.Manager.DetailsHandler = text => { lock (details) details.Add(text); };

        attempt.Manager.BeginConnectionDetails();
        // A second begin while already reporting throws.
        Assert.Throws<ConnectionDetailsAlreadyReportingException>(attempt.Manager.BeginConnectionDetails);
        // Waits for two reports, so the last one reflects a connection already up.
        VpnServerFixture.Wait(() => { lock (details) return details.Count >= 2; });
        string last;
        lock (details) last = details[^1];
        Assert.Contains("Tunnel IP: 10.231.0.", last);
        Assert.Contains("Server: 127.0.0.1:", last);
        // Both byte counters must be non-zero.
        Assert.Matches(@"Bytes received: [1-9]\d*\nBytes sent: [1-9]", last);

        // After the end, the count is taken, and 1.5 s later it must be unchanged.
        attempt.Manager.EndConnectionDetails();
        int count;
        lock (details) count = details.Count;
        await Task.Delay(1500);
        lock (details) Assert.Equal(count, details.Count);
        await attempt.Manager.Disconnect();
    }

    [Fact]
    public async Task DetailsWindowReportsTheSelectedProfileUntilTheListedProfilesChange()
    {
        var builder = new ContainerBuilder();
        // The real Core container over the fixture folder, holding two profiles with the same
        // config.
        builder.RegisterModule(new CoreModule(server.Folder, server.Folder, "", ""));
        var manager = builder.Build().Resolve<IConnectionProfileManager>();
        manager.AddProfile("first", server.PasswordProfile);
        manager.AddProfile("second", server.PasswordProfile);
        var bag = new ConnectableProfilesBag(manager);
        // Profiles holds only the first profile once it connects while the second is idle, and
        // both once the second waits at its prompt.
        var model = new ConnectionDetailsViewModel(bag);
        var first = bag.ConnectableProfiles.Single(p => p.Profile.ProfileName == "first");
        var second = bag.ConnectableProfiles.Single(p => p.Profile.ProfileName == "second");
        first.GetCredentialEventHandler += (_, e) => e.TaskToExecute.SetResult(Alice);
        TaskCompletionSource<Credentials>? login = null;
        // Keeps the second prompt open by capturing its completion source instead of answering it.
        second.GetCredentialEventHandler += (_, e) => login = e.TaskToExecute;
        var changed = new List<string?>();
        first.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await first.HandleButtonClickedAsync();
        VpnServerFixture.Wait(() => first.State == ConnectionState.Connected);
        Assert.Same(first, Assert.Single(model.Profiles));
        // Selecting a profile starts its details reporting, which shows up as ConnectionDetails
        // change notifications.
        model.SelectedProfile = first;
        Assert.Contains(nameof(ConnectableProfile.ConnectionDetails), changed);

        // A second profile starts connecting: the list grows, the selection clears and its reporting ends.
        var connecting = second.HandleButtonClickedAsync();
        VpnServerFixture.Wait(() => login != null);
        Assert.Equal(2, model.Profiles.Count);
        Assert.Null(model.SelectedProfile);
        // If the value is unchanged after 1.5 s, reporting stopped when the selection cleared.
        var details = first.ConnectionDetails;
        await Task.Delay(1500);
        Assert.Equal(details, first.ConnectionDetails);

        // Cancelling lets the second attempt finish; the click then disconnects the first.
        login!.SetCanceled();
        await connecting;
        await first.HandleButtonClickedAsync();
    }
}
