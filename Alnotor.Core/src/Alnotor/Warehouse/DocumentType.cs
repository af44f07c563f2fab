namespace Alnotor.Warehouse
{
    /// <summary>
    /// Тип документа конфигурации: поля шапки, колонки строк и таблицы.
    /// </summary>
    public class DocumentType
    {
        private readonly FieldInfoCollection fields = new FieldInfoCollection();
        private readonly FieldInfoCollection columns = new FieldInfoCollection();
        private readonly DocumentTableInfoCollection tables = new DocumentTableInfoCollection();

        public string Name { get; set; }
        /// <summary>
        /// Другое имя, по которому тип узнаётся в именах файлов обмена.
        /// </summary>
        public string Alias { get; set; }
        /// <summary>
        /// Демонстрационный тип (скрывается настройкой клиента hideDemoDocumentTypes).
        /// </summary>
        public bool IsDemo { get; set; }

        /// <summary>
        /// Дополнительные поля шапки документа.
        /// </summary>
        public FieldInfoCollection Fields
        {
            get { return fields; }
        }

        /// <summary>
        /// Дополнительные колонки строк документа.
        /// </summary>
        public FieldInfoCollection Columns
        {
            get { return columns; }
        }

        public DocumentTableInfoCollection Tables
        {
            get { return tables; }
        }
    }
}
