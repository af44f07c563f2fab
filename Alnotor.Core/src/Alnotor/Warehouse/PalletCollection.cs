using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Паллеты (контейнеры).
    /// </summary>
    public class PalletCollection : List<Pallet>
    {
        /// <summary>
        /// Найти элемент по Barcode (без учёта регистра); null, если его нет.
        /// </summary>
        public Pallet FindByBarcode(string barcode)
        {
            foreach (Pallet item in this)
            {
                if (string.Equals(item.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
