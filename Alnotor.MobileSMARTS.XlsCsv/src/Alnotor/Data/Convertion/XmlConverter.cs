/*
 * Reads and writes XML exchange files, with an XML template deciding the layout in both
 * directions. On import, LoadTemplateForTable finds the template's row element and its {…}
 * placeholders and stores them as the row name and column list. InitReader then loads the data
 * file, and each ReadNextRowForTable call returns the next element with that name as values in
 * column order. A template must be loaded before reading, because rows and columns are matched
 * only by the stored names. On export, ExportDocument rebuilds the document template's root from
 * its child elements, filling values through the active session and repeating parts for each item
 * of a sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Alnotor.Warehouse;

namespace Alnotor.Data.Convertion
{
    #region XML exchanger

    public class XmlConverter : MobileSMARTS.ConverterBase
    {
        public XmlConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        public override string GetExtension()
        {
            return ".xml";
        }

        /// <summary>
        /// Returns the placeholder texts in the order they were found, or null when the file is
        /// missing. The row name and schema are reset first, so a missing template leaves no
        /// columns from an earlier load.
        /// </summary>
        protected override List<string> LoadTemplateForTable(string filename)
        {
            // Without a template no element is known as a row, so reading finds no rows.
            rootRowElement = "";
            schemaForTable = null;
            if (!File.Exists(filename))
                return null;

            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            XmlElement pattern = SearchIsMSRowElement(doc.DocumentElement);
            if (pattern == null)
                throw new Exception(string.Format("В шаблоне '{0}' не найден ни один узел с аттрибутом 'isMSRow'.", filename));
            rootRowElement = pattern.Name;
            schemaForTable = new List<SchemaElementDescription>();
            List<string> result = new List<string>();
            // The returned strings and schemaForTable are filled in one walk, so entry i of each
            // describes the same column.
            GetTableSchemaData(pattern, result, schemaForTable);
            return result;
        }
        /// <summary>
        /// Walks the subtree depth first: first the element's own attributes, then its child
        /// elements, and the trimmed text only of an element with no child elements. Each value
        /// wrapped in braces becomes one column. Example: &lt;Row isMSRow="1"
        /// id="{Id}"&gt;&lt;Name&gt;{Name}&lt;/Name&gt;&lt;/Row&gt; yields {Id} (attribute id,
        /// owner Row) and then {Name} (element Name); isMSRow="1" is skipped because it has no
        /// braces.
        /// </summary>
        private void GetTableSchemaData(XmlElement root, List<string> schemaElements, List<SchemaElementDescription> schemaForFill)
        {
            foreach (XmlAttribute attr in root.Attributes)
            {
                if (!string.IsNullOrEmpty(attr.Value))
                {
                    string body = attr.Value.Trim();
                    // Only a whole value such as "{Code}" counts; "x{Code}" is not a column.
                    if (body.StartsWith("{") && body.EndsWith("}"))
                    {
                        schemaElements.Add(body);
                        schemaForFill.Add(new SchemaElementDescription(attr.Name, true, body) { OwnerName = root.Name });
                    }
                }
            }
            bool hasChildren = false;
            if (root.HasChildNodes)
            {
                foreach (XmlNode child in root.ChildNodes)
                {
                    XmlElement elem = child as XmlElement;
                    if (elem != null)
                    {
                        hasChildren = true;
                        GetTableSchemaData(elem, schemaElements, schemaForFill);
                    }
                }
            }
            // Text of an element with child elements is skipped, since its InnerText would merge
            // the children's text.
            if (!hasChildren)
            {
                string body = root.InnerText.Trim();
                if (body.StartsWith("{") && body.EndsWith("}"))
                {
                    schemaElements.Add(body);
                    schemaForFill.Add(new SchemaElementDescription(root.Name, false, body));
                }
            }
        }
        /// <summary>
        /// Preorder search that returns the first element whose isMSRow attribute is non-empty: the
        /// element itself before its descendants, and earlier children before later ones. An empty
        /// isMSRow="" does not match.
        /// </summary>
        private XmlElement SearchIsMSRowElement(XmlElement root)
        {
            string str = root.GetAttribute("isMSRow");
            if (!string.IsNullOrEmpty(str))
                return root;
            foreach (XmlNode child in root.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null)
                {
                    XmlElement el = SearchIsMSRowElement(childElement);
                    if (el != null)
                        return el;
                }
            }
            return null;
        }
        protected override MobileSMARTS.IDataProvider CreateExchanger()
        {
            return new XmlProvider();
        }

        /// <summary>
        /// ElementName is the attribute name when Attribute is true and the element name otherwise.
        /// Template keeps the placeholder text with its braces.
        /// </summary>
        public class SchemaElementDescription
        {
            public SchemaElementDescription(string elementName, bool attribute, string template)
            {
                ElementName = elementName;
                Attribute = attribute;
                Template = template;
            }
            public string ElementName { get; set; }
            public bool Attribute { get; set; }
            public string Template { get; set; }
            /// <summary>
            /// For an attribute: the name of the element that carries it, the row element or one of
            /// its descendants.
            /// </summary>
            public string OwnerName { get; set; }
        }
        /// <summary>
        /// Column list from the last loaded template, in the same order as the list
        /// LoadTemplateForTable returns. It is null until a template loads, and ReadNextRowForTable
        /// walks it for every row.
        /// </summary>
        private List<SchemaElementDescription> schemaForTable = null;

        /// <summary>
        /// Resetting the cursor makes the next read query the rows again from the new document.
        /// With no XmlResolver, external resources such as DTDs that the file refers to are not
        /// fetched.
        /// </summary>
        protected override bool InitReader(string filename)
        {
            convertibleNodes = null;
            currentPos = -1;
            dataDoc = new XmlDocument();
            dataDoc.XmlResolver = null;
            dataDoc.Load(filename);
            return true;
        }

        protected override bool InitReader(TextReader reader)
        {
            convertibleNodes = null;
            currentPos = -1;
            dataDoc = new XmlDocument();
            dataDoc.XmlResolver = null;
            dataDoc.Load(reader);
            return true;
        }

        private const int COUNT_PARTIAL = 100;
        private XmlDocument dataDoc = null;
        private XmlNodeList convertibleNodes = null;
        private string rootRowElement = "";
        /// <summary>
        /// -1 means the rows have not been queried yet; otherwise this is the index in
        /// convertibleNodes of the next row to read.
        /// </summary>
        private int currentPos = -1;

        /// <summary>
        /// Returns one row per call as values in schema order, or null once every row element has
        /// been read. Example: with the columns {Id} and {Name}, &lt;Row
        /// id="7"&gt;&lt;Name&gt;Nut&lt;/Name&gt;&lt;/Row&gt; gives ["7", "Nut"].
        /// </summary>
        protected override IList ReadNextRowForTable(bool readNull = true)
        {
            if (currentPos < 0)
            {
                // Rows are queried on the first read. The query matches every element with the row
                // name anywhere in the document, nested ones included, in document order.
                convertibleNodes = dataDoc.GetElementsByTagName(rootRowElement);
                currentPos = 0;
            }

            List<object> data = new List<object>();
            while (currentPos < convertibleNodes.Count)
            {
                XmlElement row = convertibleNodes[currentPos] as XmlElement;
                if (row == null)
                {
                    currentPos++;
                    continue;
                }

                foreach (SchemaElementDescription schemaElem in schemaForTable)
                {
                    if (schemaElem.Attribute)
                    {
                        // The attribute is read from the element that carries it in the template:
                        // the row itself, or else its first descendant with that name.
                        XmlElement owner = row.Name == schemaElem.OwnerName ? row : row.GetElementsByTagName(schemaElem.OwnerName)[0] as XmlElement;
                        // A missing attribute gives an empty string from GetAttribute, while a
                        // missing owner element gives null.
                        data.Add(owner == null ? null : owner.GetAttribute(schemaElem.ElementName));
                    }
                    else
                    {
                        // Takes the first descendant with that name. If there is none, the row
                        // itself is used when it has that name, which covers a placeholder in the
                        // row's own text.
                        XmlNodeList cell = row.GetElementsByTagName(schemaElem.ElementName);
                        if (cell == null || cell.Count == 0)
                        {
                            if (row.Name == schemaElem.ElementName)
                                data.Add(row.InnerText);
                            else
                                data.Add(null);
                        }
                        else
                            data.Add(cell[0].InnerText);
                    }
                }
                // The cursor moves past this row before returning, so the next call reads the
                // following one.
                currentPos++;
                return data;
            }
            return null;
        }

        /// <summary>
        /// Products, cells and pallets are read like tables: rows are the elements named like the
        /// template's isMSRow element, values its {placeholders}.
        /// </summary>
        protected override List<string> LoadTemplateForCells(string filename)
        {
            return LoadTemplateForTable(filename);
        }

        protected override List<string> LoadTemplateForProducts(string filename, out int rowIndex)
        {
            rowIndex = 0;
            return LoadTemplateForTable(filename);
        }

        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            rowIndex = -1;
            return ReadNextRowForTable(readNull);
        }

        /// <summary>
        /// An XML file has no text lines: each call moves on by one row and gives no text, so the
        /// text read loops (document templates) end with the rows.
        /// </summary>
        protected override object ReadNextExchangerRawData(bool readNull = true)
        {
            ReadNextRowForTable(readNull);
            return null;
        }

        /// <summary>
        /// Returns false before the first read, because rows are only counted then. Returns true
        /// once the cursor has passed the last row element.
        /// </summary>
        protected override bool EndOfSource
        {
            get
            {
                if (currentPos < 0)
                    return false;
                if (currentPos >= convertibleNodes.Count)
                    return true;
                return false;
            }
        }

        #region Export

        /// <summary>
        /// The template is looked up in this order: the given file, then
        /// &lt;DocumentTypeName&gt;.xml, Документ.xml and Document.xml in the templates folder. An
        /// exporter from GetDocExporter can stop the export through OnPreExport, or take it over
        /// fully when IsExportFullDocument is true. Otherwise the result is built from the template
        /// and saved to downloadFolder.
        /// </summary>
        public override void ExportDocument(Document doc, DocumentType docType, string templateFilename)
        {
            // Проверяем наличие шаблона документа
            if (!File.Exists(templateFilename))
                templateFilename = Path.Combine(DownloadTemplatesFolder, doc.DocumentTypeName + GetExtension());
            if (!File.Exists(templateFilename))
                templateFilename = Path.Combine(DownloadTemplatesFolder, "Документ" + GetExtension());
            if (!File.Exists(templateFilename))
                templateFilename = Path.Combine(DownloadTemplatesFolder, "Document" + GetExtension());
            if (!File.Exists(templateFilename))
                throw new Exception(string.Format("Шаблон документа '{0}' отсутствует!", doc.DocumentTypeName));

            XmlDocument templateDoc = null;
            try
            {
                templateDoc = new XmlDocument();
                templateDoc.Load(templateFilename);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Не удалось загрузить шаблон документа '{0}'", templateFilename), e);
            }

            // The document is put in the session before the exporter hooks and the template walk
            // run, so it is already set for both.
            Session.ActiveSession["Document"] = doc;
            MobileSMARTS.IDocumentExportProcessor exporter = GetDocExporter(docType);
            if (exporter != null)
            {
                if (!exporter.OnPreExport(storageAccessProvider, docType, doc))
                    return;

                if (exporter.IsExportFullDocument)
                {
                    exporter.ExportDocFull(docType, doc, downloadFolder, DownloadTemplatesFolder);
                    return;
                }
            }

            // The clone keeps the root element and its attributes but loses all children. Only the
            // template's child elements are then rebuilt, so text or comments directly under the
            // root are dropped.
            XmlDocument templateResult = templateDoc.Clone() as XmlDocument;
            while (templateResult.DocumentElement.HasChildNodes)
            {
                templateResult.DocumentElement.RemoveChild(templateResult.DocumentElement.FirstChild);
            }
            foreach (XmlNode tableNode in templateDoc.DocumentElement)
            {
                XmlElement tableElem = tableNode as XmlElement;
                if (tableElem == null)
                    continue;
                ExportTemplateElement(tableElem, templateResult.DocumentElement, templateResult);
            }
            string nameFile = GetFileNameForSave(doc);
            string filename = Path.Combine(downloadFolder, nameFile);
            templateResult.Save(filename);
        }

        /// <summary>
        /// Each character that is invalid in a file name is replaced by '.', so "A/B" becomes
        /// "A.B.xml". A null or empty name becomes "Документ" followed by the current day, month,
        /// year, hours and minutes.
        /// </summary>
        public string GetFileNameForSave(Document doc)
        {
            string docName = doc.Name;
            if (docName == null || docName == string.Empty)
                docName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            else
            {
                char[] invalidChars = Path.GetInvalidFileNameChars();
                foreach (char c in invalidChars)
                {
                    docName = docName.Replace(c, '.');
                }
            }
            return docName + GetExtension();
        }

        /// <summary>
        /// If the session resolves the element's name to an enumerable, the element itself is not
        /// written. Its child elements are exported once per item, straight under destRoot, with
        /// that item stored under "Item". Otherwise the element is copied, its values are filled
        /// in, and its children are exported beneath the copy.
        /// </summary>
        private void ExportTemplateElement(XmlElement templRoot, XmlElement destRoot, XmlDocument destDocument)
        {
            IEnumerable items = null;
            try
            {
                items = Session.ActiveSession.FindTemplateValue(templRoot.Name, true) as IEnumerable;
            }
            catch { }
            if (items != null)
            {
                // The outer "Item" is saved and then restored in finally, so after a nested
                // sequence the enclosing element still sees its own item, even when an exception
                // occurs.
                object oldItem = Session.ActiveSession["Item"];
                try
                {
                    foreach (object item in items)
                    {
                        Session.ActiveSession["Item"] = item;
                        foreach (XmlNode templChild in templRoot.ChildNodes)
                        {
                            XmlElement templChildElem = templChild as XmlElement;
                            if (templChildElem != null)
                                ExportTemplateElement(templChildElem, destRoot, destDocument);
                        }
                    }
                }
                finally
                {
                    Session.ActiveSession["Item"] = oldItem;
                }
                return;
            }

            // A shallow import copies the attributes but not the children; the attributes are
            // overwritten below with processed values.
            XmlElement destElem = destDocument.ImportNode(templRoot, false) as XmlElement;
            destElem = destRoot.AppendChild(destElem) as XmlElement;
            if (destElem == null)
                return;

            foreach (XmlAttribute attr in templRoot.Attributes.Cast<XmlAttribute>())
            {
                if (!string.IsNullOrEmpty(attr.Value))
                {
                    string body = attr.Value.Trim();
                    object bodyVal = Session.ActiveSession.ProcessTemplate(body);
                    // A null result removes the attribute instead of writing it empty. Attributes
                    // that are empty in the template are kept as copied.
                    if (bodyVal != null)
                    {
                        string bodyStr = bodyVal.ToString();
                        destElem.SetAttribute(attr.Name, bodyStr);
                    }
                    else
                    {
                        destElem.RemoveAttribute(attr.Name);
                    }
                }
            }
            bool hasChildren = false;
            if (templRoot.HasChildNodes)
            {
                foreach (XmlNode child in templRoot.ChildNodes)
                {
                    XmlElement elem = child as XmlElement;
                    if (elem != null)
                    {
                        ExportTemplateElement(elem, destElem, destDocument);
                        hasChildren = true;
                    }
                }
            }
            if (!hasChildren)
            {
                string body = templRoot.InnerText.Trim();
                object bodyVal = Session.ActiveSession.ProcessTemplate(body);
                // Invariant formatting writes numbers with '.' as the decimal separator, and a
                // null value gives an empty text. Booleans are lowercased to "true" or "false".
                destElem.InnerText = Convert.ToString(bodyVal, CultureInfo.InvariantCulture);
                if (bodyVal is bool)
                    destElem.InnerText = destElem.InnerText.ToLowerInvariant();
            }
        }

        #endregion

        protected override void ReadSourceDocument(DocumentType docType, MobileSMARTS.IDocumentImportProcessor docImporter, MobileSMARTS.DocumentTemplateInfo docTemplate, ref Document doc)
        {
        }
        protected override void WriteSectionHeader(MobileSMARTS.DocumentTemplateSectionInfo section)
        {
        }
        protected override void WriteDocElements(MobileSMARTS.DocumentTemplateSectionInfo section, object value)
        {
        }
    }

    /// <summary>
    /// Adds nothing to FileBasedDataProviderBase; CreateExchanger hands out a new one for each
    /// call.
    /// </summary>
    public class XmlProvider : MobileSMARTS.FileBasedDataProviderBase
    {
        public XmlProvider()
        {
        }
    }
    #endregion XML transfering
}
