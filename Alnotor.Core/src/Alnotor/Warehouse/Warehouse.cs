namespace Alnotor.Warehouse
{
    /// <summary>
    /// Склад конфигурации.
    /// </summary>
    public class Warehouse
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
