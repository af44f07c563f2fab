namespace Alnotor.Warehouse
{
    /// <summary>
    /// Строка таблицы: значения хранятся полями по именам колонок.
    /// </summary>
    public class Row : Expandable
    {
    }
}
