namespace Alnotor.Warehouse
{
    /// <summary>
    /// Описание таблицы (справочника или таблицы документа): имя и поля.
    /// </summary>
    public class DocumentTableInfo
    {
        private readonly FieldInfoCollection fields = new FieldInfoCollection();

        public string Name { get; set; }

        public FieldInfoCollection Fields
        {
            get { return fields; }
        }
    }
}
