namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователь. Password — хеш пароля.
    /// </summary>
    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Barcode { get; set; }
        public string GroupId { get; set; }
    }
}
