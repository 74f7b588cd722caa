namespace VELLAREN.Core
{
    /// <summary>
    /// Keeps the live connections: managers register when they connect and leave when they end.
    /// </summary>
    public interface IConnectionCoordinator
    {
        /// <summary>Throws MaxConnectionRegisteredException when the limit is already reached.</summary>
        void RegisterConnectionManager(IConnectionManager connectionManager);
        void UnregisterConnectionManager(IConnectionManager connectionManager);
        /// <summary>Disconnects every registered manager (quit, crash cleanup).</summary>
        Task DisconnectAllAsync();
    }

    public class ConnectionCoordinator : IConnectionCoordinator
    {
        public const int MaxConnections = 5;
        private readonly HashSet<IConnectionManager> _managers = new();

        public void RegisterConnectionManager(IConnectionManager connectionManager)
        {
            lock (_managers)
            {
                if (!_managers.Contains(connectionManager) && _managers.Count >= MaxConnections)
                    throw new MaxConnectionRegisteredException(MaxConnections);
                _managers.Add(connectionManager);
            }
        }

        public void UnregisterConnectionManager(IConnectionManager connectionManager)
        {
            lock (_managers)
                _managers.Remove(connectionManager);
        }

        public Task DisconnectAllAsync()
        {
            IConnectionManager[] managers;
            lock (_managers)
                managers = _managers.ToArray();
            return Task.WhenAll(managers.Select(m => m.Disconnect()));
        }
    }
}
