namespace Alnotor.Connectivity.OneC.V77
{
    /// <summary>
    /// Подключение к базе 1С:Предприятия 7.7 в папке Path.
    /// </summary>
    public class OneC_77_Connector : IConnector
    {
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
