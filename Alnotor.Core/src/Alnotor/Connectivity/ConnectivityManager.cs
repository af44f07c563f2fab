namespace Alnotor.Connectivity
{
    /// <summary>
    /// Подключения к учётным системам базы.
    /// </summary>
    public class ConnectivityManager
    {
        private readonly ConnectorCollection connectors = new ConnectorCollection();

        public ConnectorCollection Connectors
        {
            get { return connectors; }
        }
    }
}
