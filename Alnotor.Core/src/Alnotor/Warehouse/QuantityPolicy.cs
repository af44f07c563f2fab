namespace Alnotor.Warehouse
{
    /// <summary>
    /// Количественная политика; её правила хранятся полями.
    /// </summary>
    public class QuantityPolicy : Expandable
    {
        public string Name { get; set; }
    }
}
