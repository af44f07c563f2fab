using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Общие процедуры обмена: разбор имен полей и секций, архивирование файлов, сборка
    /// обработчиков из файлов *.cs папок шаблонов.
    /// </summary>
    public static class ExchangeHelper
    {
        /// <summary>
        /// Убрать пробелы, фигурные скобки и кавычки по краям: "{Name}" и "\"Name\"" дают "Name".
        /// </summary>
        public static string TrimBracesAndQuotes(string value)
        {
            if (value == null)
                return null;
            return value.Trim().Trim('{', '}', '"', '\'').Trim();
        }

        /// <summary>
        /// Оканчивается ли имя на указанный суффикс (без учета регистра).
        /// </summary>
        public static bool IsEnds(string name, string suffix)
        {
            if (name == null || suffix == null)
                return false;
            return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Имя секции, обозначающей сам документ (шапку): Document или Документ.
        /// </summary>
        public static bool IsDocumentName(string name)
        {
            string s = TrimBracesAndQuotes(name);
            return string.Compare(s, "Document", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(s, "Документ", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Имя таблицы документа из имени секции: "{Document.Tables.Серии}" и "Серии" дают "Серии".
        /// </summary>
        public static string GetDocumentTableNameOnly(string name)
        {
            string s = TrimBracesAndQuotes(name);
            if (s == null)
                return null;
            if (s.StartsWith("Document.", StringComparison.OrdinalIgnoreCase))
                s = s.Substring("Document.".Length);
            if (s.StartsWith("Tables.", StringComparison.OrdinalIgnoreCase))
                s = s.Substring("Tables.".Length);
            return s;
        }

        /// <summary>
        /// Names are separated by '|' and matched whole, ignoring case. For example, "a.xml|B.XML"
        /// with "b.xml" gives true.
        /// </summary>
        public static bool CheckName(string names, string testName)
        {
            string[] nameList = names.Split(new char[] { '|' });
            testName = testName.ToLower();
            foreach (string item in nameList)
            {
                if (item.ToLower() == testName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Строка в нижнем регистре; null дает пустую строку.
        /// </summary>
        public static string ToLowerInternal(string value)
        {
            return value == null ? string.Empty : value.ToLowerInvariant();
        }

        /// <summary>
        /// Переносит файл в папку архива под именем с меткой времени "dd.MM.yy HH.mm ". Без папки
        /// архива файл остается на месте.
        /// </summary>
        public static void BackupFile(string archiveFolder, string file)
        {
            if (string.IsNullOrEmpty(archiveFolder))
                return;
            if (!Directory.Exists(archiveFolder))
                Directory.CreateDirectory(archiveFolder);
            File.Copy(file, Path.Combine(archiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
            File.Delete(file);
        }

        /// <summary>
        /// Компилирует исходный текст C# в сборку в памяти. Ссылки - все загруженные сборки, кроме
        /// сборок с именами из excludes. Ошибки компиляции пишутся в лог, результат тогда null.
        /// </summary>
        public static Assembly BuildAssembly(string source, List<string> excludes)
        {
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateInMemory = true;
            parameters.GenerateExecutable = false;
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                    continue;
                string location;
                try
                {
                    location = assembly.Location;
                }
                catch
                {
                    continue;
                }
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    continue;
                string name = assembly.GetName().Name;
                if (excludes != null && excludes.Contains(name))
                    continue;
                if (added.Add(name))
                    parameters.ReferencedAssemblies.Add(location);
            }

            using (CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, source);
                if (results.Errors.HasErrors)
                {
                    StringBuilder sb = new StringBuilder("ExchangeHelper::BuildAssembly: ошибки компиляции:");
                    foreach (CompilerError error in results.Errors)
                    {
                        if (!error.IsWarning)
                            sb.AppendLine().Append(error.ToString());
                    }
                    Log.Write(sb.ToString());
                    return null;
                }
                return results.CompiledAssembly;
            }
        }

        /// <summary>
        /// Компилирует файл *.cs и создает экземпляр первого в нем класса, реализующего T. Нет
        /// файла, он пуст или не компилируется - результат null.
        /// </summary>
        public static T GetClassFromAssembly<T>(string csFile, List<string> excludes) where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(csFile) || !File.Exists(csFile))
                    return null;
                string source = File.ReadAllText(csFile);
                if (string.IsNullOrEmpty(source))
                    return null;
                Assembly assembly = BuildAssembly(source, excludes);
                if (assembly == null)
                    return null;
                foreach (Type type in assembly.GetTypes())
                {
                    if (typeof(T).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                        return Activator.CreateInstance(type) as T;
                }
            }
            catch (Exception ex)
            {
                Log.Write("ExchangeHelper::GetClassFromAssembly failed: " + csFile, ex);
            }
            return null;
        }
    }
}
