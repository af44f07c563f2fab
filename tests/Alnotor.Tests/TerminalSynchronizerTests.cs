/*
 * Runs the Synchronizer, taken through the sync004 alias, between an instance folder under temp
 * and a terminal folder opened as RemoteDevice. The constructor points the data-folder and
 * device-folder variables at temp, keeping their previous values in saved for Dispose to restore.
 * It also builds the instance: appInfo, environment, products book with version, an open and a
 * finished document, and a table. The terminal gets a client install and registry values for the
 * device id and install folder. Every synchronizer made by NewSynchronizer reports into the same
 * messages, completed and result fields, so a test can assert on the jobs it ran in order.
 */
extern alias sync004;
using System;
using System.Collections.Generic;
using System.Devices;
using System.IO;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Xunit;
using Synchronizer = sync004::Alnotor.MobileSMARTS.Synchronizer;

namespace Alnotor.Tests
{
    /// <summary>
    /// 004 terminal synchronizer: an instance's exchange folder (a temp folder with appInfo.xml and
    /// the storage's files) and a Windows CE terminal stand-in (a temp folder named by
    /// ALNOTOR_RAPI_DEVICE, its registry holding the client's folder and the device id).
    /// </summary>
    [Collection("Platform data folder")]
    public class TerminalSynchronizerTests : IDisposable
    {
        /// <summary>
        /// The client's data folder for this instance: the registry InstallDir, then Documents,
        /// then the appInfo Id base1.
        /// </summary>
        const string Db = @"\Program Files\MobileSMARTS\Documents\base1";

        readonly string temp = Path.Combine(Path.GetTempPath(), "p004-" + Guid.NewGuid().ToString("N"));
        readonly string instance, terminal;
        readonly RemoteDevice device;
        /// <summary>
        /// Previous values of the environment variables this class changes. Dispose puts them back.
        /// </summary>
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<string> messages = new List<string>();
        readonly List<string> completed = new List<string>();
        /// <summary>
        /// Result of the last completed job, which is null when it succeeded.
        /// </summary>
        object result;

        public TerminalSynchronizerTests()
        {
            instance = Path.Combine(temp, "base");
            terminal = Path.Combine(temp, "terminal");
            SetVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
            SetVariable(RemoteDeviceManager.DeviceFolderVariable, terminal);
            // Clears any Android device folder for the duration of the test.
            SetVariable(AndroidDevice.DeviceFolderVariable, null);

            Directory.CreateDirectory(instance);
            AppsManager.SaveObjectToFile(new AppInstanceInfo { Id = "base1", Name = "Склад", AppId = "MobileSMARTS.Warehouse" }, Path.Combine(instance, "appInfo.xml"));
            Save(new Alnotor.Warehouse.Environment { Id = "env1" }, "Alnotor.Warehouse.Environment.xml");
            var products = new ProductsBook();
            products.Products.Add(new Product { Id = "p1", Name = "Молоко" });
            Save(products, "Alnotor.Warehouse.ProductsBook.xml");
            // Version file of the products book, uploaded next to it.
            File.WriteAllText(Path.Combine(instance, "products.ver"), "1");
            Save(new Document { Id = "open", Name = "Приход 1", DocumentTypeName = "Приход" }, "open.xml");
            // A finished document, which upload must leave off the terminal.
            Save(new Document { Id = "done", Name = "Приход 0", DocumentTypeName = "Приход", Finished = true }, "done.xml");
            Save(new DocumentTable { Name = "Цены" }, "Цены.xml");

            Directory.CreateDirectory(Path.Combine(terminal, "Program Files", "MobileSMARTS"));
            // An empty client executable and a bare config, so the terminal looks installed.
            File.WriteAllText(Path.Combine(terminal, "Program Files", "MobileSMARTS", "MobileSMARTS.exe"), "");
            File.WriteAllText(Path.Combine(terminal, "Program Files", "MobileSMARTS", "MobileSMARTS.exe.config"), "<configuration><appSettings /></configuration>");
            device = new RemoteDevice(terminal);
            // The synchronizer reads the device id and the install folder from this key.
            var key = device.DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
            key.SetValue("DeviceId", "TSD-001");
            key.SetValue("InstallDir", @"\Program Files\MobileSMARTS");
        }

        public void Dispose()
        {
            foreach (var pair in saved)
                System.Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            try { Directory.Delete(temp, true); } catch { }
        }

        void SetVariable(string name, string value)
        {
            saved[name] = System.Environment.GetEnvironmentVariable(name);
            System.Environment.SetEnvironmentVariable(name, value);
        }

        void Save(object obj, string fileName)
        {
            File.WriteAllText(Path.Combine(instance, fileName), StorageConnector.Serializer.Serialize(obj));
        }

        void SaveOnTerminal(object obj, string fileName)
        {
            // Serialized on the PC first, then copied to the device, overwriting any earlier copy.
            string file = Path.Combine(temp, "out.xml");
            File.WriteAllText(file, StorageConnector.Serializer.Serialize(obj));
            device.CopyFileToDevice(file, Db + @"\" + fileName, true);
        }

        string Local(string file)
        {
            // Local path, inside the terminal folder, of a file under Db.
            return terminal + (Db + file).Replace('\\', Path.DirectorySeparatorChar);
        }

        Synchronizer NewSynchronizer()
        {
            var sync = new Synchronizer { DefaultFolder = instance };
            sync.ProgressChanged += (s, e) => messages.Add(e.Message);
            // Description is the job's name, and Result holds the exception of a failed job.
            sync.WorkCompleted += (s, e) => { completed.Add(e.Description); result = e.Result; };
            return sync;
        }

        [Fact]
        public void UploadLaysTheInstanceOnTheTerminalAndStartsTheClient()
        {
            NewSynchronizer().Upload();

            Assert.Equal(new[] { "Upload" }, completed);
            Assert.Null(result);
            // Tables go into a Tables subfolder, and appInfo.xml and update.txt are written as
            // well.
            foreach (string file in new[] { "Alnotor.Warehouse.Environment.xml", "Alnotor.Warehouse.ProductsBook.xml", "products.ver", "open.xml", @"Tables\Цены.xml", "appInfo.xml", "update.txt" })
                Assert.True(device.DeviceFileExists(Db + @"\" + file), file);
            Assert.False(device.DeviceFileExists(Db + @"\done.xml"));
            Assert.Contains(@"start \Program Files\MobileSMARTS", File.ReadAllText(terminal + ".processes.log"));
        }

        [Fact]
        public void UploadLeavesFilesTheTerminalHasAndDocumentsEditedThere()
        {
            NewSynchronizer().Upload();
            var edited = new Document { Id = "open", Name = "Приход 1", DocumentTypeName = "Приход" };
            // The terminal copy carries a modified state five minutes ahead, while the instance
            // file is dated two minutes ahead. The terminal's edit is newer, so upload leaves it,
            // as the <States> check shows.
            edited.States.Add(new DocumentState { Modified = true, ModifiedDate = DateTime.UtcNow.AddMinutes(5) });
            SaveOnTerminal(edited, "open.xml");
            File.SetLastWriteTimeUtc(Path.Combine(instance, "open.xml"), DateTime.UtcNow.AddMinutes(2));
            messages.Clear();

            NewSynchronizer().Upload();

            Assert.Contains("Файл таблицы 'Цены.xml' не требует обновления.", messages);
            Assert.Contains("Файл 'open.xml' не требует обновления.", messages);
            Assert.Contains("<States>", File.ReadAllText(Local(@"\open.xml")));
            // Only the first upload logged a client start.
            Assert.Single(File.ReadAllLines(terminal + ".processes.log"));
        }

        [Fact]
        public void DownloadTakesFinishedDocumentsAndNewProductsArchivesAndDeletesThem()
        {
            NewSynchronizer().Upload();
            var doc = new Document { Id = "d2", Name = "Приход 2", DocumentTypeName = "Приход", Finished = true };
            // Five rows are written on the terminal. Demo mode lets three reach the instance.
            for (int i = 1; i <= 5; i++)
                doc.CurrentItems.Add(new DocumentItem { ProductId = "p1", CurrentQuantity = i });
            SaveOnTerminal(doc, "d2.xml");
            // d_d2.xml belongs with d2 and is removed from the terminal along with it.
            SaveOnTerminal(new DocumentTable { Name = "описание" }, "d_d2.xml");
            var newProducts = new ProductsBook();
            newProducts.Products.Add(new Product { Id = "n1", Name = "Новый" });
            SaveOnTerminal(newProducts, "NewProducts.xml");

            var sync = NewSynchronizer();
            // With archiving on, each downloaded document is also kept in the archive folder under
            // a name ending in " d2.xml".
            sync.SustainArchive = true;
            sync.DownloadArchiveFolder = Path.Combine(temp, "archive");
            sync.Download();

            Assert.Equal(new[] { "Upload", "Download" }, completed);
            var taken = (Document)StorageConnector.Serializer.Deserialize(File.ReadAllText(Path.Combine(instance, "d2.xml")));
            Assert.True(taken.Finished);
            Assert.Equal(3, taken.CurrentItems.Count); // no licence passes here: demo mode keeps three rows
            Assert.Contains("Новый", File.ReadAllText(Path.Combine(instance, "NewProducts.xml")));
            Assert.Single(Directory.GetFiles(sync.DownloadArchiveFolder, "* d2.xml"));
            foreach (string file in new[] { "d2.xml", "d_d2.xml", "NewProducts.xml" })
                Assert.False(device.DeviceFileExists(Db + @"\" + file), file);
            // The unfinished document stays on the terminal.
            Assert.True(device.DeviceFileExists(Db + @"\open.xml")); // unfinished: stays on the terminal
        }

        [Fact]
        public void ProductsBookComesBackAsZipAndGoesOutFromIt()
        {
            NewSynchronizer().Upload();
            File.Delete(Path.Combine(instance, "Alnotor.Warehouse.ProductsBook.xml"));
            File.Delete(Path.Combine(instance, "products.ver"));

            // Download brings the catalogue into the instance as ProductsBook.zip. After both the
            // instance's and the terminal's copies are deleted, the next upload still lays the
            // book back on the terminal from that zip.
            NewSynchronizer().Download(); // an instance with no catalogue takes the terminal's, zipped
            foreach (string file in new[] { "Alnotor.Warehouse.ProductsBook.xml", "products.ver" })
                File.Delete(Path.Combine(instance, file));
            device.DeleteFile(Db + @"\Alnotor.Warehouse.ProductsBook.xml");
            NewSynchronizer().Upload();

            Assert.True(File.Exists(Path.Combine(instance, "ProductsBook.zip")));
            Assert.Contains("Молоко", File.ReadAllText(Local(@"\Alnotor.Warehouse.ProductsBook.xml")));
            Assert.Equal(new[] { "Upload", "Download", "Upload" }, completed);
            Assert.Null(result);
        }

        [Fact]
        public void SynchronizeDownloadsThenUploadsAndGetTerminalIdReadsTheTerminal()
        {
            var doc = new Document { Id = "d3", Name = "Приход 3", DocumentTypeName = "Приход", Finished = true };
            // Creates Db on the terminal, since no upload has run yet in this test.
            Directory.CreateDirectory(Local(""));
            SaveOnTerminal(doc, "d3.xml");
            var sync = NewSynchronizer();

            // A single job downloads the finished d3 and removes it from the terminal, then
            // uploads the instance's open document.
            sync.Synchronize();

            Assert.Equal(new[] { "Synchronize" }, completed);
            Assert.Null(result);
            Assert.True(File.Exists(Path.Combine(instance, "d3.xml")));
            Assert.True(device.DeviceFileExists(Db + @"\open.xml"));
            Assert.False(device.DeviceFileExists(Db + @"\d3.xml"));

            // Another terminal in the dock, whose exchange folder is another instance's.
            string other = Path.Combine(temp, "base2");
            Directory.CreateDirectory(other);
            AppsManager.SaveObjectToFile(new AppInstanceInfo { Id = "base2", Name = "Склад 2", AppId = "MobileSMARTS.Warehouse" }, Path.Combine(other, "appInfo.xml"));
            // Maps device id TSD-002 to the second instance's folder. After the registry reports
            // that id, upload goes to that instance's Documents subfolder.
            sync.SetTerminalFolders(new System.Collections.Hashtable { { "TSD-002", other } });
            device.DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").SetValue("DeviceId", "TSD-002");
            sync.Upload();

            Assert.True(device.DeviceFileExists(@"\Program Files\MobileSMARTS\Documents\base2\appInfo.xml"));
            Assert.Equal("TSD-002", sync.GetTerminalId());
        }

        [Fact]
        public void WithNoTerminalEachJobSaysSo()
        {
            // Set directly, not through SetVariable: saved already holds the original value from
            // the constructor, so Dispose still restores it.
            System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            var sync = NewSynchronizer();
            var results = new List<object>();
            // Results are collected per job. Each one is an exception whose message reports that
            // no connection to the terminal could be made.
            sync.WorkCompleted += (s, e) => results.Add(e.Result);

            sync.Upload();
            sync.Download();
            sync.GetTerminalId();
            sync.Synchronize();

            Assert.Equal(new[] { "Upload", "Download", "GetTerminalId", "Synchronize" }, completed);
            foreach (object r in results)
                Assert.Contains("Не удалось установить соединение с терминалом", ((Exception)r).Message);
        }
    }
}
