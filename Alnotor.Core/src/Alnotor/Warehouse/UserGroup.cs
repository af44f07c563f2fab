namespace Alnotor.Warehouse
{
    /// <summary>
    /// Группа пользователей.
    /// </summary>
    public class UserGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Имя операции, выполняемой при входе пользователя группы.
        /// </summary>
        public string OnStartHandlerName { get; set; }
    }
}
