/*
 * Implements IStorageAccessProvider over a StorageConnector: reads and single writes pass straight
 * through, and products, cells and tables are loaded in batches. Each batch kind keeps its own
 * fields. Begin stores the schema and options and sets up the working data, Add builds one object
 * from a value array through Fill and merges or appends it, and End writes the result and clears
 * the working field. Add before Begin throws, and End without Begin does nothing. Only the table
 * batch raises the four events, which let handlers seed, shape, filter or replace rows.
 */
using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Доступ к хранилищу через StorageConnector. Загрузка порциями: Begin... задаёт схему
    /// (имена полей по колонкам), Add... добавляет строку значений в порядке схемы, End...
    /// записывает результат в хранилище. Колонки "{empty}" и "{null}" пропускаются.
    /// </summary>
    public class ComBasedStorageAccessProvider : IStorageAccessProvider
    {
        private readonly StorageConnector connector;

        private string[] productsSchema;
        private ProductsBook uploadingProducts;
        private bool productsNewVersion;
        private bool overwriteProducts;

        private string[] cellsSchema;
        private CellCollection uploadingCells;
        private bool overwriteCells;

        private string[] tableSchema;
        private string uploadingTableName;
        private RowCollection uploadingRows;

        public ComBasedStorageAccessProvider(StorageConnector connector)
        {
            if (connector == null)
                throw new ArgumentNullException("connector");
            this.connector = connector;
        }

        public StorageConnector Connector
        {
            get { return connector; }
        }

        public event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
        public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
        public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
        public event EventHandler<TableExchangeEventArgs> UploadingTableEnding;

        public Environment GetEnvironment()
        {
            return connector.GetEnvironment();
        }

        public DocumentTypeCollection GetDocumentTypes()
        {
            return connector.GetEnvironment().DocumentTypes;
        }

        public DocumentTableInfoCollection GetTableInfos()
        {
            return connector.GetEnvironment().Tables;
        }

        public WarehouseCollection GetWarehouses()
        {
            return connector.GetEnvironment().Warehouses;
        }

        public ProductCollection GetProducts()
        {
            return connector.GetProducts().Products;
        }

        public void SetPallets(PalletCollection pallets)
        {
            connector.SetPallets(pallets);
        }

        public void UploadDocument(Document doc)
        {
            connector.UploadDocument(doc);
        }

        #region Товары

        /// <summary>
        /// Начать загрузку товаров. overwriteExisting: товары с уже известным идентификатором
        /// заменяются (true) или остаются прежними (false). newVersion: после загрузки у
        /// справочника новая версия.
        /// </summary>
        public void BeginUploadProductsArr(string[] schema, bool newVersion, bool overwriteExisting)
        {
            productsSchema = schema;
            productsNewVersion = newVersion;
            overwriteProducts = overwriteExisting;
            // The batch starts from the products already stored, so Add can match existing ids;
            // this book is changed in place until End writes it.
            uploadingProducts = connector.GetProducts();
        }

        public void AddProductToUploadArr(object[] values)
        {
            if (uploadingProducts == null)
                throw new InvalidOperationException("Загрузка товаров не начата.");
            var product = new Product();
            Fill(product, productsSchema, values);
            // A product without Id takes its Barcode, or a new GUID when that is empty too; e.g.
            // an empty Id with Barcode "A1" becomes "A1".
            if (string.IsNullOrEmpty(product.Id))
                product.Id = string.IsNullOrEmpty(product.Barcode) ? Guid.NewGuid().ToString() : product.Barcode;

            ProductCollection products = uploadingProducts.Products;
            // Matching also covers rows of the same batch: a second row with an already seen Id
            // replaces the first when overwriting and is dropped otherwise. A replacement keeps
            // the old index.
            Product existing = products.FindById(product.Id);
            if (existing == null)
                products.Add(product);
            else if (overwriteProducts)
                products[products.IndexOf(existing)] = product;
        }

        public void EndUploadProductsArr()
        {
            // End without an open batch is a no-op.
            if (uploadingProducts == null)
                return;
            connector.SetProducts(uploadingProducts, productsNewVersion);
            // Clearing closes the batch, so later Add calls throw until the next Begin.
            uploadingProducts = null;
        }

        #endregion

        #region Ячейки

        public void BeginUploadCellsArr(string[] schema, bool overwriteExisting)
        {
            cellsSchema = schema;
            overwriteCells = overwriteExisting;
            uploadingCells = connector.GetCells();
        }

        public void AddCellToUploadArr(object[] values)
        {
            if (uploadingCells == null)
                throw new InvalidOperationException("Загрузка ячеек не начата.");
            var cell = new Cell();
            Fill(cell, cellsSchema, values);
            if (string.IsNullOrEmpty(cell.Id))
                cell.Id = string.IsNullOrEmpty(cell.Barcode) ? Guid.NewGuid().ToString() : cell.Barcode;

            // Cells follow the same rules as products: fallback Id, in-batch duplicates, and
            // replacement at the same index.
            Cell existing = uploadingCells.FindById(cell.Id);
            if (existing == null)
                uploadingCells.Add(cell);
            else if (overwriteCells)
                uploadingCells[uploadingCells.IndexOf(existing)] = cell;
        }

        public void EndUploadCellsArr()
        {
            if (uploadingCells == null)
                return;
            connector.SetCells(uploadingCells);
            uploadingCells = null;
        }

        #endregion

        #region Таблицы

        /// <summary>
        /// Начать загрузку таблицы. overwriteExisting: таблица заменяется загруженными строками
        /// (true) или они добавляются к имеющимся (false). Обработчик UploadingTableBegining
        /// может задать начальные строки.
        /// </summary>
        public void BeginUploadTableArr(string[] schema, string tableName, bool overwriteExisting)
        {
            tableSchema = schema;
            uploadingTableName = tableName;
            var args = new TableExchangeEventArgs();
            if (UploadingTableBegining != null)
                UploadingTableBegining(this, args);
            // The Begin handler gets fresh args; a Rows collection it sets becomes the batch's own
            // collection and is appended to, while null gives an empty one.
            uploadingRows = args.Rows ?? new RowCollection();
            // When appending, stored rows go in front of any seeded ones: stored r1, r2 and seeded
            // s1 give r1, r2, s1, and Add puts new rows after those. A missing table adds nothing;
            // when overwriting, stored rows are never read.
            if (!overwriteExisting)
            {
                DocumentTable existing = connector.GetTable(tableName);
                if (existing != null)
                    uploadingRows.InsertRange(0, existing.Rows);
            }
        }

        /// <summary>
        /// Добавить строку. UploadingTableRowAdding может дать заготовку строки,
        /// UploadingTableRowAdded отклоняет строку, оставив Handled = false.
        /// </summary>
        public void AddRowToUploadTableArr(object[] values)
        {
            if (uploadingRows == null)
                throw new InvalidOperationException("Загрузка таблицы не начата.");
            var adding = new TableExchangeEventArgs();
            if (UploadingTableRowAdding != null)
                UploadingTableRowAdding(this, adding);
            Row row = adding.Row ?? new Row();
            Fill(row, tableSchema, values);

            // Without a RowAdded handler every row is kept. With one, acceptance is whatever
            // Handled holds after the handlers run, and a non-null Row they set replaces the
            // filled one.
            bool accept = true;
            if (UploadingTableRowAdded != null)
            {
                var added = new TableExchangeEventArgs { Row = row };
                UploadingTableRowAdded(this, added);
                accept = added.Handled;
                row = added.Row ?? row;
            }
            if (accept)
                uploadingRows.Add(row);
        }

        public void EndUploadTableArr()
        {
            if (uploadingRows == null)
                return;
            // The Ending handler sees the collected rows and may replace them through Rows; null
            // falls back to the collected ones.
            var args = new TableExchangeEventArgs { Rows = uploadingRows };
            if (UploadingTableEnding != null)
                UploadingTableEnding(this, args);
            // A new table with the name from Begin is handed to SetTable; earlier stored rows are
            // in it only if Begin copied them.
            var table = new DocumentTable { Name = uploadingTableName };
            table.Rows.AddRange(args.Rows ?? uploadingRows);
            connector.SetTable(table);
            uploadingRows = null;
        }

        #endregion

        private static void Fill(Expandable target, string[] schema, object[] values)
        {
            if (schema == null || values == null)
                return;
            // Names and values pair by index, and the loop stops at the shorter array; e.g. schema
            // {"Id","{empty}","Name"} with values {"7","x","Bolt"} sets only Id and Name. Null
            // arrays leave the target unchanged.
            for (int i = 0; i < schema.Length && i < values.Length; i++)
            {
                string name = schema[i];
                if (string.IsNullOrEmpty(name) || name == "{empty}" || name == "{null}")
                    continue;
                target.SetField(name, values[i]);
            }
        }
    }
}
