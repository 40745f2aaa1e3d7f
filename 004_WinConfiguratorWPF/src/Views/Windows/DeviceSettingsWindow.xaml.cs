/*
 * Shows a window for editing one device's connection, in serial (RTU) or TCP mode, and writes the
 * result back to that same device object on save. The constructor sets the mode, and
 * showExistSettings fills the matching form from the device. Serial edits go into a separate
 * working copy, currPortSettings, and reach the device only when saved. The test button probes the
 * device in either mode and shows its result for three seconds through a one-shot timer, and the
 * save button checks for address clashes before changing the device. A caller can read isChanged
 * after the window closes to learn whether the device was modified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Tools;
using WinConfiguratorWPF.Command;

namespace WinConfiguratorWPF.Views.Windows {
    public partial class DeviceSettingsWindow : INotifyPropertyChanged {
        private ClientManager clientManager = null;
        /// <summary>
        /// The object being edited: bSave_Click changes its address, name and connector params in
        /// place.
        /// </summary>
        private Device device = null;
        /// <summary>
        /// Working copy of the serial settings, rebuilt from the device each time the RTU form is
        /// shown. It stays null while the device has only ever been shown in TCP mode, which is why
        /// setSelectedPortSettings checks it.
        /// </summary>
        private ConnectorParamsSerialPort currPortSettings = null;
        private ConnectorTcpClient currentTcpConnector = null;
        /// <summary>
        /// One-shot timer that hides the test result; only the latest one is kept.
        /// </summary>
        private Timer hideTimer = null;
        private bool isRtuMode = false;
        private bool isModbusToTcp = false;
        /// <summary>
        /// Set true only by a successful save and false by cancel, so it tells the caller whether
        /// to treat the device as modified.
        /// </summary>
        public bool isChanged = false;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsRtuMode {
            get => isRtuMode;
            // Changing the mode reloads the form from the device, so unsaved edits in the other
            // mode's fields are replaced by the stored values.
            set {
                isRtuMode = value;
                OnPropertyChanged("IsRtuMode");
                Application.Current.Dispatcher.Invoke(showExistSettings);
            }
        }

        public bool IsModbusTcp {
            get => isModbusToTcp;
            set {
                isModbusToTcp = value;
                OnPropertyChanged("IsModbusTcp");
            }
        }

        public CommandSync ToggleIsModbusToTcp { get; set; }
        public CommandSync ToggleIsRtuMode { get; set; }

        public int DeviceTcpHashCode { get; set; }

        /// <summary>
        /// InitializeComponent must run before IsRtuMode is set, because the setter fills named
        /// controls through showExistSettings.
        /// </summary>
        public DeviceSettingsWindow(ClientManager clientManager, Device device) {
            this.clientManager = clientManager;
            this.device = device;
            this.InitializeComponent();
            // A device whose params are not serial, including null params, opens in TCP mode.
            IsRtuMode = device.ConnectorParams is ConnectorParamsSerialPort;
            ToggleIsModbusToTcp = new CommandSync(o => { IsModbusTcp = Convert.ToBoolean(o); });
            ToggleIsRtuMode = new CommandSync(o => { IsRtuMode = Convert.ToBoolean(o); });
            showExistSettings();
            DataContext = this;
        }

        /// <summary>
        /// Copies the device's stored values into whichever form the current mode uses. The device
        /// itself is not modified here.
        /// </summary>
        private void showExistSettings() {
            if (IsRtuMode) {
                currPortSettings = new ConnectorParamsSerialPort(device.ConnectorParams);

                // Refreshes the port list before filling the combo. The saved port is selected
                // only if it is still present; otherwise the first port is selected, and an empty
                // list leaves nothing selected.
                clientManager.UpdatePortList();
                IReadOnlyCollection<string> portsNames = clientManager.PortsNames;
                cbPort.Items.Clear();
                foreach (string name in portsNames) {
                    cbPort.Items.Add(name);
                }

                if (device.ConnectorParams is ConnectorParamsSerialPort connPortSettings &&
                    portsNames.Contains(connPortSettings.PortName))
                    cbPort.SelectedItem = connPortSettings.PortName;
                else if (cbPort.Items.Count > 0) {
                    cbPort.SelectedIndex = 0;
                }

                // The baud rate enum is cast to its number and matched as text against the combo
                // items.
                cbBaundRate.SelectedItem = ((int)currPortSettings.BaudRate).ToString();
                cbParity.SelectedItem = EnumToString.Print(currPortSettings.Parity);
                switch (currPortSettings.StopBits) {
                    case System.IO.Ports.StopBits.One:
                        cbStopBits.SelectedItem = "One";
                        break;
                    case System.IO.Ports.StopBits.OnePointFive:
                        cbStopBits.SelectedItem = "OnePointFive";
                        break;
                    case System.IO.Ports.StopBits.Two:
                        cbStopBits.SelectedItem = "Two";
                        break;
                    // Stop bit values other than One, OnePointFive and Two leave the combo with no
                    // selection.
                    default:
                        cbStopBits.SelectedIndex = -1;
                        break;
                }

                tbAdr.Text = device.Address.ToString();
                tbDevName.Text = device.Name;
                bTestResult.Visibility = Visibility.Hidden;
            } else {
                // Null when the device has no TCP connector. Each field then falls back to the
                // literal shown, and the mode falls back to Modbus TCP.
                currentTcpConnector = device.ConnectorParams as ConnectorTcpClient;
                tbDevNameTcp.Text = device.Name;
                IpAddress.Text = currentTcpConnector?.EndPoint?.Address.ToString() ?? "192.168.0.1";
                Port.Text = currentTcpConnector?.EndPoint?.Port.ToString() ?? "502";
                SlaveId.Text = device.Address.ToString();
                edTimeout.Text = currentTcpConnector?.TimeOutModbus?.ToString() ?? "100";
                IsModbusTcp = currentTcpConnector?.IsModbusToTcp ?? true;
                CheckBosModbusTcp.IsSelected = IsModbusTcp;
                CheckBosModbusOverTcp.IsSelected = !IsModbusTcp;
                // Snapshot of slave id, IP, port and mode as loaded; bSave_Click rebuilds the same
                // anonymous object to tell whether any of them changed.
                DeviceTcpHashCode =
                    new { SlaveId = SlaveId.Text, IpAddress = IpAddress.Text, Port = Port.Text, IsModbusTcp }.GetHashCode();
            }
        }

        /// <summary>
        /// Probes the device with the current form values without saving them. RTU mode connects
        /// through the client manager and compares the model and modification codes with the device
        /// schema. TCP mode delegates to GetTestDeviceConnectionQuery.
        /// </summary>
        private void bTest_Click(object sender, RoutedEventArgs e) {
            int slaveType = 1;
            if (IsRtuMode) {
                // Text that is not an address from 0 to 255 is not probed, so the cast to byte
                // below cannot wrap.
                if (!Int32.TryParse(tbAdr.Text, out slaveType) || slaveType < 0 || slaveType > 255) {
                    MessageBox.Show("Не удалось определить modbus-адрес устройства");
                    return;
                }
                // Copies the combo choices into the working copy so the probe uses what is on
                // screen, not what is stored.
                setSelectedPortSettings();
                var prms = currPortSettings;
                bTestResult.Visibility = Visibility.Visible;
                if (clientManager.ConnectToDevice((byte)slaveType, prms)) {
                    ushort modelNumber = clientManager.CommandSender.SendReadModel((byte)slaveType,
                        device.GetConnectionType());
                    ushort modNumber = clientManager.CommandSender.SendReadModification((byte)slaveType,
                        device.GetConnectionType());
                    var scheme = device.Schema;
                    if (scheme == null) {
                        bTestResult.Content = mainGrid.Resources["TestNotOK"];
                        return;
                    }

                    // Passes in three cases: both codes are listed in the schema; the schema lists
                    // no codes and both read 0; or the model is listed, the schema has no
                    // modifications and the modification reads 0. Example: ModelCodes {5} with no
                    // modification codes passes for model 5 and modification 0, and fails for
                    // model 5 and modification 3.
                    if (scheme.ModelCodes.Contains(modelNumber) && scheme.ModificationCodes.Contains(modNumber)
                                                                || scheme.ModelCodes.Count == 0 && modelNumber == 0
                                                                                                && scheme
                                                                                                    .ModificationCodes
                                                                                                    .Count == 0 &&
                                                                modNumber == 0
                                                                || scheme.ModelCodes.Contains(modelNumber) &&
                                                                scheme.ModificationCodes.Count == 0 &&
                                                                modNumber == 0) {
                        bTestResult.Content = mainGrid.Resources["TestOK"];
                    } else {
                        bTestResult.Content = mainGrid.Resources["TestNotOK"];
                    }

                    clientManager.CommandSender.SendDisconnect();
                }
                else {
                    bTestResult.Content = mainGrid.Resources["TestNotOK"];
                }
            }
            else {
                string ipAdr = IpAddress.Text.Trim();
                if (!Utils.ValidateIPv4(ipAdr)) {
                    MessageBox.Show("Проверьте корректность IP адреса");
                    return;
                }

                GetTestDeviceConnectionQuery testConnectionQuery = new GetTestDeviceConnectionQuery() {
                    DeviceSchema = device.Schema, ClientManager = clientManager, IpAddr = IpAddress.Text,
                    Port = Port.Text, IsModbusTcp = IsModbusTcp, SlaveId = SlaveId.Text
                };
                // The out value overwrites slaveType, which is not used after this.
                var result = testConnectionQuery.Execute(out slaveType);
                bTestResultTcp.Content = FindResource(result ? "TestOK" : "TestNotOK");
                bTestResultTcp.Visibility = Visibility.Visible;
            }

            // Disposing the previous timer stops an earlier test from hiding this result before
            // its own three seconds are up.
            if (hideTimer != null) hideTimer.Dispose();
            // Due time 3000 ms with period -1 fires once. The callback runs off the UI thread, so
            // it goes through the dispatcher to touch the labels, and it hides both labels
            // whichever mode ran.
            hideTimer = new Timer(state => {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    bTestResult.Visibility = Visibility.Hidden;
                    bTestResultTcp.Visibility = Visibility.Hidden;
                }));
            }, null, 3000, -1);
        }

        /// <summary>
        /// Fills the working copy from the combos. The port name comes from the combo text, and the
        /// other three values are parsed from the selected strings.
        /// </summary>
        private void setSelectedPortSettings() {
            if (currPortSettings == null) return;
            currPortSettings.PortName = cbPort.Text;
            currPortSettings.BaudRate = StringToEnum.ParseEnBaudRate((string)cbBaundRate.SelectedValue);
            currPortSettings.Parity = StringToEnum.ParseParity((string)cbParity.SelectedValue);
            currPortSettings.StopBits = StringToEnum.ParseStopBits((string)cbStopBits.SelectedValue);
        }

        private void bSave_Click(object sender, RoutedEventArgs e) {
            // Text that does not parse is refused in RTU mode. Unlike the TCP branch, the RTU
            // branch does not reject 0.
            if (!Byte.TryParse(tbAdr.Text, out Byte slaveType) && IsRtuMode) {
                MessageBox.Show("Не удалось определить modbus-адрес устройства");
                return;
            }
            bool anyChanged = false;
            if (IsRtuMode) {
                // Stays empty when no port is selected. An empty name skips the clash check below
                // and makes the device get default serial params.
                string portname = "";
                if (cbPort.SelectedItem != null) {
                    portname = (string)cbPort.SelectedItem;
                }

                // The working copy takes the chosen port settings first, so a change of speed,
                // parity or stop bits alone counts as a change.
                setSelectedPortSettings();
                ConnectorParamsSerialPort currentPortSettings = device.ConnectorParams as ConnectorParamsSerialPort;
                if (!device.ConnectorParams.IsEqual(currPortSettings) ||
                    device.Address != slaveType || currentPortSettings?.PortName != portname)
                    anyChanged = true;

                // The clash check runs only when something changed and a port is chosen, and the
                // device itself is passed along with the address, port and baud rate.
                if (anyChanged && portname.Length > 0 && clientManager.Devices.IsContainDevWithAdr(slaveType, portname,
                    currPortSettings.BaudRate, device)) {
                    MessageBox.Show(
                        "Невозможно добавление двух устройств с одинаковым адресом, подключенных к одному порту. Задайте другой адрес устройства или измените COM порт");
                }
                else {
                    // A device that had no serial params gets a fresh working copy, which the
                    // combos then fill through setSelectedPortSettings.
                    if (currentPortSettings == null)
                        currPortSettings = new ConnectorParamsSerialPort();
                    try {
                        // The address changes first; if ChangeAddress throws, the name and params
                        // are left as they were and the window stays open with the message.
                        device.ChangeAddress(slaveType);
                        device.Name = tbDevName.Text;
                        // A port the client manager has no params for is not saved: the device
                        // gets default serial params instead of the chosen ones.
                        if (cbPort.SelectedItem == null ||
                            !clientManager.ConnParams.ContainsKey(portname)) {
                            device.ConnectorParams = new ConnectorParamsSerialPort();
                        }
                        else {
                            setSelectedPortSettings();
                            device.ConnectorParams = new ConnectorParamsSerialPort(currPortSettings);
                        }

                        isChanged = true;
                        Close();
                    } catch (Exception ex) {
                        MessageBox.Show("Не удалось сохранить изменения: " + ex.Message);
                    }
                }
            } else {
                // Text that does not parse leaves 0, which the next check refuses together with
                // empty IP or port fields.
                Byte.TryParse(SlaveId.Text, out slaveType);
                if (string.IsNullOrWhiteSpace(IpAddress.Text) || string.IsNullOrWhiteSpace(Port.Text) || slaveType == 0) {
                    MessageBox.Show("Заполните все обязательные поля");
                }
                else {
                    var connectorParams = device.ConnectorParams as ConnectorTcpClient;
                    // Any change to slave id, IP, port or mode gives a new hash from the anonymous
                    // object, and only then is a new connector built and checked for clashes; so
                    // is it for a device that has no TCP connector yet. If only the timeout or name
                    // changed, the existing connector is kept and gets its timeout updated. Two
                    // different inputs could still share a hash and be taken as unchanged.
                    if (connectorParams == null || !DeviceTcpHashCode.Equals(
                        new { SlaveId = SlaveId.Text, IpAddress = IpAddress.Text, Port = Port.Text, IsModbusTcp }.GetHashCode())) {
                        // The endpoint is parsed from "ip:port" text, and null means either part
                        // is invalid.
                        var endPoint =
                            ConnectorTcpClient.GetEndPoint(IpAddress.Text + ":" + Port
                                .Text);
                        if (endPoint == null) {
                            MessageBox.Show("IР-адрес или порт некорректны.");
                            return;
                        }

                        connectorParams = new ConnectorTcpClient(endPoint, IsModbusTcp);
                        if (clientManager.Devices.IsContainDevWithAdr(slaveType, connectorParams)) {
                            MessageBox.Show(
                                "Невозможно добавление двух устройств с одинаковым Modbus адресом, подключенных к одному IР адресу и порту.");
                            return;
                        }
                    }

                    try {
                        // Parsing the timeout comes before any assignment to the device, so
                        // timeout text that is not a number only shows the error and leaves
                        // address, name and connector as they were.
                        connectorParams.TimeOutModbus = Int32.Parse(edTimeout.Text);
                        device.ChangeAddress(slaveType);
                        device.Name = tbDevNameTcp.Text;
                        device.ConnectorParams = connectorParams;
                        isChanged = true;
                        Close();
                    } catch (Exception ex) {
                        MessageBox.Show("Не удалось сохранить изменения: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Hides any result from the previous port. A port the client manager does not know is
        /// warned about, but the selection is kept.
        /// </summary>
        private void cbPort_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            bTestResult.Visibility = Visibility.Hidden;
            if (cbPort.SelectedItem == null) return;
            if (!clientManager.ConnParams.ContainsKey((string)cbPort.SelectedItem)) {
                MessageBox.Show("Не удалось сменить COM-порт для устройства");
            }
        }

        /// <summary>
        /// Disposing the timer stops a pending callback from touching the labels after the window
        /// is gone.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e) {
            if (hideTimer != null) hideTimer.Dispose();
        }

        private void bCancel_Click(object sender, RoutedEventArgs e) {
            // Cancel leaves the device untouched and reports no change.
            isChanged = false;
            Close();
        }


        // общие стили для кнопок
        private void bMouseEnter(object sender, MouseEventArgs e) {
            var button = sender as Button;
            if (button == null) return;
            // Border plus padding stays the same in both states: entering gives 2+0 on the left,
            // top and right and 2+2 at the bottom, and leaving gives 0+2 and 0+4. The content
            // therefore does not shift when the border appears.
            button.BorderThickness = new Thickness(2);
            button.Padding = new Thickness(0, 0, 0, 2);
        }

        private void bMouseLeave(object sender, MouseEventArgs e) {
            var button = sender as Button;
            if (button == null) return;
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(2, 2, 2, 4);
        }

        //рамка становится синей при наведении
        private void bCancelMouseEnter(object sender, MouseEventArgs e) {
            var button = sender as Button;
            if (button == null) return;
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(86, 204, 242));
        }

        private void bCancelMouseLeave(object sender, MouseEventArgs e) {
            var button = sender as Button;
            if (button == null) return;
            // Leaving restores the border colour that is shown when the pointer is not over the
            // button.
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 152, 120));
        }
    }
}
