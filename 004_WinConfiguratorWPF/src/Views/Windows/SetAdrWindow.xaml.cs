/*
 * Lets the user write Modbus addresses to a list of devices identified by serial number, over a
 * serial port or over TCP. The constructor fills the port list, model choices and connection
 * fields from the shared Settings singleton and binds the grid to Settings.Instance.DeviceSerials.
 * bSetAdress_Click checks that list and runs the writes on a background task while an overlay is
 * shown and the buttons are disabled. It then restores the UI, saves the fields of the mode used
 * back to Settings and reports the result. The two commands and INotifyPropertyChanged let the
 * XAML switch between RTU and TCP and between the two TCP variants.
 */
using ConfiguratorTypes.Connections;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using ConfiguratorTypes.Tools;
using WinConfiguratorWPF.Command;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Runtime.CompilerServices;

namespace WinConfiguratorWPF.Views.Windows {
    /// <summary>
    /// Окно для установки адреса ModBus
    /// </summary>
    public partial class SetAdrWindow : INotifyPropertyChanged {
        /// <summary>
        /// Supplied by the caller and used for port enumeration, model schemas, connecting and
        /// sending the address-write commands.
        /// </summary>
        private readonly ClientManager _clientManager;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both commands pass their parameter through Convert.ToBoolean, so the XAML can send
        /// either a bool or the text "True"/"False".
        /// </summary>
        public CommandSync ToggleIsModbusToTcp { get; set; }
        public CommandSync ToggleIsRtuMode { get; set; }

        /// <summary>
        /// Fades the loader text from opacity 1 to 0.2 and back, one second each way, with no end.
        /// </summary>
        private readonly DoubleAnimation _doubleAnimation;

        private bool _isRtuMode;

        /// <summary>
        /// Picks the serial branch or the TCP branch in bSetAdress_Click, and which group of
        /// settings is saved afterwards.
        /// </summary>
        public bool IsRtuMode {
            get => _isRtuMode;
            set {
                _isRtuMode = value;
                OnPropertyChanged();
            }
        }

        private bool _isModbusToTcp;

        /// <summary>
        /// Decides both the flag given to ConnectorTcpClient and whether ENConnectorType.TCP or
        /// OverTcp is sent with each address write.
        /// </summary>
        public bool IsModbusToTcp {
            get => _isModbusToTcp;
            set {
                _isModbusToTcp = value;
                OnPropertyChanged(nameof(IsModbusToTcp));
            }
        }

        public SetAdrWindow(ClientManager clientManager) {
            _doubleAnimation = new DoubleAnimation();
            _clientManager = clientManager;

            // Must run before any named control such as cbPortSetAdr or dgSerials is touched
            // below.
            InitializeComponent();

            _doubleAnimation.From = 1;
            _doubleAnimation.To = 0.2;
            _doubleAnimation.AutoReverse = true;
            _doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
            _doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(1));

            ToggleIsModbusToTcp = new CommandSync(o => { IsModbusToTcp = System.Convert.ToBoolean(o); });
            ToggleIsRtuMode = new CommandSync(o => { IsRtuMode = System.Convert.ToBoolean(o); });


            // Starts in TCP-direct mode unless saved search settings say otherwise; with no saved
            // settings the default is true. The window always opens in RTU mode.
            ToggleIsModbusToTcp.Execute(Settings.Instance.FindSettings?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true);
            ToggleIsRtuMode.Execute(true);

            // The port list is refreshed first so PortsNames reflects the ports present now.
            clientManager.UpdatePortList();
            var ports = clientManager.PortsNames;
            cbPortSetAdr.Items.Clear();
            // i ends as the position of the last saved COM port, or stays 0 if it is absent.
            // Example: ports COM1, COM3, COM4 with COM3 saved gives i = 1.
            var i = 0;
            var index = 0;
            foreach (var port in ports) {
                cbPortSetAdr.Items.Add(port);

                if (port == Settings.Instance.LastSettingsCom.ComName) i = index;
                index++;
            }

            // With no ports, no index is set, because index 0 would not exist.
            if (ports.Count > 0) {
                cbPortSetAdr.SelectedIndex = i;
            }




            // The first entry is a placeholder. A model is offered only if its schema has both
            // model and modification codes, the same test used later when picking the model code.
            var modelNames = new List<string> { "Не задана" };
            foreach (var kv in clientManager.Schemas.SchemasByModel) {
                if (kv.Value.ModificationCodes.Count > 0 && kv.Value.ModelCodes.Count > 0)
                    modelNames.Add(kv.Value.Model);
            }

            // The grid edits the settings list itself, so added, removed and written rows stay in
            // Settings.
            dgSerials.ItemsSource = Settings.Instance.DeviceSerials;
            modelNameCol.ItemsSource = modelNames;
            // Lets the XAML bindings reach IsRtuMode, IsModbusToTcp and the two commands.
            DataContext = this;



            // Without saved search settings, the fields get a timeout of 100, a default IP and
            // port 502, the usual Modbus TCP port.
            edTimeout.Text = Settings.Instance.FindSettings?.TimeOut.ToString() ?? "100";
            IpAddress.Text = Settings.Instance.FindSettings?.IpAdr ?? "192.168.0.1";
            Port.Text = Settings.Instance.FindSettings?.IpPort.ToString() ?? "502";

            IsModbusToTcp = Settings.Instance.FindSettings?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true;


            // With no saved COM settings: 19200 baud, and enum value 0 for parity and stop bits,
            // which is None in both enums.
            cbBaundRate.SelectedValue = Settings.Instance.LastSettingsCom?.Baud.ToString() ?? "19200";
            cbParity.SelectedValue = EnumToString.Print((System.IO.Ports.Parity)(Settings.Instance.LastSettingsCom?.Parity ?? 0));
            cbStopBits.SelectedValue = EnumToString.Print((System.IO.Ports.StopBits)(short)(Settings.Instance.LastSettingsCom?.StopBit ?? 0));

            // The animation is started when the text element loads.
            loaderText.Loaded += delegate (object s, RoutedEventArgs e) {
                loaderText.BeginAnimation(OpacityProperty, _doubleAnimation);
            };
        }

        private void CloseWindow(object sender, RoutedEventArgs e) {
            this.Close();
        }


        /// <summary>
        /// Goes through the dispatcher so it works from any thread.
        /// </summary>
        private void enableButtons() {

            Application.Current.Dispatcher.Invoke(new Action(() => {
                bAddRow.IsEnabled = true;
                bDelRow.IsEnabled = true;
                cancelButton.IsEnabled = true;
                bSetAdress.IsEnabled = true;
            }));

        }

        private void disableButtons() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                bAddRow.IsEnabled = false;
                bDelRow.IsEnabled = false;
                cancelButton.IsEnabled = false;
                bSetAdress.IsEnabled = false;
            }));
        }

        private async void bSetAdress_Click(object sender, RoutedEventArgs e) {

            // Clears the shown results of the last run before checking. Refresh makes the grid
            // re-read the rows.
            foreach (var deviceSerial in Settings.Instance.DeviceSerials) {
                deviceSerial.Response = "";
            }

            dgSerials.Items.Refresh();

            // Modbus slave addresses run from 1 to 247, so 0 or 248 is rejected.
            if (Settings.Instance.DeviceSerials.Any(d => d.DevAdr < 1 || d.DevAdr > 247)) {
                MessageBox.Show("Адрес устройства некорректный");
                return;
            }

            // Grouping by address finds repeats, e.g. two rows both set to 5.
            if (Settings.Instance.DeviceSerials.GroupBy(d => d.DevAdr).Any(t => t.Count() > 1)) {
                MessageBox.Show("Нельзя назначить одинаковые адреса устройствам");
                return;
            }

            // The checks above pass on an empty list, so emptiness is tested separately.
            if (Settings.Instance.DeviceSerials.Count == 0) {
                MessageBox.Show("Нет адресов к записи");
                return;
            }

            // Every row must name a model that resolves to a schema.
            if (Settings.Instance.DeviceSerials.Any(t => _clientManager.Schemas.GetSchema(t.ModelName) == null)) {
                MessageBox.Show("Выберите модель для каждого устройства");
                return;
            }


            // Set inside the task when any written model needs a restart, and read after the
            // await.
            bool isNeedShowDevRestartMessage = false;
            OverlayGridSetAddr.Visibility = Visibility.Visible;
            disableButtons();
            // Control values are read here on the UI thread because the task below cannot touch
            // the controls.
            var selectedPortVal = (string)cbPortSetAdr.SelectedValue;
            string ipPort = IpAddress.Text + ":" + Port.Text;
            string ipadr = IpAddress.Text;

            var task = Task.Factory.StartNew(() => {
                if (IsRtuMode) {

                    // The active connection is remembered, then reconnected and closed at the end
                    // to restore it.
                    var oldParam = _clientManager.ActiveConnParam;
                    // Every connection parameter set for the selected port is tried. Each one that
                    // connects gets the whole device list written through it.
                    foreach (var param in _clientManager.ConnParams) {
                        if (param.Value.PortName != selectedPortVal)
                            continue;

                        var isConnected = _clientManager.ConnectToDevice(0, param.Value);
                        if (!isConnected)
                            continue;

                        foreach (var deviceSerial in Settings.Instance.DeviceSerials) {
                            var schema = _clientManager.Schemas.GetSchema(deviceSerial.ModelName);
                            // Defaults to 1 when the schema lacks codes; otherwise the first model
                            // code is used.
                            ushort modelCode = 1;
                            if (schema?.ModelCodes.Count > 0 && schema.ModificationCodes.Count > 0) {
                                modelCode = (ushort)schema.ModelCodes.First();
                                if (schema.IsNeedRestartAfterMassAddrWrite)
                                    isNeedShowDevRestartMessage = true;
                            }
                            else
                                modelCode = 1;

                            // Rows with address or serial 0 are skipped and keep an empty
                            // response.
                            if (deviceSerial.DevAdr == 0 || deviceSerial.Serial == 0)
                                continue;

                            deviceSerial.ResponseBool = _clientManager.CommandSender.SendWriteDeviceAddress(deviceSerial.Serial,
                                                                                                     (ushort)deviceSerial.DevAdr,
                                                                                                     ENConnectorType.SerialPort, modelCode);
                            deviceSerial.Response = deviceSerial.ResponseBool ? "Да" : "Нет";
                        }
                        // Disconnects so the next matching parameter set can connect.
                        _clientManager.DisconnectFromDevice();
                    }
                    _clientManager.ConnectToDevice(0, oldParam);
                    _clientManager.DisconnectFromDevice();
                }
                else {
                    var hasErrors = false;
                    // Runs on the UI thread because it reads Port.Text and may show a message box.
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        var sb = new System.Text.StringBuilder();
                        if (!Devices.IsValidIpAdr(ipadr))
                            sb.AppendLine("IP адрес является не корректным\n");
                        if (!Devices.IsValidIpPort(Port.Text))
                            sb.AppendLine("Порт является не корректным\n");
                        if (sb.Length != 0) {
                            MessageBox.Show(sb.ToString());
                            hasErrors = true;
                        }
                    }));


                    // The gateway ping runs even if the address check failed. Either failure sets
                    // hasErrors.
                    if (!_clientManager.CommandSender.SendPingGateway(ipadr)) {
                        Application.Current.Dispatcher.Invoke(new Action(() => {

                            MessageBox.Show("Преобразователь недоступен по заданному IP-адресу");
                            hasErrors = true;

                        }));
                    }

                    // Leaves only the task, so the UI is still restored after the await.
                    if (hasErrors)
                        return;

                    // One connector, built from "ip:port", is reused for every device.
                    var connection = new ConnectorTcpClient(ConnectorTcpClient.GetEndPoint(ipPort), IsModbusToTcp);

                    var timeout = 100;
                    // If the timeout text is not a number, the default of 100 is kept.
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        if (!int.TryParse(edTimeout.Text, out timeout)) timeout = 100;
                        // The timeout is applied inside the dispatcher call because edTimeout is a
                        // control.
                        connection.TimeOutModbus = timeout;
                    }));

                    foreach (var deviceSerial in Settings.Instance.DeviceSerials) {

                        if (deviceSerial.DevAdr == 0 || deviceSerial.Serial == 0)
                            continue;



                        // Connector parameters are sent again before each device. If that fails,
                        // the device is skipped and its response stays empty.
                        var isConnected = _clientManager.CommandSender.SendSetConnectorParams(connection);

                        if (!isConnected)
                            continue;

                        var schema = _clientManager.Schemas.GetSchema(deviceSerial.ModelName);
                        ushort modelCode = 1;
                        if (schema?.ModelCodes.Count > 0 && schema.ModificationCodes.Count > 0) {
                            modelCode = (ushort)schema.ModelCodes.First();
                            if (schema.IsNeedRestartAfterMassAddrWrite)
                                isNeedShowDevRestartMessage = true;
                        }
                        else
                            modelCode = 1;

                        if (deviceSerial.DevAdr == 0 || deviceSerial.Serial == 0)
                            continue;

                        // TCP-direct mode writes with ENConnectorType.TCP, otherwise with OverTcp.
                        deviceSerial.ResponseBool = _clientManager.CommandSender.SendWriteDeviceAddress(deviceSerial.Serial,
                                                                                                 (ushort)deviceSerial.DevAdr, IsModbusToTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp, modelCode);
                        deviceSerial.Response = deviceSerial.ResponseBool ? "Да" : "Нет";
                        // Waits 200 ms between devices.
                        Thread.Sleep(200);
                    }

                }
            });
            // Resumes on the UI thread, so the controls below can be changed directly.
            await task;




            // Shows the Да/Нет results set by the task.
            dgSerials.Items.Refresh();

            OverlayGridSetAddr.Visibility = Visibility.Collapsed;
            enableButtons();


            // Saves only the fields of the mode just used. Any exception, such as int.Parse on a
            // non-numeric port, ends the save with no message.
            try {
                if (!_isRtuMode) {
                    Settings.Instance.FindSettings.IpAdr = IpAddress.Text;
                    Settings.Instance.FindSettings.IpPort = int.Parse(Port.Text);
                    Settings.Instance.FindSettings.ConnectorType = IsModbusToTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp;
                    // The timeout is stored as the raw text from the box.
                    Settings.Instance.FindSettings.TimeOut = edTimeout.Text;

                    Settings.Instance.SaveToFile();
                }
                else {
                    Settings.Instance.LastSettingsCom.ComName = cbPortSetAdr.Text;
                    Settings.Instance.LastSettingsCom.Baud = int.Parse(cbBaundRate.Text);
                    Settings.Instance.LastSettingsCom.Parity = (short)StringToEnum.ParseParity(cbParity.Text);
                    Settings.Instance.LastSettingsCom.StopBit = (short)StringToEnum.ParseStopBits(cbStopBits.Text);

                    Settings.Instance.SaveToFile();
                }


            }
            catch {
            }

            // The summary appears only if every row wrote successfully; otherwise only the grid
            // shows per-row results. The restart warning replaces it when any written model's
            // schema asks for one.
            if (Settings.Instance.DeviceSerials.All(t => t.ResponseBool)) {
                if (isNeedShowDevRestartMessage)
                    MessageBox.Show("Адреса записаны\n\nВнимание!\nДля применения новых modbus-адресов " +
                        "\nтребуется перезапуск напряжения питания устройств");
                else
                    MessageBox.Show("Все адреса успешно записаны");
            }
        }

        private void bAddRow_Click(object sender, RoutedEventArgs e) {
            // Adds a row with the placeholder model name. Refresh can throw while a grid cell is
            // being edited, and that exception is ignored.
            Settings.Instance.DeviceSerials.Add(new DeviceSerial(0, 1, 0, "Не задана", ""));
            try {
                dgSerials.Items.Refresh();
            }
            catch {

            }
        }

        private void bDelRow_Click(object sender, RoutedEventArgs e) {
            if (dgSerials.SelectedItem != null) {
                try {
                    // Removes the selected row from the settings list itself, not just from the
                    // view.
                    Settings.Instance.DeviceSerials.Remove((DeviceSerial)dgSerials.SelectedItem);
                    dgSerials.Items.Refresh();
                }
                catch {

                }
            }
        }

        private void bSettings_Click(object sender, RoutedEventArgs e) {
            var portCom = (string)cbPortSetAdr.SelectedValue ?? "";
            // Opens settings modally for the selected port, passing an empty string when none is
            // selected.
            var settingsWindow = new SettingsWindow(_clientManager, true, portCom, -1);
            settingsWindow.ShowDialog();
        }


        private void bMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!(sender is Button button))
                return;

            // Border plus padding stays constant, so the content does not move on hover. Example:
            // top 2+0 here vs 0+2 on leave, bottom 2+2 vs 0+4.
            button.BorderThickness = new Thickness(2);
            button.Padding = new Thickness(0, 0, 0, 2);
        }

        private void bMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!(sender is Button button))
                return;

            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(2, 2, 2, 4);
        }


        private void bMouseSettingsEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!(sender is Button button))
                return;

            // Thinner variant with the same totals: 1+1 top and 1+3 bottom, matching 0+2 and 0+4
            // on leave.
            button.BorderThickness = new Thickness(1);
            button.Padding = new Thickness(1, 1, 1, 3);
        }

        private void bMouseSettingsLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!(sender is Button button))
                return;

            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(2, 2, 2, 4);
        }

        /// <summary>
        /// CallerMemberName supplies the property name, which IsRtuMode relies on by calling with
        /// no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


    }
}
