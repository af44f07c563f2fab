using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Места хранения (ячейки).
    /// </summary>
    public class CellCollection : List<Cell>
    {
        /// <summary>
        /// Найти элемент по Id (без учёта регистра); null, если его нет.
        /// </summary>
        public Cell FindById(string id)
        {
            foreach (Cell item in this)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Найти элемент по Barcode (без учёта регистра); null, если его нет.
        /// </summary>
        public Cell FindByBarcode(string barcode)
        {
            foreach (Cell item in this)
            {
                if (string.Equals(item.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
