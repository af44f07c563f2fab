using System;
using System.IO;
using System.Linq;
using Alnotor.DataCollection.DataAccess;
using Alnotor.DataCollection.Xml;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>The instance's storage (StorageConnector, ComBasedStorageAccessProvider) and its XmlSerializer.</summary>
    /// <remarks>Shares CoreTests' collection: both set the platform data folder variable.</remarks>
    [Collection("Platform data folder")]
    public class StorageTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "alnotor-storage-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            Directory.CreateDirectory(temp);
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
            var app = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "storage test", Folder = Path.Combine(temp, Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(app.Folder);
            new AppsManager().AddInstance(app);
            appId = app.Id;
            return Open(appId);
        }

        static StorageConnector Open(string appId)
        {
            var connector = new StorageConnector();
            connector.SelectCurrentApp(appId);
            return connector;
        }

        [Fact]
        public void DocumentSavedThroughConnectorIsReadBackByNewConnector()
        {
            string appId;
            var writer = NewConnector(out appId);
            var doc = new Document { Name = "Приход 1", DocumentTypeName = "Приход", Finished = true, LicenseStatus = LicenseStatus.CountRestriction };
            doc.DeclaredItems.Add(new DocumentItem { ProductId = "p1", PackingId = "шт", DeclaredQuantity = 2.5m });
            doc.CurrentItems.Add(new DocumentItem { ProductId = "p1", PackingId = "шт", CurrentQuantity = 1 });
            doc.CurrentItems.Add(new DocumentItem { ProductId = "p2", CurrentQuantity = 3 });
            doc.SetField("Поставщик", "ООО Ромашка");
            var row = new Row();
            row.SetField("Код", 7);
            doc.Tables.Add(new DocumentTable { Name = "Тара" });
            doc.Tables[0].Rows.Add(row);
            writer.UploadDocument(doc);
            Assert.False(string.IsNullOrEmpty(doc.Id));

            var reader = Open(appId);
            var read = reader.GetDocuments(null, false).Single();
            Assert.Equal(doc.Id, read.Id);
            Assert.Equal("Приход 1", read.Name);
            Assert.True(read.Finished);
            Assert.Equal(LicenseStatus.CountRestriction, read.LicenseStatus);
            Assert.Equal(2.5m, read.DeclaredItems[0].DeclaredQuantity);
            Assert.Equal(new[] { "p1", "p2" }, read.CurrentItems.Select(i => i.ProductId));
            Assert.Equal("ООО Ромашка", read.GetField("Поставщик"));
            Assert.Equal(7, read.Tables.FindByName("Тара").Rows[0].GetField("Код"));
            var combined = read.CombinedItems;
            Assert.Equal(2, combined.Count);
            Assert.Equal(1m, combined[0].CurrentQuantity);
            Assert.Equal(2.5m, combined[0].DeclaredQuantity);
            Assert.Empty(reader.GetDocuments("Отбор", false));

            Assert.True(reader.RemoveDocument(doc.Id));
            Assert.Empty(Open(appId).GetDocuments(null, false));
        }

        [Fact]
        public void EnvironmentDocumentTypesAreFoundByName()
        {
            string appId;
            var connector = NewConnector(out appId);
            Assert.Equal(0, connector.GetEnvironmentVersion());
            var env = new Alnotor.Warehouse.Environment { Id = "env1" };
            env.DocumentTypes.Add(new DocumentType { Name = "Приход", Alias = "prihod" });
            env.DocumentTypes.Add(new DocumentType { Name = "Отбор" });
            env.DocumentTypes[0].Columns.Add(new FieldInfo("Серия", "String"));
            env.Warehouses.Add(new Alnotor.Warehouse.Warehouse { Id = "1", Name = "Основной" });
            connector.SetEnvironment(env);

            var other = Open(appId);
            var types = new ComBasedStorageAccessProvider(other).GetDocumentTypes();
            Assert.NotNull(types.FindByName("приход"));
            Assert.True(types.FindByName("Приход").Columns.Contains("Серия"));
            Assert.Null(types.FindByName("Инвентаризация"));
            Assert.Equal("Основной", other.GetEnvironment().Warehouses.FindById("1").Name);
            Assert.Equal(1, other.GetEnvironmentVersion());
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
            user.WarehouseIds.Add("w9");
            auth.Users.Add(user);
            var group = new UserGroup { Id = "g1" };
            group.DocumentTypeNames.Add("Приход");
            group.DocumentTypeNames.Add("Демо");
            auth.Groups.Add(group);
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
            Assert.Equal("белый", products.FindById("1").GetField("Цвет"));
            Assert.Equal("Сыр", products.FindByBarcode("460003").Name);
            Assert.NotEqual(version1, provider.Connector.GetProductsVersion());

            // productsIndex.txt gives each product's offset in the book file.
            string folder = provider.Connector.DataFolder;
            byte[] book = File.ReadAllBytes(Path.Combine(folder, "Alnotor.Warehouse.ProductsBook.xml"));
            foreach (string id in new[] { "1", "2" })
            {
                string line = File.ReadAllLines(Path.Combine(folder, "productsIndex.txt")).Single(l => l.StartsWith(id + ";"));
                string at = System.Text.Encoding.UTF8.GetString(book, int.Parse(line.Substring(2)), 20);
                Assert.StartsWith("<Product><Id>" + id + "</Id>", at);
            }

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
            provider.BeginUploadTableArr(new[] { "Код", "Имя" }, "Склады", true);
            provider.AddRowToUploadTableArr(new object[] { "1", "Основной" });
            provider.EndUploadTableArr();
            Assert.Equal("1", provider.Connector.GetTableVersion("Склады"));

            EventHandler<TableExchangeEventArgs> rejectEmpty = (s, e) => e.Handled = !string.IsNullOrEmpty(e.Row.GetField("Имя") as string);
            provider.UploadingTableRowAdded += rejectEmpty;
            provider.BeginUploadTableArr(new[] { "Код", "Имя" }, "Склады", false);
            provider.AddRowToUploadTableArr(new object[] { "2", "" });
            provider.AddRowToUploadTableArr(new object[] { "3", "Дальний" });
            provider.EndUploadTableArr();
            provider.UploadingTableRowAdded -= rejectEmpty;

            var rows = Open(appId).GetTable("Склады").Rows;
            Assert.Equal(new[] { "1", "3" }, rows.Select(r => r.GetField("Код")));
            Assert.Equal("2", provider.Connector.GetTableVersion("Склады"));
        }

        [Fact]
        public void XmlSerializerRoundTripsTheModelAsTheSynchronizersLoadIt()
        {
            var doc = new Document { Id = "d1", Name = "Отбор", CreateDate = new DateTime(2024, 3, 5, 10, 20, 30) };
            doc.DeclaredItems.Add(new DocumentItem { ProductId = "p", DeclaredQuantity = 1.25m, ExpiredDate = new DateTime(2025, 1, 1) });
            doc.SetField("Сумма", 10.5m);
            doc.SetField("Дата", new DateTime(2024, 1, 2));
            doc.States.Add(new DocumentState { Modified = true, ModifiedDate = new DateTime(2024, 3, 6) });
            var events = new ServerEvents { ProductNotFound = "1c:ПолучитьТовар" };

            // The synchronizers build their serializer this way (007 and 004 Synchronizer.Serializer).
            var serializer = new XmlSerializer();
            foreach (Type type in typeof(WarehouseModelReference).Assembly.GetTypes())
                serializer.TypeProvider.Add(type);
            SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
            string xml = serializer.Serialize(doc);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            Assert.Contains("<Document>", xml);

            var read = (Document)new XmlSerializer().Deserialize(xml);
            Assert.Equal(doc.CreateDate, read.CreateDate);
            Assert.Equal(1.25m, read.DeclaredItems[0].DeclaredQuantity);
            Assert.Equal(new DateTime(2025, 1, 1), read.DeclaredItems[0].ExpiredDate);
            Assert.Equal(10.5m, read.GetField("Сумма"));
            Assert.Equal(new DateTime(2024, 1, 2), read.GetField("Дата"));
            Assert.True(read.States[0].Modified);
            Assert.Equal("1c:ПолучитьТовар", ((ServerEvents)serializer.Deserialize(serializer.Serialize(events))).ProductNotFound);

            // Hand-written files: attributes for simple properties, an unknown element of an
            // expandable object kept as its field.
            var env = (Alnotor.Warehouse.Environment)serializer.Deserialize(
                "<Environment Id=\"e\"><DocumentTypes><DocumentType Name=\"Приход\"/></DocumentTypes></Environment>");
            Assert.Equal("e", env.Id);
            Assert.NotNull(env.DocumentTypes.FindByName("Приход"));
            var handDoc = (Document)serializer.Deserialize("<Document><Склад>7</Склад><CreateDate>2024-03-05 10:00</CreateDate></Document>");
            Assert.Equal("7", handDoc.GetField("Склад"));
            Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0), handDoc.CreateDate);
            Assert.Throws<SerializationException>(() => serializer.Deserialize("<NoSuchType/>"));
        }

        [Fact]
        public void ConvertionReadsDecimalCommaOrPointAndEmptyAsDefault()
        {
            Assert.Equal(2.5m, Alnotor.DataCollection.Convertion.Convert("2,5", typeof(decimal)));
            Assert.Equal(2.5m, Alnotor.DataCollection.Convertion.Convert("2.5", typeof(decimal)));
            Assert.Equal(0, Alnotor.DataCollection.Convertion.Convert(" ", typeof(int)));
            Assert.Null(Alnotor.DataCollection.Convertion.Convert("", typeof(DateTime?)));
            Assert.Equal(true, Alnotor.DataCollection.Convertion.Convert("Да", typeof(bool)));
        }
    }
}
