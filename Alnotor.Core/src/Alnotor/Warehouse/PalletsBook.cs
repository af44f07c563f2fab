/*
 * Wraps one PalletCollection created with the object; the property always returns that same
 * instance.
 */
namespace Alnotor.Warehouse
{
    /// <summary>
    /// Справочник паллет.
    /// </summary>
    public class PalletsBook
    {
        private readonly PalletCollection pallets = new PalletCollection();

        public PalletCollection Pallets
        {
            get { return pallets; }
        }
    }
}
