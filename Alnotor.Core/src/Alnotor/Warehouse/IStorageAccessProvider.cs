/*
 * Defines what exchange converters can do with storage: read the environment and reference lists,
 * upload single documents and pallets, and run three batch uploads. In each batch Begin fixes the
 * column schema and options, every Add passes one value array in schema order, and End commits.
 * The four events belong to the table batch.
 */
using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Доступ конвертеров обмена к хранилищу: конфигурация, справочники и загрузка данных
    /// порциями (Begin..., Add..., End...).
    /// </summary>
    public interface IStorageAccessProvider
    {
        event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
        event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
        event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
        event EventHandler<TableExchangeEventArgs> UploadingTableEnding;

        Environment GetEnvironment();
        DocumentTypeCollection GetDocumentTypes();
        DocumentTableInfoCollection GetTableInfos();
        WarehouseCollection GetWarehouses();
        ProductCollection GetProducts();

        void SetPallets(PalletCollection pallets);
        void UploadDocument(Document doc);

        void BeginUploadProductsArr(string[] schema, bool newVersion, bool overwriteExisting);
        void AddProductToUploadArr(object[] values);
        void EndUploadProductsArr();

        void BeginUploadCellsArr(string[] schema, bool overwriteExisting);
        void AddCellToUploadArr(object[] values);
        void EndUploadCellsArr();

        void BeginUploadTableArr(string[] schema, string tableName, bool overwriteExisting);
        void AddRowToUploadTableArr(object[] values);
        void EndUploadTableArr();
    }
}
