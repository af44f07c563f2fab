using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Interface for table processing before conversion - for special table processing
    /// </summary>
    public interface ITableProcessor
    {
        /// <summary>
        /// Method is invoked for some Pre-processing of tables BEFORE conversion process
        /// </summary>
        Alnotor.Warehouse.RowCollection OnPreTable(DocumentTableInfo tableInfo);
        /// <summary>
        /// Method is invoked for some Post-processing of tables AFTER conversion process
        /// </summary>
        void OnPostTable(DocumentTableInfo tableInfo, ref RowCollection rows);
        /// <summary>
        /// Method is invoked for some Pre-processing of table ROWS BEFORE conversion process, can do something with row or tableInfo
        /// </summary>
        Alnotor.Warehouse.Row OnPreTableRow(DocumentTableInfo tableInfo);
        /// <summary>
        /// Method is invoked for some Post-processing of table ROWS AFTER conversion process
        /// </summary>
        /// <returns>true, if row must not be changed</returns>
        bool OnPostTableRow(DocumentTableInfo tableInfo, ref Row row);
    }
}
