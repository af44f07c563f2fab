using System;
using System.Collections.Generic;

namespace Alnotor.Connectivity
{
    /// <summary>
    /// Подключения к учётным системам.
    /// </summary>
    public class ConnectorCollection : List<IConnector>
    {
        /// <summary>
        /// Найти подключение по идентификатору (без учёта регистра); null, если его нет.
        /// </summary>
        public IConnector FindById(string id)
        {
            foreach (IConnector connector in this)
            {
                if (string.Equals(connector.Id, id, StringComparison.OrdinalIgnoreCase))
                    return connector;
            }
            return null;
        }
    }
}
