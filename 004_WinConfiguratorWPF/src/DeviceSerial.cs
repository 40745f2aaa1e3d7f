/*
 * Plain record pairing a device's serial number and address with its model code, model name and a
 * response string; the constructor sets everything except ResponseBool, which stays false until
 * assigned.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;

namespace WinConfiguratorWPF
{
    public class DeviceSerial
    {
        public ushort Serial { get; set; } = 0;
        public byte DevAdr { get; set; } = 1;

        public ushort Model { get; set; } = 0;
        public string ModelName { get; set; } = "Не задана";

        public DeviceSerial(ushort serial, byte devAdr, ushort model, string modelName,
            string response)
        {
            Serial = serial;
            DevAdr = devAdr;

            Model = model;
            ModelName = modelName;
            Response = response;
        }

        public string Response { get; set; }
        public bool ResponseBool { get; set; }            
    }
}
