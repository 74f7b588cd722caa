/*
 * Wraps one VPN connection profile as a bindable UI model: it tracks connection state, turns
 * button clicks into connect, cancel or disconnect calls, and relays connection-manager events
 * back to the UI. Instances come from the Autofac container through Init. Each connect attempt in
 * ConnectAsync resolves its own IConnectionManager and subscribes to that manager's state, banner
 * and non-fatal error events. State events flow through OnStateChanged, which records metrics and
 * maps any exception to an alert in HandleConnectionError before it updates State.
 * Connection-detail text is a separate stream, started by StartConnectionDetailsReporting and
 * stopped by EndConnectionDetailsReporting, and both need a live manager.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Saml;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.DI;
using Autofac;
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELLAREN.Core.Crm.Exceptions;
using Strings = VELLAREN.Core.Strings;

namespace VELLAREN.OSX.ViewControllers.Model
{
    /// <summary>
    /// Raises PropertyChanged for State and ConnectionDetails, and pushes alerts, banners and
    /// credential requests to subscribers through three plain events.
    /// </summary>
    public class ConnectableProfile : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for State; write it through the property so that bindings are notified.
        /// </summary>
        private ConnectionState _state;
        /// <summary>
        /// Shared with the other profiles; it supplies the currently connecting profile and the
        /// profile counts used for actionability and metrics.
        /// </summary>
        private readonly ConnectableProfilesBag _connectableProfilesBag;
        private IMetricsClient _metricsClient;
        private BannerMessageMetricsUtility _bannerMessageMetricsUtility;
        /// <summary>
        /// Stays null until the first details arrive; the getter turns null into an empty string.
        /// </summary>
        private string _connectionDetails;

        public event EventHandler<ErrorAlertEvent>? ErrorAlertEventHandler;
        public event EventHandler<BannerAppearEvent>? BannerAppearEventHandler;
        public event EventHandler<GetCredentialEvent>? GetCredentialEventHandler;

        /// <summary>
        /// Set only in ConnectAsync and cleared in CleanUpConnectionManager, so it is null whenever
        /// no attempt is active. OnStateChanged compares event senders against it to reject events
        /// from earlier managers.
        /// </summary>
        private IConnectionManager? _connectionManager;

        /// <summary>
        /// String containing info about the ConnectionState of a ConnectionManager.
        /// </summary>
        public string ConnectionDetails
        {
            // Bindings therefore always receive a string, never null.
            get => _connectionDetails ?? "";
            set
            {
                // Notifies only on a real change, so repeating the same details text raises no
                // event.
                if (_connectionDetails != value)
                {
                    _connectionDetails = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionDetails)));
                }
            }
        }

        /// <summary>
        /// Write-only trigger: assigning an event object raises ErrorAlertEventHandler at once and
        /// stores nothing.
        /// </summary>
        private ErrorAlertEvent _errorAlertEvent
        {
            set => ErrorAlertEventHandler?.Invoke(this, value);
        }

        /// <summary>
        /// Assigning raises BannerAppearEventHandler at once; no value is kept.
        /// </summary>
        private BannerAppearEvent _bannerAppearEvent
        {
            set => BannerAppearEventHandler?.Invoke(this, value);
        }

        /// <summary>
        /// Assigning raises GetCredentialEventHandler at once; this is how the connect callbacks
        /// ask the UI for credentials.
        /// </summary>
        private GetCredentialEvent _getCredEvent
        {
            set => GetCredentialEventHandler?.Invoke(this, value);
        }

        public ConnectionState State
        {
            get => _state;
            set
            {
                // The equality guard keeps a repeated state from re-notifying bindings.
                if (_state != value)
                {
                    _state = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public OvpnConnectionProfile Profile { get; }

        public bool IsConnected
        {
            // Disconnecting and ReAuthorizing count as connected, so a profile that is tearing
            // down or re-authorizing still reports IsConnected true and IsDisconnected false.
            get => State == ConnectionState.Connected || State == ConnectionState.Disconnecting || State == ConnectionState.ReAuthorizing;
        }

        public bool IsDisconnected => !IsConnected;

        /// <summary>
        /// Differs from IsOngoingConnectionEstablishmentState only by also including Disconnecting.
        /// </summary>
        public bool IsTransitioning => State == ConnectionState.Initial ||
                                       State == ConnectionState.ReAuthorizing ||
                                       State == ConnectionState.Authenticating ||
                                       State == ConnectionState.Disconnecting ||
                                       State == ConnectionState.CanceledSAML;

        /// <summary>
        /// Limited to the states of a connect attempt still in progress; Disconnecting is left out.
        /// </summary>
        public bool IsOngoingConnectionEstablishmentState => State == ConnectionState.Initial ||
                                       State == ConnectionState.ReAuthorizing ||
                                       State == ConnectionState.Authenticating ||
                                       State == ConnectionState.CanceledSAML;

        /// <summary>
        /// True when no profile is connecting, when this very instance is the one connecting
        /// (reference identity, not equality), or when this profile is already connected. For
        /// example, if another profile is connecting and this one is Disconnected, the result is
        /// false and clicks are ignored.
        /// </summary>
        public bool IsCurrentProfileActionable => _connectableProfilesBag.CurrentlyConnectingProfile == null || ReferenceEquals(_connectableProfilesBag.CurrentlyConnectingProfile, this) || IsConnected;

        /// <summary>
        /// Details show for every state except Disconnected, Disconnecting and CanceledSAML; Failed
        /// and Initial, for example, still show them.
        /// </summary>
        public bool ShouldShowConnectionDetails => State != ConnectionState.Disconnected && State != ConnectionState.Disconnecting && State != ConnectionState.CanceledSAML;

        /// <summary>
        /// Resolves through a child lifetime scope and passes the profile as a typed parameter, so
        /// the container supplies the other three constructor arguments.
        /// </summary>
        public static ConnectableProfile Init(OvpnConnectionProfile profile)
        {
            using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
            {
                return scope.Resolve<ConnectableProfile>(new TypedParameter(typeof(OvpnConnectionProfile), profile));
            }
        }

        /// <summary>
        /// Matched by exact runtime type through List.Contains on GetType(), so a subclass of one
        /// of these types does not match and falls through to the later checks.
        /// </summary>
        readonly List<Type> connectionRelatedExceptions = new()
        {
            typeof(OvpnProcessFailedToStartException),
            typeof(OvpnExecutableNotFoundException),
            typeof(OvpnConfigurationNotFoundException),
            typeof(OvpnProcessStillRunningException),
            typeof(OvpnManagementPasswordNotFoundException),
            typeof(System.Net.Sockets.SocketException),
        };

        /// <summary>
        /// The bag, metrics client and banner-metrics helper are injected. The profile usually
        /// arrives as the typed parameter from Init.
        /// </summary>
        public ConnectableProfile(ConnectableProfilesBag connectableProfilesBag, OvpnConnectionProfile profile, IMetricsClient metricsClient, BannerMessageMetricsUtility bannerMessageMetricsUtility)
        {
            _connectableProfilesBag = connectableProfilesBag;
            _metricsClient = metricsClient;
            _bannerMessageMetricsUtility = bannerMessageMetricsUtility;
            Profile = profile;
            // Starts Disconnected so the first click takes the connect branch; nothing has
            // subscribed to PropertyChanged yet.
            State = ConnectionState.Disconnected;
        }

        public async Task HandleButtonClickedAsync()
        {
            // A click counts only if the UI converter enables the button for the current state and
            // the profile is actionable; otherwise it is logged and dropped.
            if (!UIConverter.ConnectionStateToIsButtonEnabled.Convert(State) || !IsCurrentProfileActionable)
            {
                Log.Debug("Connect button clicked on non-actionable profile. Ignoring the click.");
                return;
            }

            // Disconnected or Failed starts a connect, Authenticating cancels the attempt, and
            // every other state, such as Connected or ReAuthorizing, disconnects.
            if (State == ConnectionState.Disconnected || State == ConnectionState.Failed)
            {
                // Metrics are reported before connecting and project the count as if this profile
                // had already succeeded.
                ReportMultiEndpointMetrics();
                await ConnectAsync();
            }
            else if (State is ConnectionState.Authenticating)
            {
                await CancelAndCleanUp();
            }
            else
            {
                _metricsClient.RecordAnalytic("CLICK_APP_DISCONNECT");
                await DisconnectAndCleanUp();
            }
        }

        private void ReportMultiEndpointMetrics()
        {
            int totalProfiles = _connectableProfilesBag.ConnectableProfiles.Count;
            Log.Verbose($"Total profiles count: {totalProfiles}");
            _metricsClient.RecordMetric("MULTI_ENDPOINT_CONN_PROFILES_COUNT", totalProfiles);
            // The +1 counts this profile: with 2 profiles connected, the value is 3 and the extra
            // metric is named MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_3.
            int totalConnectedProfiles = _connectableProfilesBag.ConnectedProfiles.Count + 1; // This projected profile
            Log.Verbose($"Active profiles count: {totalConnectedProfiles}");
            _metricsClient.RecordMetric("MULTI_ENDPOINT_CONCURRENT_CONN_COUNT", totalConnectedProfiles);
            _metricsClient.RecordMetric($"MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_{totalConnectedProfiles}");
        }

        /// <summary>
        /// Executes the connection logic. Checks if the corresponding OVPN config file exists and if not logs an error and returns.
        /// If the file exists execute the connection logic.
        /// </summary>
        private async Task ConnectAsync()
        {
            // Captured up front for the failure log below.
            string profileName = Profile.ProfileName;

            // With the config file missing, an alert is raised and the method returns before any
            // manager is created, so State and _connectionManager stay unchanged.
            if (!File.Exists(Profile.OvpnConfigFilePath))
            {
                _errorAlertEvent = new(Strings.ProfileCorruptMessage);
                return;
            }

            // The child scope registers this Profile instance so the resolved manager is built for
            // it. Handlers are attached before Connect so that no early state event is lost. The
            // scope is disposed after resolving, while the manager reference is kept.
            using (var scope = OsxAppContainer.Container.BeginLifetimeScope(b => b.RegisterInstance(Profile)))
            {
                _connectionManager = scope.Resolve<IConnectionManager>();
                _connectionManager.StateHandler += OnStateChanged;
                _connectionManager.BannerMessageHandler += OnBannerMessageChanged;
                _connectionManager.NonFatalErrorHandler += OnNonFatalErrorChanged;
            }

            _metricsClient.RecordAnalytic("CLICK_APP_CONNECT");
            try
            {
                // State is taken once before the await; each credential request carries this
                // snapshot, not the state at callback time.
                ConnectionState state = State;
                // The callback hands the manager's completion source and arguments to
                // GetCredentialEventHandler subscribers through _getCredEvent.
                await _connectionManager.Connect((tcs, args) =>
                    _getCredEvent = new(tcs, args, state), 1000);
            }
            catch (Exception exception)
            {
                // Any failure from Connect is only logged here; the user sees no alert from this
                // path.
                Log.Debug($"Connection Manager couldn't create a ovpn connection. Profile {profileName}. " + $"Exception: {exception}");
                // Disconnects and unhooks all handlers, which leaves _connectionManager null.
                await DisconnectAndCleanUp();
            }

            // Runs after the try block, so the profile type is recorded whether or not Connect
            // threw.
            _metricsClient.RecordConnectionProfileType(Profile);
        }

        /// <summary>
        /// A message raises a banner for the user; with no message but an exception, only error
        /// metrics are recorded; with neither, the event is ignored.
        /// </summary>
        private void OnBannerMessageChanged(object sender, BannerMessageEvent @event)
        {
            if (@event.BannerMessage != null)
            {
                string bannerMessage = @event.BannerMessage;
                Log.Debug("Received compliance message " + bannerMessage + ". Show to user.");
                _bannerAppearEvent = new BannerAppearEvent(bannerMessage);
            }
            else
            {
                if (@event.Exception == null)
                    return;
                _bannerMessageMetricsUtility.HandleBannerMessageErrorMetrics(@event);
            }
        }

        /// <summary>
        /// Always raises an alert. The message stays the generic unknown-error text unless the
        /// exception is a CRM non-fatal one.
        /// </summary>
        private void OnNonFatalErrorChanged(object sender, NonFatalErrorEvent @event)
        {
            Log.Debug("Received non-fatal error. Show error message to user");
            Log.Error("Exception received by non-fatal error handler", @event.Exception);

            string alertErrorMessageNonFatal = Strings.UnknownErrorMessage;

            // Check CRM exception
            if (@event.Exception is CrmNonFatalException crmNonFatalException)
            {
                alertErrorMessageNonFatal = Strings.CrmNonFatalMessage;
                // The metric and analytic names come from the exception itself.
                _metricsClient.RecordMetric(crmNonFatalException.MetricName);
                _metricsClient.RecordAnalytic(crmNonFatalException.MetricName, 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
            }

            _errorAlertEvent = new(alertErrorMessageNonFatal);
        }

        private async void OnStateChanged(object sender, ConnectionStateEvent @event)
        {
            // Events whose sender is not the current manager, such as one replaced or cleared by
            // cleanup, are counted as stale and dropped before they can change State.
            if (!ReferenceEquals(sender, _connectionManager))
            {
                string message = $"Received a stale connection event. Event: {@event}";
                Log.Debug(message);
                _metricsClient.RecordMetric("UI_APP_STALE_CONNECTION_MANAGER_EVENT");
                _metricsClient.RecordAnalytic("UI_APP_STALE_CONNECTION_MANAGER_EVENT", 1, message, Profile.CvpnEndpointId);
                return;
            }

            Log.Debug("Connection state changed for CVPN endpoint id: " + Profile.CvpnEndpointId);
            // Attempt and success analytics are emitted before the error handling runs.
            EmitStateChangedMetrics(@event.ConnectionState);
            // Runs before State is updated, so any alert and forced Disconnect happen while State
            // still holds the previous value.
            await HandleConnectionError(@event);

            // Assigning raises PropertyChanged only if the new state differs.
            State = @event.ConnectionState;
            // On Failed, Connect is called again on the same manager, and its credential requests
            // carry Failed as their state.
            if (State == ConnectionState.Failed)
            {
                await _connectionManager.Connect((tcs, args) =>
                    _getCredEvent = new(tcs, args, @event.ConnectionState), 1000);
            }
        }

        /// <summary>
        /// Initial and ReAuthorizing both count as a connect attempt and Connected as a success.
        /// The other known states record nothing, and an unknown value only logs a warning.
        /// </summary>
        private void EmitStateChangedMetrics(ConnectionState connectionState)
        {
            switch (connectionState)
            {
                case ConnectionState.Connected:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_SUCCESS");
                    break;
                case ConnectionState.Initial:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT");
                    break;
                case ConnectionState.ReAuthorizing:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT");
                    break;
                case ConnectionState.Disconnecting:
                    break;
                case ConnectionState.Disconnected:
                    break;
                case ConnectionState.Failed:
                    break;
                case ConnectionState.Authenticating:
                    break;
                case ConnectionState.CanceledSAML:
                    break;
                default:
                    Log.Warning("Unknown connection state encountered!");
                    break;
            }
        }

        /// <summary>
        /// On an exception it picks an alert text and metrics by exception type, tears down the
        /// connection if still active, and raises the alert. Without one it records Connected-state
        /// diagnostics. It needs a non-null _connectionManager, which OnStateChanged guarantees by
        /// its sender check.
        /// </summary>
        private async Task HandleConnectionError(ConnectionStateEvent @event)
        {
            ConnectionState connectionState = @event.ConnectionState;
            // Metadata is read once at the start and used only in the Connected branch below.
            ConnectionMetadata? connectionMetadata = _connectionManager!.ConnectionMetadata;
            string cvpnEndpointId = Profile.CvpnEndpointId;

            if (@event.Exception != null)
            {
                Log.Debug($"Received exception for connection state {connectionState}. Show error message to user");
                Log.Error("Exception received by connection view controller", @event.Exception);

                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_GENERAL_ERROR");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_GENERAL_ERROR", 1, @event.Exception.ToString(), cvpnEndpointId);

                string alertErrorMessage = Strings.UnknownErrorMessage;
                // Checks run in order and the first match wins. Branches that only record metrics,
                // such as the double-login group, management-communication errors and
                // code-validation failures, keep the generic unknown-error text.
                if (connectionRelatedExceptions.Contains(@event.Exception.GetType()))
                {
                    alertErrorMessage = Strings.ConnectionErrorMessage;
                }
                else if (@event.Exception is OvpnProcessDiedException)
                {
                    alertErrorMessage = Strings.VPNProcessDiedUnexpectedlyMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is OvpnPortTakenException)
                {
                    alertErrorMessage = Strings.PortInUseMessage;
                }
                else if (@event.Exception is HelperToolInstallationFailedException)
                {
                    alertErrorMessage = Strings.HelperToolCanceled;
                }
                else if (@event.Exception is InvalidClientDenyMessageException)
                {
                    alertErrorMessage = Strings.InvalidClientDenyMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY", 1, @event.Exception.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is InvalidSamlUrlException)
                {
                    alertErrorMessage = Strings.InvalidSamlUrlMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL", 1, @event.Exception.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is SAMLAssertionTooLongException samlAssertionTooLongException)
                {
                    // Analytics for this case carry the assertion length instead of the exception
                    // text.
                    alertErrorMessage = Strings.SAMLAssertionTooLongMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG", 1, samlAssertionTooLongException.SAMLAssertionLength.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, samlAssertionTooLongException.SAMLAssertionLength.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is SamlSessionTimedOutException)
                {
                    alertErrorMessage = Strings.FederationSessionEndMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT", 1, @event.Exception.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is AcsNoPortAvailableException)
                {
                    alertErrorMessage = Strings.AcsNoAvailablePortsMessage;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE", 1, @event.Exception.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is ACSServiceException)
                {
                    alertErrorMessage = Strings.SamlAcsInternalError;
                }
                else if (@event.Exception is UnableToStartBrowserException)
                {
                    alertErrorMessage = Strings.BrowserNotFound;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER", 1, @event.Exception.ToString(), cvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is SamlAssertionNotFoundException)
                {
                    alertErrorMessage = Strings.SamlAcsInternalError;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is DoubleLoginException || @event.Exception is DoubleStartFlowException || @event.Exception is SamlManagerAlreadyInUseException)
                {
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is OvpnManagementCommunicationException)
                {
                    // The metric is chosen by substring of the exception message, so changing
                    // those message texts in the thrower silently moves these cases into the
                    // generic SAML branch.
                    if (@event.Exception.Message.Contains("Failed to send saml port details"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_PORT_DETAILS_SAML");
                    }
                    else if (@event.Exception.Message.Contains("Failed to send saml assertion"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_ASSERTION_SAML");
                    }
                    else if (@event.Exception.Message.Contains("Failed to validate username received by management interface"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_MANAGEMENT_VALIDATE_USERNAME_SAML");
                    }
                    else
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                        _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), cvpnEndpointId);
                    }
                }
                else if (@event.Exception is OperationCanceledException)
                {
                    alertErrorMessage = Strings.ConnectAttemptCancelled;
                }
                else if (@event.Exception is SamlLoginFailedException)
                {
                    alertErrorMessage = Strings.SamlLoginFailedMessage;
                }
                else if (@event.Exception is OvpnTlsHandshakeException)
                {
                    alertErrorMessage = Strings.TlsHandshakeFailure;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR", 1, @event.Exception.ToString(), cvpnEndpointId);
                }
                else if (@event.Exception is AuthFailureException)
                {
                    // Shows the exception's own customer-facing text instead of a fixed string.
                    alertErrorMessage = ((AuthFailureException)@event.Exception).CustomerFacingMessage;
                }
                else if (@event.Exception is InactivityTimeoutException)
                {
                    alertErrorMessage = Strings.InactivityTimeoutDisconnect;
                }
                else if (@event.Exception is MacDnsException)
                {
                    alertErrorMessage = Strings.MacDnsExceptionMessage;
                }
                else if (@event.Exception is PullFilterEchoException)
                {
                    alertErrorMessage = Strings.PullFilterEchoMessage;
                }
                else if (@event.Exception is ServerIpTamperedException)
                {
                    alertErrorMessage = Strings.ServerIpTamperedExceptionMessage;
                    _metricsClient.RecordMetric("SERVER_IP_TAMPERED_ERROR");
                }
                else if (@event.Exception is ServerPushedHaltException)
                {
                    alertErrorMessage = Strings.ServerPushedHaltExceptionMessage;
                }
                else if (@event.Exception is LocalNetworkCidrsChangedException)
                {
                    alertErrorMessage = Strings.LocalNetworkCidrsChangedExceptionMessage;
                    _metricsClient.RecordMetric("LOCAL_NETWORK_CIDR_CHANGED_ERROR");
                }
                else if (@event.Exception is OsxSecCodeValidationFailedException)
                {
                    _metricsClient.RecordMetric("OSX_SEC_CODE_VALIDATION_EXCEPTION");
                }
                else
                {
                    // Types checked only after all the specific branches; any exception that
                    // matches nothing lands in the uncategorized metrics.
                    if (@event.Exception is CrmFatalException crmFatalException)
                    {
                        alertErrorMessage = Strings.CrmFatalMessage;
                        _metricsClient.RecordMetric(crmFatalException.MetricName);
                        _metricsClient.RecordAnalytic(crmFatalException.MetricName, 1, @event.Exception.ToString(), cvpnEndpointId);
                    }
                    else if (@event.Exception != null && (@event.Exception.Message.Contains("ProcessManager already in use") ||
                        @event.Exception.Message.Contains("ProcessManager stop method already in use")))
                    {
                        _metricsClient.RecordMetric("PROCESS_MANAGER_RACE_CONDITION_ERROR");
                    }
                    else if (@event.Exception is NullReferenceException || @event.Exception is ObjectDisposedException)
                    {
                        _metricsClient.RecordMetric("INVALID_OBJECT_REFERENCE");
                        _metricsClient.RecordAnalytic("INVALID_OBJECT_REFERENCE", 1, @event.Exception.ToString(), cvpnEndpointId);
                    }
                    else if (@event.Exception is MaxConnectionRegisteredException)
                    {
                        // The message is filled with the connection coordinator's maximum
                        // connection count.
                        alertErrorMessage = string.Format(Strings.MaximumAllowedProfilesErrorFormat, ConnectionCoordinator.MaxConnections);
                        _metricsClient.RecordMetric("MULTI_ENDPOINT_MAX_CONN_EXCEPTION");
                    }
                    else if (@event.Exception is ConflictingRouteException conflictingRouteException)
                    {
                        // The message names the profile whose routes conflict.
                        alertErrorMessage = string.Format(Strings.ConflictingRouteErrorFormat, conflictingRouteException.ConflitingProfileName);
                        _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION");
                        _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION", 1, conflictingRouteException.AddressFamily);
                    }
                    else if (@event.Exception is AddConnectionManagerException)
                    {
                        _metricsClient.RecordMetric("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION");
                        _metricsClient.RecordAnalytic("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION", 1, @event.Exception.ToString(), cvpnEndpointId);
                    }
                    else
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR");
                        _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 1, @event.Exception!.ToString(), cvpnEndpointId);
                    }
                }

                // Cleanup runs only if the connection is not already Disconnected, Disconnecting
                // or CanceledSAML. Byte metrics are recorded before Disconnect, and both are
                // awaited before the alert is raised.
                if (connectionState != ConnectionState.Disconnected
                        && connectionState != ConnectionState.Disconnecting
                        && connectionState != ConnectionState.CanceledSAML)
                {
                    Log.Debug($"Clean up connections. Connection state: {connectionState}");
                    await _metricsClient.RecordBytesMetricsAndAnalytics(_connectionManager!);
                    await _connectionManager!.Disconnect();
                }
                // Raised for every exception, including types that left the generic unknown-error
                // text.
                _errorAlertEvent = new(alertErrorMessage);
            }
            else if (connectionState == ConnectionState.Disconnected)
            {
                // A clean Disconnected with no exception records the uncategorized-error metric
                // with a value of 0.
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 0);
            }

            // Only Connected does any work here; the other known states pass through, and an
            // unknown one logs a warning.
            switch (connectionState)
            {
                case ConnectionState.Connected:
                    // LAN-blocking metrics depend on metadata. The interface analytics after this
                    // block are recorded even when metadata is null.
                    if (connectionMetadata != null)
                    {
                        if (connectionMetadata.IsLocalNetworkBlocked)
                        {
                            Log.Debug("Local network is blocked for this connection. Reporting metrics and the LAN CIDRs");
                            _metricsClient.RecordMetric("LOCAL_NETWORK_BLOCKED");
                            _metricsClient.RecordAnalytic("LOCAL_NETWORK_CIDRS", 1, connectionMetadata.LocalNetworkCidrString, cvpnEndpointId);
                        }
                        else
                        {
                            Log.Debug("Local network is not blocked for this connection. Reporting metrics");
                            _metricsClient.RecordMetric("LOCAL_NETWORK_NOT_BLOCKED");
                        }

                        if (connectionMetadata.OvpnStartedWithNoLanCidrsFlag)
                        {
                            Log.Debug("OpenVPN started with 'UV_BELLATIA_CLIENT_NO_LAN_CIDRS'. Reporting metrics");
                            _metricsClient.RecordMetric("OVPN_STARTED_WITH_NO_LAN_CIDRS_FLAG");
                        }
                    }
                    _metricsClient.RecordAnalytic("LAN_INTERFACES_INFO", 1, NetworkUtils.GetActiveLanInterfacesAnalyticsString(), cvpnEndpointId);
                    _metricsClient.RecordAnalytic("NON_LAN_INTERFACES_INFO", 1, NetworkUtils.GetActiveNonLanInterfacesAnalyticsString(), cvpnEndpointId);
                    break;
                case ConnectionState.Initial:
                    break;
                case ConnectionState.ReAuthorizing:
                    break;
                case ConnectionState.Disconnecting:
                    break;
                case ConnectionState.Disconnected:
                    break;
                case ConnectionState.Failed:
                    break;
                case ConnectionState.Authenticating:
                    break;
                case ConnectionState.CanceledSAML:
                    break;
                default:
                    Log.Warning("Unknown connection state encountered: " + connectionState.ToString());
                    break;
            }
        }

        /// <summary>
        /// Needs a live manager. Disconnect is awaited before the handlers are removed and the
        /// reference is cleared.
        /// </summary>
        private async Task DisconnectAndCleanUp()
        {
            await _connectionManager!.Disconnect();
            CleanUpConnectionManager();
        }

        /// <summary>
        /// Same order as DisconnectAndCleanUp, but it cancels an attempt in progress instead of
        /// disconnecting.
        /// </summary>
        private async Task CancelAndCleanUp()
        {
            await _connectionManager!.CancelConnection();
            CleanUpConnectionManager();
        }

        /// <summary>
        /// Removes all four handlers and nulls the reference. A second call does nothing because of
        /// the null check.
        /// </summary>
        private void CleanUpConnectionManager()
        {
            if (_connectionManager != null)
            {
                _connectionManager.StateHandler -= OnStateChanged;
                _connectionManager.StateHandler -= OnStateChangedForConnectionDetails;
                _connectionManager.BannerMessageHandler -= OnBannerMessageChanged;
                _connectionManager.NonFatalErrorHandler -= OnNonFatalErrorChanged;
                _connectionManager = null;
            }
        }

        /// <summary>
        /// Needs a live manager. It stops details on the manager, then unsubscribes and clears
        /// DetailsHandler so no more detail strings reach ConnectionDetails.
        /// </summary>
        public void EndConnectionDetailsReporting()
        {
            Log.Debug("Closing detail reporting: " + Profile.ProfileName);
            _connectionManager!.EndConnectionDetails();
            _connectionManager!.StateHandler -= OnStateChangedForConnectionDetails;
            _connectionManager!.DetailsHandler = null;
        }

        /// <summary>
        /// On Connected it routes detail strings from the manager into ConnectionDetails. In any
        /// other state it shows the converter's text for that state.
        /// </summary>
        private void OnStateChangedForConnectionDetails(object sender, ConnectionStateEvent @event)
        {
            if (@event.ConnectionState == ConnectionState.Connected)
            {
                try
                {
                    _connectionManager!.DetailsHandler = OnConnectionDetailsChanged;
                    _connectionManager!.BeginConnectionDetails();
                }
                catch (ConnectionDetailsAlreadyReportingException)
                {
                    Log.Debug("Connection details already reporting");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected exception during reporting connection details", e);
                    // Any other failure shows a fixed failure text in the details instead of
                    // leaving stale text.
                    OnConnectionDetailsChanged(Strings.FailedConnectionDetailsMessage);
                }
            }
            else
            {
                ConnectionDetails = UIConverter.ConnectionStateToDetailsText.Convert(@event.ConnectionState);
            }
        }

        private void OnConnectionDetailsChanged(string details)
        {
            // Logged at verbose level because detail updates can arrive repeatedly while
            // connected.
            Log.Verbose(details);
            ConnectionDetails = details;
        }

        /// <summary>
        /// Subscribes, then replays the manager's current state event at once, so the details
        /// reflect the present state without waiting for the next change.
        /// </summary>
        public void StartConnectionDetailsReporting()
        {
            _connectionManager!.StateHandler += OnStateChangedForConnectionDetails;
            OnStateChangedForConnectionDetails(this, _connectionManager!.ConnectionStateEvent);
        }
    }
}
