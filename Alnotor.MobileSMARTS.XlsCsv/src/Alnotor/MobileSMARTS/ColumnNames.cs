using System;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Перевод имени колонки по таблице имен: первое имя строки - текущее, остальные - прежние и русские.
    /// </summary>
    static class ColumnNames
    {
        public static string Translate(string[][] table, string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            string trimmed = ExchangeHelper.TrimBracesAndQuotes(name);
            foreach (string[] row in table)
            {
                foreach (string alias in row)
                {
                    if (string.Compare(alias, trimmed, StringComparison.OrdinalIgnoreCase) == 0)
                        return row[0];
                }
            }
            return trimmed;
        }
    }
}
