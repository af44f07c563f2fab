namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Элемент списка выбора конфигурации
    /// </summary>
    public class ConfigItem
    {
        public ConfigItem(string text, ConfigSource source, string fullDirPath)
        {
            Text = text;
            Source = source;
            FullDirPath = fullDirPath;
        }

        public string Text { get; set; }

        public ConfigSource Source { get; set; }

        /// <summary>
        /// Папка или адрес сервера с конфигурацией; для установленного приложения - его идентификатор
        /// </summary>
        public string FullDirPath { get; set; }

        public string AppInstanceId { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
