using System;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Имена колонок строк документа. Каждая константа - список имен через '|', под которыми
    /// колонка встречается в файлах и шаблонах (для ExchangeHelper.CheckName); первое имя -
    /// текущее имя поля строки документа.
    /// </summary>
    public static class DocumentNames
    {
        public const string idColumn = "ProductId|Код товара|Код номенклатуры|Идентификатор товара";
        public const string nameColumn = "ProductName|Наименование|Наименование товара|Товар|Номенклатура";
        public const string packingIdColumn = "PackingId|Упаковка|Код упаковки|Единица измерения";
        public const string firstCellColumn = "FirstCellId|Ячейка|Первая ячейка|Ячейка отбора|Место хранения";
        public const string secondCellColumn = "SecondCellId|Вторая ячейка|Ячейка размещения";
        public const string ssccColumn = "SSCC|Паллета|Контейнер";
        public const string barcodesColumn = "ProductBarcode|Штрихкод|Штрих-код|Штрихкоды";
        public const string markingColumn = "ProductMarking|Артикул";
        public const string unitColumn = "UnitId|Единица|Ед. изм.|Ед.изм.";
        public const string declaredColumn = "DeclaredQuantity|Количество|Кол-во|Количество по документу|Заявленное количество";
        public const string currentColumn = "CurrentQuantity|Факт|Количество факт|Фактическое количество";

        static readonly string[] columns =
        {
            idColumn, nameColumn, packingIdColumn, firstCellColumn, secondCellColumn, ssccColumn,
            barcodesColumn, markingColumn, unitColumn, declaredColumn, currentColumn
        };

        /// <summary>
        /// Переводит устаревшее или русское имя колонки строки документа в текущее имя поля.
        /// found - имя известно: одно из имен колонок выше или поле строки документа
        /// (Alnotor.Warehouse.DocumentItem). Неизвестное имя возвращается как есть.
        /// </summary>
        public static string TranslateObsoleteName(string name, out bool found)
        {
            found = false;
            if (string.IsNullOrEmpty(name))
                return name;
            string trimmed = name.Trim();
            foreach (string column in columns)
            {
                if (ExchangeHelper.CheckName(column, trimmed))
                {
                    found = true;
                    return column.Split('|')[0];
                }
            }
            if (typeof(Alnotor.Warehouse.DocumentItem).GetProperty(trimmed) != null)
                found = true;
            return name;
        }
    }
}
