namespace Alnotor.Warehouse
{
    /// <summary>
    /// Действие операции.
    /// </summary>
    public class Action : Expandable
    {
        public string Name { get; set; }
        /// <summary>
        /// Действию нужна форма для работы с пользователем.
        /// </summary>
        public bool Interactive { get; set; }
    }
}
