using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Справочник номенклатуры.
    /// </summary>
    public class ProductsBook
    {
        private readonly ProductCollection products = new ProductCollection();

        public ProductCollection Products
        {
            get { return products; }
        }

        /// <summary>
        /// Справочник, по которому строки документов находят свои товары; его задаёт
        /// StorageConnector.EnableProductsSearch.
        /// </summary>
        public static ProductsBook Current { get; set; }

        /// <summary>
        /// Поиск товаров включён (Current задан).
        /// </summary>
        public static bool ProductsSearchAvaible
        {
            get { return Current != null; }
        }

        /// <summary>
        /// Записать индекс справочника: строка на товар — "идентификатор;смещение элемента товара
        /// в файле справочника" (смещения даёт XmlSerializer.SerializeWithIndex).
        /// </summary>
        public void SaveProductsIndex(IDictionary<object, uint> refIndex, string fileName)
        {
            using (var writer = new StreamWriter(fileName, false, new UTF8Encoding(false)))
            {
                foreach (Product product in products)
                {
                    uint offset;
                    if (refIndex.TryGetValue(product, out offset))
                        writer.WriteLine("{0};{1}", product.Id, offset);
                }
            }
        }
    }
}
