namespace Alnotor.Warehouse
{
    /// <summary>
    /// Операция конфигурации — последовательность действий.
    /// </summary>
    public class Operation
    {
        private readonly ActionCollection actions = new ActionCollection();

        public string Name { get; set; }

        public ActionCollection Actions
        {
            get { return actions; }
        }

        /// <summary>
        /// Операция или документ, из которого запущена эта операция; null для запуска с нуля.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public object ParentActivity { get; set; }
    }
}
