/*
 * Holds TCP connection settings as a parsed IPEndPoint plus its text form. The text form is kept
 * because EndPoint is skipped by XML serialization, so only EndPointStr survives a save and load.
 * Instances come from an endpoint, from an "address:port" string parsed by GetEndPoint, or from
 * another instance. IsModbusToTcp decides which of two connector types the object reports. IsEqual
 * compares that type first, then the endpoints, and falls back to the text form when the other
 * side has no parsed endpoint.
 */
using System.Net;
using System.Xml.Serialization;

namespace ConfiguratorTypes.Connections
{
    [System.Serializable]
    public class ConnectorTcpClient : ConnectorParams
    {
        public ConnectorTcpClient()
        {
        }

        /// <summary>
        /// A string GetEndPoint cannot parse passes null on, and the endpoint constructor's
        /// ToString call then throws NullReferenceException.
        /// </summary>
        public ConnectorTcpClient(string endPoint, bool isModbusToTcp) : this(GetEndPoint(endPoint), isModbusToTcp)
        {
        }

        public ConnectorTcpClient(IPEndPoint endPoint, bool isModbusToTcp) : this(endPoint)
        {
            IsModbusToTcp = isModbusToTcp;
        }

        public ConnectorTcpClient(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
            // Kept in step with EndPoint so the address is still present after XML serialization.
            EndPointStr = endPoint.ToString();
        }

        /// <summary>
        /// A non-TCP argument throws InvalidCastException.
        /// </summary>
        public ConnectorTcpClient(ConnectorParams newParams) : base(newParams)
        {
            var p = (ConnectorTcpClient) newParams;
            EndPoint = p.EndPoint;
            EndPointStr = p.EndPointStr;
            IsModbusToTcp = p.IsModbusToTcp;
            TimeOutModbus = p.TimeOutModbus;
        }

        [XmlIgnore]
        public IPEndPoint EndPoint { get; set; }

        public string EndPointStr { get; set; }

        public bool IsModbusToTcp { get; set; }

        public int? TimeOutModbus { get; set; }

        public static IPEndPoint GetEndPoint(string ipAddrAndPort)
        {
            // Empty pieces are dropped, so input without an address or a port gives null.
            string[] data = ipAddrAndPort.Split(new[] {':'}, System.StringSplitOptions.RemoveEmptyEntries);
            if (data.Length > 1 && IPAddress.TryParse(data[0], out IPAddress addr))
            {
                if (int.TryParse(data[1], out int port))
                {
                    return new IPEndPoint(addr, port);
                }
            }

            return null;
        }

        public override ENConnectorType GetConnectionType()
        {
            // A set flag reports TCP; otherwise the same endpoint reports OverTcp.
            if (IsModbusToTcp)
            {
                return ENConnectorType.TCP;
            }

            return ENConnectorType.OverTcp;
        }

        public override bool IsEqual(ConnectorParams connectorParams)
        {
            if (connectorParams is ConnectorTcpClient connectorTcpClient)
            {
                // Two instances with the same endpoint but different IsModbusToTcp are unequal;
                // TimeOutModbus takes no part.
                if (GetConnectionType() == connectorParams.GetConnectionType())
                {
                    // An instance loaded from XML has only EndPointStr, so the text forms are
                    // compared in that case, on this side too.
                    if (connectorTcpClient.EndPoint == null)
                    {
                        return connectorTcpClient.EndPointStr?.Equals(EndPoint?.ToString() ?? EndPointStr) ?? false;
                    }

                    // IPEndPoint.Equals compares address and port; a null EndPoint on this side
                    // yields false.
                    return connectorTcpClient.EndPoint.Equals(EndPoint);
                }

                return false;
            }

            return false;
        }
    }
}
