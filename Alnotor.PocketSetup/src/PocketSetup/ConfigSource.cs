namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Откуда берется конфигурация клиента ТСД
    /// </summary>
    public enum ConfigSource
    {
        Folder,
        Server,
        AppId
    }
}
