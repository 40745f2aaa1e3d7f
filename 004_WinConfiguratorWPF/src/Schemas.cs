/*
 * Loads every file in the Schemas folder of the current working directory as a DeviceSchema, keyed
 * by model plus firmware, and shows any failure in a message box; GetSchema looks schemas up by
 * model name alone.
 */
using ConfiguratorTypes.Devices.Schemas;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace WinConfiguratorWPF
{
    public class Schemas
    {
        private readonly Dictionary<string, DeviceSchema> _schemasByModel = 
            new Dictionary<string, DeviceSchema>();

        public Schemas()
        {
            if (!Directory.Exists("Schemas"))
            {
                MessageBox.Show("Отсутствует папка с набором схем устройств");
            }
            else
            {
                string[] filesSchemes = Directory.GetFiles("Schemas");
                foreach (var item in filesSchemes)
                {
                    try
                    {
                        DeviceSchema deviceSchema = new DeviceSchema(item);
                        // Keys join model and firmware with no separator; a second file with the
                        // same pair makes Add throw, and the catch reports it and skips that file.
                        _schemasByModel.Add(
                            deviceSchema.Model + deviceSchema.Firmware, deviceSchema);
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        public IReadOnlyDictionary<string, DeviceSchema> SchemasByModel => _schemasByModel;

        public DeviceSchema GetSchema(string model)
        {
            foreach (var s in SchemasByModel)
            {
                // Matches on Model only, so when one model has several firmwares, the first one in
                // dictionary enumeration order is returned.
                if (s.Value.Model == model) return s.Value;
            }
            return null;
        }
    }
}
