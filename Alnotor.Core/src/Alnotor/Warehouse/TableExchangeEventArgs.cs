using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Данные событий загрузки таблицы (UploadingTable*): имя таблицы, строки, текущая строка
    /// и признак Handled, которым обработчик принимает (true) или отклоняет строку.
    /// </summary>
    public class TableExchangeEventArgs : EventArgs
    {
        public TableExchangeEventArgs(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; private set; }
        public RowCollection Rows { get; set; }
        public Row Row { get; set; }
        public bool Handled { get; set; }
    }
}
