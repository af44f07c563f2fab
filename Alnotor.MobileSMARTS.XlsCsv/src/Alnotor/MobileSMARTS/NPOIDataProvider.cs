using System;
using System.Collections.Generic;
using NPOI.SS.UserModel;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Чтение строк первого листа книги Excel (xls, xlsx) через NPOI. Каждая строка отдается
    /// списком ячеек ICell с колонки 0; номер строки листа - в LastDataPosition.
    /// </summary>
    public class NPOIDataProvider : FileBasedDataProviderBase
    {
        private readonly ExcelConverter converter;
        private ISheet sheet;
        private int nextRow;

        public NPOIDataProvider(ExcelConverter converter)
        {
            this.converter = converter;
            Id = "npoi";
        }

        public override bool InitExchange(string initializationString, ExchangeDirection direction)
        {
            base.InitExchange(initializationString, direction);
            sheet = null;
            if (IsInited)
            {
                // Книги читаются только; выгрузка документов в Excel идет через ExcelConverter.ConvertDocument.
                if (direction != ExchangeDirection.From)
                {
                    IsInited = false;
                    return false;
                }
                try
                {
                    IWorkbook workbook = converter.GetWorkbook(Filename);
                    if (workbook != null && workbook.NumberOfSheets > 0)
                    {
                        sheet = workbook.GetSheetAt(0);
                        nextRow = sheet.FirstRowNum;
                    }
                    else
                        IsInited = false;
                }
                catch (Exception ex)
                {
                    IsInited = false;
                    Log.Write("NPOIDataProvider::InitExchange failed", ex);
                }
            }
            return IsInited;
        }

        public override void CloseExchange()
        {
            base.CloseExchange();
            sheet = null;
        }

        /// <summary>
        /// Следующая непустая строка листа. parameters[0] (bool readNull): отсутствующие ячейки
        /// дают null на своем месте, иначе пропускаются. По окончании листа - null.
        /// </summary>
        public override object RetrieveData(params object[] parameters)
        {
            if (sheet == null)
                return null;
            bool readNull = !(parameters != null && parameters.Length > 0 && parameters[0] is bool) || (bool)parameters[0];
            while (nextRow <= sheet.LastRowNum)
            {
                IRow row = sheet.GetRow(nextRow++);
                if (row == null || row.LastCellNum <= 0)
                    continue;
                LastDataPosition = row.RowNum;
                List<ICell> cells = new List<ICell>();
                for (int i = 0; i < row.LastCellNum; i++)
                {
                    ICell cell = row.GetCell(i);
                    if (cell != null || readNull)
                        cells.Add(cell);
                }
                return cells;
            }
            return null;
        }
    }
}
