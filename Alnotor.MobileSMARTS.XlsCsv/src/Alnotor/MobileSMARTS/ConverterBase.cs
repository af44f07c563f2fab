namespace Alnotor.MobileSMARTS
{
    using Alnotor.Exchange;
    using Alnotor.Warehouse;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using Alnotor.Data;

    /// <summary>
    /// Общие методы для конвертеров в utf-8 и excel
    /// </summary>
    public abstract class ConverterBase : IDataConverter
    {
        #region Поля
        /// <summary>
        /// Файл с данными о ячейках.
        /// </summary>
        protected const string cellsBookName = "Места хранения|cells";
        /// <summary>
        /// Файл с данными о номенклатуре.
        /// </summary>
        protected const string productsBookName = "Номенклатура|products";
        private static string palletsBookName = "Контейнеры|pallets";
        /// <summary>
        /// Поддержка подключения справочников
        /// </summary>
        protected Alnotor.Warehouse.IStorageAccessProvider storageAccessProvider;

        #endregion
        #region Евент

        /// <summary>
        /// Изменение прогресса в конвертации.
        /// </summary>
        public event ProgressEventHandler ProgressChanged;

        /// <summary>
        /// Метод для возбуждения события изменения прогресса.
        /// </summary>
        protected void OnProgress(int progress, string message, bool iserror)
        {
            // A local copy of the delegate keeps a handler removed on another thread from causing
            // a null call between the check and the invocation.
            ProgressEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                var args = new ProgressInfo(progress, message, iserror);
                handler(this, args);
            }
        }

        #endregion
        #region Папки (общие)

        /// <summary>
        /// Папка данных для обработки сценариями выгрузки. Должна быть задана.
        /// </summary>
        protected string uploadFolder;

        /// <summary>
        /// Папка данных для выгрузки в ТСД. По умолчанию совпадает с папкой обработки. Если обрабатываются не все файлы, то для обработки обязательно нужно задать эту папку.
        /// </summary>
        protected string downloadFolder = null;

        /// <summary>
        /// Папка хранения шаблонов для загрузки из ТСД. Должна быть задана.
        /// </summary>
        protected string uploadTemplatesFolder;

        /// <summary>
        /// Папка хранения шаблонов для выгрузки в ТСД. Должна быть задана.
        /// </summary>
        protected string downloadTemplatesFolder;

        #endregion

        #region Для всех
        /// <summary>
        /// Если включен, то будет попытка распарить первую строку как заголовок таблицы.
        /// </summary>
        public bool NotReadFirstString { get; set; }
        #endregion

        #region Для UTF-8 (CSV) реализации

        /// <summary>
        /// Часть подключения для конвертера
        /// </summary>
        protected IDataProvider mainExchanger;

        private Dictionary<string, IDocumentExportProcessor> docExporters;
        private Dictionary<string, IDocumentImportProcessor> docImporters;
        private Dictionary<string, ITableProcessor> tableProcessors;

        private ITableProcessor uploadTableProcessor;
        private DocumentTableInfo uploadTableInfo = null;
        
        /// <summary>
        /// Список имен сборок, которые не надо кэшировать для экономии памяти
        /// </summary>
        protected List<string> _listExcludeAssemblies = new List<string>();
        private System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        /// <summary>
        /// Разделить в заголовке файла с шаблоном загрузки.
        /// </summary>
        protected char TemplateStringSeparator = ';';
        #endregion
        #region Конструкторы
        /// <summary>
        /// Создать конвертер с опередлением автоматического определения необходимости прозрачной (и надо ли) конвертации DBF файлов в DBFX, (AccessExchanger только).
        /// </summary>
        /// <param name="storageAccessProvider"></param>
        public ConverterBase(Alnotor.Warehouse.IStorageAccessProvider storageAccessProvider)
        {
            this.storageAccessProvider = storageAccessProvider;
        }

        /// <summary>
        /// Деструктор
        /// </summary>
        ~ConverterBase()
        {
            // The finalizer only clears references. Open exchangers are not closed here.
            this.Dispose(false);
        }

        #endregion

        #region Методы для UTF-8

        /// <summary>
        /// Получить имя файла по типу данных, сообщить полное имя файла
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        protected string GetFilename(string folder, string name)
        {
            // The extension comes from the concrete converter and includes the dot. For example,
            // folder "C:\in", name "cells" and ".csv" give "C:\in\cells.csv".
            return Path.Combine(folder, name + this.GetExtension());
        }

        /// <summary>
        /// Получить расширение конвертера с точкой
        /// </summary>
        /// <returns></returns>
        public abstract string GetExtension();

        /// <summary>
        /// Получить имя файла по типу данных для загрузки в ТСД, сообщить полное имя файла
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected string UploadFilename(string name)
        {
            return GetFilename(this.uploadFolder, name);
        }

        /// <summary>
        /// Получить имя файла по типу данных для выгрузки из ТСД, сообщить полное имя файла
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected string DownloadFilename(string name)
        {
            return GetFilename(this.downloadFolder, name);
        }

        

        #endregion

        #region Методы для Excel

        /// <summary>
        /// Вывести текст с указанием секции в конечной таблице. Этот текст перед этаким же документом
        /// </summary>
        /// <param name="section"></param>
        protected abstract void WriteSectionHeader(DocumentTemplateSectionInfo section);

        /// <summary>
        /// Вывести значения соответствующих секции и заранее заданного шаблона. Строка выходная в Excel\CSV и т.п. - полностью заполненая
        /// в порядке колонок как в шаблоне. Можно сделать сдвиг от начала, если надо где-то укороченую строку сделать, но обычно не строим четкой таблицы и тогда заполнять колонки как нам нужно.
        /// </summary>
        /// <param name="section"></param>
        /// <param name="value"></param>
        protected abstract void WriteDocElements(DocumentTemplateSectionInfo section, object value);

        #endregion

        #region Общие методы

        /// <summary>
        /// Путь к папочке, где лежат все данные для клиента, которые надо загружать в ТСД.
        /// Если нет таких папок, то нужно сделать переопределение этого метода и сгенерить нужный поток, тогда при размещении конвертера на панели, можно будет выбирать для конвертации потоки текстов с ТСД
        /// </summary>
        public string UploadFolder
        {
            get
            {
                return this.uploadFolder;
            }
            set
            {
                this.uploadFolder = value;
            }
        }

        /// <summary>
        /// Папка куда выгружать файлы из ТСД
        /// </summary>
        public string DownloadFolder
        {
            get
            {
                return this.downloadFolder;
            }
            set
            {
                this.downloadFolder = value;
            }
        }

        /// <summary>
        /// Папка, в которой находятся шаблоны для загрузки файлов из ТСД, шаблоны должны последовательно назваться как файлы шаблоны Document (по умолчанию), DocType1, ..., DocTypeN, Product, Cell и т.п. как в Карте Звязків до "один <-> один".
        /// </summary>
        public string UploadTemplatesFolder
        {
            get
            {
                return uploadTemplatesFolder;
            }
            set
            {
                uploadTemplatesFolder = value;
            }
        }

        /// <summary>
        /// Папка, в которой расположены шаблоны для выгрузки из ТСД в понятном для клиента формате, шаблоны могут иметь формат значений в {}, где эти значения - поля из Товара, Карты Складов и Документов, для строк значений продукта или места строки явно указывать не нужно, но если они нужны, то имя документа надо указывать как документ с его именем, а не {IncomingDocument.DeclaredItemsNum1} это некорректно.
        /// Разделитель колонок обычно ; (точка с запятой).
        /// При отсутствии конкретного шаблона будет использован Document.* файл
        /// Документы надо называть Document, CurrentItemsNum1, ..., CurrentItemsNumN
        /// Документы надо называть Document, DocType1, ..., DocTypeN
        /// NumN - где N это тип документа, в обычном варианте работы ТСД нет нужды, чтоб кол-во секций было таким же как кол-во документов, если множество документов разных типов.
        /// </summary>
        public string DownloadTemplatesFolder
        {
            get
            {
                return downloadTemplatesFolder;
            }
            set
            {
                downloadTemplatesFolder = value;
            }
        }


        #endregion

        #region Прочие общие методы
        /// <summary>
        /// Список имен сборок, которые не надо кэшировать для экономии памяти
        /// </summary>
        public List<string> ExcludeAssemblies
        {
            get { return _listExcludeAssemblies; }
        }

        /// <summary>
        /// Получить encoding в который необходимо конвертировать текстовые файлы
        /// </summary>
        /// <returns></returns>
        protected virtual System.Text.Encoding GetEncoding()
        {
            return encoding;
        }

        /// <summary>
        /// Изменить encoding, в который необходимо конвертировать текстовые файлы
        /// </summary>
        /// <param name="encoding"></param>
        public virtual void SetEncoding(System.Text.Encoding encoding)
        {
            this.encoding = encoding;
        }

        /// <summary>
        /// Обработать видимые строки (например убрать слэши) - вернуть читаемый список строк (типа техника не воспринимает символy " в начале поля при выгрузке в Excel\CSV, если это только не предполагается по задаче или в документации, так же нельзя иметь одинарный слэш в конце, так же можно использывать \\ вместо \ для задания directory и file до конца для полного файлового имени, но это проблема только .NET и SQL Server),
        /// если каких-то данных нет для показа пользователю - выплевываем {null} строку, дальше разбираем шаблон и следим за этим полем в шаблоне, если его нету - скипаем, если есть - подставляем данные
        /// </summary>
        protected List<string> ReadAndFormatTemplate(object[] list)
        {
            // A null or empty array yields null rather than an empty list, and callers treat that
            // as having no template. A non-string or empty cell becomes "{null}", which keeps
            // positions aligned.
            if (list != null && list.Length > 0)
            {
                List<string> strs = new List<string>();
                for (int i = 0; i < list.Length; ++i)
                {
                    string value = list[i] as string;
                    if (!string.IsNullOrEmpty(value))
                        value = ExchangeHelper.TrimBracesAndQuotes(value.Trim());
                    else
                        value = "{null}";
                    strs.Add(value);
                }
                return strs;
            }
            return null;
        }

        /// <summary>
        /// итерировать запись (обработка с 6 по 8 этапы везде, где внизу написано)
        /// </summary>
        /// <param name="section"></param>
        /// <param name="exps"></param>
        protected void IterateWriting(DocumentTemplateSectionInfo section, IEnumerable<Expandable> exps)
        {
            ArrayList templatedValues;
            object val;
            string name;

            foreach (Expandable item in exps)
            {
                templatedValues = null;

                foreach (DocumentTemplateItemInfo di in section.Items)
                {
                    // Первый заход - инициализируем
                    if (templatedValues == null)
                        templatedValues = new ArrayList(section.Items.Count);

                    try
                    {
                        // The current element is placed in the session as "Item" before each field
                        // is evaluated. Both template expressions and the "Item." lookups below
                        // read it from there.
                        Alnotor.Data.Session.ActiveSession.SetWithoutEvent("Item", item);
                        val = null;
                        // Обрабатываем мудреную страку
                        if (di.OriginalNameValue.IndexOf('{') >= 0)
                            val = Alnotor.Data.Session.ActiveSession.ProcessTemplate(di.OriginalNameValue);
                        else
                        {
                            // Ищем или подставляем Item
                            name = di.Name;
                            // Plain field names are resolved against the current element. For
                            // example, "Name" becomes "Item.Name", while an existing "Item.Name"
                            // is left as it is.
                            if (!name.StartsWith("Item."))
                                name = "Item." + name;
                            val = Alnotor.Data.Session.ActiveSession.FindTemplateValue(name, true);
                        }

                        // fill name
                        templatedValues.Add(val);
                    }
                    catch (Exception ex)
                    { 
                        throw ex; 
                    }
                }

                // Этап 8 (после последнего FillName)
                if (templatedValues != null)
                    this.WriteDocElements(section, templatedValues);
            }
        }

        /// <summary>
        /// Установить последний прочитанный набор данных из processor'а в переменную IDocumentProxy
        /// </summary>
        /// <param name="section"></param>
        /// <param name="values"></param>
        /// <param name="exp"></param>
        private void IterateSetExpandableValues(DocumentTemplateSectionInfo section, ArrayList values, Expandable exp)
        {
            int i = 0;

            foreach (DocumentTemplateItemInfo di in section.Items)
            {
                // Values are matched to section items by position. values must have at least as
                // many entries as section.Items, or the indexer throws.
                object val = values[i];

                // Set value to data object
                try
                {
                    // A field that fails to set is logged and skipped, so one bad cell does not
                    // stop the rest of the row.
                    exp.SetField(di.Name, val);
                }
                catch (Exception ex1)
                {
                    Log.Write("ConverterBase::IterateSetExpandableValues: SetField failed", ex1);
                }

                i++;
            }
        }

        /// <summary>
        /// Установить документ ячейкам или общий документ или строки
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="docType"></param>
        /// <param name="importer"></param>
        /// <param name="section"></param>
        /// <param name="values"></param>
        protected void SetDocumentValues(Document doc, DocumentType docType, IDocumentImportProcessor importer, DocumentTemplateSectionInfo section, ArrayList values)
        {
            string name = section.Name;

            if (ExchangeHelper.IsEnds(name, "Items"))
            {
                DocumentItemCollection collection = null;

                // Only DeclaredItems and CurrentItems, with or without the "Document." prefix, are
                // filled. Other sections ending in "Items" are read but dropped.
                if (section.Name == "DeclaredItems" || section.Name == "Document.DeclaredItems")
                    collection = doc.DeclaredItems;
                else if (section.Name == "CurrentItems" || section.Name == "Document.CurrentItems")
                    collection = doc.CurrentItems;

                if (collection != null)
                {
                    DocumentItem item = null;

                    // The importer may supply a preset item. A null result falls back to a new
                    // DocumentItem.
                    if (importer != null)
                        item = importer.OnPreDocItem(doc);
                    if (item == null)
                        item = new DocumentItem();

                    this.IterateSetExpandableValues(section, values, item);

                    // When the row gives no packing, the product's base packing is used. This
                    // needs Product to resolve, and otherwise PackingId stays empty.
                    if (string.IsNullOrEmpty(item.PackingId))
                    {
                        // заполнение PackingID значением по умолчанию
                        var product = item.Product;
                        if (product != null)
                            item.PackingId = product.BasePackingId;
                    }
                    bool needAdd = true;
                    if (importer != null)
                        needAdd = importer.OnPostDocItem(docType, item);
                    if(needAdd)
                        collection.Add(item);
                }
            }
            else
            {
                // для строк любой таблицы вывода - она опознается по имени из конфигурации (занятие определенной колонки (или нескольких колонок) должно быть однозначным
                // а если это документ - то это сам документ
                if (ExchangeHelper.IsDocumentName(section.Name))
                {
                    this.IterateSetExpandableValues(section, values, doc);
                }
                else
                {
                    string docTableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
                    // Rows for tables not declared in the document type are silently dropped.
                    DocumentTableInfo dti = docType.Tables.FindByName(docTableName);
                    if (dti != null)
                    {
                        Row row = null;
                        if (importer != null)
                            row = importer.OnPreDocTableRow(doc, dti);
                        if (row == null)
                            row = new Row();
                        IterateSetExpandableValues(section, values, row);
                        bool needAdd = true;
                        if (importer != null)
                            needAdd = importer.OnPostDocTableRow(docType, dti, row);
                        if (needAdd)
                        {
                            // The document table is created on first use, so documents without
                            // rows for a table carry no empty table.
                            DocumentTable dt = doc.Tables.FindByName(docTableName);
                            if (dt == null)
                            {
                                dt = new DocumentTable();
                                dt.Name = dti.Name;
                                doc.Tables.Add(dt);
                            }
                            dt.Rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Создать для всех пустых документов, кроме строки, шапку, строки и т.п., шаблон из Items, DeclaredItem, CurrentItem, CombinedItems и AcceptedItems (если в типе документа
        /// указана своя колонка Quantity, то будут созданы шаблоны указанные выше и добавлены 2 шаблона: CurrentItems и Accepted Items важно вставлять в порядке объявлений нежли в порядке
        /// автоматического создания, сначала все простые как Items и Items и т.п., потом шаблоны которые можно множить или те, которые начинаются, выделяются из простых шаблонов, например CombinedItems или AcceptedItems.
        /// </summary>
        /// <param name="docType"></param>
        protected DocumentTemplateInfo CreateDefaultDownloadTemplate(DocumentType docType)
        {
            if (docType != null)
            {
                DocumentTemplateInfo info = new DocumentTemplateInfo(docType.Name);
                DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo("Document");
                section.Items.Add(new DocumentTemplateItemInfo(section, "Id"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "Name"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "Appointment"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "UserId"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "UserName"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "CreateDate"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "DocumentTypeName"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "WarehouseId"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "Barcode"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "Description"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "DistributeByBarcode"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "ServerHosted"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "DeviceId"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "DeviceName"));
                section.Items.Add(new DocumentTemplateItemInfo(section, "DeviceIP"));
                if (docType.Fields.Count > 0)
                {
                    foreach (FieldInfo fi in 
    #pragma warning disable 612, 618
                        docType.Fields
    #pragma warning restore 612, 618
                        )
                        section.Items.Add(new DocumentTemplateItemInfo(section, fi.FieldName));
                }
                info.Sections.Add(section);

                // Only CombinedItems is generated, so default exports write merged lines rather
                // than separate declared and current lines.
                var docSections = CreateDefaultDocumentItemsSection(docType, "CombinedItems");
                if (docSections.Length > 0)
                {
                    foreach (var ds in docSections)
                        info.Sections.Add(ds);
                }

                return info;
            }
            return null;
        }

        /// <summary>
        /// Создать шаблоны Items документа для секций
        /// </summary>
        /// <param name="docType"></param>
        /// <param name="sectionNames"></param>
        /// <returns></returns>
        private DocumentTemplateSectionInfo[] CreateDefaultDocumentItemsSection(DocumentType docType, params string[] sectionNames)
        {
            List<DocumentTemplateSectionInfo> list = new List<DocumentTemplateSectionInfo>();
            if (sectionNames != null)
            {
                DocumentTemplateSectionInfo section;
                foreach (string sectionName in sectionNames)
                {
                    section = new DocumentTemplateSectionInfo(sectionName);
                    section.Items.Add(new DocumentTemplateItemInfo(section, "Index"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "ProductId"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "ProductName"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "ProductMarking"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "ProductBarcode"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "PackingId"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "DeclaredQuantity"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "CurrentQuantity"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "FirstCellId"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "FirstStorageBarcode"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "SecondCellId"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "SecondStorageBarcode"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "SSCC"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "RegisteredDate"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "RegistrationDate"));
                    section.Items.Add(new DocumentTemplateItemInfo(section, "ExpiredDate"));
                    // The item columns declared by the document type are appended after the fixed
                    // item fields, in declaration order.
                    if (docType.Columns.Count > 0)
                    {
                        foreach (FieldInfo fi in docType.Columns)
                            section.Items.Add(new DocumentTemplateItemInfo(section, fi.FieldName));
                    }
                    list.Add(section);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Создать шаблон для документной таблицы из карты   
        /// </summary>
        /// <param name="docTable"></param>
        /// <returns></returns>
        private DocumentTemplateSectionInfo CreateDefaultDocumentTableSection(DocumentTableInfo docTable)
        {
            // Builds a section from a reference table, with one column for each field of the table
            // info, in order.
            DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(docTable.Name);
            if (docTable.Fields.Count > 0)
            {
                foreach (FieldInfo fi in docTable.Fields)
                    section.Items.Add(new DocumentTemplateItemInfo(section, fi.FieldName));
            }
            return section;
        }

        /// <summary>
        /// Присоединить несолько строк в одну доп. пробелы съедаются утилитами разбора строк, но может быть доп. строк с пустыми значениями
        /// , их мы выбрасываем для ускорения разбора - это задание программ разбора строк(сепараторов) 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="separator">the data file's separator for its own field row; none: TemplateStringSeparator</param>
        /// <returns></returns>
        protected List<string> ReadAndFormatFieldsString(string value, char? separator = null)
        {
            // An empty field line is rejected with an exception, even though the message is passed
            // as the parameter name. LoadDocTemplate skips empty lines before calling, so this is
            // reached only from other callers.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("Строка со списком полей не может быть пустой.");
            ArrayList strings = CsvParser.ParseLine(value, separator ?? TemplateStringSeparator);
            if (strings == null || strings.Count == 0)
                return null;
            // Trailing cells that are empty or whitespace are dropped, while empty cells in the
            // middle become "{null}". For example, "A;;B;;" gives A, {null}, B.
            int i = strings.Count - 1;
            for (; i >= 0; i--)
            {
                // This cast assumes CsvParser returns only strings. A null element would throw
                // here.
                if (!string.IsNullOrEmpty((strings[i] as string).Trim()))
                    break;
            }
            List<string> list = null;
            for (int j = 0; j <= i; j++)
            {
                if (list == null)
                    list = new List<string>();
                string field = strings[j] as string;
                if (!string.IsNullOrEmpty(field))
                    field = field.Trim();
                else
                    field = "{null}";
                list.Add(field);//{null},Type... - и обработать {null}
            }
            return list;
        }


        /// <summary>
        /// Проверить и вернуть схему таблицы.
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        private string[] CheckAndReturnTableSchema(List<string> fieldNames, IList headers)
        {
            bool readFromFile = false;

            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string str in ConvertValues(headers))
                    {
                        string value = null;
                        if (string.IsNullOrEmpty(str))
                        {
                            // An empty header cell becomes the name "{empty}", which keeps column
                            // positions aligned with the data cells.
                            value = "{empty}";
                        }
                        else
                        {
                            value = ExchangeHelper.TrimBracesAndQuotes(str);
                            
                        }
                        fieldNames.Add(value);
                    }
                    readFromFile = true;
                }
            }

            if (fieldNames != null)
            {
                if (!readFromFile)
                {
                    // This length check runs only when the template came from a file and headers
                    // were given. Callers pass null headers whenever a template exists, so in
                    // practice it never fires from the import methods.
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
// ReSharper disable NotResolvedInText
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
// ReSharper restore NotResolvedInText
                    for (int i = 0; i < fieldNames.Count; i++)
                    {
                        if (string.IsNullOrEmpty(fieldNames[i]))
// ReSharper disable NotResolvedInText
                            throw new Exception("Имя колонки таблицы не может быть пустым!");  
// ReSharper restore NotResolvedInText
                        fieldNames[i] = ExchangeHelper.TrimBracesAndQuotes(fieldNames[i]);
                    }
                }
                return fieldNames.ToArray();
            }
// ReSharper disable NotResolvedInText
            throw new Exception("Схема не может быть пустой.");
// ReSharper restore NotResolvedInText
        }

        /// <summary>
        /// Открыть и инициализировать провайдер текста для записи в него
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual bool InitWriter(string filename)
        {
            this.mainExchanger = this.CreateExchanger();
            // A null exchanger gives false instead of throwing. The reading InitReader has no such
            // check.
            if (this.mainExchanger == null)
                return false;
            return this.mainExchanger.InitExchange(filename, ExchangeDirection.To);
        }

        /// <summary>
        /// Открыть и инициализировать провайдер текста для чтения из него (из потока)
        /// </summary>
        /// <returns></returns>
        protected virtual bool InitReader(TextReader reader)
        {
            return false;
        }

        /// <summary>
        ///  Открыть и инициализировать провайдер текста для чтения из него (из файла)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual bool InitReader(string filename)
        {
            this.mainExchanger = this.CreateExchanger();
            // Each InitReader replaces mainExchanger without closing the previous one. Callers
            // close it through DisposeExchanger before opening again.
            return this.mainExchanger.InitExchange(filename, ExchangeDirection.From);
        }

        /// <summary>
        /// Прочитать одну строку (учитывая может ли таким значение быть)
        /// </summary>
        /// <param name="readNull"></param>
        /// <returns></returns>
        protected virtual IList ReadNextRowForTable(bool readNull = true)
        {
            int useless;
            return GeneralReadNextRow(out useless, readNull);
        }

        /// <summary>
        /// Прочитать одну строку (учитывая может ли таким значение быть), с указанием выдаваемой строки
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="readNull"></param>
        /// <returns></returns>
        protected virtual IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            // The base returns no row and an index of -1. Readers must override it.
            rowIndex = -1;
            return null;
        }

        /// <summary>
        /// Прочитать одну строку как объект данных (даже null)
        /// </summary>
        /// <param name="readNull"></param>
        /// <returns></returns>
        protected virtual object ReadNextExchangerRawData(bool readNull = true)
        {
            return null;
        }

        /// <summary>
        /// Записать текст в файл в потоке
        /// </summary>
        /// <param name="data"></param>
        protected virtual void WriteRow(object data)
        {
            this.mainExchanger.SendData(data);
        }

        /// <summary>
        /// Отформатировать строку как fields для текущего или заданного раздела
        /// </summary>
        /// <param name="parentSection"></param>
        /// <param name="strLineText"></param>
        /// <param name="separator">as for ReadAndFormatFieldsString</param>
        protected virtual void FillDocumentTemplateItemInfo(DocumentTemplateSectionInfo parentSection, string strLineText, char? separator = null)
        {
            if (parentSection == null)
                throw new ArgumentNullException("parentSection");
            List<string> fields = this.ReadAndFormatFieldsString(strLineText, separator);
            if (fields != null && fields.Count > 0)
            {
                foreach (var field in fields)
                {
                    if (string.IsNullOrEmpty(field))
                        throw new ArgumentException("Наименование поля не может быть пустым.");
                    string fieldName = "";
                    // The braces are stripped for the field name, but OriginalNameValue keeps the
                    // raw text. IterateWriting checks it for '{' to decide between template
                    // expansion and a plain field lookup.
                    fieldName = field.TrimStart('{').TrimEnd('}');
                    bool isObsolete = false;
                    // Obsolete field names are mapped to current ones at load time, so the rest of
                    // the code sees only the current names.
                    fieldName = DocumentNames.TranslateObsoleteName(fieldName, out isObsolete);
                    DocumentTemplateItemInfo templateItem = new DocumentTemplateItemInfo(parentSection, fieldName);
                    templateItem.OriginalNameValue = field;
                    parentSection.Items.Add(templateItem);
                }
            }
        }

        /// <summary>
        /// Загрузить содержимое шаблона из файла
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual DocumentTemplateInfo LoadDocTemplate(string filename)
        {
            DocumentTemplateInfo template = null;
            try
            {
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    template = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(filename));
                    string text;
                    bool inited = InitReader(filename);

                    if (inited)
                    {
                        DocumentTemplateSectionInfo currentSection = null;

                        while (!this.EndOfSource)
                        {
                            text = ((string)ReadNextExchangerRawData());

                            if (string.IsNullOrEmpty(text))
                                continue;

                            // для любЫх текстовых файлов, независимо от расширения - если только это не явнЫй мусор,
                            // например содержимое файла нетекстового типа - то мы не будем провоцировать появление исключения, даже нет смыла делать доп.проверку на бинарность
                            // ФИЧА: НИКОГДА НЕ ИСПОЛЬЗУЙТЕ ; (ТОЧКУ С ЗАПЯТОЙ) В ТИПОВЫХ ЗАГЛУШКАХ ЗНАЧЕНИЙ ДЛЯ ПОЛЕЙ ИЗ ИМЕН (КОЛОНОК ИЛИ ПОЛЕЙ) В ШАБЛОНАХ!
                                // знак # обозначает начало новой секции
                                text = text.TrimEnd(';');
                                if (text.StartsWith("#"))
                                {
                                    // новая секция
                                    string docSection = text.Substring(1);
                                    // Braces and the "Document." prefix are removed from the
                                    // section name. "#{Document.DeclaredItems}" and
                                    // "#DeclaredItems" therefore name the same section.
                                    string sectionName = docSection.TrimStart('{').TrimEnd('}').Replace("Document.", "").Trim();
                                    DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(sectionName);
                                    section.OriginalNameValue = docSection;
                                    template.Sections.Add(section);
                                    currentSection = section;
                                }
                                else
                                {// строка с данными 
                                    // Field lines that appear before any '#' line go into a
                                    // "DeclaredItems" section created on demand.
                                    if (currentSection == null)
                                    {
                                        const string defaultSectionName = "DeclaredItems";
                                        DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(defaultSectionName);
                                        section.OriginalNameValue = defaultSectionName;
                                        template.Sections.Add(section);
                                        currentSection = section;
                                    }
                                    this.FillDocumentTemplateItemInfo(currentSection, text);
                                }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading a template returns null instead of a half-built
                // template. Callers fall back to a default template, or to an empty one.
                template = null;
                Log.Write("ConverterBase::LoadDocTemplate failed", ex);
            }
            finally
            {
                // The reader is always closed here, because callers open their own reader for the
                // data file right afterwards.
                this.DisposeExchanger();
            }
            return template;
        }
         


        /// <summary>
        /// Получить имя документа из любого корректного имени (например, после конвертации имени одного из шаблонов .csv, .xlc и т.д. на имя файла)
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public virtual string GetDocumentName(Document doc)
        {
            string fileName = doc.Name;
            // A nameless document gets a time-stamped name to the minute. Two unnamed documents in
            // the same minute therefore map to the same file.
            if (fileName == null || fileName == string.Empty)
                fileName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            else
            {
                List<char> invalidCharList = new List<char>();
                invalidCharList.AddRange(Path.GetInvalidFileNameChars());
                invalidCharList.AddRange(Path.GetInvalidPathChars());
                // These three characters are listed explicitly as well as through the system
                // lists, so they are always replaced with '.'.
                invalidCharList.Add('\\');
                invalidCharList.Add(':');
                invalidCharList.Add('/');

                foreach (char chr in invalidCharList)
                    fileName = fileName.Replace(chr, '.');
            }
            return fileName;
        }

        /// <summary>
        /// Установить объект в сессию обработки
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        public void SetSessionVariable(string name, object val)
        {
            Alnotor.Data.Session.ActiveSession.SetWithoutEvent(name, val);
        }

        /// <summary>
        /// Конвертировать документ с именем и загрузить его
        /// </summary>
        /// <param name="doc"></param>
        public virtual void ExportDocument(Document doc)
        {
            if (doc == null)
                return;

            try
            {
                DocumentType docType = null;
                DocumentTypeCollection docTypes = storageAccessProvider.GetDocumentTypes();
                if (docTypes != null)
                    docType = docTypes.FindByName(doc.DocumentTypeName);
                if (docType == null)
                    throw new Exception(string.Format("Не найден тип документа в конфигурации '{0}'", doc.DocumentTypeName));

                ExportDocument(doc, docType, null);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка конвертации документа '{0} - {1}'", doc.Id, doc.Name), ex);
                throw;
            }
        }


        /// <summary>
        /// Конвертировать документ с именем и загрузить его
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="docType">если задано, а также имя файла - то используем их</param>
        public virtual void ExportDocument(Document doc, DocumentType docType, string templateFilename)
        {
            if (doc == null)
                return;

            try
            {
                // Загружаем шаблон если фаил не задан в параметрах
                if (string.IsNullOrEmpty(templateFilename) || !File.Exists(templateFilename))
                    templateFilename = Path.Combine(this.DownloadTemplatesFolder, (doc.DocumentTypeName) + this.GetExtension());
                if (!File.Exists(templateFilename))
                    templateFilename = Path.Combine(this.DownloadTemplatesFolder, "Документ" + this.GetExtension());
                if (!File.Exists(templateFilename))
                    templateFilename = Path.Combine(this.DownloadTemplatesFolder, "Document" + this.GetExtension());// xml не поддерживает кириллицу как имена ключей и так часто, да и весь шаблон в xml выглядит не лучшесписка его строк в utf-8
                if (!File.Exists(templateFilename))
                    throw new Exception(string.Format("Шаблон документа '{0}' отсутствует!", doc.DocumentTypeName));
                
                // templateLoaded is true when a template file was loaded. In that case no section
                // header lines are written, and the file's own layout stands. Only the generated
                // default template writes headers.
                bool templateLoaded = true;
                DocumentTemplateInfo template = this.LoadDocTemplate(templateFilename);
                if (template == null)
                {
                    templateLoaded = false;
                    template = this.CreateDefaultDownloadTemplate(docType);
                    if (template == null)
                        throw new Exception("Валидный файл шаблона документа отсутствует");
                }

                string fileName = doc.Name;
                // исправляем имя файла
                if (fileName == null || fileName == string.Empty)
                    fileName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
                else
                {
                    // Only invalid file-name characters are replaced here. GetDocumentName also
                    // replaces path characters, so the two can give different names for the same
                    // document.
                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    foreach (char chr in invalidChars)
                        fileName = fileName.Replace(chr, '.');
                }

                // используем документ, используем типы всех секций
                Session.ActiveSession.DocumentType = docType;
                Session.ActiveSession.SetWithoutEvent("Document", doc);

                string savePath = Path.Combine(this.downloadFolder, fileName + this.GetExtension());

                IDocumentExportProcessor processor = GetDocExporter(docType);
                if (processor != null)
                {
                    // A false result from OnPreExport skips the document with no file written. A
                    // full-document exporter writes its own output and bypasses the templates.
                    if (!processor.OnPreExport(storageAccessProvider, docType, doc))
                        return;

                    if (processor.IsExportFullDocument)
                    {
                        processor.ExportDocFull(docType, doc, this.downloadFolder, this.DownloadTemplatesFolder);
                        return;
                    }
                }

                

                if (InitWriter(savePath))
                {


                    foreach (DocumentTemplateSectionInfo section in template.Sections)
                    {


                        DocumentItemCollection items = null;
                        List<Expandable> expandables = new List<Expandable>();
                        DocumentTable docTable = null;
                        // Принцип: для документной таблицы подбираетяс секция и если она есть - то тут ее обрабатываем!
                        if (ExchangeHelper.IsDocumentName(section.Name))
                            expandables.Add(doc);
                        else if (ExchangeHelper.IsEnds(section.Name, "Items"))
                        {
                            // Only the bare names CombinedItems, DeclaredItems and CurrentItems
                            // are handled. LoadDocTemplate has already removed any "Document."
                            // prefix.
                            switch (section.Name)
                            {
                                case "CombinedItems":
                                    items = doc.CombinedItems;
                                    break;
                                case "DeclaredItems":
                                    items = doc.DeclaredItems;
                                    break;
                                case "CurrentItems":
                                    items = doc.CurrentItems;
                                    break;
                                default:
                                    break;
                            }
                            if (items != null)
                            {
                                foreach (DocumentItem item in items)
                                {
                                    bool needAdd = true;
                                    if (processor != null)
                                        needAdd = processor.OnPreDocItem(docType, item);
                                    if (needAdd)
                                        expandables.Add(item);
                                }
                            }
                        }
                        else
                        {
                            string docTableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
                            docTable = doc.Tables.FindByName(docTableName);
                            if (docTable != null)
                            {
                                foreach (Row row in docTable.Rows)
                                {
                                    bool needAdd = true;
                                    if (processor != null)
                                        needAdd = processor.OnPreDocTableRow(docType.Tables.FindByName(docTable.Name), row);
                                    if (needAdd)
                                        expandables.Add(row);
                                }
                            }

                        }

                        // Sections with nothing to write produce neither a header nor
                        // post-processing callbacks.
                        if (expandables.Count > 0)
                        {
                            // Этап 4
                            // выводим основные заголовки Сообщений и Правил в журнал и файл - если нет документа - будет ненормальное отображение для этого?
                            // но я делаю любой файл, поэтому добавляем шапку обязательно, даже для ерунды
                            if (!templateLoaded)
                                this.WriteSectionHeader(section);

                            this.IterateWriting(section, expandables);

                            if (processor != null)
                            {
                                // The post callbacks run for every row or item of the collection,
                                // including ones that OnPreDocItem or OnPreDocTableRow excluded
                                // from output.
                                if (docTable != null)
                                {
                                    foreach (Row row in docTable.Rows)
                                        processor.OnPostDocTableRow(docType.Tables.FindByName(docTable.Name), row);
                                }
                                else if (items != null)
                                {
                                    foreach (DocumentItem item in items)
                                        processor.OnPostDocItem(docType, item);
                                }
                            }
                        }
                    }
                    // OnPostExport runs only if the writer opened. A failed InitWriter skips it
                    // silently.
                    if (processor != null)
                        processor.OnPostExport(docType, doc);
                }
            }
            finally
            {
                this.DisposeExchanger();
            }
        }

        /// <summary>
        /// Родительский метод закрытия провайдера текста
        /// </summary>
        protected virtual void DisposeExchanger()
        {
            if (this.mainExchanger != null)
            {
                // The exchanger is nulled after closing, so repeated DisposeExchanger calls are
                // harmless.
                mainExchanger.CloseExchange();
                mainExchanger = null;
            }
        }
        /// <summary>
        /// Сброс провайдера текста
        /// </summary>
        /// <returns></returns>
        protected virtual bool ResetExchanger()
        {
            // With no open exchanger, this returns false without attempting a reset.
            return this.mainExchanger != null && this.mainExchanger.ResetExchange();
        }

        /// <summary>
        /// Достигнут?
        /// </summary>
        protected virtual bool EndOfSource
        {
            get
            {
                // The base source never ends. Subclasses that read must override this, or the read
                // loops never stop.
                return false;
            }
        }

        /// <summary>
        /// Это действительнь не пустая строка? (проверяет и если в начале стоит #)
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsReadedValid(IList array)
        {
            // A row is skipped if it is null, has no cells, has every cell null, or its first cell
            // starts with '#'. The '#' marks a section or comment line, not data.
            bool isValid = true;
            if (array == null || array.Count == 0)
            {
                isValid = false;
            }
            else
            {
                // IsEmptyTemplate
                bool emptyArray = true;
                foreach (object val in array)
                {
                    // A cell holding an empty string counts as non-null. A row of empty strings is
                    // therefore still valid.
                    if (val != null)
                    {
                        emptyArray = false;
                        break;
                    }
                }
                if (emptyArray)
                {
                    isValid = false;
                }

                if (isValid)
                {
                    string firstVal = array[0] as string;
                    if (!string.IsNullOrEmpty(firstVal))
                    {
                        if (firstVal.StartsWith("#"))
                        {
                            isValid = false;
                        }
                    }
                }
            }
            return isValid;
        }

        protected Dictionary<string, IDocumentExportProcessor> DocumentExporters
        {
            get
            {
                if (docExporters == null)
                    docExporters = new Dictionary<string, IDocumentExportProcessor>();
                return docExporters;
            }
        }

        private Dictionary<string, IDocumentImportProcessor> DocumentImporters
        {
            get
            {
                if (docImporters == null)
                    docImporters = new Dictionary<string, IDocumentImportProcessor>();
                return docImporters;
            }
        }

        private Dictionary<string, ITableProcessor> TableProcessors
        {
            get
            {
                if (tableProcessors == null)
                    tableProcessors = new Dictionary<string, ITableProcessor>();
                return tableProcessors;
            }
        }
        /// <summary>
        /// Импортировать и залить таблицу
        /// </summary>
        /// <param name="tableInfo"></param>
        public void ImportTableAndUpload(DocumentTableInfo tableInfo)
        {
            ImportTableAndUpload(tableInfo, null);
        }

        /// <summary>
        /// Импортировать и залить таблицу - учитывает чтение таблицы как из файла так и как из потока
        /// </summary>
        /// <param name="tableInfo"></param>
        /// <param name="reader"></param>
        public void ImportTableAndUpload(DocumentTableInfo tableInfo, TextReader reader)
        {
            try
            {
                string tableFilename = UploadFilename(tableInfo.Name);
                if (reader == null && !File.Exists(tableFilename))
                    return;
                // uploadTableInfo and uploadTableProcessor are per-call state that the event
                // handlers read. They are cleared in finally, so a later event outside an import
                // sees null and does nothing.
                uploadTableInfo = tableInfo;

                // Processors are cached by table name, and a null result is cached too. A table
                // without a script is therefore looked up only once per converter.
                if (!TableProcessors.TryGetValue(tableInfo.Name, out uploadTableProcessor))
                {
                    // The table script is looked up as "<table>.cs" in the upload templates
                    // folder.
                    string assemblyFilename = Path.Combine(UploadTemplatesFolder, tableInfo.Name + ".cs");
                    uploadTableProcessor = GetTableProcessor(assemblyFilename);
                    TableProcessors.Add(tableInfo.Name, uploadTableProcessor);
                }

                ImportTableForUpload(tableFilename, reader);
            }
            finally
            {
                uploadTableProcessor = null;
                uploadTableInfo = null;
            }
        }

        /// <summary>
        /// метод импорта таблицы, читает из указанного файла или потока
        /// </summary>
        /// <param name="tableFilename"></param>
        /// <param name="reader"></param>
        private void ImportTableForUpload(string tableFilename, TextReader reader)
        {
            bool uploading = false;
            try
            {
                // The handlers are attached before the reader opens and removed in finally. This
                // way the table processor hooks only fire for this one upload, and a failure
                // part-way through leaves no handler behind.
                storageAccessProvider.UploadingTableBegining += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableBegining);
                storageAccessProvider.UploadingTableRowAdded += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdded);
                storageAccessProvider.UploadingTableRowAdding += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdding);
                storageAccessProvider.UploadingTableEnding += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableEnding);
                
                // Считываем шаблон с первой строки
                string templateFilename = Path.Combine(UploadTemplatesFolder, Path.GetFileName(tableFilename));
                List<string> template = LoadTemplateForTable(templateFilename);

                int schemaRowCount = 0;
                int schemaColumnCount = 0;
                bool inited = false;
                if (reader == null)
                    inited = InitReader(tableFilename);
                else
                    inited = InitReader(reader);

                if (inited)
                {
                    while (!this.EndOfSource)
                    {
                        IList readed = this.ReadNextRowForTable();
                        if (!IsReadedValid(readed))
                            continue;

                        // Первый заход - инициализируем схему
                        if (schemaRowCount == 0)
                        {
                            // When no upload template exists, the first valid row is the header.
                            // It becomes the schema and is then skipped as data. Otherwise the
                            // template gives the schema, and NotReadFirstString decides whether
                            // the first valid row is also skipped as a header.
                            bool notReadFirstString = this.NotReadFirstString || template == null;
                            var schema = CheckAndReturnTableSchema(template, template != null ? null : readed);
                            schemaColumnCount = schema.Length;
                            // Existing table contents are always overwritten for reference tables.
                            storageAccessProvider.BeginUploadTableArr(schema, uploadTableInfo.Name, overwriteExisting: true);
                            uploading = true;//Начали do{...}
                            if (notReadFirstString)
                            {
                                schemaRowCount++;
                                continue;
                            }
                        }


                        // Do{...}
                        if (!uploading)
                            break; // Аборт!

                        // Rows wider than the schema are cut to the schema's column count, so
                        // extra trailing cells never reach AddRowToUploadTableArr. Shorter rows
                        // are passed on as they are.
                        if (readed.Count > schemaColumnCount)
                        {
                            List<object> values = new List<object>(schemaColumnCount);
                            for (int i = 0; i < schemaColumnCount; ++i)
                            {
                                values.Add(readed[i]);
                            }
                            readed = values;
                        }
                        storageAccessProvider.AddRowToUploadTableArr(this.ConvertValues(readed));
                        schemaRowCount++;
                    }
                }
            }
            finally
            {
                // The reader is closed before the upload is ended, so the source file is released
                // even if ending the upload throws.
                this.DisposeExchanger();
                // EndUploadTableArr is called only if BeginUploadTableArr ran. A file with no
                // valid rows never starts an upload, so it must not end one.
                if (uploading)
                    storageAccessProvider.EndUploadTableArr();

                storageAccessProvider.UploadingTableBegining -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableBegining);
                storageAccessProvider.UploadingTableRowAdded -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdded);
                storageAccessProvider.UploadingTableRowAdding -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdding);
                storageAccessProvider.UploadingTableEnding -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableEnding);
            }
        }

        void connector_UploadingTableEnding(object sender, TableExchangeEventArgs e)
        {
            // Post-processing?
            if (uploadTableProcessor != null)
            {
                var _rows = e.Rows;
                if (_rows != null)
                {
                    // The rows are handed to OnPostTable by reference; the rows it leaves are the
                    // ones the provider stores.
                    uploadTableProcessor.OnPostTable(uploadTableInfo, ref _rows);
                    e.Rows = _rows;
                    e.Handled = true; // Handled
                }
            }
        }

        void connector_UploadingTableRowAdding(object sender, TableExchangeEventArgs e)
        {
            if (uploadTableProcessor != null)
            {
                // The processor supplies the row object for each added row. A null row is passed
                // on as it is.
                Row r = uploadTableProcessor.OnPreTableRow(uploadTableInfo);
                e.Row = r;
                e.Handled = true;// Handled
            }
        }

        void connector_UploadingTableRowAdded(object sender, TableExchangeEventArgs e)
        {
          // Post processing
            if (uploadTableProcessor != null)
            {
                Row r = e.Row;
                if (r != null)
                {
                    // The processor's return value decides whether the provider treats the row as
                    // handled; the row it leaves is the one the provider stores.
                    bool process = uploadTableProcessor.OnPostTableRow(uploadTableInfo, ref r);
                    e.Row = r;
                    e.Handled = process;
                }
                else
                    e.Handled = true;
            }
            else
                e.Handled = true;

          
        }

        void connector_UploadingTableBegining(object sender, TableExchangeEventArgs e)
        {
            if (uploadTableProcessor != null)
            {
                // The processor may supply initial rows for the table before the upload starts.
                var _rows = uploadTableProcessor.OnPreTable(uploadTableInfo);
                e.Rows = _rows;
                e.Handled = true;// Handled
            }
            
        }


        /// <summary>
        /// Получить имя файла для контейнеров
        /// </summary>
        /// <returns></returns>
        public string GetPalletsFileName()
        {
            // Получаем имя файла c контейнерами поочереде из списка.
            string[] list = palletsBookName.Split('|');
            string result = null;
            foreach (string fileNamePart in list)
            {
                // Pallet names are tried in the order they appear in palletsBookName, with the
                // first existing file winning. Unlike the cells and products lookups, this path is
                // built from uploadFolder directly.
                string str = Path.Combine(this.uploadFolder, fileNamePart + this.GetExtension());
                if (File.Exists(str))
                {
                    result = str;
                    break;
                }
            }
            return result;
        }

        #region Прочие выполнения

        /// <summary>
        /// Если нужно будем расширить
        /// </summary>
        /// <returns></returns>
        protected Alnotor.Warehouse.Environment GetEnvironment()
        {
            return storageAccessProvider.GetEnvironment();
        }

        /// <summary>
        /// Кастинг IStorageAccessProvider до типа T если это клиент ТСД, если T тип клиента ТСД
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        protected T CastExchangeProvider<T>() where T : class, Alnotor.Warehouse.IStorageAccessProvider
        {
            if (storageAccessProvider != null)
            {
                // This is a direct cast, so a provider of another type throws InvalidCastException
                // instead of returning null.
                return (T)storageAccessProvider;
            }
            return null;
        }

        /// <summary>
        /// Получить TableInfo по имени таблицы (например, для проверки есть ли таблица в карте)
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        protected DocumentTableInfo FindTableByName(string tableName)
        {
            DocumentTableInfoCollection coll = storageAccessProvider.GetTableInfos();
            if (coll != null)
                return coll.FindByName(tableName);
            return null;
        }

        /// <summary>
        /// Обратиться и получить коллекцию номенклатуры запросив коннектор
        /// </summary>
        /// <returns></returns>
        protected Alnotor.Warehouse.ProductCollection GetProducts()
        {
            return storageAccessProvider.GetProducts();
        }

        /// <summary>
        /// Обратиться и получить коллекцию типов документ запросив коннектор
        /// </summary>
        /// <returns></returns>
        protected DocumentTypeCollection GetDocumentTypes()
        {
            return storageAccessProvider.GetDocumentTypes();
        }

        /// <summary>
        /// Получить список имен документов из базы в формате выгрузки для ТСД
        /// </summary>
        /// <returns></returns>
        public string[] GetDocumentFilenames()
        {
            List<string> documentFiles = new List<string>();

            // Обработаем служебные файлы
            string cellsFileName = GetCellsFileName(this.uploadFolder);
            string palletsFileName = GetPalletsFileName();
            string productsFileName = GetProductsFileName();

            if (cellsFileName == null)
                cellsFileName = "";
            if (palletsFileName == null)
                palletsFileName = "";
            if (productsFileName == null)
                productsFileName = "";
            // Names are compared in lower case so that service files are excluded from the
            // document list whatever the case on disk. A missing file becomes "", which never
            // equals a real path.
            cellsFileName = cellsFileName.ToLower();
            palletsFileName = palletsFileName.ToLower();
            productsFileName = productsFileName.ToLower();

            // Ищем документы в папке.
            string[] files = Directory.GetFiles(this.uploadFolder, "*" + this.GetExtension());
            foreach (string pathFileName in files)
            {
                // Отбираем по типу
                if (pathFileName.EndsWith(this.GetExtension()))
                {
                    // Не братся в расчет номенклатуры и Ячейки
                    string pathFileNameLow = pathFileName.ToLower();
                    if (pathFileNameLow == cellsFileName || pathFileNameLow == palletsFileName || pathFileNameLow == productsFileName
                        || string.Compare(Path.GetFileName(pathFileName), Synchronizer.environmentFileName, true) == 0)
                        continue;

                    // Проверяем есть такой справочник, если есть, то исключаем.
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(pathFileName);
                    // Files named after a reference table are treated as tables, not documents.
                    var table = this.FindTableByName(fileNameWithoutExtension);
                    if (table == null)
                        documentFiles.Add(pathFileName);
                }
            }

            if (documentFiles.Count > 0)
            {
                return documentFiles.ToArray();
            }
            // Null is returned instead of an empty array when no documents are found.
            return null;
        }

        #endregion

        /// <summary>
        /// Получить имя файла для ячеек
        /// </summary>
        /// <returns></returns>
        public string GetCellsFileName()
        {
            // Получаем имя файла c ячейками поочереде из списка.
            string[] list = cellsBookName.Split('|');
            // Names in cellsBookName are tried in order, and the first existing file wins. The
            // Russian name takes precedence over "cells".
            string result = null;
            foreach (string fileNamePart in list)
            {
                string str = this.UploadFilename(fileNamePart);
                if (File.Exists(str))
                {
                    result = str;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Для определенной папки - иногда это нужно
        /// </summary>
        /// <param name="strFolder"></param>
        /// <returns></returns>
        public string GetCellsFileName(string strFolder)
        {
            // Получаем имя файла c ячейками поочереде из списка.
            string[] list = cellsBookName.Split('|');
            // This is the same lookup against a given folder instead of uploadFolder.
            string result = null;
            foreach (string fileNamePart in list)
            {
                string str = Path.Combine(strFolder, fileNamePart + this.GetExtension());
                if (File.Exists(str))
                {
                    result = str;
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Получить имя файла для номенклатуры
        /// </summary>
        /// <returns></returns>
        public string GetProductsFileName()
        {
            // Получаем имя файла c номенклатурой поочереде из списка.
            string[] list = productsBookName.Split('|');
            // Product file names are tried in order, and the first existing file wins.
            string result = null;
            foreach (string fileNamePart in list)
            {
                string str = this.UploadFilename(fileNamePart);
                if (File.Exists(str))
                {
                    result = str;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Получить имя файла для указанной таблицы
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GetTableFilename(string tableName)
        {
            return this.UploadFilename(tableName);
        } 

        /// <summary>
        /// Проверить и вернуть схему ячеек склада - заголовок сделать "как в шаблоне".
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        private string[] CheckAndReturnCellsSchema(List<string> fieldNames, IList headers)
        {
            bool readFromFile = false;

            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string str in ConvertValues(headers))
                    {
                        string value = null;
                        if (string.IsNullOrEmpty(str))
                        {
                            value = "{empty}";
                        }
                        else
                        {
                            value = ExchangeHelper.TrimBracesAndQuotes(str);
                        }
                        fieldNames.Add(value);
                    }
                    readFromFile = true;
                }
            }

            if (fieldNames != null)
            {
                if (!readFromFile)
                {
                    // The template may list fewer columns than the file has, but not more. For
                    // example, a 5-field template against a 4-column header throws.
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
// ReSharper disable NotResolvedInText
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
// ReSharper restore NotResolvedInText
                }
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    // Cells and products schemas map obsolete column names to current ones for
                    // both template and file headers. Table schemas only trim braces and quotes,
                    // and only for template names.
                    fieldNames[i] = CellsColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
                }
                return fieldNames.ToArray();
            }
// ReSharper disable NotResolvedInText
            throw new Exception("Схема не может быть пустой.");
// ReSharper restore NotResolvedInText
        }

        /// <summary>
        /// Преобразовать прочитанную строку в массив значений.
        /// </summary>
        /// <param name="array"></param>
        protected virtual object[] ConvertValues(IList array)
        {
            if (array != null)
            {
                object[] values = new object[array.Count];
                // The row is copied into a new array, so later changes to the returned values do
                // not touch the reader's list.
                array.CopyTo(values, 0);
                return values;
            }
            return null;
        }

        /// <summary>
        /// Загрузить ячейки в потоке.
        /// </summary>
        /// <param name="overwriteExisting"></param>
        public void ImportCellsAndUpload(bool overwriteExisting = true)
        {
            bool uploading = false;
            try
            {
                string fileName = GetCellsFileName();
                if (string.IsNullOrEmpty(fileName))
                    return;

                // Считываем шаблон с первой строки
                string templateFilename = Path.Combine(UploadTemplatesFolder, Path.GetFileName(fileName));
                List<string> template = LoadTemplateForCells(templateFilename);

                int i = 0;
                bool inited = this.InitReader(fileName);
                if (inited)
                {
                    while (!this.EndOfSource)
                    {
                        int useless;
                        // The first valid row sets up the cells schema, and the upload stays open
                        // until finally ends it.
                        IList readedRow = this.GeneralReadNextRow(out useless);
                        if (!IsReadedValid(readedRow))
                            continue;

                        // Первый заход - инициализируем схему
                        if (i == 0)
                        {
                            bool notReadFirstString = this.NotReadFirstString || template == null;
                            var schema = CheckAndReturnCellsSchema(template, template != null ? null : readedRow);
                            storageAccessProvider.BeginUploadCellsArr(schema, overwriteExisting);
                            uploading = true;
                            // The extra template == null check repeats what notReadFirstString
                            // already covers. The branch is taken exactly when notReadFirstString
                            // is true.
                            if (notReadFirstString || template == null)
                            {
                                i++;
                                continue;
                            }
                        }

                        // Do{...}
                        if (!uploading)
                            break; // Аборт!

                        // Each data row is passed whole with no trimming to the schema width,
                        // unlike table import.
                        storageAccessProvider.AddCellToUploadArr(this.ConvertValues(readedRow));
                        i++;
                    }
                }
            }
            finally
            {
                this.DisposeExchanger();
                if (uploading)
                    storageAccessProvider.EndUploadCellsArr();
            }
        }

        /// <summary>
        /// Проверить и вернуть схему номенклатуры - заголовок сделать "как в шаблоне".
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        private string[] CheckAndReturnProductsSchema(List<string> fieldNames, IList headers)
        {
            bool readFromFile = false;

            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string str in ConvertValues(headers))
                    {
                        string value = null;
                        if (string.IsNullOrEmpty(str))
                        {
                            value = "{empty}";
                        }
                        else
                        {
                            value = ExchangeHelper.TrimBracesAndQuotes(str);
                        }
                        fieldNames.Add(value);
                    }
                    readFromFile = true;
                }
            }

            if (fieldNames != null)
            {
                if (!readFromFile)
                {
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
// ReSharper disable NotResolvedInText
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
// ReSharper restore NotResolvedInText
                }
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    fieldNames[i] = ProductColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
                }
                return fieldNames.ToArray();
            }
// ReSharper disable NotResolvedInText
            throw new Exception("Схема не может быть пустой.");
// ReSharper restore NotResolvedInText
        }

        /// <summary>
        /// Прочитать, сформировать и вернуть правильный шаблон для конфигурации (2 и ниже не работает) - почетко по карте, если 1-й столбец - то каждая строка - карта столбца,
        /// если строка - то каждый столбец это колонка из карты, если была "шапка таблицы, она уже выбрана" и именно строки вывода таблицы ("один сущность - относится к другой  - один к одному").
        /// Убедиться что одна колонка может быть только для одной сущности, тут не делаем - валидация пользователем.
        /// Структура файла-шаблона, и должен быть порядок, и можно подключать конвертер исходя из типа его шаблона. 
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual List<string> LoadTemplateForTable(string filename)
        {
            int rowIndex;
            return GeneralLoadTemplate(filename, out rowIndex);
        }

        /// <summary>
        /// Шаблонизация для ячеек из файла (ОЧЕНЬ ВАЖНО DownloadTemplate и UploadTemplate не взаимозаменяемы и используются в своих случаях, могут нести одни и те же файлы и имена, но структура, порядок и общий смысл у них разный!)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual List<string> LoadTemplateForCells(string filename)
        {
            int rowIndex;
            return GeneralLoadTemplate(filename, out rowIndex);
        }

        /// <summary>
        /// Шаблонизация для номенклатуры из файла (ОЧЕНЬ ВАЖНО UploadTemplate и DownloadTemplate не взаимозаменяемы и используются в своих случаях, могут нести одни и те же файлы и имена, но структура, порядок и общий смысл у них разный!)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual List<string> LoadTemplateForProducts(string filename, out int rowIndex)
        {
            return GeneralLoadTemplate(filename, out rowIndex);
        }

        private List<string> GeneralLoadTemplate(string filename, out int rowIndex)
        {
            rowIndex = 0;
            try
            {
                if (string.IsNullOrEmpty(filename))
                    return null;

                if (!File.Exists(filename))
                    return null;

                if (InitReader(filename))
                {
                    while (!EndOfSource)
                    {
                        IList array = GeneralReadNextRow(out rowIndex);
                        if (array != null)
                        {
                            // Only the first non-null row of the template file is used as the
                            // column list. Later rows are ignored.
                            return ReadAndFormatTemplate(ConvertValues(array));

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("ConverterBase::GeneralLoadTemplate failed", ex);
            }
            finally
            {
                this.DisposeExchanger();
            }
            return null;
        }

        /// <summary>
        /// Импорт номенклатуры в потоке для выгрузки
        /// </summary>
        /// <param name="overwriteExisting"></param>
        public void ImportProductsAndUpload(bool overwriteExisting = true)
        {
            bool uploading = false;
            try
            {
                string fileName = GetProductsFileName();
                if (string.IsNullOrEmpty(fileName))
                    return;

                // Считываем шаблон с первой строки
                string templateFilename = Path.Combine(UploadTemplatesFolder, Path.GetFileName(fileName));
                // LoadTemplateForProducts reports the row index where the template header was
                // found. That many leading rows of the products file are skipped before reading
                // starts. For example, index 2 skips two raw rows.
                int modelRowIndex = 0;
                List<string> template = LoadTemplateForProducts(templateFilename, out modelRowIndex);

                // A negative index, such as the -1 the base GeneralReadNextRow reports, is treated
                // as no rows to skip.
                if (modelRowIndex < 0)
                    modelRowIndex = 0;
                int i = 0;
                bool inited = this.InitReader(fileName);
                if (inited)
                {
                    int currentRowIndex = 0;
                    while (!this.EndOfSource)
                    {
                        int realrowIndex;
                        if (currentRowIndex < modelRowIndex)
                        {
                            // Skipped rows are read without any validity check. Blank or '#' rows
                            // therefore still count toward modelRowIndex.
                            this.GeneralReadNextRow(out realrowIndex);
                            currentRowIndex++;
                            continue;
                        }
                        IList readedRow = this.GeneralReadNextRow(out realrowIndex);
                        if (!IsReadedValid(readedRow))
                            continue;

                        // Первый заход - инициализируем схему
                        if (i == 0)
                        {
                            bool notReadFirstString = this.NotReadFirstString || template == null;
                            var schema = CheckAndReturnProductsSchema(template, template != null ? null : readedRow);
                            // Products upload with the second argument always true. Overwriting is
                            // controlled by overwriteExisting.
                            storageAccessProvider.BeginUploadProductsArr(schema, true, overwriteExisting);
                            uploading = true;
                            if (notReadFirstString)
                            {
                                i++;
                                continue;
                            }
                        }

                        // Do{...}
                        if (!uploading)
                            break; // Аборт!

                        // Rows are passed whole to AddProductToUploadArr, and extra cells are not
                        // trimmed.
                        storageAccessProvider.AddProductToUploadArr(this.ConvertValues(readedRow));
                        i++;
                    }
                }
            }
            finally
            {
                this.DisposeExchanger();
                if (uploading)
                    storageAccessProvider.EndUploadProductsArr();
            }
        }

        /// <summary>
        /// Загрузить список используемых в работе контейнеров
        /// </summary>
        public void ImportPalletsAndUpload()
        {// пока тут только штрихкоды, но структура универсальна

            bool uploading = false;
            Alnotor.Warehouse.PalletCollection pallets = new Alnotor.Warehouse.PalletCollection();
            try
            {
                string fileName = GetPalletsFileName();
                if (string.IsNullOrEmpty(fileName))
                    return;

                // Считываем шаблон с первой строки
                string templateFilename = Path.Combine(UploadTemplatesFolder, Path.GetFileName(fileName));
                List<string> template = LoadTemplateForCells(templateFilename);
                bool inited = this.InitReader(fileName);
                if (!inited)
                    return;

// ReSharper disable once TooWideLocalVariableScope
                int columnIndexOfBarcode = -1;

                bool needParseHead = true;
                while (!this.EndOfSource)
                {
                    int useless;
                    IList readedRow = this.GeneralReadNextRow(out useless);
                    if (!IsReadedValid(readedRow))
                        continue;

                    // Первый заход - инициализируем схему
                    if (needParseHead)
                    {
                        bool notReadFirstString = this.NotReadFirstString || template == null;
                        // Pallets reuse the cells template loader and the cells schema
                        // translation. The Barcode column is then looked up by its name in the
                        // translated schema.
                        var header = CheckAndReturnCellsSchema(template, template != null ? null : readedRow);
                        uploading = true;
                        if (template == null)
                        {
                            template = new List<string>(header);
                        }
                        // If no Barcode column exists, the index stays -1 and every row is
                        // ignored. SetPallets is still called in finally with an empty collection
                        // once the header has been seen.
                        columnIndexOfBarcode = template.IndexOf("Barcode");
                        // When the template is null it is rebuilt from the header just above, so
                        // that part of the condition is never true at this point. Only
                        // notReadFirstString decides whether the row is skipped.
                        if (notReadFirstString || template == null)
                        {
                            needParseHead = false;
                            continue;
                        }
                    }

                    if (columnIndexOfBarcode >= 0 && readedRow.Count > columnIndexOfBarcode)
                    {
                        object[] convertedValue = this.ConvertValues(readedRow);
                        string barcode = (convertedValue[columnIndexOfBarcode] as string);
                        if (barcode != null)
                        {
                            // All spaces are removed from the barcode, so a cell holding only
                            // spaces adds no pallet.
                            barcode = barcode.Replace(" ", "");
                            if (!string.IsNullOrEmpty(barcode))
                            {
                                Pallet p = new Pallet();
                                p.Barcode = barcode;
                                pallets.Add(p);
                            }
                        }
                    }
                }
            }
            finally
            {
                this.DisposeExchanger();
                // Pallets are written only after a header row was reached. A file with no valid
                // rows leaves the stored pallets untouched.
                if (uploading)
                    storageAccessProvider.SetPallets(pallets);
            }
        }

        #endregion

        #region Methods, working with documents

        // Импорт/Экспорт документов


        #region Конвертация типов документов

        /// <summary>
        /// Обновить карту документов в каком-то специальном формате, если есть такие у конвертера
        /// </summary>
        public virtual void BeginConvertDocumentsDownload()
        {
        }
        /// <summary>
        /// Завершить обновление карты документов в каком-то специальном формате, если есть такие у конвертера
        /// </summary>
        public virtual void EndConvertDocumentsDownload()
        {
        }

        #endregion

        #region Конвертация документов

        /// <summary>
        /// Конвертировать выгрузку из ТСД документа в документ в фаилы и залить его в базу
        /// </summary>
        /// <param name="doc"></param>
        public virtual void ConvertDocumentDownload(Document doc)
        {
        }

        /// <summary>
        /// Конвертировать выгрузку из ТСД документов в документы в файлы и залить их в базу (несколько документов в файле)
        /// </summary>
        /// <param name="sourceName"></param>
        public void ImportDocumentAndUpload(string sourceName)
        {
            ImportDocument(sourceName);
        }

        /// <summary>
        /// Если не будет имплементации в любом конвертуемом формате, будет работать по штатной схеме, иначе будет подхватываться такая процедура, главное, чтоб все поля совпадали
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        protected virtual Document ConvertDocumentForUpload(string file, DocumentType docType)
        {
            return null;
        }

        /// <summary>
        /// Конвертировать выгрузку из ТСД документов в документы в файлы и залить их в базу (несколько документов в файле)
        /// </summary>
        /// <param name="file"></param>
        protected virtual void ImportDocument(string file)
        {
            if (!File.Exists(file))
                return;

            try
            {
                // Определяем тип документа, если не найдем его - то генерим сообщение со списком файлов, которые дополнительно можно было бы отработать.
                string fileName = Path.GetFileNameWithoutExtension(file);
                DocumentType docType = null;

                DocumentTypeCollection docTypeCollection = this.GetDocumentTypes();
                if (docTypeCollection != null)
                {
                    foreach (DocumentType dt in docTypeCollection)
                    {
                        // The type is matched by substring on either name or alias, ignoring case,
                        // and the first match in collection order wins. A file "Order_2" matches a
                        // type named "Order". A type without an alias is matched by its name alone.
                        if (fileName.ToLower().Contains(dt.Name.ToLower()) || (!string.IsNullOrEmpty(dt.Alias) && fileName.ToLower().Contains(dt.Alias.ToLower())))
                        {
                            docType = dt;
                            break;
                        }
                    }
                }

                if (docType == null)
                {
                    string errMes = string.Format("Не найден тип документа для файла '{0}'", fileName);
                    throw new Exception(errMes);
                }

                // Получаем шаблон документа для такого типа, если его нет пробуем шаблонизировать файл и начинем обрабатывать файл документа
                string templateFilename = Path.Combine(UploadTemplatesFolder, docType.Name + this.GetExtension());
                if (!File.Exists(templateFilename))
                    templateFilename = Path.Combine(UploadTemplatesFolder, "Документ" + this.GetExtension());
                if (!File.Exists(templateFilename))
                    templateFilename = Path.Combine(UploadTemplatesFolder, "Document" + this.GetExtension());

                DocumentTemplateInfo template = this.LoadDocTemplate(templateFilename);
                // Если нет файла шаблона - то создаем пустой шаблон
                if (template == null)
                    template = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(templateFilename));

                Document doc = null;
                // Пробуем получить документ
                IDocumentImportProcessor processor = this.GetDocImporter(docType);
                if (processor != null)
                {
                    // A false result from OnPreImport abandons the file, and nothing is uploaded.
                    if (!processor.OnPreImport(storageAccessProvider, docType))
                        return;
                    if (processor.IsImportFullDocument)
                    {
                        doc = processor.ImportDocFull(docType, fileName, this.uploadFolder, this.UploadTemplatesFolder);
                    }
                }
                // Import tries three sources in turn: the processor's full-document import,
                // ConvertDocumentForUpload, and then template-driven reading.
                if (doc == null)
                    doc = this.ConvertDocumentForUpload(file, docType);
                if (doc == null)
                {
                    doc = new Document();
                    doc.CreateDate = DateTime.Now;
                    doc.DocumentTypeName = docType.Name;
                    doc.Appointment = string.Empty;
                    if (InitReader(file))
                    {
                        this.ReadSourceDocument(docType, processor, template, ref doc);
                        // OnPostImport runs only on the template-driven path, not when the
                        // processor or ConvertDocumentForUpload built the document.
                        if (processor != null)
                            processor.OnPostImport(docType, doc);
                    }
                    else
                        throw new Exception(string.Format("Не удалось открыть файл документа '{0}'", file));
                }

                if (doc == null)
                    return;

                doc.DocumentTypeName = docType.Name;
                if (string.IsNullOrEmpty(doc.WarehouseId))
                {
                    WarehouseCollection col = this.storageAccessProvider.GetWarehouses();
                    if (col != null)
                    {
                        // A missing warehouse is filled in only when exactly one warehouse exists.
                        // With several it throws, and with a null collection it stays empty.
                        if (col.Count == 1)
                            doc.WarehouseId = col[0].Id;
                        else
                            throw new Exception("В загружаемых данных отсутствует идентификатор склада при наличии нескольких складов в конфигурации. Требуется указать конкретный склад.");
                    }
                }
                // Missing Id and Name are filled with a new GUID and the file name, so every
                // uploaded document has both.
                if (string.IsNullOrEmpty(doc.Id))
                    doc.Id = Guid.NewGuid().ToString();
                if (string.IsNullOrEmpty(doc.Name))
                    doc.Name = fileName;
                this.storageAccessProvider.UploadDocument(doc);
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this method.
                throw ex;
            }
            finally
            {
                this.DisposeExchanger();
            }
        }

        /// <summary>
        /// Получить по имени файла объект документа (для выгрузки в ТСД)
        /// </summary>
        /// <param name="docType"></param>
        /// <returns></returns>
        protected virtual IDocumentExportProcessor GetDocExporter(DocumentType docType)
        {
            IDocumentExportProcessor docExporter = null;
            // Exporters are cached per type name, including null ones. Scripts are loaded once
            // from DownloadTemplatesFolder\<type>.cs.
            if (!DocumentExporters.TryGetValue(docType.Name, out docExporter))
            {
                string pathFileName = Path.Combine(DownloadTemplatesFolder, docType.Name + ".cs");
                docExporter = GetDocExporter(pathFileName);
                DocumentExporters.Add(docType.Name, docExporter);
            }
            return docExporter;
        }

        /// <summary>
        /// Получить по имени файла объект документа (для загрузки в ТСД)
        /// </summary>
        /// <param name="docType"></param>
        /// <returns></returns>
        protected IDocumentImportProcessor GetDocImporter(DocumentType docType)
        {
            IDocumentImportProcessor docImporter = null;
            if (!DocumentImporters.TryGetValue(docType.Name, out docImporter))
            {
                // Importer scripts come from the upload templates folder, while exporter scripts
                // come from the download templates folder.
                string pathFileName = Path.Combine(UploadTemplatesFolder, docType.Name + ".cs");
                docImporter = GetDocImporter(pathFileName);
                DocumentImporters.Add(docType.Name, docImporter);
            }
            return docImporter;
        }

        /// <summary>
        /// Прочитать исходный документ для загрузки документа в базу
        /// </summary>
        /// <param name="docType"></param>
        /// <param name="doc"></param>
        protected abstract void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc);

        #endregion

        #endregion

        /// <summary>
        /// Утсановить родительский провайдер подключения для чтения содержимого текста
        /// </summary>
        /// <returns></returns>
        protected abstract IDataProvider CreateExchanger();

        #region Реализация интерфейса IDataConverter

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed because Dispose(true) has already done all the clearing
            // the finalizer would do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only table processors are cleared. The document exporter and importer caches stay alive,
        /// and so does any open exchanger.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            // After Dispose the provider is null, so any further import or export throws
            // NullReferenceException.
            this.storageAccessProvider = null;
            if (this.tableProcessors != null)
            {
                this.tableProcessors.Clear();
                this.tableProcessors = null;
            }
        }

        private ITableProcessor GetTableProcessor(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<ITableProcessor>(strFileName, _listExcludeAssemblies);
        }
        /// <summary>
        /// Получить класс процессора документа
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        protected IDocumentExportProcessor GetDocExporter(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<IDocumentExportProcessor>(strFileName, _listExcludeAssemblies);
        }
        /// <summary>
        /// Получить класс процессора документа
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        protected IDocumentImportProcessor GetDocImporter(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<IDocumentImportProcessor>(strFileName, _listExcludeAssemblies);
        }


        #endregion
    }
}
