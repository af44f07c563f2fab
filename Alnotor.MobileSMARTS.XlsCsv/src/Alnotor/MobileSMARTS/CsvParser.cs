using System.Collections;
using System.Text;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Разбор строки CSV на поля.
    /// </summary>
    public static class CsvParser
    {
        /// <summary>
        /// Разбирает строку на поля по разделителю. Поле в двойных кавычках может содержать
        /// разделитель, удвоенная кавычка внутри него дает одну кавычку. Пустая строка дает пустой
        /// список, null дает null.
        /// </summary>
        /// <param name="line">Строка CSV.</param>
        /// <param name="separator">Разделитель полей.</param>
        /// <param name="fieldsCount">Сколько полей взять не более; 0 - все поля строки.</param>
        /// <returns>Поля строки (строки).</returns>
        public static ArrayList ParseLine(string line, char separator, int fieldsCount = 0)
        {
            if (line == null)
                return null;
            ArrayList fields = new ArrayList();
            if (line.Length == 0)
                return fields;

            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                            inQuotes = false;
                    }
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    inQuotes = true;
                else if (c == separator)
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                    if (fieldsCount > 0 && fields.Count == fieldsCount)
                        return fields;
                }
                else
                    field.Append(c);
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
