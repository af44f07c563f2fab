namespace Alnotor.Warehouse
{
    /// <summary>
    /// Объект с именованными полями, читаемыми и записываемыми по имени.
    /// </summary>
    public interface IExpandable
    {
        object GetField(string name);
        void SetField(string name, object value);
    }
}
