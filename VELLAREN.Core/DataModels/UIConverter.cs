namespace VELLAREN.Core.DataModels
{
    /// <summary>
    /// What a profile's row and the details window show for each connection state.
    /// </summary>
    public static class UIConverter
    {
        public class StateConverter<T>(Func<ConnectionState, T> convert)
        {
            public T Convert(ConnectionState state) => convert(state);
        }

        /// <summary>A click connects (Disconnected, Failed), cancels (Authenticating) or disconnects (Connected, ReAuthorizing).</summary>
        public static readonly StateConverter<bool> ConnectionStateToIsButtonEnabled = new(state =>
            state is not (ConnectionState.Initial or ConnectionState.Disconnecting or ConnectionState.CanceledSAML));

        public static readonly StateConverter<string> ConnectionStateToProfileStatusTextConverter = new(StatusText);

        public static readonly StateConverter<string> ConnectionStateToButtonTextConverter = new(state => state switch
        {
            ConnectionState.Authenticating or ConnectionState.CanceledSAML => Strings.Cancel,
            ConnectionState.Connected or ConnectionState.ReAuthorizing or ConnectionState.Disconnecting => Strings.Disconnect,
            _ => Strings.Connect
        });

        /// <summary>The details window's text in every state but Connected, which shows live details.</summary>
        public static readonly StateConverter<string> ConnectionStateToDetailsText = new(StatusText);

        private static string StatusText(ConnectionState state) => state switch
        {
            ConnectionState.Initial => Strings.Connecting,
            ConnectionState.Authenticating => Strings.Authenticating,
            ConnectionState.Connected => Strings.Connected,
            ConnectionState.ReAuthorizing => Strings.Reconnecting,
            ConnectionState.Disconnecting => Strings.Disconnecting,
            ConnectionState.Failed => Strings.FailedConnectionDetailsMessage,
            ConnectionState.CanceledSAML => Strings.Cancelling,
            _ => Strings.Disconnected
        };
    }
}
