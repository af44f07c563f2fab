/*
 * Wraps one CellCollection created with the object; the property always returns that same
 * instance.
 */
namespace Alnotor.Warehouse
{
    /// <summary>
    /// Справочник мест хранения.
    /// </summary>
    public class CellsBook
    {
        private readonly CellCollection cells = new CellCollection();

        public CellCollection Cells
        {
            get { return cells; }
        }
    }
}
