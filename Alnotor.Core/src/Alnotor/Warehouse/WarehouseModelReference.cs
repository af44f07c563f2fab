namespace Alnotor.Warehouse
{
    /// <summary>
    /// Метка сборки модели склада: typeof(WarehouseModelReference).Assembly — сборка, типы
    /// которой регистрируются в сериализаторе.
    /// </summary>
    public static class WarehouseModelReference
    {
    }
}
