namespace Alnotor.Warehouse
{
    /// <summary>
    /// Таблица с данными: имя и строки.
    /// </summary>
    public class DocumentTable
    {
        private readonly RowCollection rows = new RowCollection();

        public string Name { get; set; }

        public RowCollection Rows
        {
            get { return rows; }
        }
    }
}
