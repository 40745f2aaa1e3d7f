/*
 * Abstract base for connection settings: each subclass reports its connector type and decides
 * equality with another settings object.
 */
using System;

namespace ConfiguratorTypes.Connections
{
    [Serializable]
    public abstract class ConnectorParams
    {
        protected ConnectorParams(ConnectorParams newParams)
        {
        }

        protected ConnectorParams()
        {
        }

        public abstract ENConnectorType GetConnectionType();

        public abstract bool IsEqual(ConnectorParams connectorParams);
    }
}
