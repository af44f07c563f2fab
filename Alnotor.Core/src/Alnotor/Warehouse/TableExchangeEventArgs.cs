using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Данные событий загрузки таблицы (UploadingTable*): строки, текущая строка
    /// и признак Handled, которым обработчик принимает (true) или отклоняет строку.
    /// </summary>
    public class TableExchangeEventArgs : EventArgs
    {
        public RowCollection Rows { get; set; }
        public Row Row { get; set; }
        public bool Handled { get; set; }
    }
}
