namespace Alnotor.Connectivity.OneC
{
    /// <summary>
    /// Подключение к базе 1С:Предприятия 8 (файловой — Path, или серверной — Server и Database)
    /// с обработкой, методы которой вызывают обработчики событий сервера.
    /// </summary>
    public class OneC_8_Connector : IConnector
    {
        public enum OneCVersion
        {
            v81,
            v82,
            v83
        }

        public enum ConnectorTypeName
        {
            WithSchemeCheck
        }

        public string Id { get; set; }
        public bool Enabled { get; set; }
        public string Path { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string DataProcessorPath { get; set; }
        public ConnectorTypeName OneCTypeName { get; set; }
        public OneCVersion OneCVer { get; set; }
    }
}
