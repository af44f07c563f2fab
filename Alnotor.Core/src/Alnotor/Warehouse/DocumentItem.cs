/*
 * Represents one document line. ProductName, ProductMarking and ProductBarcode fall back to the
 * product that Product finds through ProductsBook.Current whenever no explicit value was set, and
 * the lookup runs on each get. IsSamePosition gives the key that Document.CombinedItems merges on,
 * and Clone gives the copies that merge works with.
 */
using System;
using System.Xml.Serialization;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Строка документа: товар, упаковка, количества, ячейки.
    /// </summary>
    public class DocumentItem : Expandable
    {
        /// <summary>
        /// Backing fields hold only explicitly set values, and null means use the product. Clone
        /// copies these, not the getters, so a copy still falls back rather than freezing looked-up
        /// values.
        /// </summary>
        private string productName;
        private string productMarking;
        private string productBarcode;

        public int Index { get; set; }
        public string ProductId { get; set; }
        public string PackingId { get; set; }
        public decimal DeclaredQuantity { get; set; }
        public decimal CurrentQuantity { get; set; }
        public string FirstCellId { get; set; }
        public string FirstStorageBarcode { get; set; }
        public string SecondCellId { get; set; }
        public string SecondStorageBarcode { get; set; }
        public string SSCC { get; set; }
        public DateTime? RegistrationDate { get; set; }
        public DateTime? ExpiredDate { get; set; }

        /// <summary>
        /// Наименование товара: заданное в строке или из справочника номенклатуры.
        /// </summary>
        public string ProductName
        {
            // Only null falls back; an empty string set here is returned as is.
            get { return productName ?? (Product == null ? null : Product.Name); }
            set { productName = value; }
        }

        public string ProductMarking
        {
            get { return productMarking ?? (Product == null ? null : Product.Marking); }
            set { productMarking = value; }
        }

        public string ProductBarcode
        {
            get { return productBarcode ?? (Product == null ? null : Product.Barcode); }
            set { productBarcode = value; }
        }

        /// <summary>
        /// Товар строки из справочника, открытого для поиска (StorageConnector.EnableProductsSearch);
        /// null, если поиск не включён или товара нет.
        /// </summary>
        [XmlIgnore]
        public Product Product
        {
            get
            {
                ProductsBook book = ProductsBook.Current;
                // Null without a current book or with an empty ProductId; otherwise the result of
                // FindById, looked up on each access.
                if (book == null || string.IsNullOrEmpty(ProductId))
                    return null;
                return book.Products.FindById(ProductId);
            }
        }

        /// <summary>
        /// Та же позиция: товар, упаковка и обе ячейки совпадают.
        /// </summary>
        public bool IsSamePosition(DocumentItem other)
        {
            // Quantities, dates, SSCC and barcodes are ignored; ids compare ordinally and null
            // matches only null. other must not be null.
            return ProductId == other.ProductId && PackingId == other.PackingId
                && FirstCellId == other.FirstCellId && SecondCellId == other.SecondCellId;
        }

        /// <summary>
        /// Копия строки с её дополнительными полями.
        /// </summary>
        public DocumentItem Clone()
        {
            var copy = new DocumentItem
            {
                Index = Index, ProductId = ProductId, PackingId = PackingId,
                DeclaredQuantity = DeclaredQuantity, CurrentQuantity = CurrentQuantity,
                FirstCellId = FirstCellId, FirstStorageBarcode = FirstStorageBarcode,
                SecondCellId = SecondCellId, SecondStorageBarcode = SecondStorageBarcode,
                SSCC = SSCC, RegistrationDate = RegistrationDate, ExpiredDate = ExpiredDate,
                productName = productName, productMarking = productMarking, productBarcode = productBarcode
            };
            // Each Field is recreated, so the copy has its own field list, while the values are
            // shared by reference.
            foreach (Field field in Fields)
                copy.Fields.Add(new Field(field.FieldName, field.Value));
            return copy;
        }
    }
}
