/*
 * Runs one OpenVPN attempt at a time through a Session object. Connect makes the new session
 * current, stops the previous one, then, holding _startGate, writes a one-time management
 * password, has the helper tool start openvpn, polls until the management port opens, starts the
 * ReadAsync loop and sends the password with the state, echo and bytecount commands. ReadAsync
 * passes each line to Handle, which releases holds, gets credentials, turns states into events and
 * keeps exit details. Stop ends a session on request; End runs when the management stream closes.
 * Raise drops events from sessions that are no longer current, so a replaced session ends quietly.
 */
using VELLAREN.Core.Metadata;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Drives one profile's OpenVPN client. Each Connect runs a session: the helper tool starts
    /// openvpn held, with a management interface on 127.0.0.1 guarded by a generated password; this
    /// manager attaches, releases the hold, answers credential requests through the callback and
    /// turns OpenVPN's states into ConnectionState events. A session ends when openvpn exits.
    /// Not IDisposable: it lives on after the scope that resolved it (the coordinator ends it).
    /// </summary>
    public class OvpnConnectionManager : IConnectionManager
    {
        private readonly OvpnConnectionProfile _profile;
        private readonly IConnectionCoordinator _coordinator;
        /// <summary>
        /// Guards _session, each session's Stopping flag, _reportingDetails and
        /// ConnectionStateEvent.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Held by Connect for the whole start, so Stop, which waits on it first, never marks a
        /// session stopping while its Pid and Client are only half set.
        /// </summary>
        private readonly SemaphoreSlim _startGate = new(1, 1);
        /// <summary>
        /// Replaced at every Connect; an older session still finishes its cleanup, but Raise drops
        /// its events.
        /// </summary>
        private Session? _session;
        private bool _reportingDetails;
        /// <summary>
        /// Set from the last CONNECTED state and not cleared afterwards; only read for the details
        /// text.
        /// </summary>
        private string _tunnelIp = "", _server = "";
        private DateTime _connectedAt;

        public event EventHandler<ConnectionStateEvent>? StateHandler;
        public event EventHandler<BannerMessageEvent>? BannerMessageHandler;
        public event EventHandler<NonFatalErrorEvent>? NonFatalErrorHandler;

        /// <summary>
        /// The last raised event, starting at Disconnected; the credential and state handlers read
        /// it to avoid raising Authenticating twice.
        /// </summary>
        public ConnectionStateEvent ConnectionStateEvent { get; private set; } = new(ConnectionState.Disconnected);
        public ConnectionMetadata? ConnectionMetadata { get; private set; }
        public Action<string>? DetailsHandler { get; set; }
        /// <summary>
        /// Reset to 0 at each Connect and updated from each &gt;BYTECOUNT line.
        /// </summary>
        public long BytesIn { get; private set; }
        public long BytesOut { get; private set; }

        public OvpnConnectionManager(OvpnConnectionProfile profile, IConnectionCoordinator coordinator)
        {
            _profile = profile;
            _coordinator = coordinator;
        }

        /// <summary>
        /// Holds one attempt's state: its credential callback, a token cancelled when it stops, the
        /// openvpn pid, temp folder and management connection, flags for the hold and connect
        /// state, openvpn's fatal text and exit reason, and a pending dynamic challenge.
        /// </summary>
        private class Session(Action<TaskCompletionSource<Credentials>, CredentialRequestArgs> requestCredentials)
        {
            public readonly Action<TaskCompletionSource<Credentials>, CredentialRequestArgs> RequestCredentials = requestCredentials;
            public readonly CancellationTokenSource Cancel = new();
            // Settled: the attempt reached Connected, Failed or its end. Exited: openvpn is gone.
            // Ended: openvpn is gone and the session's last event is raised.
            public readonly TaskCompletionSource Settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// 0 until the helper tool returns a pid; Stop and End skip the helper call while it is
            /// 0.
            /// </summary>
            public int Pid;
            public string Folder = "";
            public TcpClient? Client;
            public StreamWriter? Writer;
            /// <summary>
            /// ReleaseHold starts true so the first &gt;HOLD after launch is released.
            /// </summary>
            public bool Stopping, Connected, ReleaseHold = true;
            public string? Fatal, ExitReason;
            // A dynamic (CRV1) challenge to put to the user at the next credential request.
            public CredentialRequestArgs? Challenge;
            public string Crv1StateId = "", Crv1Username = "";
        }

        /// <summary>
        /// Completes when the attempt is connected, has failed authentication (Failed) or has ended
        /// (Disconnected, with the reason as the event's exception). Errors are reported as events.
        /// </summary>
        public async Task Connect(Action<TaskCompletionSource<Credentials>, CredentialRequestArgs> requestCredentials, int timeout)
        {
            var session = new Session(requestCredentials);
            Session? previous;
            lock (_lock)
            {
                // The swap happens before stopping the old session, so from here its events are
                // dropped and only the new session raises.
                previous = _session;
                _session = session;
            }
            if (previous != null)
                await Stop(previous, null, raise: false);

            Raise(session, ConnectionState.Initial);
            Exception? error = null;
            await _startGate.WaitAsync();
            try
            {
                // Registered before openvpn starts; End unregisters only while this session is
                // still current.
                _coordinator.RegisterConnectionManager(this);
                BytesIn = BytesOut = 0;
                ConnectionMetadata = null;
                // The folder is private to this user (0700); it holds the management password and openvpn's log.
                session.Folder = Directory.CreateTempSubdirectory("vellaren-ovpn-").FullName;
                // 16 random bytes give a 32-character hex password, new for every attempt.
                var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var passwordFile = Path.Combine(session.Folder, "management.pw");
                File.WriteAllText(passwordFile, password + "\n");
                // Owner read and write only, matching the private folder.
                File.SetUnixFileMode(passwordFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // The port is free when found but released again; if another process binds it
                // before openvpn does, openvpn's log says "Address already in use" and
                // ConnectManagementAsync reports OvpnPortTakenException.
                int port = FindFreePort();
                session.Pid = await HelperToolUtil.StartOpenVpnAsync(Path.GetFullPath(_profile.OvpnConfigFilePath), port, passwordFile, LogFile(session));
                session.Client = await ConnectManagementAsync(session, port, timeout);
                session.Writer = new StreamWriter(session.Client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                // Started before anything is sent, so openvpn's replies, including the password
                // prompt, are read from the start.
                _ = Task.Run(() => ReadAsync(session));
                // The password line answers the management password prompt and must go first; then
                // live state notifications, echo messages and byte counts every second are
                // switched on.
                Send(session, password, "state on", "echo on", "bytecount 1");
                // openvpn already accepted this password for the open management connection, so
                // the file is no longer needed.
                File.Delete(passwordFile);
            }
            catch (Exception e)
            {
                Log.Error($"Could not start OpenVPN for profile {_profile.ProfileName}", e);
                error = e;
            }
            finally
            {
                _startGate.Release();
            }
            // Stop is called after the gate is released because Stop waits on the same gate.
            if (error != null)
                await Stop(session, error, raise: true);
            // Connect returns when the session settles as Connected, Failed or ended, not when
            // openvpn merely starts.
            await session.Settled.Task;
        }

        public Task Disconnect()
        {
            var session = _session;
            // Acts on whichever session is current; with none yet it completes at once.
            return session == null ? Task.CompletedTask : Stop(session, null, raise: true);
        }

        /// <summary>Ends an attempt while the login window waits or authentication runs.</summary>
        public Task CancelConnection() => Disconnect();

        /// <summary>
        /// Only one details reporter at a time; the first text is sent right away, later ones on
        /// each byte count while connected.
        /// </summary>
        public void BeginConnectionDetails()
        {
            lock (_lock)
            {
                if (_reportingDetails)
                    throw new ConnectionDetailsAlreadyReportingException();
                _reportingDetails = true;
            }
            DetailsHandler?.Invoke(DetailsText());
        }

        public void EndConnectionDetails()
        {
            lock (_lock)
                _reportingDetails = false;
        }

        private string DetailsText()
        {
            // Hours come from TotalHours and are not wrapped, so 25 h 2 min 3 s shows as
            // "25:02:03" and 1 h 2 min 3 s as "01:02:03".
            var connectedFor = DateTime.Now - _connectedAt;
            return string.Format(Strings.ConnectionDetailsText_FORMAT, _tunnelIp, _server, BytesIn, BytesOut,
                $"{(int)connectedFor.TotalHours:00}:{connectedFor:mm\\:ss}");
        }

        private static string LogFile(Session session) => Path.Combine(session.Folder, "openvpn.log");

        private static int FindFreePort()
        {
            try
            {
                // Port 0 lets the system choose a free loopback port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (SocketException e)
            {
                throw new OvpnPortTakenException("No free port on 127.0.0.1 for the OpenVPN management interface", e);
            }
        }

        /// <summary>Connects to the management interface, waiting up to timeout ms for openvpn to open it.</summary>
        private static async Task<TcpClient> ConnectManagementAsync(Session session, int port, int timeout)
        {
            // Each failed attempt waits 20 ms, so a timeout of 5000 ms gives about 250 attempts.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (true)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return client;
                }
                catch (SocketException)
                {
                    client.Dispose();
                }
                // An openvpn that has already exited is reported from its log at once rather than
                // after the full timeout.
                if (!IsRunning(session.Pid))
                {
                    var log = ReadLog(session);
                    if (log.Contains("Address already in use"))
                        throw new OvpnPortTakenException($"OpenVPN could not open its management port {port}");
                    throw new OvpnProcessFailedToStartException($"OpenVPN exited at start: {LastLines(log)}");
                }
                if (DateTime.UtcNow > deadline)
                    throw new OvpnManagementCommunicationException($"OpenVPN's management interface did not open on port {port} within {timeout} ms");
                await Task.Delay(20);
            }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                // /proc/<pid>/stat: "pid (comm) state ..."; a zombie (Z) has exited.
                var state = File.ReadAllText($"/proc/{pid}/stat").Split(')')[^1].TrimStart();
                return state.Length > 0 && state[0] is not ('Z' or 'X');
            }
            catch (IOException)
            {
                // A missing /proc entry means no such process, which counts as not running.
                return false;
            }
        }

        private static string ReadLog(Session session)
        {
            // Before the session has a folder there is no log, so "" is returned.
            try { return session.Folder.Length > 0 ? File.ReadAllText(LogFile(session)) : ""; }
            catch (IOException) { return ""; }
        }

        /// <summary>
        /// The last three non-empty lines joined by " | ", used in exit messages.
        /// </summary>
        private static string LastLines(string log) => string.Join(" | ", log.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(3));

        private void Send(Session session, params string[] lines)
        {
            try
            {
                // Locked on the session so lines from the reader thread and from a credential task
                // are not interleaved; each call writes all its lines in one Write.
                lock (session)
                    session.Writer!.Write(string.Join("\n", lines) + "\n");
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                Log.Debug($"OpenVPN management interface closed while sending: {e.Message}");
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes, otherwise the backslashes added for quotes would
        /// be doubled; a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// A failure on one line is logged and reported as non-fatal and the loop continues; the
        /// loop ends when openvpn closes the stream, and End runs in every case.
        /// </summary>
        private async Task ReadAsync(Session session)
        {
            try
            {
                using var reader = new StreamReader(session.Client!.GetStream(), Encoding.UTF8);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    try
                    {
                        // The password prompt has no newline, so the first reply shares its line.
                        Handle(session, line.StartsWith("ENTER PASSWORD:") ? line["ENTER PASSWORD:".Length..] : line);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Could not handle the OpenVPN management message: {line}", e);
                        NonFatalErrorHandler?.Invoke(this, new NonFatalErrorEvent(e));
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
            {
                Log.Debug($"OpenVPN management interface closed: {e.Message}");
            }
            await End(session);
        }

        private void Handle(Session session, string line)
        {
            int colon = line.IndexOf(':');
            // Split at the first colon: ">STATE:1,CONNECTED,..." gives kind ">STATE" and body
            // "1,CONNECTED,..."; a line without a colon is all kind with an empty body.
            string kind = colon > 0 ? line[..colon] : line, body = colon > 0 ? line[(colon + 1)..] : "";
            // Byte counts arrive every second and are not logged.
            if (kind != ">BYTECOUNT")
                Log.Verbose($"OpenVPN ({_profile.ProfileName}): {line}");
            switch (kind)
            {
                case ">HOLD":
                    // Released at start and to answer a dynamic challenge; otherwise openvpn stays held until stopped.
                    if (session.ReleaseHold)
                    {
                        session.ReleaseHold = false;
                        Send(session, "hold release");
                    }
                    break;
                case ">PASSWORD" when body.StartsWith("Need 'Auth'"):
                    // Not awaited, so the reader keeps handling lines while the user answers.
                    _ = AnswerCredentialsAsync(session, body);
                    break;
                case ">PASSWORD" when body.StartsWith("Verification Failed: 'Auth'"):
                    OnAuthenticationFailed(session, body);
                    break;
                case ">STATE":
                    OnState(session, body.Split(','));
                    break;
                case ">ECHO" when IsCurrent(session):
                    // The body is "time,text" and only the text is passed on; a body with no comma
                    // is passed whole, since IndexOf gives -1.
                    BannerMessageHandler?.Invoke(this, new BannerMessageEvent(body[(body.IndexOf(',') + 1)..]));
                    break;
                case ">BYTECOUNT":
                    var counts = body.Split(',');
                    // ">BYTECOUNT:1024,2048" sets BytesIn to 1024 and BytesOut to 2048; a parse
                    // error becomes a non-fatal error in ReadAsync.
                    BytesIn = long.Parse(counts[0]);
                    BytesOut = long.Parse(counts[1]);
                    if (_reportingDetails && session.Connected && IsCurrent(session))
                        DetailsHandler?.Invoke(DetailsText());
                    break;
                case ">FATAL":
                    // Kept so End can name openvpn's fatal message if it then exits unasked.
                    session.Fatal = body;
                    break;
            }
        }

        /// <summary>
        /// Asks the user through the callback: a static challenge (" SC:flags,text") or a pending dynamic
        /// one adds the challenge field. Answers SCRV1:base64(password):base64(response), or
        /// CRV1::state::response with the challenge's user name for a dynamic challenge.
        /// </summary>
        private async Task AnswerCredentialsAsync(Session session, string body)
        {
            // A pending dynamic challenge is used once and cleared, so the next request without
            // one asks plainly.
            var args = session.Challenge ?? new CredentialRequestArgs();
            bool dynamicChallenge = session.Challenge != null;
            session.Challenge = null;
            int staticChallenge = body.IndexOf(" SC:", StringComparison.Ordinal), flags = 0;
            if (staticChallenge >= 0)
            {
                var challenge = body[(staticChallenge + 4)..].Split(',', 2);
                flags = int.Parse(challenge[0]);
                // " SC:1,Enter PIN" gives flags 1, echo "1" and text "Enter PIN"; splitting into
                // two parts keeps commas inside the text.
                args = new CredentialRequestArgs { ShouldChallenge = true, ChallengeEcho = (flags & 1) != 0 ? "1" : "0", ChallengeText = challenge[1] };
            }
            // Raised only once even when openvpn asks again after a dynamic challenge.
            if (ConnectionStateEvent.ConnectionState != ConnectionState.Authenticating)
                Raise(session, ConnectionState.Authenticating);

            var credentials = new TaskCompletionSource<Credentials>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                session.RequestCredentials(credentials, args);
                // Waits for the login window, giving up when the session's token is cancelled by
                // Stop.
                var answer = await credentials.Task.WaitAsync(session.Cancel.Token);
                string username = answer.Username, password = answer.Password;
                if (dynamicChallenge)
                {
                    username = session.Crv1Username;
                    password = $"CRV1::{session.Crv1StateId}::{answer.ChallengeResponse}";
                }
                else if (staticChallenge >= 0)
                {
                    // Flag 2: the server wants the response appended to the password.
                    password = (flags & 2) != 0 ? password + answer.ChallengeResponse
                        : $"SCRV1:{Base64(password)}:{Base64(answer.ChallengeResponse ?? "")}";
                }
                // Both values are quoted, since user names and passwords may hold spaces or
                // quotes.
                Send(session, $"username \"Auth\" {Quote(username)}", $"password \"Auth\" {Quote(password)}");
            }
            catch (OperationCanceledException) when (session.Cancel.IsCancellationRequested)
            {
                // The session is being stopped.
            }
            catch (Exception e)
            {
                // The login window was cancelled or closed (TaskCanceledException), or asking failed.
                await Stop(session, e, raise: true);
            }
        }

        /// <summary>
        /// "Verification Failed: 'Auth' ['reason']". A CRV1 reason is a dynamic challenge, answered after
        /// openvpn's restart; any other failure is Failed with the server's reason or the incorrect-password text.
        /// </summary>
        private void OnAuthenticationFailed(Session session, string body)
        {
            // The reason is taken between the first "['" and the last "']"; without both markers
            // it is "".
            int start = body.IndexOf("['", StringComparison.Ordinal), end = body.LastIndexOf("']", StringComparison.Ordinal);
            var reason = start >= 0 && end > start ? body[(start + 2)..end] : "";
            if (reason.StartsWith("CRV1:"))
            {
                // CRV1:flags:state id:base64 user name:challenge text
                var parts = reason.Split(':', 5);
                // Echo is "1" when the flags contain E; the challenge is kept for the next
                // credential request, which openvpn makes after it restarts.
                session.Challenge = new CredentialRequestArgs { ShouldChallenge = true, ChallengeEcho = parts[1].Contains('E') ? "1" : "0", ChallengeText = parts[4] };
                session.Crv1StateId = parts[2];
                session.Crv1Username = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
                // openvpn holds again after its restart; this lets Handle release that hold so the
                // challenge answer can be asked for.
                session.ReleaseHold = true;
                return;
            }
            // The session is not stopped here; Connect returns on Failed while openvpn is left as
            // it is.
            Raise(session, ConnectionState.Failed, new AuthFailureException(reason.Length > 0 ? reason : Strings.UsernamePasswordIncorrectMessage));
            session.Settled.TrySetResult();
        }

        /// <summary>">STATE:time,name,description,tunnel ip,remote ip,remote port,..."</summary>
        private void OnState(Session session, string[] fields)
        {
            // Fields by comma: 1 state name, 2 description, 3 tunnel IP, 4 remote IP, 5 remote
            // port.
            switch (fields[1])
            {
                case "CONNECTED":
                    _tunnelIp = fields[3];
                    // Server shown as remote IP and port joined by a colon.
                    _server = $"{fields[4]}:{fields[5]}";
                    _connectedAt = DateTime.Now;
                    ConnectionMetadata = new ConnectionMetadata();
                    session.Connected = true;
                    Raise(session, ConnectionState.Connected);
                    session.Settled.TrySetResult();
                    break;
                // This case sits before the plain RECONNECTING case, so only reconnects other than
                // auth-failure end the session; an auth-failure reconnect is left to
                // OnAuthenticationFailed.
                case "RECONNECTING" when fields[2] != "auth-failure":
                    // The tunnel is lost (ping-restart, connection-reset, ...) or could not be set up (tls-error).
                    _ = Stop(session, fields[2] == "tls-error"
                        ? new OvpnTlsHandshakeException("The TLS handshake with the VPN server failed")
                        : new SocketException((int)SocketError.ConnectionReset, $"The connection to the VPN server was lost ({fields[2]})"), raise: true);
                    break;
                case "EXITING":
                    // Kept for End, which picks the Disconnected reason from it.
                    session.ExitReason = fields[2];
                    break;
                case "RECONNECTING":
                    break;
                default:
                    // CONNECTING, WAIT, AUTH, GET_CONFIG, ASSIGN_IP, ...: establishing the tunnel.
                    if (!session.Connected && ConnectionStateEvent.ConnectionState == ConnectionState.Initial)
                        Raise(session, ConnectionState.Authenticating);
                    break;
            }
        }

        /// <summary>
        /// Ends the session through the helper tool. raise: Disconnecting (when asked, not for an error),
        /// then Disconnected with the error once openvpn is gone.
        /// </summary>
        private async Task Stop(Session session, Exception? error, bool raise)
        {
            // Waiting on the gate means a start in progress finishes first, so Pid and Client are
            // final before they are read below.
            await _startGate.WaitAsync();
            bool first;
            lock (_lock)
            {
                first = !session.Stopping;
                session.Stopping = true;
            }
            _startGate.Release();
            // Only the first caller does the work; later callers, including a Connect replacing
            // this session, wait until it has ended.
            if (!first)
            {
                await session.Ended.Task;
                return;
            }
            // Cancels a pending credential wait so AnswerCredentialsAsync gives up quietly.
            session.Cancel.Cancel();
            // Disconnecting only for a requested stop; a stop for an error goes straight to
            // Disconnected.
            if (raise && error == null)
                Raise(session, ConnectionState.Disconnecting, fromStop: true);
            if (session.Pid > 0)
            {
                try
                {
                    await HelperToolUtil.StopOpenVpnAsync(session.Pid);
                }
                catch (Exception e)
                {
                    // A helper failure is only logged; closing the connection below still ends the
                    // session.
                    Log.Error($"Could not stop openvpn {session.Pid}", e);
                }
            }
            // Closing the connection ends ReadAsync, which calls End; with no connection yet End
            // is called here, and either way End finds Stopping already set and leaves the events
            // to Stop.
            if (session.Client != null)
                session.Client.Dispose();
            else
                await End(session);
            // Waits for End's cleanup, so the log is read and the folder deleted before
            // Disconnected is raised.
            await session.Exited.Task;
            try
            {
                if (raise)
                    Raise(session, ConnectionState.Disconnected, error, fromStop: true);
            }
            finally
            {
                // Set in finally, so Connect and later Stop callers are released even if a state
                // handler throws.
                session.Settled.TrySetResult();
                session.Ended.TrySetResult();
            }
        }

        /// <summary>openvpn is gone (the management interface closed). Unasked, that is an error.</summary>
        private async Task End(Session session)
        {
            bool unasked;
            lock (_lock)
            {
                // Unasked means openvpn closed the connection without Stop, for example when it
                // exited on its own.
                unasked = !session.Stopping;
                session.Stopping = true;
            }
            try
            {
                // Only when openvpn left unasked and is still running is it stopped here; a
                // requested stop was already handled by Stop.
                if (unasked && session.Pid > 0 && IsRunning(session.Pid))
                    await HelperToolUtil.StopOpenVpnAsync(session.Pid);
                var log = ReadLog(session);
                if (log.Length > 0)
                    Log.Debug($"OpenVPN log of profile {_profile.ProfileName}:\n{log}");
                // A replaced session must not unregister the manager on behalf of the newer
                // session.
                if (IsCurrent(session))
                    _coordinator.UnregisterConnectionManager(this);
                if (unasked)
                {
                    // The exit reason from EXITING picks the exception; anything else reports
                    // openvpn's fatal text or, failing that, the last three log lines.
                    Exception error = session.ExitReason switch
                    {
                        "server-pushed-halt" => new ServerPushedHaltException("The VPN server stopped the connection"),
                        "inactive" => new InactivityTimeoutException("The connection was closed after a period of inactivity"),
                        _ => new OvpnProcessDiedException($"OpenVPN exited unexpectedly: {session.Fatal ?? LastLines(log)}")
                    };
                    Raise(session, ConnectionState.Disconnected, error, fromStop: true);
                }
                if (session.Folder.Length > 0)
                    Directory.Delete(session.Folder, true);
            }
            catch (Exception e)
            {
                Log.Error($"Cleaning up the OpenVPN session of profile {_profile.ProfileName} failed", e);
            }
            finally
            {
                // Exited is always set so Stop can go on; Settled and Ended are set here only when
                // unasked, since otherwise Stop sets them after its own Disconnected.
                session.Exited.TrySetResult();
                if (unasked)
                {
                    session.Settled.TrySetResult();
                    session.Ended.TrySetResult();
                }
            }
        }

        private bool IsCurrent(Session session)
        {
            lock (_lock)
                return ReferenceEquals(_session, session);
        }

        /// <summary>Only the current session's events are raised, and once it is stopping only the stopper's.</summary>
        private void Raise(Session session, ConnectionState state, Exception? error = null, bool fromStop = false)
        {
            ConnectionStateEvent stateEvent;
            lock (_lock)
            {
                // Dropped when the session is no longer current, and also while it is stopping
                // unless the event comes from Stop or End, so a late CONNECTED cannot follow
                // Disconnecting.
                if (!ReferenceEquals(_session, session) || (session.Stopping && !fromStop))
                    return;
                ConnectionStateEvent = stateEvent = new ConnectionStateEvent(state, error);
            }
            Log.Debug($"Profile {_profile.ProfileName}: {stateEvent}");
            // Invoked outside the lock, so a slow handler does not hold up other threads that need
            // _lock.
            StateHandler?.Invoke(this, stateEvent);
        }
    }
}
