using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// История состояний документа.
    /// </summary>
    public class DocumentStateCollection : List<DocumentState>
    {
    }
}
