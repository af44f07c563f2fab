using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Учет обработанных файлов обмена: для каждого файла запоминаются его время изменения, размер
    /// и версия данных в хранилище на момент последней обработки. Записи хранятся в файле
    /// ExchangeInfo.txt рядом с обработанным файлом.
    /// </summary>
    public static class ExchangeInfo
    {
        const string InfoFileName = "ExchangeInfo.txt";
        static readonly object sync = new object();

        /// <summary>
        /// Нужно ли обрабатывать файл: он есть и после последней обработки изменился сам файл или
        /// версия данных в хранилище.
        /// </summary>
        public static bool IsNeedConvertXml(string fileName, string version)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return false;
            lock (sync)
            {
                string stored;
                if (!Load(fileName).TryGetValue(Path.GetFileName(fileName).ToLowerInvariant(), out stored))
                    return true;
                return stored != Describe(fileName, version);
            }
        }

        /// <summary>
        /// Запомнить, что файл обработан при данной версии данных в хранилище.
        /// </summary>
        public static void SetConvertInfoXml(string fileName, string version)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return;
            lock (sync)
            {
                var records = Load(fileName);
                records[Path.GetFileName(fileName).ToLowerInvariant()] = Describe(fileName, version);
                StringBuilder sb = new StringBuilder();
                foreach (var pair in records)
                    sb.Append(pair.Key).Append('\t').Append(pair.Value).AppendLine();
                File.WriteAllText(InfoPath(fileName), sb.ToString(), Encoding.UTF8);
            }
        }

        static string InfoPath(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), InfoFileName);
        }

        static string Describe(string fileName, string version)
        {
            FileInfo fi = new FileInfo(fileName);
            return fi.LastWriteTimeUtc.Ticks + "\t" + fi.Length + "\t" + (version ?? "");
        }

        static Dictionary<string, string> Load(string fileName)
        {
            var records = new Dictionary<string, string>();
            string path = InfoPath(fileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                        records[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            }
            return records;
        }
    }
}
