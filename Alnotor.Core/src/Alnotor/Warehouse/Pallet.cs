namespace Alnotor.Warehouse
{
    /// <summary>
    /// Паллета (контейнер), узнаётся по штрихкоду.
    /// </summary>
    public class Pallet : Expandable
    {
        public string Id { get; set; }
        public string Barcode { get; set; }
    }
}
