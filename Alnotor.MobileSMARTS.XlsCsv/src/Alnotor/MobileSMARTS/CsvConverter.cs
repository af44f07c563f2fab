/*
 * Imports and exports delimited text documents on top of ConverterBase and the line-based
 * CsvDataProvider. On import, ReadSourceDocument pulls raw lines through ReadNextExchangerRawData
 * and treats lines starting with "#" as section headers that pick or create a template section.
 * When a section has no fields, its first data line supplies the field names; later rows pass
 * IsReadedValid and go to SetDocumentValues. The endOfSource flag is raised when the provider
 * yields null and lowered by ResetExchanger and DisposeExchanger, so a new pass starts readable.
 * On export, ConvertDocumentDownload picks a template file and ConvertDocumentWithTemplate copies
 * it, replacing each section's field-name row with values evaluated through Session.ActiveSession
 * after "Document" and "Item" are set there.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alnotor.DataCollection;
using Alnotor.Data;
using Alnotor.MobileSMARTS.Templates;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Data;
using Alnotor.Infrastructure;

#endregion

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Конвертер csv документов
    /// </summary>
    public class CsvConverter : ConverterBase
    {
        /// <summary>
        /// Создание объекта конвертера csv
        /// </summary>
        /// <param name="exchangeProvider"></param>
        public CsvConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        { }

        #region Свойства конвертера
        private const int COUNT_PARTIAL = 100;

        /// <summary>
        /// Null or empty turns the check row off in both directions: IsReadedValid rejects no rows
        /// for it, and ConvertDocumentWithTemplate writes no closing check row.
        /// </summary>
        private string checkLine = null;
        /// <summary>
        /// Cтрока с контрольными данными и номером строки "#####"
        /// </summary>
        public string CheckLine
        {
            get { return checkLine; }
            set { checkLine = value; }
        }

        /// <summary>
        /// Splits rows on import and template lines on export, and joins header and data cells on
        /// export; defaults to a semicolon.
        /// </summary>
        private char separator = ';';
        /// <summary>
        /// Символ, используемый для разделения полей
        /// </summary>
        public char Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        /// <summary>
        /// Characters that make WriteDocElements wrap a cell in quotes. The set is fixed and is not
        /// built from Separator.
        /// </summary>
        private char[] dangerousChars = new char[] { '\"', ',', ';' };
        #endregion

        #region Переопределение методов базового класса
        /// <summary>
        /// Расширение для файла конвертера
        /// </summary>
        /// <returns>Расширение для файла конвертера</returns>
        public override string GetExtension()
        {
            return ".csv";
        }

        /// <summary>
        /// Создание объекта преобразователя csv
        /// </summary>
        /// <returns>экземпляр объекта преобразователя csv</returns>
        protected override IDataProvider CreateExchanger()
        {
            var csvExchanger = new CsvDataProvider();
            // The provider reads and writes in the converter's encoding; without this it would
            // stay on its UTF-8 default.
            csvExchanger.Encoding = GetEncoding();
            return csvExchanger;
        }

        /// <summary>
        /// Чтение следующей строки из источника данных
        /// </summary>
        /// <param name="rowIndex"> </param>
        /// <returns>Строка данных, или пустая строка если всё прочитано, или null в случае ошибки</returns>
        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            // No row position is tracked here, so callers always get -1.
            rowIndex = -1;
            // The raw line is split with no expected field count; at end of source the null from
            // ReadNextExchangerRawData is passed to the parser as is.
            return ParseItems((string)ReadNextExchangerRawData(readNull), 0);
        }

        private ArrayList ParseItems(string strValue, int fieldsCount = 0)
        {
            return CsvParser.ParseLine(strValue, Separator, fieldsCount);
        }

        protected override object ReadNextExchangerRawData(bool readNull = true)
        {
            // A missing provider and a null from the provider both raise the end flag. The flag
            // stays raised until ResetExchanger or DisposeExchanger lowers it, and it is what ends
            // the loop in ReadSourceDocument.
            if (mainExchanger != null)
            {
                object value = mainExchanger.RetrieveData(readNull);
                if (value != null)
                    return value;
            }
            endOfSource = true;
            return null;
        }

        protected override void DisposeExchanger()
        {
            // Lowered before the provider is released, so the next provider this converter gets
            // does not start out at end of source.
            endOfSource = false;
            base.DisposeExchanger();
        }

        protected override bool ResetExchanger()
        {
            // Lowered so reading loops do not stop at once after a reset.
            endOfSource = false;
            return base.ResetExchanger();
        }

        private bool endOfSource = false;
        protected override bool EndOfSource
        {
            get { return endOfSource; }
        }

        /// <summary>
        /// Rows the base check accepts are also rejected when their first cell equals CheckLine
        /// exactly, case included. With CheckLine "CTRL", the row "CTRL;12" is rejected and
        /// "ctrl;12" is kept.
        /// </summary>
        protected override bool IsReadedValid(IList array)
        {
            bool isValid = base.IsReadedValid(array);

            // если это контрольная строка, то пропускаем её
            if (!string.IsNullOrEmpty(CheckLine))
            {
                if (isValid)
                {
                    var val = array[0] as string;
                    if (!string.IsNullOrEmpty(val) && val == CheckLine)
                        isValid = false;
                }
            }

            return isValid;
        }
        #endregion

        #region Чтение документа из источника данных

        /// <summary>
        /// Builds the document from the raw lines one at a time. section is where data rows go and
        /// curSectionIndex counts the headers taken. copyFromTemplate tells whether fields come
        /// from the given template rather than the file, and declaredItemsSection marks a section
        /// made for data that came before any header. rowIndex counts non-empty lines handled,
        /// headers included, and is read only to skip a leading field-name row.
        /// </summary>
        protected override void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc)
        {
            DocumentTemplateSectionInfo section = null;
            int curSectionIndex = -1;
            bool copyFromTemplate = false;
            bool declaredItemsSection = false;

            // With a template that has sections, reading starts in its first section, and headers
            // select existing sections instead of creating them.
            if (docTemplate != null && docTemplate.Sections.Count > 0)
            {
                section = docTemplate.Sections[0];
                curSectionIndex = 0;
                copyFromTemplate = true;
            }

            string line = null;
            int rowIndex = 0;
            // Runs until the provider yields null; empty lines are skipped without being counted.
            while (!EndOfSource)
            {
                line = (string)ReadNextExchangerRawData(true);
                if (!string.IsNullOrEmpty(line))
                {
                    #region Обработка заголовков

                    // A line starting with "#" is a header: a lone "#" closes a section, and
                    // "#Name" or "#{Name}" opens one.
                    if (line.StartsWith("#"))
                    {
                        // A closing "#" moves on to the section after the one it closes, only when
                        // sections are being counted and the fallback DeclaredItems section is not
                        // in use. The index is left as the header set it, so a header that follows
                        // the close takes the same section. Past the last section there is none,
                        // and data that follows starts a DeclaredItems section of its own.
                        if (line.Length == 1)
                        {
                            // обрабатывем закрывающую секцию ############
                            // нас больше не интересуют поля и позиции этой секции
                            if (curSectionIndex >= 0 && !declaredItemsSection && section != null)
                            {
                                section = docTemplate.Sections[docTemplate.Sections.IndexOf(section) + 1];
                            }
                        }
                            // начало секции
                        else if (!copyFromTemplate)
                        {
                            // мы используем собственный шаблон, поэтому поля таблицы мы не берем из заголовка секции
                            string sectionName = line.Substring(1);
                            // Braces are optional: "#{CurrentItems}" and "#CurrentItems" both give
                            // "CurrentItems".
                            sectionName = sectionName.TrimStart('{').TrimEnd('}');

                            // Names are compared ignoring case. A header naming neither Document,
                            // DeclaredItems, CurrentItems nor a table of the document type is
                            // skipped and section is left as it was. The lines under it then count
                            // as part of the previous section, or start a DeclaredItems section if
                            // none is open yet.
                            if (string.Compare(sectionName, "Document", true) != 0
                                && string.Compare(sectionName, "DeclaredItems", true) != 0
                                && string.Compare(sectionName, "CurrentItems", true) != 0
                                && docType.Tables.FindByName(sectionName) == null)
                            {
                                rowIndex++;
                                continue;
                            }

                            // The new section has no fields yet; its first data line supplies
                            // them. It is added to docTemplate, which must not be null on this
                            // path.
                            var new_section = new DocumentTemplateSectionInfo(sectionName);
                            new_section.OriginalNameValue = sectionName;
                            docTemplate.Sections.Add(new_section);
                            section = new_section;

                            // The first header moves the index from -1 to 0, which is what lets a
                            // later lone "#" advance to the next section.
                            curSectionIndex++;
                        }
                        else
                        {
                            // если мы скопировали поля из шаблона документа, то мы обязательно начнем обработку заголовка с первой секции
                            string sectionName = line.Substring(1);
                            sectionName = sectionName.TrimStart('{').TrimEnd('}');

                            // Sections are matched by name first, then by position.
                            var template_section = docTemplate.Sections[sectionName];
                            if (template_section != null)
                            {
                                section = template_section;
                                curSectionIndex++;
                            }
                            else
                            {
                                // Positional fallback. Take template sections [Document,
                                // CurrentItems] and a file with "#Document" then "#Goods". The
                                // first header matches by name and the index becomes 1. The second
                                // has no match, takes Sections[1], CurrentItems, and the index
                                // becomes 2.
                                section = docTemplate.Sections[curSectionIndex];
                                curSectionIndex++;
                            }
                        }
                        // The line after each header is read and dropped, since the template
                        // already supplies the field names that line would hold.
                        if (copyFromTemplate && NotReadFirstString)
                        {
                            ReadNextExchangerRawData();
                        }
                    }

                        #endregion
                    else
                    {
                        #region Обработка полей

                        // создаем базовую проивольную секцию для строк документа
                        if (section == null)
                        {
                            // Data before any header: the line builds the fields of a
                            // DeclaredItems section, which is not added to docTemplate, and
                            // continue skips the rowIndex increment.
                            var new_section = new DocumentTemplateSectionInfo("DeclaredItems");
                            FillDocumentTemplateItemInfo(new_section, line, Separator);
                            section = new_section;
                            declaredItemsSection = true;
                            continue;
                        }

                        // пропускаем строку заголовка
                        if (copyFromTemplate && NotReadFirstString && rowIndex == 0)
                        {
                            // Headers also increase rowIndex, so this skip fires only when the
                            // file opens with a data line rather than a header; that line is taken
                            // as a field-name row and dropped.
                            rowIndex++;
                            continue;
                        }

                        // Fields known: the row is split to the number of fields, checked, and
                        // stored in the document through SetDocumentValues.
                        if (section.Items.Count > 0)
                        // читаем позиции из файла
                        {
                            var array = ParseItems(line, section.Items.Count);
                            if (!IsReadedValid(array))
                                continue;
                            SetDocumentValues(doc, docType, docImporter, section, array);
                        }
                        else if (!copyFromTemplate)
                        // пользовательский шаблон документа (первая строка шаблона)
                        {
                            // No fields and no template: this line is the section's field-name row
                            // and yields one field per name. An empty name throws and stops the
                            // import.
                            var array = ReadAndFormatFieldsString(line, Separator);
                            if (array == null || array.Count == 0)
                                continue;

                            foreach (string item_name in array)
                            {
                                if (string.IsNullOrEmpty(item_name))
                                    throw new ArgumentException("Наименование поля не может быть пустым.");

                                // Braces and quotes are stripped and obsolete names translated for
                                // the field, while OriginalNameValue keeps the text as read so
                                // WriteSectionHeader writes the same name back.
                                string newItemName = ExchangeHelper.TrimBracesAndQuotes(item_name);
                                bool was_changed;
                                newItemName = DocumentNames.TranslateObsoleteName(newItemName, out was_changed);
                                var item = new DocumentTemplateItemInfo(section, newItemName);
                                item.OriginalNameValue = item_name;
                                section.Items.Add(item);
                            }
                        }
                            // шаблон документа с дефолтного формата
                        else
                        {
                            // A template section without fields: the row is split and checked, and
                            // none of its values are stored.
                            var array = ParseItems(line, section.Items.Count);
                            if (!IsReadedValid(array))
                                continue;

                            var expected = section;
                            if (expected != null && array.Count < expected.Items.Count)
                                throw new Exception(string.Format("В заголовке секции: {0} не хватает кол-ва полей", expected.Name));
                        }
                        #endregion
                    }
                    // Counts every non-empty line that reaches here, headers included, which is
                    // why the leading-row skip above fires only before the first header.
                    rowIndex++;
                }
            }
        }
        #endregion


        #region Запись документа в источник данных

        /// <summary>
        /// Writes the section as two rows, the header and its field names, unquoted and joined by
        /// Separator. A section "CurrentItems" with fields Name and Qty gives "#CurrentItems" and
        /// "Name;Qty".
        /// </summary>
        protected override void WriteSectionHeader(DocumentTemplateSectionInfo section)
        {
            WriteRow("#" + section.OriginalNameValue);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < section.Items.Count; i++)
            {
                sb.Append(section.Items[i].OriginalNameValue);
                if (i < section.Items.Count - 1)
                    sb.Append(Separator);
            }
            WriteRow(sb.ToString());
        }

        protected override void WriteDocElements(DocumentTemplateSectionInfo section, object value)
        {
            // The row must be an ArrayList of cell values; anything else throws.
            var arr = value as ArrayList;
            if (arr == null)
                throw new Exception("Данные для записи не должны отсутствовать");
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < arr.Count; i++)
            {
                string str = Convertion.ToString(arr[i]);
                if (str == null)
                    str = string.Empty;
                // Quotes are doubled before the quoting test, so a quote also triggers wrapping:
                // ab"c becomes "ab""c" and 1;2 becomes "1;2". A null cell is written as nothing
                // between separators.
                str = str.Replace("\"", "\"\"");
                if (str.IndexOfAny(dangerousChars) >= 0)
                {
                    sb.Append("\"" + str + "\"");
                }
                else
                    sb.Append(str);
                if (i < arr.Count - 1)
                    sb.Append(Separator);
            }

            WriteRow(sb.ToString());
        }
        #endregion

        #region Экспорт CSV-документа по шаблону

        /// <summary>
        /// Tells whether path resolves inside folder, with an empty folder meaning the current
        /// directory. The added trailing separator keeps out a sibling that shares the prefix: for
        /// folder C:\out, C:\out2\a.csv fails, and C:\out\..\a.csv resolves to C:\a.csv and fails
        /// too. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exports by copying a template. Header and blank lines are copied. Each section's first
        /// data row holds its field names; it is copied and followed by generated rows, and later
        /// template rows of that section are dropped. A document section gets one row of field
        /// values, while a table section gets one row per element of its collection. Generated
        /// cells are quoted and padded to numOfCols.
        /// </summary>
        private void ConvertDocumentWithTemplate(Document doc, string templateFileName)
        {
            // The name is used only when the document has no FileName field. An empty name gets a
            // time stamp. In a set name, each invalid path character, backslash, colon and slash
            // becomes a dot, so "Order 1/2" gives "Order 1.2".
            string name = doc.Name;
            if ((name == null) || (name == string.Empty))
            {
                name = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            }
            else
            {
                char[] invalidPathChars = new char[Path.InvalidPathChars.Length + 3];
                Path.InvalidPathChars.CopyTo(invalidPathChars, 0);
                invalidPathChars[Path.InvalidPathChars.Length] = '\\';
                invalidPathChars[Path.InvalidPathChars.Length + 1] = ':';
                invalidPathChars[Path.InvalidPathChars.Length + 2] = '/';
                foreach (char ch in invalidPathChars)
                {
                    name = name.Replace(ch, '.');
                }
            }
            // Template expressions such as "{Document.Number}" are resolved against the session,
            // so the document is put there first.
            Session.ActiveSession.SetWithoutEvent("Document", doc);

            // Column lists for the current section, refilled at each field-name row. fieldsOrder
            // and fieldsValue hold the positions and names of document fields or of unmapped item
            // columns, col_Name holds the item captions, and field_Name holds the item property
            // path for each non-empty caption.
            ArrayList fieldsOrder = new ArrayList();
            ArrayList fieldsValue = new ArrayList();
            ArrayList col_Name = new ArrayList();
            ArrayList field_Name = new ArrayList();

            string fileBaseName;
            // A FileName field, when the document type defines one, gives the file name as is,
            // without the character replacement applied to the name.
            if (((Expandable)doc).Fields.FindByFieldName("FileName") != null)
                fileBaseName = ((Expandable)doc).GetField("FileName") as string;
            else
                fileBaseName = name;
            // The combined path must resolve inside the download folder; otherwise the export
            // throws before any file is opened.
            string fileName = Path.Combine(this.downloadFolder, fileBaseName + ".csv");
            if (!IsInsideFolder(this.downloadFolder, fileName))
                throw new Exception(
                    string.Format("Недопустимое имя файла документа '{0}'", fileBaseName));

            // The output is created or overwritten before the template is opened; both use
            // GetEncoding.
            using (StreamWriter wr = new StreamWriter(fileName, false, GetEncoding()))
            {
                using (StreamReader rd = new StreamReader(templateFileName, GetEncoding()))
                {
                    // strNumber is the index of the current data row within a section and is reset
                    // to -1 at each braced header, so 0 marks the field-name row. currStr counts
                    // written lines for the closing check row. numOfCols is the row width: 1, or 2
                    // when a check row will need room for the count, growing to the widest
                    // template row seen.
                    int strNumber = -1;
                    int realStrNum = 0;
                    int currStr = 0;
                    string sectionName = null;

                    int numOfCols = 1;
                    if (checkLine != null && checkLine!="")
                        ++numOfCols;
                    string line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        realStrNum++;
                        // Headers are copied as written. Only a header with braces sets
                        // sectionName, keeping the braces, so "#{Document}" gives "{Document}",
                        // usable directly as an expression. A header without braces keeps the
                        // previous section name and row count.
                        if (line.TrimStart().StartsWith("#"))
                        {
                            wr.WriteLine(line);
                            currStr++;

                            int sectionOpenChar = line.IndexOf('{');
                            int sectionCloseChar = line.IndexOf('}');
                            if (sectionOpenChar != -1 && sectionCloseChar > sectionOpenChar)
                            {
                                sectionName = line.Substring(sectionOpenChar, sectionCloseChar - sectionOpenChar + 1);
                                strNumber = -1;
                            }
                        }
                        else
                        {
                            // Lines are trimmed before splitting; lines that give no cells are
                            // copied unchanged.
                            ArrayList arr = CsvParser.ParseLine(line.Trim(), this.Separator);

                            if (arr == null || arr.Count == 0)
                            {
                                wr.WriteLine(line);
                                currStr++;
                            }
                            else
                            {
                                // Check rows in the template are dropped; a new one is written at
                                // the end.
                                if (checkLine != null && checkLine != "" && (arr[0] as string) == checkLine)
                                {
                                }
                                else
                                {
                                    strNumber++;

                                    // The width only grows and is never reset, so it carries over
                                    // to later sections.
                                    if (arr.Count > numOfCols) numOfCols = arr.Count;

                                    // Only the field-name row is acted on: it is copied, and the
                                    // generated rows follow it.
                                    if (strNumber == 0)
                                    {
                                        wr.WriteLine(line);
                                        currStr++;

                                        // A section whose expression gives a
                                        // DocumentItemCollection is a table, and so is a row
                                        // before any braced header. Anything else, such as
                                        // "{Document}", is a single record.
                                        var isItems = false;
                                        if (sectionName != null)
                                        {
                                            if (Session.ActiveSession.FindTemplateValue(sectionName) is DocumentItemCollection)
                                                isItems = true;
                                        }
                                        else
                                        {
                                            isItems = true;
                                        }

                                        // документ
                                        if (!isItems)
                                        {
                                            // Records the position and name of each non-empty
                                            // caption; the Russian caption for name is aligned to
                                            // "Name".
                                            fieldsOrder.Clear();
                                            fieldsValue.Clear();

                                            for (int i = 0; i < arr.Count; i++)
                                            {
                                                string fieldName = arr[i] as string;
                                                fieldName=fieldName.Trim();

                                                if (fieldName != "")
                                                {
                                                    //выравниваем новое название колонок
                                                    if (fieldName == "Имя")
                                                        fieldName = "Name";
                                                    fieldsOrder.Add(i);
                                                    fieldsValue.Add(fieldName);
                                                }
                                            }
                                        }
                                        else // табличная часть
                                        {
                                            fieldsOrder.Clear();
                                            fieldsValue.Clear();
                                            col_Name.Clear();
                                            field_Name.Clear();

                                            // Empty captions are skipped, so generated cells close
                                            // up: captions "Name;;Qty" give field paths
                                            // [Product.Name, Qty] in output columns 0 and 1.
                                            for (int i = 0; i < arr.Count; i++)
                                            {
                                                string itemId = arr[i] as string;
                                                itemId=itemId.Trim();
                                                if (itemId == "")
                                                    continue;
                                                // Known captions are matched through
                                                // ExchangeHelper.CheckName against the name lists in
                                                // DocumentNames and replaced by a standard item
                                                // property path; the first match in this chain wins.
                                                col_Name.Add(itemId);
                                                
                                                //выравниваем новое название колонок, чтобы надежно распарсить
                                                if (ExchangeHelper.CheckName(DocumentNames.nameColumn, itemId))
                                                {
                                                    field_Name.Add("Product.Name");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.idColumn, itemId))
                                                {
                                                    field_Name.Add("ProductId");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.packingIdColumn, itemId))
                                                {
                                                    field_Name.Add("PackingId");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.firstCellColumn, itemId))
                                                {
                                                    field_Name.Add("FirstCellId");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.secondCellColumn, itemId))
                                                {
                                                    field_Name.Add("SecondCellId");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.ssccColumn, itemId))
                                                {
                                                    field_Name.Add("SSCC");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.barcodesColumn, itemId))
                                                {
                                                    field_Name.Add("Packing.Barcode");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.markingColumn, itemId))
                                                {
                                                    field_Name.Add("Packing.Marking");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.unitColumn, itemId))
                                                {
                                                    field_Name.Add("Product.UnitId");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.declaredColumn, itemId))
                                                {
                                                    field_Name.Add("DeclaredQuantity");
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.currentColumn, itemId))
                                                {
                                                    field_Name.Add("CurrentQuantity");
                                                }
                                                else
                                                {
                                                    // An unknown caption is taken as the property path
                                                    // itself, so "Price" is read as "{Item.Price}".
                                                    fieldsOrder.Add(i);
                                                    fieldsValue.Add(itemId);
                                                    field_Name.Add(itemId);            
                                                }
                                            }
                                        }

                                        // A named document section gives one row, with one cell
                                        // per recorded field in recorded order.
                                        if (!isItems && sectionName != null && sectionName != "")
                                        {
                                            string[] row = new string[numOfCols];
                                            for (int i = 0; i < fieldsValue.Count; i++)
                                            {
                                                string itemName = fieldsValue[i] as string;
                                                int fieldOrder = (int)fieldsOrder[i];
                                                string itemId = arr[fieldOrder] as string;
                                                if (itemId == null || itemId == string.Empty)
                                                {
                                                    row[i] = "\"\"";
                                                }
                                                else
                                                {
                                                    // Builds the expression from the section and field:
                                                    // "{Document}" and "Number" give
                                                    // "{Document.Number}".
                                                    var val = "{" + sectionName.Trim('{', '}') + "." + itemName + "}";
                                                    object docItemColumnValue = Session.ActiveSession.FindTemplateValue(val);
                                                    if (docItemColumnValue == null)
                                                    {
                                                        // A null value gets a typed zero when the document
                                                        // type declares the field as int32, int16, int,
                                                        // float, double or decimal. Any other type, or no
                                                        // declaration, gives an empty cell.
                                                        var xmlDoc = GetDocumentTypes();
                                                        if (xmlDoc != null)
                                                        {
                                                            DocumentType docType = xmlDoc.FindByName(doc.DocumentTypeName);
                                                            if (docType != null)
                                                            {
                                                                FieldInfo field = docType.Fields.FindByFieldName(itemName);
                                                                if (field != null)
                                                                {
                                                                    if (ExchangeHelper.ToLowerInternal(field.FieldType) == "int32"
                                                                        || ExchangeHelper.ToLowerInternal(field.FieldType) == "int16"
                                                                        || ExchangeHelper.ToLowerInternal(field.FieldType) == "int")
                                                                    {
                                                                        docItemColumnValue = 0;
                                                                    }
                                                                    else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "float")
                                                                    {
                                                                        docItemColumnValue = 0.0F;
                                                                    }
                                                                    else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "double")
                                                                    {
                                                                        docItemColumnValue = 0.0D;
                                                                    }
                                                                    else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "decimal")
                                                                    {
                                                                        docItemColumnValue = 0.0M;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (docItemColumnValue == null)
                                                        docItemColumnValue = string.Empty;

                                                    // Every cell is wrapped in quotes, and quotes inside
                                                    // the value are doubled.
                                                    row[i] = "\"" + docItemColumnValue.ToString().Replace("\"", "\"\"") + "\"";
                                                }
                                            }


                                            //заполняем не нулл, а блок в конце
                                            for (int i = fieldsValue.Count; i < row.Length; i++)
                                            {
                                                row[i] = "\"\"";
                                            }

                                            wr.WriteLine(string.Join(this.Separator.ToString(), row));
                                            currStr++;
                                        }
                                        else
                                        {
                                            // Table section: each element is put in the session as
                                            // "Item" and every column is evaluated as
                                            // "{Item.path}". If the expression does not give a
                                            // collection, the section gets no rows.
                                            IEnumerable docElements = Session.ActiveSession.FindTemplateValue(sectionName) as IEnumerable;

                                            if (docElements != null)
                                            {
                                                foreach (object element in docElements)
                                                {
                                                    Session.ActiveSession.SetWithoutEvent("Item", element);
                                                    string[] row = new string[numOfCols];
                                                    for (int i = 0; i < field_Name.Count; i++)
                                                    {
                                                        string itemName = field_Name[i] as string;
                                                        // An empty path leaves the cell null, which
                                                        // string.Join writes as nothing.
                                                        if (itemName != null && itemName != string.Empty)
                                                        {
                                                            var val = "{Item." + itemName + "}";
                                                            object docItemColumnValue = Session.ActiveSession.FindTemplateValue(val);
                                                            if (docItemColumnValue == null)
                                                            {
                                                                var xmlDoc = GetDocumentTypes();
                                                                if (xmlDoc != null)
                                                                {
                                                                    DocumentType docType = xmlDoc.FindByName(doc.DocumentTypeName);
                                                                    if (docType != null)
                                                                    {
                                                                        // Same typed-zero fallback as for document fields,
                                                                        // but looked up among the type's Columns instead of
                                                                        // its Fields.
                                                                        FieldInfo field = docType.Columns.FindByFieldName(itemName);
                                                                        if (field != null)
                                                                        {
                                                                            if (ExchangeHelper.ToLowerInternal(field.FieldType) == "int32"
                                                                                || ExchangeHelper.ToLowerInternal(field.FieldType) == "int16"
                                                                                || ExchangeHelper.ToLowerInternal(field.FieldType) == "int")
                                                                            {
                                                                                docItemColumnValue = 0;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "float")
                                                                            {
                                                                                docItemColumnValue = 0.0F;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "double")
                                                                            {
                                                                                docItemColumnValue = 0.0D;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(field.FieldType) == "decimal")
                                                                            {
                                                                                docItemColumnValue = 0.0M;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // Quotes inside the value are doubled, as in
                                                            // WriteDocElements and ConvertNewDocument.
                                                            string docItemColumnValueStr = Convert.ToString(docItemColumnValue);

                                                            docItemColumnValueStr = "\"" + docItemColumnValueStr.Replace("\"", "\"\"") + "\"";

                                                            row[i] = docItemColumnValueStr;
                                                        }
                                                    }

                                                    //заполняем не нулл, а блок в конце
                                                    for (int i = field_Name.Count; i < row.Length; i++)
                                                    {
                                                        row[i] = "\"\"";
                                                    }
                                                    wr.WriteLine(string.Join(this.Separator.ToString(), row));

                                                    currStr++;
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Closing check row: CheckLine, then the total line count including this row,
                    // then empty cells up to numOfCols. With CheckLine CTRL, a width of 2 and 5
                    // lines already written, it reads "CTRL";"6".
                    if (checkLine != null && checkLine != "")
                    {
                        string[] ps = new string[numOfCols];
                        ps[0] = "\"" + checkLine + "\"";
                        ps[1]= "\"" + (currStr+1) + "\"";

                        for (int i = 2; i < ps.Length; i++)
                        {
                            ps[i] = "\"\"";
                        }
                        wr.WriteLine(string.Join(this.Separator.ToString(), ps));
                        currStr++;
                    }
                }
            }


        }
        #endregion

        #region Экспорт CSV-документа без шаблона
        /// <summary>
        /// Exports without a field-name row. The template is read for two non-empty lines: the
        /// first cell of the first names the collection to export, such as
        /// "{Document.CurrentItems}", and the second lists one expression per column. Each element
        /// of the collection becomes one row.
        /// </summary>
        private void ConvertNewDocument(Document doc)
        {
            string templateFileName = Path.Combine(DownloadTemplatesFolder, doc.DocumentTypeName + ".csv");
            if (!File.Exists(templateFileName))
            {
                // Falls back to the generic template; if that is missing too, the export throws.
                templateFileName = Path.Combine(DownloadTemplatesFolder, "Документ.csv");
                if (!File.Exists(templateFileName))
                    throw new Exception(
                        string.Format("Файл шаблона не найден по пути '{0}'", templateFileName));
            }
            string line;
            string arrayFormula = null;
            string[] columns = null;
            using (StreamReader rd = new StreamReader(templateFileName, GetEncoding()))
            {
                int numLine = 0;
                while ((line = rd.ReadLine()) != null)
                {
                    //строку перепарсим, либо счетчик будеть поехавший. А данные все равно уже прочитаны.
                    ArrayList arr = CsvParser.ParseLine(line, this.Separator);
                    if (arr == null || arr.Count == 0)
                        continue; // пропускаем пустые строки
                    // Only the first cell of the first non-empty line is kept; the second
                    // non-empty line gives the columns, and the rest of the file is not read.
                    if (numLine == 0)
                    {
                        arrayFormula = arr[0] as string; // массив объектов (строки)
                        arrayFormula=arrayFormula.Trim();
                    }
                    else
                    {
                        columns = arr.ToArray(typeof(string)) as string[];
                        break;
                    }
                    numLine++;
                }
            }

            // Both parts are required; each missing one throws with an example of the expected
            // form.
            if (arrayFormula == null || arrayFormula==string.Empty)
                throw new Exception("Ошибка обработки шаблона 'Документ.csv'. Не найден источник записей документа. Задайте источник записей в начале шаблона, например, '{Document.CurrentItems}'.");
            if (columns == null)
                throw new Exception("Ошибка обработки шаблона 'Документ.csv'. Не найден список полей. Задайте список полей второй строкой шаблона, например, '{Item.Product.Barcode};{Item.CurrentQuantity}'.");

            // Same naming as ConvertDocumentWithTemplate, but FileName is not consulted here.
            string name = doc.Name;
            if ((name == null) || (name == string.Empty))
            {
                name = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            }
            else
            {
                char[] invalidPathChars = new char[Path.InvalidPathChars.Length + 3];
                Path.InvalidPathChars.CopyTo(invalidPathChars, 0);
                invalidPathChars[Path.InvalidPathChars.Length] = '\\';
                invalidPathChars[Path.InvalidPathChars.Length + 1] = ':';
                invalidPathChars[Path.InvalidPathChars.Length + 2] = '/';
                foreach (char ch in invalidPathChars)
                {
                    name = name.Replace(ch, '.');
                }
            }
            Session.ActiveSession.SetWithoutEvent("Document", doc);
            //вычисляю массив объектов, которые надо выгрузить
            IEnumerable docElements = Session.ActiveSession.FindTemplateValue(arrayFormula) as IEnumerable;
            // Nothing is written and no progress is reported when the expression does not give a
            // collection.
            if (docElements != null)
            {
                //Конвертирую
                string fileName = Path.Combine(this.downloadFolder, name + ".csv");
                using (StreamWriter wr = new StreamWriter(fileName, false, GetEncoding()))
                {
                    foreach (object element in docElements)
                    {
                        Session.ActiveSession.SetWithoutEvent("Item", element);
                        // Row width follows the template's column count; an empty expression
                        // leaves a null cell, written as nothing.
                        string[] row = new string[columns.Length];
                        for (int i = 0; i < columns.Length; i++)
                        {
                            string columnFormula = columns[i];
                            if (columnFormula != null && columnFormula != string.Empty)
                            {
                                object columnValue = Session.ActiveSession.FindTemplateValue(columnFormula);
                                // Convert.ToString gives an empty string for null, so a missing
                                // value gives an empty cell.
                                string strValue = Convert.ToString(columnValue);
                                bool quoteWr = false;

                                // Quotes are doubled, and the value is wrapped when it holds a
                                // quote, semicolon or comma: 2,5 becomes "2,5" and a"b becomes
                                // "a""b". The test is fixed and does not follow Separator.
                                if (strValue.IndexOf('\"')>=0)
                                {
                                    quoteWr = true;
                                    strValue=strValue.Replace("\"", "\"\"");
                                }
                                if (strValue.IndexOf(';')>=0)
                                {
                                    quoteWr = true;
                                }
                                if (strValue.IndexOf(',')>=0)
                                {
                                    quoteWr = true;
                                }
                                if (quoteWr)
                                {
                                    strValue = "\"" + strValue + "\"";
                                }

                                row[i] = strValue;
                            }
                        }

                        wr.WriteLine(string.Join(this.Separator.ToString(), row));
                    }

                }
                OnProgress(1, string.Format(
                    "Документ '{0}' преобразован в файл '{1}'.", doc.Name, Path.GetFileName(fileName)), false);
            }
        }
        #endregion

        /// <summary>
        /// Конвертирование документа
        /// </summary>
        /// <param name="doc">документ</param>
        public override void ConvertDocumentDownload(Document doc)
        {
            // Tries the type-specific template first, then the generic one; whichever path results
            // goes to ConvertDocumentWithTemplate.
            string templateFileName = Path.Combine(this.DownloadTemplatesFolder, doc.DocumentTypeName + ".csv");
            if (!File.Exists(templateFileName))
                templateFileName = Path.Combine(this.DownloadTemplatesFolder, "Документ.csv");


            ConvertDocumentWithTemplate(doc, templateFileName);
        }
    }
}
