using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Строки таблицы.
    /// </summary>
    public class RowCollection : List<Row>
    {
    }
}
