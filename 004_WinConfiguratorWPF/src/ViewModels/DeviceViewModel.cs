/*
 * Exposes a Device to the view as bindable strings and flags. UpdateData copies the name, model,
 * image path, address text, IP text and connectivity from the device into properties whose setters
 * go through Set. It can be called again to refresh them after the device changes. The constructor
 * runs it once, so the device's Schema must not be null there.
 */
using System;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;

namespace WinConfiguratorWPF.ViewModels
{
    public class DeviceViewModel : ViewModelBase
    {
        public DeviceViewModel(Device device)
        {
            Device = device;
            UpdateData();
        }

        public void UpdateData()
        {
            // Blank or whitespace-only names are shown as a fixed placeholder text.
            Name = string.IsNullOrWhiteSpace(Device.Name) ? "Без имени" : Device.Name;
            Model = Device.Schema.Model;
            // Images are named after the model, with an _OFF suffix when the device cannot
            // connect; model X offline gives Images\Devices\X_OFF.PNG under the application base
            // directory.
            ImgPath = Device.IsCanConnect ? AppDomain.CurrentDomain.BaseDirectory + "\\Images\\Devices\\" + Device.Schema.Model + ".PNG" : AppDomain.CurrentDomain.BaseDirectory + "\\Images\\Devices\\" + Device.Schema.Model + "_OFF.PNG";
            string address =  $"Адрес {Device.Address}";
            if (Device.ConnectorParams is ConnectorParamsSerialPort ps)
            {
                if (ps.PortName.Trim().Length > 0)
                {
                    // Serial devices get the trimmed port name as a prefix, so port " COM3 " with
                    // address 5 gives "COM3 Адрес 5"; a blank port name adds nothing.
                    address = address.Insert(0, ps.PortName.Trim() + " ");
                }
            }
            Address = address;
            if (Device.ConnectorParams is ConnectorTcpClient pc)
            {
                // The endpoint is parsed lazily from EndPointStr and stored back into the device's
                // own connector params, so later calls reuse it.
                if (pc.EndPoint == null)
                {
                    pc.EndPoint = ConnectorTcpClient.GetEndPoint(pc.EndPointStr);
                }
                // IpAddr and IsTcp change only for TCP connectors; for other connectors they keep
                // their previous values, while Address is rebuilt on every call.
                IpAddr = $"IP {pc.EndPoint.Address}";
                IsTcp = pc.IsModbusToTcp;
            }

            IsCanConnect = Device.IsCanConnect;
        }

        public Device Device { get; }
        private string _name = string.Empty;

        public string Name
        {
            get => _name;
            private set => this.Set(ref _name, value);
        }

        private string _model = string.Empty;
        public string Model
        {
            get => _model;
            private set => this.Set(ref _model, value);
        }

        private string _imgPath = string.Empty;
        public string ImgPath
        {
            get => _imgPath;
            private set => this.Set(ref _imgPath, value);
        }
        
        private string _address = string.Empty;
        public string Address
        {
            get => _address;
            private set => this.Set(ref _address, value);
        }
        
        private string _ipAddr = string.Empty;
        public string IpAddr
        {
            get => _ipAddr;
            private set => this.Set(ref _ipAddr, value);
        }

        private bool _isTcp;
        public bool IsTcp
        {
            get => _isTcp;
            private set=>this.Set(ref _isTcp, value);
        }

        private bool _isCanConnect;
        public bool IsCanConnect
        {
            get=> _isCanConnect;
            private set => this.Set(ref _isCanConnect, value);
        }
    }
}
