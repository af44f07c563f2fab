/*
 * Writes instance data through StorageConnector and ComBasedStorageAccessProvider, then reads it
 * back through a fresh connector from Open, so each check sees what reached the instance's data
 * folder. Instances are registered with AppsManager under a temp data folder that the constructor
 * names in a process-wide variable and Dispose clears. Putting the class in the "Platform data
 * folder" collection keeps it from running in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.DataCollection.DataAccess;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>The instance's storage (StorageConnector, ComBasedStorageAccessProvider).</summary>
    [Collection("Platform data folder")]
    public class StorageTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "alnotor-storage-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            Directory.CreateDirectory(temp);
            // The variable is process-wide. The collection attribute keeps tests that set it from
            // running at the same time.
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            Directory.Delete(temp, true);
        }

        /// <summary>A connector on a new instance registered in a temp folder.</summary>
        StorageConnector NewConnector(out string appId)
        {
            // A random id and folder keep every registered instance apart, even within one test
            // class instance.
            var app = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "storage test", Folder = Path.Combine(temp, Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(app.Folder);
            new AppsManager().AddInstance(app);
            appId = app.Id;
            return Open(appId);
        }

        static StorageConnector Open(string appId)
        {
            var connector = new StorageConnector();
            // SelectCurrentApp binds the connector to the registered instance, which gives it the
            // DataFolder used below.
            connector.SelectCurrentApp(appId);
            return connector;
        }

        [Fact]
        public void UsersGetTheirWarehousesAndGroupsTheirDocumentTypesFromTheEnvironment()
        {
            string appId;
            var connector = NewConnector(out appId);
            var env = new Alnotor.Warehouse.Environment();
            env.Warehouses.Add(new Alnotor.Warehouse.Warehouse { Id = "w1", Name = "Основной" });
            env.DocumentTypes.Add(new DocumentType { Name = "Приход" });
            env.DocumentTypes.Add(new DocumentType { Name = "Демо", IsDemo = true });
            env.DocumentTypes.Add(new DocumentType { Name = "Отбор" });
            connector.SetEnvironment(env);
            var auth = new Authorization();
            var user = new User { Id = "u1", Name = "Иванов" };
            user.WarehouseIds.Add("w1");
            // w9 is not in the environment, so the user's second warehouse resolves to null.
            user.WarehouseIds.Add("w9");
            auth.Users.Add(user);
            var group = new UserGroup { Id = "g1" };
            group.DocumentTypeNames.Add("Приход");
            // With true the type marked IsDemo is left out, and with false both names come back in
            // group order.
            group.DocumentTypeNames.Add("Демо");
            auth.Groups.Add(group);
            // Authorization is written straight into the data folder file and picked up only by
            // the fresh connector.
            File.WriteAllText(Path.Combine(connector.DataFolder, "Alnotor.Warehouse.Authorization.xml"), StorageConnector.Serializer.Serialize(auth));

            var read = Open(appId);
            User u = read.GetUsers().FindById("u1");
            Assert.Equal("Основной", u.GetWarehouse(0).Name);
            Assert.Null(u.GetWarehouse(1));
            UserGroup g = read.GetUserGroups()[0];
            Assert.Equal(new[] { "Приход", "Демо" }, g.GetDocumentTypes(false).Select(t => t.Name));
            Assert.Equal(new[] { "Приход" }, g.GetDocumentTypes(true).Select(t => t.Name));
        }

        [Fact]
        public void ProductsAreUploadedWithAndWithoutOverwrite()
        {
            string appId;
            var provider = new ComBasedStorageAccessProvider(NewConnector(out appId));
            string[] schema = { "Id", "Name", "Barcode", "{empty}", "Цвет" };

            // The last argument decides overwrite. In the second batch it is false, so product 1
            // keeps its first name while the new product with an empty id is still added, making
            // three.
            provider.BeginUploadProductsArr(schema, true, true);
            provider.AddProductToUploadArr(new object[] { "1", "Молоко", "460001", "x", "белый" });
            provider.AddProductToUploadArr(new object[] { "2", "Хлеб", "460002", "x", "" });
            provider.EndUploadProductsArr();
            string version1 = provider.Connector.GetProductsVersion();

            provider.BeginUploadProductsArr(schema, true, false);
            provider.AddProductToUploadArr(new object[] { "1", "Молоко 2,5%", "460001", "x", "" });
            provider.AddProductToUploadArr(new object[] { "", "Сыр", "460003", "x", "" });
            provider.EndUploadProductsArr();

            var products = Open(appId).GetProducts().Products;
            Assert.Equal(3, products.Count);
            Assert.Equal("Молоко", products.FindById("1").Name);
            // The extra schema column Цвет is stored as a named field of the product.
            Assert.Equal("белый", products.FindById("1").GetField("Цвет"));
            Assert.Equal("Сыр", products.FindByBarcode("460003").Name);
            // Uploading a changed batch moves the products version away from the value taken after
            // the first upload.
            Assert.NotEqual(version1, provider.Connector.GetProductsVersion());

            // productsIndex.txt gives each product's offset in the book file.
            string folder = provider.Connector.DataFolder;
            byte[] book = File.ReadAllBytes(Path.Combine(folder, "Alnotor.Warehouse.ProductsBook.xml"));
            foreach (string id in new[] { "1", "2" })
            {
                // Lines are "id;offset". Substring(2) works here only because these ids are one
                // character long.
                string line = File.ReadAllLines(Path.Combine(folder, "productsIndex.txt")).Single(l => l.StartsWith(id + ";"));
                // The offset counts bytes into the UTF-8 book file. The 20 bytes there must open
                // that product's element.
                string at = System.Text.Encoding.UTF8.GetString(book, int.Parse(line.Substring(2)), 20);
                Assert.StartsWith("<Product><Id>" + id + "</Id>", at);
            }

            // With overwrite on, the second name finally replaces the first.
            provider.BeginUploadProductsArr(schema, false, true);
            provider.AddProductToUploadArr(new object[] { "1", "Молоко 2,5%", "460001", "x", "" });
            provider.EndUploadProductsArr();
            Assert.Equal("Молоко 2,5%", Open(appId).GetProducts().Products.FindById("1").Name);
        }

        [Fact]
        public void TableUploadLetsHandlersRejectRowsAndAppendsWithoutOverwrite()
        {
            string appId;
            var provider = new ComBasedStorageAccessProvider(NewConnector(out appId));
            // The first upload of the table sets its version to "1", and the next upload raises it
            // to "2".
            provider.BeginUploadTableArr(new[] { "Код", "Имя" }, "Склады", true);
            provider.AddRowToUploadTableArr(new object[] { "1", "Основной" });
            provider.EndUploadTableArr();
            Assert.Equal("1", provider.Connector.GetTableVersion("Склады"));

            // Handled is true only for rows with a name. Row 2, with an empty name, is dropped
            // while row 3 is kept.
            EventHandler<TableExchangeEventArgs> rejectEmpty = (s, e) => e.Handled = !string.IsNullOrEmpty(e.Row.GetField("Имя") as string);
            provider.UploadingTableRowAdded += rejectEmpty;
            // False appends, so row 1 from the first upload remains ahead of row 3.
            provider.BeginUploadTableArr(new[] { "Код", "Имя" }, "Склады", false);
            provider.AddRowToUploadTableArr(new object[] { "2", "" });
            provider.AddRowToUploadTableArr(new object[] { "3", "Дальний" });
            provider.EndUploadTableArr();
            provider.UploadingTableRowAdded -= rejectEmpty;

            var rows = Open(appId).GetTable("Склады").Rows;
            Assert.Equal(new[] { "1", "3" }, rows.Select(r => r.GetField("Код")));
            Assert.Equal("2", provider.Connector.GetTableVersion("Склады"));
        }
    }
}
