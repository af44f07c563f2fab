namespace Alnotor.Warehouse
{
    /// <summary>
    /// Состояние лицензии, с которым документ попал на сервер.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Лицензия не проверялась.
        /// </summary>
        None,
        /// <summary>
        /// Лицензия проверена.
        /// </summary>
        Licensed,
        /// <summary>
        /// Лицензия не прошла проверку: документ обрезан до трёх строк.
        /// </summary>
        CountRestriction
    }
}
