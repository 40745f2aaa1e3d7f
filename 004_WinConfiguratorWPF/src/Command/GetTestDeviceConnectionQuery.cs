/*
 * Checks whether a device answers at a TCP endpoint and slave address. It connects through
 * ClientManager and reads the model and modification codes, succeeding if the schema lists both.
 * Otherwise it falls back to reading one holding register and succeeds if any value comes back.
 * The parsed address is returned through adr.
 */
using System;
using System.Linq;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;

namespace WinConfiguratorWPF.Command
{
    public class GetTestDeviceConnectionQuery
    {
        public string IpAddr { get; set; }
        public string Port { get; set; }
        public string SlaveId { get; set; }

        public bool IsModbusTcp { get; set; }
        public ClientManager ClientManager { get; set; }
        public DeviceSchema DeviceSchema { get; set; }

        //return true if can connect
        public bool Execute(out int adr)
        {
            var endPoint = ConnectorTcpClient.GetEndPoint(IpAddr + ":" + Port);
            var connectorParams = new ConnectorTcpClient(endPoint, IsModbusTcp);
            // An id that does not parse is not probed as broadcast address 0
            if (!int.TryParse(SlaveId, out adr))
                return false;
            ClientManager.ConnectToDevice((byte)adr, connectorParams);
            // Both reads pass 400 as the timeout argument; IsModbusTcp chooses the plain TCP
            // connector type over the over-TCP one.
            var model = ClientManager.CommandSender.SendReadModel((byte)adr, IsModbusTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp, 400);
            var modification = ClientManager.CommandSender.SendReadModification((byte)adr, IsModbusTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp, 400);
            // A zero code counts as no answer, so the register read below is tried instead.
            if (model != 0 && modification != 0 && DeviceSchema != null && DeviceSchema.ModelCodes.Contains(model) && DeviceSchema.ModificationCodes.Contains(modification))
            {
                return true;
            }

            ClientManager.CommandSender.SendSetConnectorParams(connectorParams);
            // After the connector params are sent again, one register starting at 1 is read; a
            // null or empty result means the device is treated as unreachable.
            var mv = ClientManager.CommandSender.SendReadHoldingRegisters((byte)adr, 1, 1, null, IsModbusTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp);
            if (mv != null)
                return mv.Any();
            return false;
        }
    }
}
