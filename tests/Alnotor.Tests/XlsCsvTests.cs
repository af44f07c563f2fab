/*
 * Exercises the spreadsheet and CSV exchange program from end to end, on a fresh instance for each
 * test under a private temp folder. A test writes upload files or stores documents, runs the exe
 * in upload, download or full mode or drives the main form in this process, and then checks the
 * storage and the exchange folders. Instance copies the shipped templates and config, registers
 * itself, edits appSettings and passes its id on each run. The constructor points the data
 * directory variable into the temp folder, and Dispose resets that variable and deletes the whole
 * folder.
 */
using System;
using System.Devices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS;
using Alnotor.Warehouse;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// 007, the Excel and CSV exchange utility: its console jobs run as the program (bin/, /id,
    /// upload|download|full) on an instance made in a temp folder; its dialogs through MainForm.
    /// </summary>
    public class XlsCsvTests : IDisposable
    {
        /// <summary>
        /// Used both to launch the program and to name the config file that sits beside the
        /// templates, as "&lt;Exe&gt;.config".
        /// </summary>
        const string Exe = "Alnotor.MobileSMARTS.XlsCsv.exe";

        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets its own folder; the
        /// GUID keeps parallel or leftover runs apart.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "alnotor-xlscsv-" + Guid.NewGuid().ToString("N"));

        public XlsCsvTests()
        {
            // Under Mono this makes file lookups ignore case and accept backslash separators;
            // other runtimes ignore the variable.
            System.Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            // Environment variables are process-wide, so Dispose sets this one back to null to
            // keep it from carrying into later tests.
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable(FolderInfo.DataDirVariable, null);
            Log.SecondFilePath = null; // MainForm, run in this process, logs into the instance's folder
            // Removed recursively and last, after the log path and data variable are reset; this
            // also removes any exchange folders a test made under temp.
            Directory.Delete(temp, true);
        }

        /// <summary>A registered instance (sample/instance) whose XlsCsv folder holds the shipped templates and the exe's config.</summary>
        class Instance
        {
            /// <summary>
            /// Id is a fresh GUID used both for the /id argument and to select the storage; Folder
            /// is a random folder under temp; Xls, Upload and Download lie beneath it; Config is
            /// the path of the program's config file.
            /// </summary>
            public string Id, Folder, Xls, Upload, Download, Config;

            /// <summary>
            /// Only Upload is created here, and creating it also creates Xls; inProcess picks the
            /// config name that the running executable will look for.
            /// </summary>
            public Instance(string temp, bool inProcess = false)
            {
                Id = Guid.NewGuid().ToString();
                Folder = Path.Combine(temp, Guid.NewGuid().ToString("N"));
                Xls = Path.Combine(Folder, "XlsCsv");
                Upload = Path.Combine(Xls, "На терминал");
                Download = Path.Combine(Xls, "С терминала");
                Directory.CreateDirectory(Upload);
                foreach (string file in Directory.GetFiles(Path.Combine(Platform.Bin, "XlsCsv"), "*", SearchOption.AllDirectories))
                {
                    // Keeps each file's path relative to the shipped folder: the Substring drops
                    // the source root and its separator, so bin/XlsCsv/Templates/Download/x.xlsx
                    // becomes Xls/Templates/Download/x.xlsx.
                    string target = Path.Combine(Xls, file.Substring(Path.Combine(Platform.Bin, "XlsCsv").Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // The program reads "<its exe>.config" in the XlsCsv folder: run in this process (MainForm), that is the test host's name.
                Config = Path.Combine(Xls, Path.GetFileName(inProcess ? Application.ExecutablePath : Exe) + ".config");
                File.Copy(Path.Combine(Platform.Bin, Exe + ".config"), Config);
                // Registration runs after the files are in place, so the instance is complete when
                // later runs or storage calls look it up.
                new AppsManager().AddInstance(Platform.CopyInstance(Folder, Id, "xlscsv test"));
            }

            /// <summary>
            /// Each call loads, edits and saves the file. The key must already exist in the shipped
            /// config: for a missing key the node is null, the cast yields null, and SetAttribute
            /// throws a NullReferenceException.
            /// </summary>
            public void Set(string key, string value)
            {
                string path = Config;
                var xml = new XmlDocument();
                xml.Load(path);
                ((XmlElement)xml.SelectSingleNode("//appSettings/add[@key='" + key + "']")).SetAttribute("value", value);
                xml.Save(path);
            }

            /// <summary>
            /// Reads from disk each time, so it sees values that the exe or the dialog wrote after
            /// the instance was made.
            /// </summary>
            public string Get(string key)
            {
                var xml = new XmlDocument();
                xml.Load(Config);
                return ((XmlElement)xml.SelectSingleNode("//appSettings/add[@key='" + key + "']")).GetAttribute("value");
            }

            public int Run(string mode)
            {
                // The tests read the result as the exit code: 0 when every file was taken, and 1
                // in the CSV test, where one file names no known document type.
                return Platform.Run(Exe, "/id " + Id + " " + mode + " close closeerr notray");
            }

            public StorageConnector Storage()
            {
                // The tests make a new connector after each run to read what the program stored.
                var connector = new StorageConnector();
                connector.SelectCurrentApp(Id);
                return connector;
            }

            /// <summary>The environment the upload takes from the upload folder: a document type without alias, one with, one warehouse.</summary>
            public void WriteEnvironment()
            {
                // One type carries the alias Incoming, so files named "Incoming N" map to it; the
                // single warehouse W1 is what the uploaded documents get.
                var env = new Alnotor.Warehouse.Environment { Id = "env", Name = "Склад" };
                env.DocumentTypes.Add(new DocumentType { Name = "Подбор заказа" });
                env.DocumentTypes.Add(new DocumentType { Name = "Приход", Alias = "Incoming" });
                env.Warehouses.Add(new Alnotor.Warehouse.Warehouse { Id = "W1", Name = "Основной" });
                File.WriteAllText(Path.Combine(Upload, "Alnotor.Warehouse.Environment.xml"), StorageConnector.Serializer.Serialize(env));
            }

            /// <summary>
            /// Row 0 is the header. A double becomes a numeric cell; anything else is cast to
            /// string, so an int or another type throws InvalidCastException.
            /// </summary>
            public void Book(string name, params object[][] rows)
            {
                var book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet("Лист1");
                for (int r = 0; r < rows.Length; r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        if (rows[r][c] is double)
                            row.CreateCell(c).SetCellValue((double)rows[r][c]);
                        else
                            row.CreateCell(c).SetCellValue((string)rows[r][c]);
                    }
                }
                using (var stream = File.Create(Path.Combine(Upload, name)))
                    book.Write(stream);
            }
        }

        /// <summary>
        /// Item i gets CurrentQuantity i + 1, so products P1, P2, P3 get 1, 2 and 3, which sum to
        /// the 6 that the download test checks.
        /// </summary>
        static Document Finished(string name, params string[] products)
        {
            var doc = new Document { Name = name, DocumentTypeName = "Приход", WarehouseId = "W1", Finished = true, CreateDate = DateTime.Now };
            for (int i = 0; i < products.Length; i++)
                doc.CurrentItems.Add(new DocumentItem { ProductId = products[i], CurrentQuantity = i + 1 });
            return doc;
        }

        [Fact]
        public void UploadCsvTakesProductsAndDocumentsArchivesThemAndReportsUnknownType()
        {
            var inst = new Instance(temp);
            inst.Set("exchangeformat", "csv");
            inst.WriteEnvironment();
            // The quoted field keeps its semicolon, so P2's name is read as one value with the
            // semicolon inside it.
            File.WriteAllText(Path.Combine(inst.Upload, "products.csv"), "Id;Наименование;Штрихкод\nP1;Молоко;4600001\nP2;\"Хлеб; батон\";4600002\n");
            // Sections closed by a lone '#', then rows after the last one: they start a DeclaredItems section of their own.
            File.WriteAllText(Path.Combine(inst.Upload, "Приход 1.csv"), "#Document\nName;Appointment\nПриход 1;Рампа\n#\n#DeclaredItems\nProductId;DeclaredQuantity\nP1;5\n#\nProductId;DeclaredQuantity\nP2;3\n");
            // The type is found through the alias, and a quantity header that is not the property
            // name still fills DeclaredQuantity with 7.
            File.WriteAllText(Path.Combine(inst.Upload, "Incoming 2.csv"), "ProductId;Количество\nP2;7\n");
            // Neither a type name nor an alias matches this file's name, so the file stays in the
            // upload folder and the run returns 1.
            File.WriteAllText(Path.Combine(inst.Upload, "Возврат.csv"), "ProductId;DeclaredQuantity\nP2;1\n");

            Assert.Equal(1, inst.Run("upload"));

            var storage = inst.Storage();
            Assert.Equal("Хлеб; батон", storage.GetProducts().Products.FindById("P2").Name);
            var docs = storage.GetDocuments(null, false);
            Assert.Equal(2, docs.Count);
            var first = docs.Single(d => d.Name == "Приход 1");
            Assert.Equal("Рампа", first.Appointment);
            Assert.Equal("W1", first.WarehouseId);
            Assert.Equal(new[] { "P1:5", "P2:3" }, first.DeclaredItems.Select(i => i.ProductId + ":" + i.DeclaredQuantity));
            Assert.Equal(7m, docs.Single(d => d.Name == "Incoming 2").DeclaredItems.Single().DeclaredQuantity);
            // products.csv is left out of this check; the other two document files are the only
            // ones moved into the archive, as the count of 2 below shows.
            Assert.Equal(new[] { "Возврат.csv" }, Directory.GetFiles(inst.Upload, "*.csv").Select(Path.GetFileName).Where(f => f != "products.csv"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(inst.Upload, "Архив")).Length);
        }

        [Fact]
        public void UploadXlsxTakesProductsAndDocuments()
        {
            var inst = new Instance(temp);
            inst.Set("exchangeformat", "xlsx");
            inst.WriteEnvironment();
            inst.Book("products.xlsx", new object[] { "Id", "Name", "Barcode" }, new object[] { "P3", "Сыр", "4600003" });
            // Numeric cells 4.0 and 2.5 come back as the decimals 4 and 2.5.
            inst.Book("Приход 3.xlsx", new object[] { "ProductId", "DeclaredQuantity" }, new object[] { "P3", 4.0 }, new object[] { "P3", 2.5 });
            // The extra leading barcode column shows that columns are matched by their header and
            // not by position.
            inst.Book("Incoming 4.xlsx", new object[] { "Штрихкод", "ProductId", "Количество" }, new object[] { "4600003", "P3", 9.0 });

            Assert.Equal(0, inst.Run("upload"));

            var storage = inst.Storage();
            Assert.Equal("Сыр", storage.GetProducts().Products.FindById("P3").Name);
            var docs = storage.GetDocuments(null, false);
            Assert.Equal(new[] { 4m, 2.5m }, docs.Single(d => d.Name == "Приход 3").DeclaredItems.Select(i => i.DeclaredQuantity));
            Assert.Equal(9m, docs.Single(d => d.Name == "Incoming 4").DeclaredItems.Single().DeclaredQuantity);
            // Every document file was taken, so nothing with the type prefix is left and the run
            // returns 0.
            Assert.Empty(Directory.GetFiles(inst.Upload, "Прих*"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(inst.Upload, "Архив")).Length);
        }

        [Fact]
        public void UploadXmlTakesTheEnvironmentFileAsConfigurationNotAsADocument()
        {
            var inst = new Instance(temp);
            inst.Set("exchangeformat", "xml");
            inst.WriteEnvironment();
            // The type comes from the file name prefix, since the document element carries no
            // attributes.
            File.WriteAllText(Path.Combine(inst.Upload, "Приход 8.xml"), "<Documents><Document /></Documents>");
            // Products by an upload template whose row has a child element carrying a placeholder attribute.
            string templates = Path.Combine(inst.Xls, "Templates", "Upload");
            Directory.CreateDirectory(templates);
            // isMSRow marks the repeating row; placeholders sit in an attribute, in a child
            // element's attribute and in element text, and all three are filled from the matching
            // upload file.
            File.WriteAllText(Path.Combine(templates, "products.xml"), "<Products><Product isMSRow=\"1\" Id=\"{Id}\"><Name Value=\"{Name}\" /><Barcode>{Barcode}</Barcode></Product></Products>");
            File.WriteAllText(Path.Combine(inst.Upload, "products.xml"), "<Products><Product Id=\"P5\"><Name Value=\"Кефир\" /><Barcode>4600005</Barcode></Product></Products>");

            Assert.Equal(0, inst.Run("upload"));

            Assert.Equal("Приход", inst.Storage().GetDocuments(null, false).Single(d => d.Name == "Приход 8").DocumentTypeName);
            Assert.True(File.Exists(Path.Combine(inst.Upload, "Alnotor.Warehouse.Environment.xml")));
            Assert.Equal("Кефир", inst.Storage().GetProducts().Products.FindById("P5").Name);
        }

        [Fact]
        public void UploadCsvByTemplateTakesSectionsClosedByALoneLineInTheTemplatesOrder()
        {
            var inst = new Instance(temp);
            inst.Set("exchangeformat", "csv");
            inst.WriteEnvironment();
            string templates = Path.Combine(inst.Xls, "Templates", "Upload");
            Directory.CreateDirectory(templates);
            // The template gives each section's header line; the upload file below has none, so
            // its columns come from the template.
            File.WriteAllText(Path.Combine(templates, "Приход.csv"), "#Document\nName;Appointment\n#DeclaredItems\nProductId;DeclaredQuantity\n");
            // Section names the template does not know: the sections are taken in the template's order.
            File.WriteAllText(Path.Combine(inst.Upload, "Приход 7.csv"), "#Шапка\nПриход 7;Рампа\n#\n#Строки\nP1;5\nP2;2\n#\n");

            Assert.Equal(0, inst.Run("upload"));

            var doc = inst.Storage().GetDocuments(null, false).Single(d => d.Name == "Приход 7");
            Assert.Equal("Рампа", doc.Appointment);
            Assert.Equal(new[] { "P1:5", "P2:2" }, doc.DeclaredItems.Select(i => i.ProductId + ":" + i.DeclaredQuantity));
        }

        [Fact]
        public void DownloadWritesFinishedDocumentsInEveryConfiguredFormatAndRemovesThem()
        {
            var inst = new Instance(temp);
            inst.Set("exchangeformat", "csv");
            // Formats are separated by '|', and each finished document is written once in every
            // listed format.
            inst.Set("output_exchangeformat", "xlsx|xls|xml|csv");
            // An .xls download template: the shipped .xlsx one written as Excel 97-2003.
            IWorkbook xlsx, xls = new HSSFWorkbook();
            using (var stream = File.OpenRead(Path.Combine(inst.Xls, "Templates", "Download", "Документ.xlsx")))
                xlsx = WorkbookFactory.Create(stream);
            ISheet from = xlsx.GetSheetAt(0), to = xls.CreateSheet();
            // A formula with an operator, a number and two arguments beside the totals, a row under them, and page breaks below the item row.
            from.GetRow(5).CreateCell(5).SetCellFormula("ROUND(D6+E6,2)");
            from.CreateRow(6).CreateCell(1).SetCellValue("Принял:");
            from.SetRowBreak(5);
            from.SetRowBreak(6);
            to.SetRowBreak(5);
            to.SetRowBreak(6);
            // Formula cells are copied as formulas and all other cells as strings, so the template
            // may hold only text and formulas, since StringCellValue throws on a numeric cell. A
            // formula also needs an earlier text cell in its row, because only that branch creates
            // the row.
            foreach (IRow row in from)
                foreach (ICell cell in row)
                    if (cell.CellType == CellType.Formula)
                        to.GetRow(row.RowNum).CreateCell(cell.ColumnIndex).SetCellFormula(cell.CellFormula);
                    else
                        (to.GetRow(row.RowNum) ?? to.CreateRow(row.RowNum)).CreateCell(cell.ColumnIndex).SetCellValue(cell.StringCellValue);
            using (var stream = File.Create(Path.Combine(inst.Xls, "Templates", "Download", "Документ.xls")))
                xls.Write(stream);
            // The xlsx template is saved again so that the download also sees the added formula,
            // the added row and the page breaks.
            using (var stream = File.Create(Path.Combine(inst.Xls, "Templates", "Download", "Документ.xlsx")))
                xlsx.Write(stream);
            var storage = inst.Storage();
            var env = new Alnotor.Warehouse.Environment { Id = "env" };
            env.DocumentTypes.Add(new DocumentType { Name = "Приход" });
            storage.SetEnvironment(env);
            storage.UploadDocument(Finished("Приход 1", "P1", "P2", "P3"));
            var open = Finished("Приход 2", "P1");
            // The unfinished document must stay in storage and not be written out.
            open.Finished = false;
            storage.UploadDocument(open);

            Assert.Equal(0, inst.Run("download"));

            Assert.Equal(new[] { "Приход 2" }, inst.Storage().GetDocuments(null, false).Select(d => d.Name));
            string csv = File.ReadAllText(Path.Combine(inst.Download, "Приход 1.csv"));
            // The line for P2 ends with its current quantity, 2.
            Assert.Contains("P2;;0;2", csv);
            var xml = new XmlDocument();
            xml.Load(Path.Combine(inst.Download, "Приход 1.xml"));
            Assert.Equal("P1,P2,P3", string.Join(",", xml.SelectNodes("//Item/@ProductId").Cast<XmlAttribute>().Select(a => a.Value)));
            foreach (string ext in new[] { ".xlsx", ".xls" })
            {
                IWorkbook book;
                using (var stream = File.OpenRead(Path.Combine(inst.Download, "Приход 1" + ext)))
                    book = WorkbookFactory.Create(stream);
                ISheet sheet = book.GetSheetAt(0);
                Assert.Equal("Приход 1", sheet.GetRow(0).GetCell(2).StringCellValue);
                Assert.Equal(new[] { "P1", "P2", "P3" }, Enumerable.Range(4, 3).Select(r => sheet.GetRow(r).GetCell(1).StringCellValue));
                // The total under the item row covers every item row once the rows are inserted; the quantities there are numbers.
                Assert.Equal("SUM(E5:E7)", sheet.GetRow(7).GetCell(4).CellFormula);
                Assert.Equal("ROUND(D8+E8,2)", sheet.GetRow(7).GetCell(5).CellFormula);
                // 1 + 2 + 3 from the Finished helper; NumericCellValue would throw if the
                // quantities had been written as text.
                Assert.Equal(6, Enumerable.Range(4, 3).Sum(r => sheet.GetRow(r).GetCell(4).NumericCellValue));
                // Every page break below the item row moves down by the two inserted rows.
                Assert.Equal(new[] { 7, 8 }, sheet.RowBreaks.OrderBy(b => b));
            }
        }

        [Fact]
        public void ProductsUploadReadsAFileAnotherProgramHoldsOpenForReading()
        {
            var inst = new Instance(temp);
            string products = Path.Combine(inst.Upload, "products.csv");
            File.WriteAllText(products, "Id;Name\nP7;Сок\n");
            // The converter is built directly over the instance's storage, and only its upload
            // folders are set.
            var converter = new CsvConverter(new ComBasedStorageAccessProvider(inst.Storage()));
            converter.UploadFolder = inst.Upload;
            converter.UploadTemplatesFolder = Path.Combine(inst.Xls, "Templates", "Upload");

            // Another handle holds the file open for reading and shares only reading, so the
            // import succeeds only if it opens the file for reading alone.
            using (new FileStream(products, FileMode.Open, FileAccess.Read, FileShare.Read))
                converter.ImportProductsAndUpload(true);

            Assert.Equal("Сок", inst.Storage().GetProducts().Products.FindById("P7").Name);
        }

        [Fact]
        public void CsvExportByTemplateKeepsSectionHeadersAndDoublesQuotesInValues()
        {
            string templates = Path.Combine(temp, "templates"), download = Path.Combine(temp, "download");
            Directory.CreateDirectory(templates);
            Directory.CreateDirectory(download);
            File.WriteAllText(Path.Combine(templates, "Приход.csv"), "#{Document}\nName;Appointment\n#{Document.CurrentItems}\nProductId;CurrentQuantity\n");
            // Export needs no storage, only the document and the two folders.
            var converter = new CsvConverter(null);
            converter.DownloadFolder = download;
            converter.DownloadTemplatesFolder = templates;
            var doc = Finished("Приход 1", "Труба 1/2\"");
            doc.Appointment = "Рампа \"Север\"";

            converter.ConvertDocumentDownload(doc);

            // Section headers are written as they stand; every value is quoted, and inner quotes
            // are doubled, so Рампа "Север" becomes "Рампа ""Север""". The quantity 1 is also
            // quoted.
            Assert.Equal(new[] { "#{Document}", "Name;Appointment", "\"Приход 1\";\"Рампа \"\"Север\"\"\"", "#{Document.CurrentItems}", "ProductId;CurrentQuantity", "\"Труба 1/2\"\"\";\"1\"" },
                File.ReadAllLines(Path.Combine(download, "Приход 1.csv")));
        }

        [Fact]
        public void FullUploadsThenDownloadsAndKeepsDocumentsWhenAsked()
        {
            var inst = new Instance(temp);
            // csvcomma reads comma-separated files, as Приход 5.csv below is written.
            inst.Set("exchangeformat", "csvcomma");
            inst.Set("notDeleteCompletedDocuments", "true");
            inst.WriteEnvironment();
            File.WriteAllText(Path.Combine(inst.Upload, "Приход 5.csv"), "ProductId,DeclaredQuantity\nP1,8\n");
            inst.Storage().UploadDocument(Finished("Приход 6", "P1"));

            // full runs the upload and then the download in one start.
            Assert.Equal(0, inst.Run("full"));

            Assert.Equal(new[] { "Приход 5", "Приход 6" }, inst.Storage().GetDocuments(null, false).Select(d => d.Name).OrderBy(n => n));
            Assert.Equal(8m, inst.Storage().GetDocuments(null, false).Single(d => d.Name == "Приход 5").DeclaredItems.Single().DeclaredQuantity);
            Assert.True(File.Exists(Path.Combine(inst.Download, "Приход 6.csv")));
            // The uploaded document is not marked finished, so it is not exported, while the
            // finished one is written and, by the setting above, kept in storage.
            Assert.False(File.Exists(Path.Combine(inst.Download, "Приход 5.csv")));
        }

        [Fact]
        public void FirstStartOnABaseWithoutXlsCsvFolderMakesItWithItsSettings()
        {
            var inst = new Instance(temp);
            // The config goes with the folder, so the File.Exists check below shows that the
            // program wrote it again.
            Directory.Delete(inst.Xls, true);

            Assert.Equal(0, inst.Run("download"));

            Assert.True(File.Exists(inst.Config));
        }

        /// <summary>Runs MainForm on the instance on its own thread; act runs once the form is shown.</summary>
        static void WithMainForm(Instance inst, Action<MainForm> act)
        {
            // Filled on the form's thread either by act or by a failure to build or run the form,
            // then rethrown wrapped on the test thread so that xUnit reports it.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Set through reflection on the private static field before the form is made.
                    typeof(MainForm).GetField("StrId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, inst.Id);
                    var form = new MainForm();
                    // A WinForms timer ticks on the form's own thread, so act can touch controls
                    // directly; it starts 300 ms after the form is shown.
                    var timer = new System.Windows.Forms.Timer { Interval = 300 };
                    timer.Tick += delegate
                    {
                        timer.Stop();
                        try { act(form); }
                        catch (Exception ex) { error = ex; }
                        // Closing the form ends Application.Run, which lets the thread finish and
                        // Join return.
                        form.Close();
                    };
                    form.Shown += delegate { timer.Start(); };
                    Application.Run(form);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // WinForms forms and dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits for the thread for up to 60 seconds.
            Assert.True(thread.Join(60000), "MainForm did not close");
            if (error != null)
                throw new Exception("MainForm", error);
        }

        /// <summary>Clicks a MainForm menu item; whileOpen runs on the dialog of type T it opens, polled until it returns true.</summary>
        static void Click<T>(MainForm form, string handler, Func<T, bool> whileOpen) where T : Form
        {
            // This timer keeps ticking while the handler's dialog runs its own message loop; it
            // gives up after 100 ticks of 200 ms, about 20 seconds.
            var poll = new System.Windows.Forms.Timer { Interval = 200 };
            int ticks = 0;
            poll.Tick += delegate
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                if ((dialog != null && dialog.Visible && whileOpen(dialog)) || ++ticks > 100)
                {
                    poll.Stop();
                    // When whileOpen clicked a button, DialogResult is already set and the dialog
                    // closes by itself; otherwise it is closed here so that the handler can
                    // return.
                    if (dialog != null && dialog.Visible && dialog.DialogResult == DialogResult.None)
                        dialog.Close();
                }
            };
            poll.Start();
            // The private handler is called with the form as sender, as a menu click would call
            // it.
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        [Fact]
        public void ExchangeParamsDialogSavesToTheConfig()
        {
            // In-process, so the config is named after the test host's executable.
            var inst = new Instance(temp, true);
            // New exchange folders: the upload one holds the configuration and a document, the download one is not made yet.
            string upload = Path.Combine(temp, "на терминал"), download = Path.Combine(temp, "с терминала");
            Directory.CreateDirectory(upload);
            inst.WriteEnvironment();
            // The environment now lives only in the new upload folder, so the upload below can use
            // it only after the new path is saved.
            File.Move(Path.Combine(inst.Upload, "Alnotor.Warehouse.Environment.xml"), Path.Combine(upload, "Alnotor.Warehouse.Environment.xml"));
            File.WriteAllText(Path.Combine(upload, "Приход 9.csv"), "ProductId,DeclaredQuantity\nP1,4\n");
            inst.Storage().UploadDocument(Finished("Приход 10", "P1"));
            WithMainForm(inst, form =>
            {
                Click<ExchangeParamsForm>(form, "exchangeParamsItem_Click", dialog =>
                {
                    dialog.CurrentFormat = ExchangeFormat.CsvComma;
                    dialog.ToTerminalPath = upload;
                    dialog.FromTerminalPath = download;
                    dialog.CheckLine = "#####";
                    dialog.NotDeleteCompletedDocuments = true;
                    dialog.OverwriteExistingCells = false;
                    ((Button)dialog.AcceptButton).PerformClick();
                    return true;
                });
                // The exchange runs on the form's own synchronizer, on the form thread, after the
                // dialog has closed.
                var synchronizer = (Synchronizer)typeof(MainForm).GetField("synchronizer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                synchronizer.Upload();
                synchronizer.Download();
            });
            Assert.Equal("csvcomma", inst.Get("exchangeformat"));
            Assert.Equal("#####", inst.Get("checkLine"));
            // Booleans are saved as their string form, "True" and "False".
            Assert.Equal("True", inst.Get("notDeleteCompletedDocuments"));
            Assert.Equal("False", inst.Get("overwriteCells"));
            // The exchange runs on the new folders at once: the document is archived in the new upload folder's archive.
            Assert.Single(inst.Storage().GetDocuments(null, false), d => d.Name == "Приход 9");
            // The archived name ends with the original file name.
            Assert.Single(Directory.GetFiles(Path.Combine(upload, "Архив"), "*Приход 9.csv"));
            Assert.True(File.Exists(Path.Combine(download, "Приход 10.csv")));
        }

        /// <summary>
        /// Waits until the dialog's only TextBox holds text; Single throws if the dialog has none
        /// or more than one.
        /// </summary>
        static string TerminalIdShown(Instance inst)
        {
            string shown = null;
            WithMainForm(inst, form => Click<TerminalIdForm>(form, "codeMenuItem_Click", dialog =>
            {
                shown = dialog.Controls.OfType<TextBox>().Single().Text;
                return !string.IsNullOrEmpty(shown);
            }));
            return shown;
        }

        [Fact]
        public void TerminalIdDialogShowsTheConnectedTerminalOrSaysNoneIs()
        {
            var inst = new Instance(temp, true);
            // One device is a folder with a sibling ".id" file holding its id; the other is a
            // device folder whose registry holds DeviceId.
            string device = Path.Combine(inst.Folder, "android");
            Directory.CreateDirectory(device);
            File.WriteAllText(device + ".id", "TSD-42");
            string ce = Path.Combine(inst.Folder, "ce");
            Directory.CreateDirectory(ce);
            new RemoteDevice(ce).DeviceRegistryLocalMachine.CreateSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS").SetValue("DeviceId", "CE-7");
            try
            {
                System.Environment.SetEnvironmentVariable(AndroidDevice.DeviceFolderVariable, device);
                System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, ce);
                // With both device folders set, the registry device's id is the one shown.
                Assert.Equal("CE-7", TerminalIdShown(inst));
                System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
                // With that folder cleared, the id comes from the ".id" file.
                Assert.Equal("TSD-42", TerminalIdShown(inst));
            }
            finally
            {
                // Cleared even when an assertion fails, since these variables are process-wide.
                System.Environment.SetEnvironmentVariable(AndroidDevice.DeviceFolderVariable, null);
                System.Environment.SetEnvironmentVariable(RemoteDeviceManager.DeviceFolderVariable, null);
            }
            // With no device folder set, the dialog shows this message instead of an id.
            Assert.Equal("Установите и запустите программу ТСД", TerminalIdShown(inst));
        }
    }
}
