namespace Alnotor.Connectivity
{
    /// <summary>
    /// Подключение к учётной системе, которое вызывают обработчики событий сервера.
    /// </summary>
    public interface IConnector
    {
        string Id { get; set; }
        bool Enabled { get; set; }
    }
}
