using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Действия операции.
    /// </summary>
    public class ActionCollection : List<Action>
    {
    }
}
