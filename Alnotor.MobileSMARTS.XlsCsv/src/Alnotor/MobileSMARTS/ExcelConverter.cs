/*
 * Fills spreadsheet templates with warehouse document data through NPOI, and reads sheet rows back
 * into new documents. For export, ExportDocument picks a converter: a compiled per-type one if a
 * script file exists, otherwise this instance. The converter copies the template workbook, renames
 * its first sheet and runs FillWorksheet on it. FillWorksheet reads markers in column 0 and
 * gathers each page's header, template and footer rows into a SheetPage, which keeps snapshots
 * with formulas stored as R[..]C[..] text. It then writes those rows once per item and per chunk,
 * re-anchoring formulas with ToAbsolute and widening ranges with AdjustFormulas.
 * Session.ActiveSession carries the shared state: Document, Item, PageItems and PAGE_NUMBER must
 * be set before template text in a cell is evaluated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using ExcelFormulaParser;
using Alnotor.Data;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Shared base for format-specific converters. GetExtension supplies the extension used in
    /// every template, script and output path. Subclasses implement AdjustRowBreaks.
    /// </summary>
    public abstract class ExcelConverter : ConverterBase, IXlsDocumentConverter
    {
        /// <summary>
        /// Implemented by subclasses. AdjustCells calls it right after AdjustFormulas with the same
        /// start row and count. That happens once rows from nIndex have been shifted down (first
        /// chunk) or written as copies (later chunks, with a negative count).
        /// </summary>
        protected abstract void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount);

        private const int COUNT_PARTIAL = 100;

        /// <summary>
        /// One group of page rows: the item template row, the header rows collected above it and
        /// the footer rows collected below it. SheetPage keeps two of these, one holding rows of
        /// the report sheet and one holding their snapshots in the scratch sheet.
        /// </summary>
        protected class TEMPLATE
        {
            public IRow Row;

            public IList<IRow> Header
            {
                get { return _listHeader; }
            }

            public IList<IRow> Footer
            {
                get { return _listFooter; }
            }

            /// <summary>
            /// Gives 0 when there are no header rows, so 0 is also returned for a header that
            /// really starts at row 0.
            /// </summary>
            public int HeaderFirst
            {
                get
                {
                    if (Header.Count == 0) return 0;
                    return Header[0].RowNum;
                }
            }

            /// <summary>
            /// One past the last header row when the header rows are contiguous. For example, rows
            /// 4 and 5 give 4 + 2 = 6, and an empty header gives 0.
            /// </summary>
            public int HeaderLast
            {
                get { return HeaderFirst + Header.Count; }
            }

            /// <summary>
            /// -1 means no template row has been set yet. FillWorksheet starts writing items at
            /// this row.
            /// </summary>
            public int RowIndex
            {
                get
                {
                    if (Row == null) return -1;
                    return Row.RowNum;
                }
            }

            public int FooterFirst
            {
                get
                {
                    if (Footer.Count == 0) return 0;
                    return Footer[0].RowNum;
                }
            }

            /// <summary>
            /// Same arithmetic as HeaderLast: footer rows 14 and 15 give 14 + 2 = 16.
            /// </summary>
            public int FooterLast
            {
                get { return FooterFirst + Footer.Count; }
            }

            private List<IRow> _listHeader = new List<IRow>();
            private List<IRow> _listFooter = new List<IRow>();
        }

        /// <summary>
        /// One marked page of the report. Constructing it adds a scratch sheet to the workbook.
        /// Each header, template and footer row handed in is copied there in arrival order, with
        /// its formulas turned into relative R[..]C[..] text. Later chunks are cloned from these
        /// snapshots, which stay untouched while the report sheet is shifted and filled. Dispose
        /// removes the scratch sheet; until then it is part of the workbook and would be written
        /// with it.
        /// </summary>
        protected class SheetPage : IDisposable
        {
            private ISheet _sheet;

            private TEMPLATE _original = new TEMPLATE();
            private TEMPLATE _copy = new TEMPLATE();
            /// <summary>
            /// Items of the template expression, split into chunks. Each chunk becomes one block of
            /// header, item rows and footer in the output.
            /// </summary>
            private List<ArrayList> _collection = new List<ArrayList>();

            public TEMPLATE Original
            {
                get { return _original; }
            }

            public TEMPLATE Copy
            {
                get { return _copy; }
            }

            public List<ArrayList> Collection
            {
                get { return _collection; }
            }

            /// <summary>
            /// Next free row in the scratch sheet. Every private CopyRow call takes one row, so
            /// scratch rows follow the order in which headers, the template and footers were added.
            /// </summary>
            private int _nCopyIndex;

            public SheetPage(IWorkbook workbook)
            {
                // The scratch sheet belongs to the same workbook as the report, so rows copied to
                // and from it refer to the same workbook styles.
                _sheet = workbook.CreateSheet();
            }

            public void Dispose()
            {
                // The guard makes a second call do nothing. The sheet index is looked up at
                // removal time because removing another page's scratch sheet earlier can change
                // it.
                if (_sheet != null)
                {
                    var book = _sheet.Workbook;
                    book.RemoveSheetAt(book.GetSheetIndex(_sheet));
                    _sheet = null;
                }
            }

            /// <summary>
            /// The original row reference is filled in place on the first chunk. The snapshot is
            /// what later chunks clone.
            /// </summary>
            public void AddHeader(IRow row)
            {
                Original.Header.Add(row);
                row = CopyRow(row);
                Copy.Header.Add(row);
            }

            /// <summary>
            /// The marker text names an enumerable value plus an optional chunk size after a colon.
            /// For example, "{Rows:3}" evaluates "{Rows}" and starts a new chunk every 3 items.
            /// Without a colon, or with a size that does not parse, the size is int.MaxValue, so
            /// all items fall into one chunk.
            /// </summary>
            public void SetTemplate(IRow row, string strTemplate)
            {
                Original.Row = row;
                Copy.Row = CopyRow(row);
                // A second template marker on the same page replaces the chunks built for the
                // previous one.
                Collection.Clear();
                strTemplate = strTemplate.Trim();
                int nPosition = strTemplate.IndexOf(':');
                int nInterval;
                if (nPosition == -1)
                {
                    nInterval = int.MaxValue;
                }
                else
                {
                    // The length drops the closing brace. For "{Rows:3}" the length is 9 and the
                    // colon is at 6, so Substring(7, 1) gives "3" and the expression becomes
                    // "{Rows" + "}".
                    var strCount = strTemplate.Substring(nPosition + 1, strTemplate.Length - nPosition - 2);
                    if (!int.TryParse(strCount, out nInterval))
                    {
                        nInterval = int.MaxValue;
                    }
                    strTemplate = strTemplate.Substring(0, nPosition) + "}";
                }
                // A null or non-enumerable result leaves Collection empty, so FillWorksheet's
                // chunk loop for this page does not run.
                IEnumerable collection = Session.ActiveSession.FindTemplateValue(strTemplate) as IEnumerable;
                if (collection == null) return;
                ArrayList current = null;
                // With no header rows the chunk size is ignored: "{Rows:3}" with 7 items gives a
                // single chunk of 7.
                if (Original.Header.Count == 0)
                {
                    current = new ArrayList();
                    Collection.Add(current);
                    foreach (var item in collection)
                    {
                        current.Add(item);
                    }
                    return;
                }
                var nCount = 0;
                foreach (var item in collection)
                {
                    // A chunk starts whenever the running count is a multiple of the size. With a
                    // size of 3 and 7 items, items 0, 3 and 6 start chunks, giving sizes 3, 3 and
                    // 1.
                    if (nCount++ % nInterval == 0)
                    {
                        current = new ArrayList();
                        Collection.Add(current);
                    }
                    current.Add(item);
                }
            }

            public void AddFooter(IRow row)
            {
                Original.Footer.Add(row);
                row = CopyRow(row);
                Copy.Footer.Add(row);
            }

            /// <summary>
            /// Reads from the scratch sheet at srcRow.RowNum, so srcRow must be one of Copy's rows.
            /// A null source only creates an empty row at nDstRow on the destination sheet.
            /// </summary>
            public IRow CopyRow(IRow srcRow, ISheet dstSheet, int nDstRow)
            {
                if (srcRow == null)
                {
                    return dstSheet.CreateRow(nDstRow);
                }
                return SheetUtil.CopyRow(_sheet, srcRow.RowNum, dstSheet, nDstRow);
            }

            /// <summary>
            /// After Dispose the row itself is returned unchanged. A row missing from the sheet
            /// still takes a scratch slot, which keeps HeaderLength and FooterLength equal to the
            /// number of collected rows. Formulas are made relative to the source row's own number.
            /// For example, a cell in column D at row index 12 reading D11 (index 10) is stored as
            /// R[-2]C[0]:R[-2]C[0].
            /// </summary>
            private IRow CopyRow(IRow row)
            {
                if (_sheet == null) return row;
                if (row == null)
                {
                    return _sheet.CreateRow(_nCopyIndex++);
                }
                var newRow = SheetUtil.CopyRow(row.Sheet, row.RowNum, _sheet, _nCopyIndex++);
                return ToRelative(newRow, row.RowNum);
            }

            /// <summary>
            /// Counts snapshot rows, including blank rows created for rows that did not exist in
            /// the sheet.
            /// </summary>
            public int HeaderLength
            {
                get { return Copy.Header.Count; }
            }

            public int FooterLength
            {
                get { return Copy.Footer.Count; }
            }
        }

        public ExcelConverter()
            : this(null)
        {
        }

        /// <summary>
        /// Runs once, before the type is first used. It sets the default XML serialization reader
        /// to work under the system temp folder.
        /// </summary>
        static ExcelConverter()
        {
            Alnotor.DataCollection.DataAccess.SerializationContext.DefaultReader = new Alnotor.DataCollection.Xml.XmlSerializationReader(Path.GetTempPath());
        }

        /// <summary>
        /// Compiled per-type converters keyed by DocumentTypeName. Only converters actually built
        /// from a script are stored, so a type without a script is looked up again on every export.
        /// </summary>
        protected Dictionary<string, IXlsDocumentConverter> _dictDocConverters = new Dictionary<string, IXlsDocumentConverter>();

        public ExcelConverter(Alnotor.Warehouse.IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        /// <summary>
        /// Builds a converter from a C# source file. Returns null when the file is missing or
        /// empty, when no assembly is produced, or when nothing in it implements
        /// IXlsDocumentConverter.
        /// </summary>
        protected IXlsDocumentConverter GetDocumentConverter(string strFileName)
        {
            try
            {
                if (!File.Exists(strFileName))
                {
                    return null;
                }
                string strContent = null;
                using (StreamReader reader = new StreamReader(strFileName))
                {
                    strContent = reader.ReadToEnd();
                }
                if (string.IsNullOrEmpty(strContent))
                {
                    return null;
                }
                // The file text is handed to ExchangeHelper.BuildAssembly along with the exclusion
                // list.
                var assembly = ExchangeHelper.BuildAssembly(strContent, _listExcludeAssemblies);
                if (assembly == null)
                {
                    return null;
                }
                var inter = typeof (IXlsDocumentConverter);
                // The first matching type wins. Activator.CreateInstance needs a parameterless
                // constructor.
                foreach (var type in assembly.GetTypes())
                {
                    if (inter.IsAssignableFrom(type))
                    {
                        return Activator.CreateInstance(type) as IXlsDocumentConverter;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including building or constructing the type, is logged and turned
                // into null, so ExportDocument falls back to this instance.
                Log.Write("XlsxConverter::GetXlsxDocumentConverter failed", e);
            }
            return null;
        }

        public void ConvertDocument(string downloadConvertFolder, string downloadTemplatesFolder, Alnotor.Warehouse.Document doc)
        {
            // The template is chosen by document type name plus extension, with "Документ" plus
            // extension as the fallback. If neither file exists, an exception is thrown naming the
            // fallback path.
            string templatePath = Path.Combine(downloadTemplatesFolder, doc.DocumentTypeName + GetExtension());
            if (!File.Exists(templatePath))
            {
                templatePath = Path.Combine(downloadTemplatesFolder, "Документ" + GetExtension());
                if (!File.Exists(templatePath))
                {
                    throw new Exception(string.Format("Файл шаблона не найден по пути '{0}'", templatePath));
                }
            }

            string docName = GetDocumentName(doc);
            ConvertDocument(templatePath, doc, docName);
        }

        public IWorkbook GetWorkbook(string strFileName)
        {
            // Read through a stream that is closed at once: the file stays free to be written over.
            using (var stream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return WorkbookFactory.Create(stream);
            }
        }

        public void ConvertDocument(string strTemplateFileName, Alnotor.Warehouse.Document doc, string strDocumentName)
        {
            // The output goes to downloadFolder under the given document name, and any existing
            // file there is overwritten by the template copy.
            var strTargetPath = Path.Combine(downloadFolder, strDocumentName + GetExtension());
            
            // Создадим книгу как копию шаблона.
            File.Copy(strTemplateFileName, strTargetPath, true);
            // The workbook is opened from the copy, not the template, and the same path is written
            // back at the end.
            var workBook = GetWorkbook(strTargetPath);
            if (workBook == null)
            {
                throw new Exception(string.Format("Не найдена книга '{0}'", strTargetPath));
            }
            
            // Colons are not allowed in sheet names, hence the dots in the time. The date part
            // plus its space takes 18 characters, so type names of up to 13 characters survive the
            // 31-character limit whole.
            var sheetName = string.Format("{0} {1}", doc.DocumentTypeName, doc.CreateDate.ToString("dd.MM.yy HH.mm.ss"));
            if (sheetName.Length > 31)
            {
                sheetName = sheetName.Substring(0, 31);
            }
            // Only the first sheet is renamed and filled. Other sheets of the template pass
            // through unchanged.
            ISheet sheet = workBook.GetSheetAt(0);
            if (sheet == null)
            {
                throw new Exception("Нет листов в книге");
            }
            workBook.SetSheetName(0, sheetName);
            
            // Заполнить лист.
            FillWorksheet(doc, sheet);
            
            // Сохранить книгу.
            using (var fs = new FileStream(strTargetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // The writer stream was opened with FileMode.Create, which empties the copied
                // template file before the filled workbook is written into it.
                workBook.Write(fs);
            }
        }
        
        /// <summary>
        /// A read row counts as valid only if at least one cell holds text. For example, [numeric
        /// cell, null] gives false, as does a null or empty list.
        /// </summary>
        protected override bool IsReadedValid(IList array)
        {
            if (array == null || array.Count == 0) return false;
            var bNull = true;
            foreach (ICell cell in array)
            {
                if (cell != null && cell.CellType == CellType.String)
                {
                    bNull = false;
                }
            }
            return !bNull;
        }

        /// <summary>
        /// Finds the first row, from nCurrentRow down, whose text cells name at least one known
        /// item field. It returns a map from column index to an "{Item.Name}" expression and leaves
        /// nCurrentRow on the row after that heading row. If no row qualifies, the map is empty and
        /// nCurrentRow ends at LastRowNum + 2.
        /// </summary>
        private IDictionary<int, string> ReadTemplate(ISheet sheet, ref int nCurrentRow)
        {
            Dictionary<int, string> dictTemplate = new Dictionary<int, string>();
            while (nCurrentRow <= sheet.LastRowNum)
            {
                IRow row = sheet.GetRow(nCurrentRow);
                if (row != null)
                {
                    for (var nCol = row.FirstCellNum; nCol < row.LastCellNum; nCol++)
                    {
                        ICell cell = row.GetCell(nCol);
                        if (cell != null && cell.CellType == CellType.String && !string.IsNullOrEmpty(cell.StringCellValue))
                        {
                            string name = cell.StringCellValue.Trim();
                            bool bEndItem = false;
                            bool bFound;
                            // The prefix is matched case-insensitively. The text after it is used
                            // as the field name without translation, and no further columns of the
                            // row are read after it.
                            if (name.ToLower().StartsWith("конец:"))
                            {
                                name = name.Substring(6);
                                bEndItem = true;
                            }
                            else if (name.ToLower().StartsWith("finish:"))
                            {
                                name = name.Substring(7);
                                bEndItem = true;
                            }
                            else
                            {
                                // Other names go through DocumentNames.TranslateObsoleteName, and
                                // names it does not recognise are skipped, so ordinary caption
                                // text in the row is ignored.
                                name = DocumentNames.TranslateObsoleteName(name, out bFound);
                                if (!bFound)
                                {
                                    continue;
                                }
                            }
                            // For example, a translated name Code gives "{Item.Code}". Each column
                            // is visited once, so Add never meets a duplicate key.
                            string strTemplate = string.Format("{{Item.{0}}}", name);
                            dictTemplate.Add(cell.ColumnIndex, strTemplate);
                            if (bEndItem)
                            {
                                break;
                            }
                        }
                    }
                    // Stops at the first row that gave any column; later rows are left for data
                    // reading.
                    if (dictTemplate.Count > 0) break;
                }
                nCurrentRow++;
            }
            nCurrentRow++;
            return dictTemplate;
        }

        /// <summary>
        /// Builds a new document from the first sheet of an uploaded workbook. Column headings come
        /// from the upload template for the document type when that file exists and opens,
        /// otherwise from the data sheet itself.
        /// </summary>
        protected override Alnotor.Warehouse.Document ConvertDocumentForUpload(string file, Alnotor.Warehouse.DocumentType docType)
        {
            // Открыть книгу с данными.
            var workBook = GetWorkbook(file);
            if (workBook == null)
            {
                throw new Exception(string.Format("Не удалось открыть файл '{0}'", file));
            }
            ISheet sheet = workBook.GetSheetAt(0);
            if (sheet == null)
            {
                throw new Exception("В книге нет листов");
            }
            var sheetTemplate = sheet;
            var templatePath = Path.Combine(UploadTemplatesFolder, docType.Name + GetExtension());
            if (File.Exists(templatePath))
            {
                var workTemlate = GetWorkbook(templatePath);
                if (workTemlate == null)
                {
                    Log.Write(string.Format("Не удалось загрузить файл шаблона '{0}'.", templatePath));
                }
                else
                {
                    sheetTemplate = workTemlate.GetSheetAt(0);
                }
            }

            // The heading row is searched for in the template sheet, but the returned row position
            // is then used in the data sheet. Both sheets must therefore place the heading row at
            // the same index.
            var nCurrentRow = sheet.FirstRowNum;
            var template = ReadTemplate(sheetTemplate, ref nCurrentRow);
            var doc = new Alnotor.Warehouse.Document();
            // Template expressions such as "{Item.Code}" write into the session's Document and
            // Item. Both are registered before any SetTemplateValue call.
            Session.ActiveSession.SetWithoutEvent("Document", doc);
            
            for (; nCurrentRow <= sheet.LastRowNum; nCurrentRow++)
            {
                IRow row = sheet.GetRow(nCurrentRow);
                if (row != null)
                {
                    var item = new Alnotor.Warehouse.DocumentItem();
                    // A fresh item per row is registered as Item, so every SetTemplateValue below
                    // writes into this row's item.
                    Session.ActiveSession.SetWithoutEvent("Item", item);
                    foreach (var pair in template)
                    {
                        ICell cell = row.GetCell(pair.Key);
                        if (cell != null)
                        {
                            // Text is trimmed and numbers are passed as double. Blank, boolean,
                            // formula and error cells leave the field unset.
                            switch (cell.CellType)
                            {
                                case CellType.String:
                                    Session.ActiveSession.SetTemplateValue(pair.Value, cell.StringCellValue.Trim());
                                    break;
                                case CellType.Numeric:
                                    Session.ActiveSession.SetTemplateValue(pair.Value, cell.NumericCellValue);
                                    break;
                                default:
                                    // no adding column.
                                    break;
                            }
                        }
                    }
                    // Rows that did not set ProductId are dropped. When the packing is missing and
                    // the product resolves, the product's base packing is used.
                    if (!string.IsNullOrEmpty(item.ProductId))
                    {
                        if (string.IsNullOrEmpty(item.PackingId) && item.Product != null)
                        {
                            item.PackingId = item.Product.BasePackingId;
                        }
                        doc.DeclaredItems.Add(item);
                    }
                }
            }
            return doc;
        }

        /// <summary>
        /// Write-only. ExportDocument sets it on the chosen converter when the storage provider is
        /// COM based.
        /// </summary>
        public Alnotor.Warehouse.StorageConnector Connector
        {
            set { _connector = value; }
        }

        private Alnotor.Warehouse.StorageConnector _connector;
        
        /// <summary>
        /// Looks for a converter script in the download templates folder, named by type, extension
        /// without its dot, and "Converter.cs". For example, type Order with ".xls" gives
        /// "OrderxlsConverter.cs", with "ДокументxlsConverter.cs" as the fallback. Returns null
        /// when neither file exists.
        /// </summary>
        protected virtual IXlsDocumentConverter GetDocumentConverter(Alnotor.Warehouse.Document doc)
        {
            var strExtension = GetExtension();
            strExtension = strExtension.Substring(1);
            var strExportConverter = string.Format("{0}{1}Converter.cs", doc.DocumentTypeName, strExtension);
            var strExportPath = Path.Combine(DownloadTemplatesFolder, strExportConverter);
            if (!File.Exists(strExportPath))
            {
                strExportConverter = string.Format("Документ{0}Converter.cs", strExtension);
                strExportPath = Path.Combine(DownloadTemplatesFolder, strExportConverter);
                if (!File.Exists(strExportPath))
                {
                    return null;
                }
            }
            
            return GetDocumentConverter(strExportPath);
            
        }

        /// <summary>
        /// Exports one document with the per-type converter if one can be built, otherwise with
        /// this instance. Errors are logged and thrown again.
        /// </summary>
        public override void ExportDocument(Alnotor.Warehouse.Document doc)
        {
            try
            {
                IXlsDocumentConverter converter;
                // A cached converter is reused as is. A new one is compiled only when none is
                // cached.
                if (!_dictDocConverters.TryGetValue(doc.DocumentTypeName, out converter))
                {
                    converter = GetDocumentConverter(doc);
                    if (converter == null)
                    {
                        // This fallback is not cached, so the script lookup repeats on each export
                        // of this type.
                        converter = this as IXlsDocumentConverter;
                    }
                    else
                    {
                        _dictDocConverters.Add(doc.DocumentTypeName, converter);
                    }
                }
                // The connector is passed on only when the provider is COM based. Otherwise the
                // converter's connector stays as it was.
                if (storageAccessProvider != null)
                {
                    var comProvider = storageAccessProvider as Alnotor.Warehouse.ComBasedStorageAccessProvider;
                    if (comProvider != null)
                    {
                        converter.Connector = comProvider.Connector;
                    }
                }
                // The per-type converter receives downloadFolder and DownloadTemplatesFolder and
                // runs its own ConvertDocument.
                converter.ConvertDocument(downloadFolder, DownloadTemplatesFolder, doc);
            }
            catch (Exception e)
            {
                Log.Write("XlsxConverter::ExportDocument failed", e);
                throw e;
            }
        }

        #region Excel

        /// <summary>
        /// Return { PAGE_BEGIN, PAGE_END, Item:X }.
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private string GetValue(IRow row)
        {
            // Only column 0 is read. The result is null for a missing row, a missing cell, a
            // non-text cell or empty text.
            if (row == null) return null;
            var cell = row.GetCell(0);
            if (cell == null) return null;
            if (cell.CellType != CellType.String) return null;
            if (string.IsNullOrEmpty(cell.StringCellValue)) return null;
            return cell.StringCellValue;
        }

        /// <summary>
        /// Return count template items.
        /// </summary>
        /// <param name="strTemplate"></param>
        /// <returns></returns>
        private List<ArrayList> GetTemplate(string strTemplate)
        {
            // Same chunking as SetTemplate, except that a marker without a colon gives an empty
            // list rather than one chunk with every item.
            var list = new List<ArrayList>();
            strTemplate = strTemplate.Trim();
            var nPosition = strTemplate.IndexOf(':');
            if (nPosition == -1)
            {
                return list;
            }
            var strCount = strTemplate.Substring(nPosition+1, strTemplate.Length - nPosition - 2);
            int nInterval;
            if (!int.TryParse(strCount, out nInterval))
            {
                nInterval = int.MaxValue;
            }
            strTemplate = strTemplate.Substring(0, nPosition) + "}";
            IEnumerable collection = Session.ActiveSession.FindTemplateValue(strTemplate) as IEnumerable;
            if (collection == null) return list;
            int nCount = 0;
            ArrayList current = null;
            foreach (var item in collection)
            {
                if (nCount++ % nInterval == 0)
                {
                    current = new ArrayList();
                    list.Add(current);
                }
                current.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Replaces each text cell with its evaluated template. The result keeps its type: dates,
        /// booleans, doubles and decimals are written as typed cell values, everything else as text.
        /// </summary>
        private void ProcessRow(IRow row)
        {
            // Cells that are not text, or hold empty text, keep their value, so formulas and
            // numbers in a row survive.
            if (row == null) return;
            for (int i = row.FirstCellNum; i < row.LastCellNum; i++)
            {
                ICell cell = row.GetCell(i);
                if (cell != null && cell.CellType == CellType.String && !string.IsNullOrEmpty(cell.StringCellValue))
                {
                    var value = Session.ActiveSession.ProcessTemplate(cell.StringCellValue);
                    if (value is DateTime)
                    {
                        var date = Convert.ToDateTime(value);
                        cell.SetCellValue(date);
                    }
                    else if (value is bool)
                    {
                        var convert = Convert.ToBoolean(value);
                        cell.SetCellValue(convert);
                    }
                    else if (value is double || value is decimal)
                    {
                        var convert = Convert.ToDouble(value);
                        cell.SetCellValue(convert);
                    }
                    else
                    {
                        var convert = Convert.ToString(value);
                        cell.SetCellValue(convert);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs in two passes over the first sheet. The scan pass fills plain rows in place and
        /// gathers pages from the markers in column 0. The generate pass writes every chunk of
        /// every page and then disposes its scratch sheet.
        /// </summary>
        public void FillWorksheet(Alnotor.Warehouse.Document doc, ISheet sheet)
        {
            // This must run before any row is snapshotted. Afterwards, references that touch a
            // merged cell already span the whole merged region in every later copy.
            ExpandFormulasToMergedRegions(sheet);
            // Plain rows are filled during the scan, so the Document must be available before the
            // first ProcessRow.
            Session.ActiveSession.SetWithoutEvent("Document", doc);

            #region Прочитать шаблоны

            var listPages = new List<SheetPage>();

            SheetPage pageCurrent = null;
            State state = State.Default;
            for (int i = sheet.FirstRowNum; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                string strTemplate = GetValue(row);

                // Rows without a marker are filled in place in Default state. In Header or Footer
                // state they drop through and are collected into the current page.
                if (string.IsNullOrEmpty(strTemplate))
                {
                    if (state == State.Default)
                    {
                        ProcessRow(row);
                        continue;
                    }
                }
                // Процессинг маркеров.
                else if (strTemplate == "PAGE_BEGIN")
                {
                    // State becomes Header here, so the check below also adds this PAGE_BEGIN row
                    // to the header.
                    pageCurrent = new SheetPage(sheet.Workbook);
                    listPages.Add(pageCurrent);
                    state = State.Header;
                }
                else if (strTemplate == "PAGE_END")
                {
                    // The PAGE_END row closes the footer. State is then Default, so the check
                    // below adds nothing more.
                    pageCurrent.AddFooter(row);
                    state = State.Default;
                }
                else
                {
                    // A template marker with no open page starts an implicit page in Default
                    // state, so the rows after it are filled in place rather than kept as footer.
                    // With an open page, the rows up to PAGE_END become its footer.
                    if (pageCurrent == null)
                    {
                        pageCurrent = new SheetPage(sheet.Workbook);
                        listPages.Add(pageCurrent);
                        state = State.Default;
                    }
                    else
                    {
                        state = State.Footer;
                    }
                    // The template row itself goes into neither header nor footer.
                    pageCurrent.SetTemplate(row, strTemplate);
                    continue;
                }

                // Доступ к массиву заголовков и концовок.
                if (state == State.Header)
                {
                    // Only rows between PAGE_BEGIN and the template row reach here in Header
                    // state, and only rows between the template row and PAGE_END in Footer state.
                    pageCurrent.AddHeader(row);
                }
                else if (state == State.Footer)
                {
                    pageCurrent.AddFooter(row);
                }
            }

            #endregion

            #region Сгенерировать отчет
            // Counts chunks across all pages of the sheet, from 0. Its value is published as
            // PAGE_NUMBER.
            var nDataPage = 0;
            foreach (var page in listPages)
            {
                try
                {
                    var nIndex = page.Original.RowIndex;

                    // Обойти данные по каждой странице отчета (могло быть несколько шаблонов интервальных).
                    for (int listIndex = 0; listIndex < page.Collection.Count; listIndex++)
                    {
                        var collection = page.Collection[listIndex];

                        Session.ActiveSession.SetWithoutEvent("PAGE_NUMBER", nDataPage);
                        Session.ActiveSession.SetWithoutEvent("PageItems", collection);

                        // The first chunk is written where the template stands: header and footer
                        // rows are filled in place and the template row is expanded. Later chunks
                        // are inserted as full copies below.
                        if (listIndex == 0)
                        {
                            #region Первый проход

                            // Настроить ссылки на шапку.
                            foreach (var row in page.Original.Header)
                            {
                                ProcessRow(row);
                            }
                            if (collection.Count > 1)
                            {
                                // For example, with the template at row index 10 and 4 items, rows
                                // from 10 down move by 3. A footer formerly at 11 lands at 14, and
                                // AdjustCells(10, 3) widens ranges that ended on the moved rows.
                                sheet.ShiftRows(nIndex, sheet.LastRowNum, collection.Count - 1);
                                AdjustCells(sheet, nIndex, collection.Count - 1);
                            }

                            // Клонировать шаблон i раз с подстановкой в ссылки.
                            for (int nItem = 0; nItem < collection.Count; nItem++)
                            {
                                var item = collection[nItem];
                                Session.ActiveSession.SetWithoutEvent("Item", item);
                                IRow rowTemplate;
                                // A single item lands on the original template row. Once rows
                                // are shifted, the template row is moved (XSSF) or emptied (HSSF
                                // moves its cells), so every item is a fresh copy of the snapshot,
                                // placed one row lower each time.
                                if (collection.Count == 1)
                                {
                                    rowTemplate = page.Original.Row;
                                }
                                else
                                {
                                    // Each item row is written at nIndex (10, 11, 12, 13 in the
                                    // example above). ProcessFormulas anchors the snapshot's
                                    // relative text at that row before the templates are filled.
                                    rowTemplate = page.CopyRow(page.Copy.Row, sheet, nIndex);
                                    ProcessFormulas(rowTemplate, rowTemplate.RowNum);
                                }
                                ProcessRow(rowTemplate);
                                nIndex++;
                            }

                            // Настроить ссылки на концовку.
                            foreach (var row in page.Original.Footer)
                            {
                                ProcessRow(row);
                            }

                            // After 4 items nIndex is 14. A one-row footer (the PAGE_END row)
                            // moves it to 15, the row right below this chunk, where the next chunk
                            // is inserted.
                            nIndex += page.FooterLength;
                            #endregion 
                        }
                        else
                        {
                            // Opens a gap for a full block. For example, a header of 2 rows, 3
                            // items and a 1-row footer shift everything from nIndex down by 6.
                            var addLength = page.HeaderLength + collection.Count + page.FooterLength;
                            sheet.ShiftRows(nIndex, sheet.LastRowNum, addLength);
                            #region Следующие проходы

                            // Клонировать вначале шапку.
                            foreach (var row in page.Copy.Header)
                            {
                                IRow rowCopy = page.CopyRow(row, sheet, nIndex);
                                ProcessFormulas(rowCopy, nIndex);
                                ProcessRow(rowCopy);
                                nIndex++;
                            }

                            // Клонировать теперь шаблон i раз с подстановкой в ссылки.
                            foreach (var item in collection)
                            {
                                Session.ActiveSession.SetWithoutEvent("Item", item);
                                IRow rowCopy = page.CopyRow(page.Copy.Row, sheet, nIndex);
                                ProcessFormulas(rowCopy, nIndex);
                                ProcessRow(rowCopy);
                                nIndex++;
                            }

                            // Настроить ссылки на концовку.
                            foreach (var row in page.Copy.Footer)
                            {
                                IRow rowCopy = page.CopyRow(row, sheet, nIndex);
                                ProcessFormulas(rowCopy, nIndex);
                                ProcessRow(rowCopy);
                                nIndex++;
                            }

                            #endregion
                            // After the loop nIndex is one past the last footer row, so
                            // subtracting the footer and item counts gives the first item row. For
                            // example, writing rows 15 to 20 leaves nIndex at 21, so the start is
                            // 21 − 1 − 3 = 17, and the count passed is −(3 − 1) = −2.
                            AdjustCells(sheet, nIndex-page.FooterLength-collection.Count, (collection.Count-1) * -1);
                            // Sets a page break at the last footer row of this chunk.
                            sheet.SetRowBreak(nIndex - 1);
                        }
                        nDataPage++;
                    }
                }
                catch (Exception e)
                {
                    Log.Write("ExcelConverter::FillWorksheet failed", e);
                    throw e;
                }
                finally
                {
                    // Runs on success and on failure, so this page's scratch sheet is removed
                    // before the workbook is written.
                    page.Dispose();
                }
            }
            #endregion

            // Column 0 holds the markers and is hidden in the output.
            sheet.SetColumnHidden(0, true);
        }

        /// <summary>
        /// Works in both directions on one row. Text holding R[ or C[ becomes a formula anchored at
        /// nRow, while an existing formula becomes relative text. Rows copied from a snapshot carry
        /// only text, so for them this turns stored references back into formulas at their new
        /// position.
        /// </summary>
        private void ProcessFormulas(IRow row, int nRow)
        {
            if (row == null) return;
            for (int i = row.FirstCellNum; i < row.LastCellNum; i++)
            {
                ICell cell = row.GetCell(i);
                if (cell != null)
                {
                    string str;
                    switch (cell.CellType)
                    {
                        case CellType.String:
                            if (cell.StringCellValue.Contains("R[") || cell.StringCellValue.Contains("C["))
                            {
                                str = ToAbsolute(nRow, cell.ColumnIndex, cell.StringCellValue);
                                cell.SetCellFormula(str);
                            }
                            break;
                        case CellType.Formula:
                            // Formula cells become relative text anchored at nRow, the reverse of
                            // the text branch above.
                            str = ToRelative(nRow, cell.ColumnIndex, cell.CellFormula);
                            cell.SetCellType(CellType.String);
                            cell.SetCellValue(str);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns relative R[..]C[..] text cells into formulas anchored at nRow and returns the same
        /// row. A null row comes back as null.
        /// </summary>
        private static IRow ToAbsolute(IRow row, int nRow)
        {
            if (row == null) return row;
            for (int i = row.FirstCellNum; i < row.LastCellNum; i++)
            {
                ICell cell = row.GetCell(i);
                if (cell != null && cell.CellType == CellType.String)
                {
                    if (cell.StringCellValue.Contains("R[") || cell.StringCellValue.Contains("C["))
                    {
                        var str = ToAbsolute(nRow, cell.ColumnIndex, cell.StringCellValue);
                        cell.SetCellType(CellType.Formula);
                        cell.SetCellFormula(str);
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// Every reference that touches a merged cell is replaced by the whole merged region. For
        /// example, a formula reading A1 where A1:C1 is merged becomes one reading A1:C1. Ranges
        /// without merged cells are written back unchanged.
        /// </summary>
        private void ExpandFormulasToMergedRegions(ISheet sheet)
        {
            for (var nRowIndex = sheet.FirstRowNum; nRowIndex <= sheet.LastRowNum; nRowIndex++)
            {
                IRow row = sheet.GetRow(nRowIndex);
                if (row == null) continue;
                for (var nColumnIndex = row.FirstCellNum; nColumnIndex < row.LastCellNum; nColumnIndex++)
                {
                    ICell cell = row.GetCell(nColumnIndex);
                    if (cell == null) continue;
                    if (cell.CellType != CellType.Formula) continue;

                    var newFormula = new StringBuilder();
                    var formula = new ExcelFormula("=" + cell.CellFormula);
                    foreach (ExcelFormulaToken token in formula)
                    {
                        switch (token.Subtype)
                        {
                            case ExcelFormulaTokenSubtype.Range:
                                CellRangeAddress range;
                                // A reference with a colon is parsed as an area, one without as a
                                // single cell. Both end up as a CellRangeAddress so the merge
                                // check below handles them the same way.
                                if (token.Value.Contains(":"))
                                {
                                    var area = new AreaReference(token.Value);
                                    range = new CellRangeAddress(area.FirstCell.Row, area.LastCell.Row, area.FirstCell.Col, area.LastCell.Col);
                                }
                                else
                                {
                                    var reference = new CellReference(token.Value);
                                    range = new CellRangeAddress(reference.Row, reference.Row, reference.Col, reference.Col);
                                }
                                var bFound = false;
                                // Cells are checked row by row, then column by column. The first
                                // merged cell found decides, and its region replaces the range
                                // outright.
                                for (var nRowRange = range.FirstRow; nRowRange < range.LastRow + 1; nRowRange++)
                                {
                                    var rowRange = sheet.GetRow(nRowRange);
                                    if (rowRange != null)
                                    {
                                        for (var nColumnRange = range.FirstColumn; nColumnRange < range.LastColumn + 1; nColumnRange++)
                                        {
                                            var cellRange = rowRange.GetCell(nColumnRange);
                                            if (cellRange != null && cellRange.IsMergedCell)
                                            {
                                                for (int i = 0; i < sheet.NumMergedRegions; ++i)
                                                {
                                                    CellRangeAddress region = sheet.GetMergedRegion(i);
                                                    if (region.IsInRange(cellRange.RowIndex, cellRange.ColumnIndex))
                                                    {
                                                        range = region;
                                                        bFound = true;
                                                        break;
                                                    }
                                                }
                                                if (bFound) break;
                                            }
                                        }
                                        if (bFound) break;
                                    }
                                }
                                // A single-cell range is written back as a plain cell address.
                                newFormula.Append(range.FormatAsString());
                                break;
                            case ExcelFormulaTokenSubtype.Start:
                                newFormula.Append(token.Value);
                                newFormula.Append('(');
                                break;
                            case ExcelFormulaTokenSubtype.Stop:
                                newFormula.Append(')');
                                break;
                            // Operators, constants and argument separators are written back as
                            // they were: text in quotes, an intersection as a space.
                            case ExcelFormulaTokenSubtype.Text:
                                newFormula.Append('"').Append(token.Value.Replace("\"", "\"\"")).Append('"');
                                break;
                            case ExcelFormulaTokenSubtype.Intersection:
                                newFormula.Append(' ');
                                break;
                            default:
                                newFormula.Append(token.Value);
                                break;
                        }
                    }
                    cell.SetCellFormula(newFormula.ToString());
                }
            }
        }
        
        /// <summary>
        /// Order matters: formulas are fixed first, then AdjustRowBreaks gets the same start row
        /// and count.
        /// </summary>
        private void AdjustCells(ISheet sheet, int nIndex, int nCount)
        {
            AdjustFormulas(sheet, nIndex, nCount);
            AdjustRowBreaks(sheet, nIndex, nCount);
        }

        /// <summary>
        /// Rewrites formulas from row nIndex down to the end of the sheet after rows have moved;
        /// formulas above nIndex are left alone. A range is moved when it touches a merged cell, or
        /// when it covers a row between nIndex and the formula's own row in the formula's own
        /// column. Moving it sets its first row to FirstRow − nCount.
        /// </summary>
        private void AdjustFormulas(ISheet sheet, int nIndex, int nCount)
        {
            for (var nRowIndex = nIndex; nRowIndex <= sheet.LastRowNum; nRowIndex++)
            {
                IRow row = sheet.GetRow(nRowIndex);
                if (row == null) continue;
                for (var nColumnIndex = row.FirstCellNum; nColumnIndex < row.LastCellNum; nColumnIndex++)
                {
                    ICell cell = row.GetCell(nColumnIndex);
                    if (cell == null) continue;
                    if (cell.CellType != CellType.Formula) continue;
                    {
                        var newFormula = new StringBuilder();
                        var formula = new ExcelFormula("=" + cell.CellFormula);
                        foreach (ExcelFormulaToken token in formula)
                        {
                            switch (token.Subtype)
                            {
                                case ExcelFormulaTokenSubtype.Range:
                                    CellRangeAddress range;
                                    if (token.Value.Contains(":"))
                                    {
                                        var area = new AreaReference(token.Value);
                                        range = new CellRangeAddress(area.FirstCell.Row, area.LastCell.Row, area.FirstCell.Col, area.LastCell.Col);
                                    }
                                    else
                                    {
                                        var reference = new CellReference(token.Value);
                                        range = new CellRangeAddress(reference.Row, reference.Row, reference.Col, reference.Col);
                                    }
                                    var bFound = false;
                                    for (var nRowRange = range.FirstRow; nRowRange < range.LastRow + 1; nRowRange++)
                                    {
                                        var rowRange = sheet.GetRow(nRowRange);
                                        if (rowRange != null)
                                        {
                                            for (var nColumnRange = range.FirstColumn; nColumnRange < range.LastColumn + 1; nColumnRange++)
                                            {
                                                var cellRange = rowRange.GetCell(nColumnRange);
                                                if (cellRange != null && cellRange.IsMergedCell)
                                                {
                                                    for (int i = 0; i < sheet.NumMergedRegions; ++i)
                                                    {
                                                        CellRangeAddress region = sheet.GetMergedRegion(i);
                                                        if (region.IsInRange(cellRange.RowIndex, cellRange.ColumnIndex))
                                                        {
                                                            range = region;
                                                            bFound = true;
                                                            break;
                                                        }
                                                    }
                                                    if (bFound) break;
                                                }
                                            }
                                            if (bFound) break;
                                        }
                                    }
                                    var bRecalc = false;
                                    // Only rows above the formula cell itself are tested, and only
                                    // in its column. A range in another column never triggers
                                    // here.
                                    for (int i = nIndex; i < cell.RowIndex; i++)
                                    {
                                        if (range.IsInRange(i, cell.ColumnIndex))
                                        {
                                            bRecalc = true;
                                            break;
                                        }
                                    }
                                    if (bFound || bRecalc)
                                    {
                                        // Only the first row changes. For example, a formula at
                                        // row index 14 in column D reading D14 (index 13), with
                                        // nIndex 10 and nCount 3, covers row 13. The range becomes
                                        // D11:D14, which takes in all four item rows.
                                        range = new CellRangeAddress(range.FirstRow - nCount, range.LastRow, range.FirstColumn, range.LastColumn);
                                    }
                                    newFormula.Append(range.FormatAsString());
                                    break;
                                case ExcelFormulaTokenSubtype.Start:
                                    newFormula.Append(token.Value).Append('(');
                                    break;
                                case ExcelFormulaTokenSubtype.Stop:
                                    newFormula.Append(')');
                                    break;
                                case ExcelFormulaTokenSubtype.Text:
                                    newFormula.Append('"').Append(token.Value.Replace("\"", "\"\"")).Append('"');
                                    break;
                                case ExcelFormulaTokenSubtype.Intersection:
                                    newFormula.Append(' ');
                                    break;
                                default:
                                    newFormula.Append(token.Value);
                                    break;
                            }
                        }
                        cell.SetCellFormula(newFormula.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// States of the scan in FillWorksheet: Default rows are filled in place, Header and Footer
        /// rows are collected into the current page.
        /// </summary>
        private enum State
        {
            Default = 0,
            Header = 1,
            Template = 2,
            Footer = 3
        }

        /// <summary>
        /// Left empty: sheet output comes from FillWorksheet, not from section writers.
        /// </summary>
        protected override void WriteSectionHeader(DocumentTemplateSectionInfo section)
        {
            
        }

        protected override void WriteDocElements(DocumentTemplateSectionInfo section, Object value)
        {
            
        }

        //Intentionally NOOP
        protected override void ReadSourceDocument(Alnotor.Warehouse.DocumentType docType, IDocumentImportProcessor docImporter,
                DocumentTemplateInfo docTemplate, ref Alnotor.Warehouse.Document doc)
        {
            
        }

        /// <summary>
        /// Resets the end flag so a new source is read from the start.
        /// </summary>
        protected override IDataProvider CreateExchanger()
        {
            endOfSource = false;
            return new NPOIDataProvider(this);
        }

        #region IDataProvider

        /// <summary>
        /// The whole row's cells are returned as a list. Null at the end of the sheet.
        /// </summary>
        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            
            return ReadValues(null, readNull, out rowIndex);
            
        }
        /// <summary>
        /// Once set by ReadValues it stays true until CreateExchanger runs again.
        /// </summary>
        private bool endOfSource;
        protected override bool EndOfSource { get { return endOfSource; } }

        /// <summary>
        /// Sheet rows are not text lines: each call moves on by one row and gives no text, so the
        /// text read loops (document templates) end with the sheet.
        /// </summary>
        protected override object ReadNextExchangerRawData(bool readNull = true)
        {
            int rowIndex;
            ReadValues(null, readNull, out rowIndex);
            return null;
        }

        /// <summary>
        /// Reads the next row from mainExchanger and reports its position in rowIndex. A null or
        /// non-list result ends the source. With no exchanger, null is returned, rowIndex stays 0
        /// and the end flag is left unchanged.
        /// </summary>
        private IList ReadValues(string address, bool readNull, out int rowIndex)
        {
            rowIndex = 0;
            if (mainExchanger == null) return null;

            var result = mainExchanger.RetrieveData(readNull, address);
            rowIndex = mainExchanger.LastDataPosition;

            if (result != null && result is IList) return (IList)result;

            endOfSource = true;

            return null;
        }

        #endregion

        #region IExchangeAssistant

        /// <summary>
        /// Maps each cell to its text or number, position for position. Empty, boolean, formula and
        /// missing cells give null, so the array is as long as the input.
        /// </summary>
        protected override object[] ConvertValues(IList array)
        {
            if (array == null) return null;
            var list = new List<object>();
            foreach (ICell cell in array)
            {
                if (cell != null)
                {
                    switch (cell.CellType)
                    {
                        case CellType.String:
                            list.Add(cell.StringCellValue);
                            break;
                        case CellType.Numeric:
                            list.Add(cell.NumericCellValue);
                            break;
                        default:
                            list.Add(null);
                            break;
                    }
                }
                else
                {
                    list.Add(null);
                }
            }

            // An empty input list gives null rather than an empty array.
            return ((list.Count > 0) ? list.ToArray() : null);
        }

        #region Adjust rows

        /// <summary>
        /// Turns every formula cell of the row into relative R[..]C[..] text anchored at nRow and
        /// returns the same row. SheetPage passes the source row's number, so the offsets describe
        /// the formula's original position.
        /// </summary>
        private static IRow ToRelative(IRow row, int nRow)
        {
            if (row == null) return row;
            for (int i = row.FirstCellNum; i < row.LastCellNum; i++)
            {
                ICell cell = row.GetCell(i);
                if (cell != null)
                {
                    if (cell.CellType == CellType.Formula)
                    {
                        var str = ToRelative(nRow, cell.ColumnIndex, cell.CellFormula);
                        cell.SetCellType(CellType.String);
                        cell.SetCellValue(str);
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// Rewrites each range as offsets from the given cell and keeps function names with their
        /// parentheses. Single cells are also written as a pair.
        /// </summary>
        private static string ToRelative(int nRowIndex, int nColumnIndex, string strFormula)
        {
            var builder = new StringBuilder();
            var formula = new ExcelFormula("=" + strFormula);
            foreach (ExcelFormulaToken token in formula)
            {
                switch (token.Subtype)
                {
                    case ExcelFormulaTokenSubtype.Range:
                        CellRangeAddress range;
                        if (token.Value.Contains(":"))
                        {
                            var area = new AreaReference(token.Value);
                            range = new CellRangeAddress(area.FirstCell.Row, area.LastCell.Row, area.FirstCell.Col, area.LastCell.Col);
                        }
                        else
                        {
                            var cell = new CellReference(token.Value);
                            range = new CellRangeAddress(cell.Row, cell.Row, cell.Col, cell.Col);
                        }
                        // For example, SUM(D9:D10) in column D at row index 10 covers rows 8 to 9
                        // in column 3. That gives SUM(R[-2]C[0]:R[-1]C[0]).
                        var nFirstRow = range.FirstRow - nRowIndex;
                        var nFirstColumn = range.FirstColumn - nColumnIndex;
                        var nLastRow = range.LastRow - nRowIndex;
                        var nLastColumn = range.LastColumn - nColumnIndex;
                        var str = string.Format("R[{0}]C[{1}]:R[{2}]C[{3}]", nFirstRow, nFirstColumn, nLastRow, nLastColumn);
                        builder.Append(str);
                        break;
                    case ExcelFormulaTokenSubtype.Start:
                        builder.Append(token.Value);
                        builder.Append('(');
                        break;
                    case ExcelFormulaTokenSubtype.Stop:
                        builder.Append(')');
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// R[n1]C[m1]:R[n2]C[m2]
        /// </summary>
        /// <param name="nRowIndex">absolute row index</param>
        /// <param name="nColumnIndex">absolute column index</param>
        /// <param name="strFormula">string.</param>
        /// <returns></returns>
        private static string ToAbsolute(int nRowIndex, int nColumnIndex, string strFormula)
        {
            // Reverses ToRelative: each R[r]C[c] pair is added to the anchor cell's row and
            // column, and the result is written as an ordinary address. For example,
            // R[-2]C[0]:R[-1]C[0] at row index 10 in column D gives D9:D10.
            var builder = new StringBuilder();
            var formula = new ExcelFormula("=" + strFormula);
            foreach (ExcelFormulaToken token in formula)
            {
                switch (token.Subtype)
                {
                    case ExcelFormulaTokenSubtype.Range:
                        int nStartRowAdd = 0;
                        int nStartColumnAdd = 0;
                        int nEndRowAdd = 0;
                        int nEndColumnAdd = 0;
                        if (token.Value.Contains(":"))
                        {
                            var addresses = token.Value.Split(':');
                            // Index 2 skips the leading "R[". For R[-2]C[1], the row digits run up
                            // to the "]" at 4, giving -2.
                            int nIndex = 2;
                            var nEndIndex = addresses[0].IndexOf(']', nIndex);
                            var str = addresses[0].Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nStartRowAdd);
                            // Adding 3 skips "]C[". In R[-2]C[1] that lands on index 7, and the
                            // "]" at 8 gives a column offset of 1. A number that fails to parse
                            // leaves its offset at 0.
                            nIndex = nEndIndex + 3;
                            nEndIndex = addresses[0].IndexOf(']', nIndex);
                            str = addresses[0].Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nStartColumnAdd);
                            nIndex = 2;
                            nEndIndex = addresses[1].IndexOf(']', nIndex);
                            str = addresses[1].Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nEndRowAdd);
                            nIndex = nEndIndex + 3;
                            nEndIndex = addresses[1].IndexOf(']', nIndex);
                            str = addresses[1].Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nEndColumnAdd);
                        }
                        else
                        {
                            int nIndex = 2;
                            var nEndIndex = token.Value.IndexOf(']', nIndex);
                            var str = token.Value.Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nStartRowAdd);
                            nIndex = nEndIndex + 3;
                            nEndIndex = token.Value.IndexOf(']', nIndex);
                            str = token.Value.Substring(nIndex, nEndIndex - nIndex);
                            int.TryParse(str, out nStartColumnAdd);
                            // A single reference uses the same offsets for both corners, so it
                            // becomes a one-cell range.
                            nEndRowAdd = nStartRowAdd;
                            nEndColumnAdd = nStartColumnAdd;
                        }
                        var nFirstRow = nRowIndex + nStartRowAdd;
                        var nFirstColumn = nColumnIndex + nStartColumnAdd;
                        var nLastRow = nRowIndex + nEndRowAdd;
                        var nLastColumn = nColumnIndex + nEndColumnAdd;
                        var range = new CellRangeAddress(nFirstRow, nLastRow, nFirstColumn, nLastColumn);
                        builder.Append(range.FormatAsString());
                        break;
                    case ExcelFormulaTokenSubtype.Start:
                        builder.Append(token.Value);
                        builder.Append('(');
                        break;
                    case ExcelFormulaTokenSubtype.Stop:
                        builder.Append(')');
                        break;
                }
            }
            return builder.ToString();
        }
        #endregion
        #endregion
    }
}
