namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Имена колонок справочника мест хранения (ячеек).
    /// </summary>
    public static class CellsColumnNames
    {
        static readonly string[][] names =
        {
            new[] { "Id", "CellId", "Код", "Код ячейки", "Идентификатор" },
            new[] { "Name", "CellName", "Наименование", "Ячейка", "Место хранения" },
            new[] { "Barcode", "CellBarcode", "Штрихкод", "Штрих-код" },
            new[] { "WarehouseId", "Склад", "Код склада" },
        };

        /// <summary>
        /// Устаревшее или русское имя колонки дает текущее имя; неизвестное - без скобок и кавычек.
        /// </summary>
        public static string TranslateObsoleteFieldName(string name)
        {
            return ColumnNames.Translate(names, name);
        }
    }
}
