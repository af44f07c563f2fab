namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Имена колонок справочника номенклатуры.
    /// </summary>
    public static class ProductColumnNames
    {
        static readonly string[][] names =
        {
            new[] { "Id", "ProductId", "Код", "Код товара", "Идентификатор" },
            new[] { "Name", "ProductName", "Наименование", "Товар" },
            new[] { "Marking", "ProductMarking", "Артикул" },
            new[] { "Barcode", "ProductBarcode", "Штрихкод", "Штрих-код" },
            new[] { "UnitId", "Единица", "Ед. изм.", "Ед.изм." },
            new[] { "BasePackingId", "PackingId", "Упаковка", "Код упаковки" },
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
