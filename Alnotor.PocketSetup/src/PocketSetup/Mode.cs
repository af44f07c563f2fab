namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Режим работы загрузчика: установленное приложение, локальный сервер, автоматически, папка
    /// </summary>
    public enum Mode
    {
        AppId,
        LocalServer,
        Auto,
        Folder
    }
}
