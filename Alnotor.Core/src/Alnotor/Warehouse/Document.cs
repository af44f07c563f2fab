/*
 * Models a document with header properties, declared and actual line lists, tables and states; the
 * four collections are created with it and exposed by getters only. CombinedItems builds a new
 * merged list from copies on every read, so editing its lines leaves the stored lists unchanged.
 * It is kept out of XML serialization.
 */
using System;
using System.Xml.Serialization;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Документ: шапка, заявленные и фактические строки, таблицы и история состояний.
    /// </summary>
    public class Document : Expandable
    {
        private readonly DocumentItemCollection declaredItems = new DocumentItemCollection();
        private readonly DocumentItemCollection currentItems = new DocumentItemCollection();
        private readonly DocumentTableCollection tables = new DocumentTableCollection();
        private readonly DocumentStateCollection states = new DocumentStateCollection();

        public Document()
        {
            CreateDate = DateTime.Now;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string DocumentTypeName { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// Кому назначен документ (идентификатор пользователя).
        /// </summary>
        public string Appointment { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string WarehouseId { get; set; }
        public string Barcode { get; set; }
        public string Description { get; set; }
        public bool DistributeByBarcode { get; set; }
        public bool ServerHosted { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIP { get; set; }
        /// <summary>
        /// Документ завершён на терминале.
        /// </summary>
        public bool Finished { get; set; }
        public LicenseStatus LicenseStatus { get; set; }

        public DocumentItemCollection DeclaredItems
        {
            get { return declaredItems; }
        }

        public DocumentItemCollection CurrentItems
        {
            get { return currentItems; }
        }

        /// <summary>
        /// Заявленные и фактические строки, сведённые по товару, упаковке и ячейкам: у каждой
        /// строки заявленное и фактическое количество.
        /// </summary>
        [XmlIgnore]
        public DocumentItemCollection CombinedItems
        {
            get
            {
                var result = new DocumentItemCollection();
                foreach (DocumentItem item in declaredItems)
                {
                    DocumentItem combined = item.Clone();
                    // Declared copies start with actual quantity 0, so actual amounts come only
                    // from currentItems.
                    combined.CurrentQuantity = 0;
                    result.Add(combined);
                }
                foreach (DocumentItem item in currentItems)
                {
                    // Find returns the first line at the same position, so with duplicate declared
                    // lines only the first collects actual quantity. An actual line may also match
                    // the copy made for an earlier unmatched actual line.
                    DocumentItem combined = result.Find(c => c.IsSamePosition(item));
                    if (combined == null)
                    {
                        // An actual line with no declared match becomes its own row with declared
                        // quantity 0.
                        combined = item.Clone();
                        combined.DeclaredQuantity = 0;
                        combined.CurrentQuantity = 0;
                        result.Add(combined);
                    }
                    // E.g. declared 10 and two actual lines of 4 and 3 at one position give a
                    // single row with 10 declared and 7 actual.
                    combined.CurrentQuantity += item.CurrentQuantity;
                }
                // Renumbers from 1 in result order: declared lines first, then unmatched actual
                // lines in their order.
                for (int i = 0; i < result.Count; i++)
                    result[i].Index = i + 1;
                return result;
            }
        }

        public DocumentTableCollection Tables
        {
            get { return tables; }
        }

        public DocumentStateCollection States
        {
            get { return states; }
        }
    }
}
