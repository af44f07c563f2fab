namespace Alnotor.Warehouse
{
    /// <summary>
    /// Обработчики событий сервера и подключения к учётным системам, которые они вызывают.
    /// Обработчик задаётся строкой "идентификатор подключения:метод".
    /// </summary>
    public class ServerEvents
    {
        public ServerEvents()
        {
            ConnectivityManager = new Alnotor.Connectivity.ConnectivityManager();
        }

        /// <summary>
        /// Вызывается, когда терминал не нашёл товар.
        /// </summary>
        public string ProductNotFound { get; set; }

        public Alnotor.Connectivity.ConnectivityManager ConnectivityManager { get; set; }
    }
}
