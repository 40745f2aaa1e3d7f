/*
 * Data object describing one device offered for adding: protocol and mode, model, settings, COM
 * address, serial, device address, name, connector parameters and schema, plus flags for adding
 * and read-only.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Connections;

namespace WinConfiguratorWPF.Views.Windows
{
    public class DeviceForAddDescriptor
    {
        public bool IsRtuMode { get; set; }
        public string ProtocolName { get; set; }

        /// <summary>
        /// Model starts as the prompt text in NOT_SELECTED_MODEL_TEXT until a model is assigned.
        /// </summary>
        public string Model { get; set; } = NOT_SELECTED_MODEL_TEXT;
        public string Settings { get; set; } = "";
        public string ComAdr {  get; set; } = "";
        public string Serial {  get; set; } = "";
        public int DevAdr { get; set; } = 0;

        public bool IsNeedAdd { get; set; } = true;
        public bool IsReadOnly { get; set; } = true;

        public string Name {  get; set; } = "";


        public ConnectorParams ConnParams { get; set; } = null;

        public DeviceSchema DeviceSchema { get; set; } = null;

        public const string NOT_SELECTED_MODEL_TEXT = "Выберете вручную";
    }
}
