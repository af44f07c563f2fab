using Alnotor.Warehouse;
using Alnotor.Warehouse.TaskExchange;
using NPOI.SS.UserModel;

namespace Alnotor.MobileSMARTS
{
    #region XLS transfering

    public class XlsConverterNPOI : ExcelConverter
    {
        public XlsConverterNPOI()
            : this(null)
        {
        }
        public XlsConverterNPOI(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        public override string GetExtension()
        {
            return ".xls";
        }

        /// <summary>
        /// Intentionally empty, so the .xls output leaves page breaks where they were when rows are
        /// inserted.
        /// </summary>
        protected override void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount)
        {
        }
    }
    public class XlsxConverter : ExcelConverter
    {
        public XlsxConverter()
            : this(null)
        {
        }
        public XlsxConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        public override string GetExtension()
        {
            return ".xlsx";
        }

        /// <summary>
        /// Every stored page break below the inserted block is moved down by nCount rows, so
        /// printed pages still split at the same content. Example: a break at row 20 with 3 rows
        /// inserted at row 10 ends up at row 23. The breaks are taken once and moved farthest
        /// first in the direction they move, so a moved break never lands on one still to be moved.
        /// </summary>
        protected override void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount)
        {
            int[] rowBreaks = sheet.RowBreaks;
            System.Array.Sort(rowBreaks);
            if (nCount > 0)
                System.Array.Reverse(rowBreaks);
            for (int nBreak = 0; nBreak < rowBreaks.Length; nBreak++)
            {
                int nRow = rowBreaks[nBreak];
                // Only breaks strictly after nIndex shift; a break on the insertion row itself
                // stays put.
                if (nRow > nIndex)
                {
                    sheet.RemoveRowBreak(nRow);
                    nRow += nCount;
                    sheet.SetRowBreak(nRow);
                }
            }
        }
    }

    #endregion
}
