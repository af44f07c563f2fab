using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Товары справочника номенклатуры.
    /// </summary>
    public class ProductCollection : List<Product>
    {
        /// <summary>
        /// Найти элемент по Id (без учёта регистра); null, если его нет.
        /// </summary>
        public Product FindById(string id)
        {
            foreach (Product item in this)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Найти элемент по Barcode (без учёта регистра); null, если его нет.
        /// </summary>
        public Product FindByBarcode(string barcode)
        {
            foreach (Product item in this)
            {
                if (string.Equals(item.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
