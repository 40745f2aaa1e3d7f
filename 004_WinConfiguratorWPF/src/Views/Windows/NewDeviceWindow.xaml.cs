/*
 * Lets the user add a single Modbus device by hand, over a serial port or TCP, or scan serial
 * ports and TCP slave addresses for devices, and returns the result through DevicesForAdd and
 * IsNeedAdd. On the add tab, bAdd_Click checks the inputs, resolves a DeviceSchema through
 * FindDevSchema and closes with exactly one descriptor; bTest_Click probes the device first. On
 * the find tab, bFindCorrect_Click builds a DevFindFilter, saves it to Settings.Instance and
 * starts findDevicesMain on its own thread. findDevicesMain splits the range into small
 * FindDevices calls, gathers hits in the shared _devices dictionary and turns them into grid rows
 * on the UI thread. The _isNeedStopFind flag and the two thread fields coordinate stopping, and
 * IsRtuMode and IsRtuMode_AddDevice pick the serial or TCP path on each tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Tools;
using MahApps.Metro.Controls;
using WinConfiguratorWPF.Command;

namespace WinConfiguratorWPF.Views.Windows
{
    /// <summary>
    /// Класс отвечает за добавление и поиск моделей устройств в WPF-клиенте конфигуратора
    /// </summary>
    public partial class NewDeviceWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
    {
        //Переменные
        private readonly ClientManager _clientManager;
        /// <summary>
        /// Scratch results of one FindDevices call, keyed by an int whose remainder modulo 1000 is
        /// used as the Modbus address. findDevicesMain reads it after each call and clears it
        /// between steps.
        /// </summary>
        private readonly XmlSerializableDictionary<int, ConnectorParams> _devices = new XmlSerializableDictionary<int, ConnectorParams>();
        readonly DoubleAnimation _doubleAnimation;
        /// <summary>
        /// Rows shown in dgDevices and returned to the caller. A plain List raises no change
        /// events, so every change is followed by dgDevices.Items.Refresh().
        /// </summary>
        private readonly List<DeviceForAddDescriptor> _deviceForAdd = new List<DeviceForAddDescriptor>();
        /// <summary>
        /// Runs findDevicesMain. bFindCorrect_Click checks whether it or _findParamsThread is alive
        /// to decide whether a click means start or stop.
        /// </summary>
        private Thread _findParamsManagerThread;
        /// <summary>
        /// Holds either the per-step FindDevices thread (serial scan) or the sleeping EmptyWork
        /// thread (TCP scan), so the IsAlive check sees a running search in both modes.
        /// </summary>
        private Thread _findParamsThread;
        /// <summary>
        /// Set by the stop button and by closing the window, polled by the search loops, and reset
        /// to false when findDevicesMain finishes.
        /// </summary>
        private bool _isNeedStopFind;
        /// <summary>
        /// One-shot timer that hides the test result labels. It is replaced on each test and
        /// disposed on close.
        /// </summary>
        private Timer _hideTimer;
        private bool _isAddDeviceMode;
        /// <summary>
        /// Serial or TCP mode of the find tab; the add tab uses the separate flag below.
        /// </summary>
        private bool _isRtuMode;
        private bool _isRtuMode_AddDevice;
        private bool _isModbusToTcp;
        //Конструкторы
        public NewDeviceWindow(ClientManager clientManager, int startTab)
        {
            _clientManager = clientManager;
            // The port list is refreshed before Init reads _clientManager.PortsNames, so the port
            // combo shows the ports present now.
            _clientManager.UpdatePortList();
            InitializeComponent();
            // Init fills controls that InitializeComponent creates, so it must run after it.
            Init();
            // Pulses the loader text opacity from 1.0 down to 0.2 over one second and back,
            // forever; it is started once loaderText is loaded.
            _doubleAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.2,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = new Duration(TimeSpan.FromSeconds(1))
            };

            // The command parameter goes through Convert.ToBoolean, so a bool, or a "True"/"False"
            // string given as parameter, sets the mode; null gives false.
            ToggleIsRtuMode = new CommandSync
            (
                o => IsRtuMode = Convert.ToBoolean(o),
                null,
                null
            );

            ToggleIsRtuMode_AddDevice = new CommandSync
            (
                o => IsRtuMode_AddDevice = Convert.ToBoolean(o),
                null,
                null
            );

            // Add mode is the default until the switch below or a tab click changes it.
            // FindDevSchema uses it to pick which RTU flag applies.
            IsAddDeviceMode = true;
            // A local command used once, to seed IsModbusToTcp from the saved TCP flag, defaulting
            // to true when no find settings are saved.
            var toggleIsModbusToTcp = new CommandSync(o => IsModbusToTcp = Convert.ToBoolean(o), null, null);
            toggleIsModbusToTcp.Execute(Settings.Instance.FindSettings?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true);
            // Running the toggles runs the setters: the find list is cleared, the grid columns are
            // switched, and the device combos are rebuilt. The grid and combos must already exist
            // at this point.
            ToggleIsRtuMode.Execute(true);
            ToggleIsRtuMode_AddDevice.Execute(true);
            // Test labels stay collapsed until the first test shows them.
            bTestResult.Visibility = Visibility.Collapsed;
            bTestResultTcp.Visibility = Visibility.Collapsed;

            // Tab 0 keeps the add layout and tab 1 switches to the find layout and tab. Any other
            // value leaves the sizes from XAML with add mode on.
            switch (startTab)
            {
                //Добавить устройство
                case 0:
                    OnShowAddDevice();
                    break;
                case 1:
                    OnShowFindDevices();
                    tcTabs.SelectedIndex = 1;
                    break;
            }
            // Set after all properties are seeded, so the bindings read the final starting values.
            DataContext = this;

            loaderText.Loaded += (s, e) => { loaderText.BeginAnimation(OpacityProperty, _doubleAnimation); };
        }
        //Свойства
        public static ObservableCollection<string> SchemasForAdd { get; } =
            new ObservableCollection<string>();
        /// <summary>
        /// Set to true by bAdd_Click and bAddAll_Click. bClose_Click does not touch it but empties
        /// the list.
        /// </summary>
        public bool IsNeedAdd { get; private set; } = false;
        /// <summary>
        /// A read-only view over the same list object that dgDevices uses as ItemsSource.
        /// </summary>
        public IReadOnlyCollection<DeviceForAddDescriptor> DevicesForAdd => _deviceForAdd;
        public ICommand ToggleIsRtuMode { get; }
        public ICommand ToggleIsRtuMode_AddDevice { get; }
        public bool IsAddDeviceMode { get => _isAddDeviceMode; set { _isAddDeviceMode = value; OnPropertyChanged(nameof(IsAddDeviceMode)); } }
        public bool IsRtuMode
        {
            get => _isRtuMode;
            set
            {
                _isRtuMode = value;
                OnPropertyChanged(nameof(IsRtuMode));
                // Invoked through the dispatcher because the setter touches dgDevices, and the
                // find thread also reads IsRtuMode. Switching modes drops any found rows, since
                // they belong to the other connection type.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _deviceForAdd.Clear();
                    dgDevices.Items.Refresh();
                    var v = dgDevices.Columns;
                    // Serial mode shows columns 3 and 4 and hides column 5; TCP mode does the
                    // reverse. The indices must match the column order in the XAML.
                    if (IsRtuMode)
                    {
                        v[5].Visibility = Visibility.Collapsed;
                        v[3].Visibility = Visibility.Visible;
                        v[4].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        v[5].Visibility = Visibility.Visible;
                        v[3].Visibility = Visibility.Collapsed;
                        v[4].Visibility = Visibility.Collapsed;
                    }
                });
        }}
        /// <summary>
        /// Also rebuilds the device combos, so both always start from a fresh list after a mode
        /// change.
        /// </summary>
        public bool IsRtuMode_AddDevice { get => _isRtuMode_AddDevice; set { _isRtuMode_AddDevice = value; OnPropertyChanged(nameof(IsRtuMode_AddDevice)); SetDevices(); } }
        public bool IsModbusToTcp { get => _isModbusToTcp; set { _isModbusToTcp = value; OnPropertyChanged(nameof(IsModbusToTcp)); } }
        //Методы
        /// <summary>
        /// Отображение списка устройств и моделей в combo_box'ах
        /// </summary>
        private void SetDevices()
        {
            // Index 0 is the auto-detection entry. FindDevSchema treats SelectedIndex 0 as a
            // request to detect the model instead of using a named schema.
            var devs = new List<string>() { "Автоматическое определение" };
            devs.AddRange(_clientManager.Schemas.SchemasByModel.Keys);
            cbDev.ItemsSource = devs;
            TcpDevice.ItemsSource = devs;
        }
        ///Метод инициализации
        private void Init()
        {
            SetDevices();
            //заполняем схемы, доступные для добавления
            SchemasForAdd.Clear();
            // The placeholder is listed first so a grid row can hold a model that has not been
            // chosen; CheckBox_Click and bAddAll_Click test for this exact text.
            SchemasForAdd.Add("Выберете вручную");
            foreach (var pair in _clientManager.Schemas.SchemasByModel)
            {
                SchemasForAdd.Add(pair.Key);
            }

            // Selects the auto-detection entry in both combos after each rebuild.
            cbDev.SelectedIndex = 0;
            TcpDevice.SelectedIndex = 0;

            var portsNames = _clientManager.PortsNames;

            // Index 0 is the not-set placeholder, so port number k of PortsNames sits at combo
            // index k + 1.
            cbPort.Items.Clear();
            cbPort.Items.Add("Не задан");
            foreach (var comPort in portsNames)
            {
                cbPort.Items.Add(comPort);
            }
            // With no ports the placeholder is still listed but left unselected.
            if (portsNames.Count > 0)
            {
                cbPort.SelectedIndex = 0;
            }

            //если есть текущее подключение, выбираем его
            if (_clientManager.ActiveConnParam != null &&
                _clientManager.ConnParams.ContainsKey(_clientManager.ActiveConnParam.PortName)
                )
            {
                // Preselects the active connection only when its port is both configured in
                // ConnParams and present now; for example, the port at index 2 of PortsNames
                // becomes combo index 3.
                if (portsNames.Contains(_clientManager.ActiveConnParam.PortName))
                    cbPort.SelectedIndex = 1 + portsNames.IndexOf(_clientManager.ActiveConnParam.PortName);
            }
            // Binding happens once; later changes to _deviceForAdd appear after Items.Refresh().
            dgDevices.ItemsSource = DevicesForAdd;
            //максимальный и минимальный ком порт
            var comMax = 1;
            var comMin = 10;
            foreach (var sp in portsNames)
            {
                var comNum = 1;
                if (Int32.TryParse(sp.Replace("COM", ""), out comNum))
                {
                    if (comNum > comMax)
                        comMax = comNum;
                    if (comNum < comMin)
                        comMin = comNum;
                }
            }
            // Ports are parsed by stripping "COM", so names in another form are skipped.
            if (comMin <= comMax)
            {
                tbComFirst.Text = comMin.ToString();
                tbComLast.Text = comMax.ToString();
            }


            //параметры подбора по TCP
            var findParams = Settings.Instance.FindSettings; //параметры, сохраненные в настройке
            // Each TCP field falls back to a fixed default when no find settings are saved. The
            // same saved values seed both the search fields and the add fields.
            IpAddress_searchTcp.Text = findParams?.IpAdr ?? "192.168.0.1";
            Port_searchTcp.Text = findParams?.IpPort.ToString() ?? "502";
            SlaveIdStart_searchTcp.Text = findParams?.ModbusArdFirst.ToString() ?? "1";
            SlaveIdEnd_searchTcp.Text = findParams?.ModbusArdLast.ToString() ?? "247";
            CheckBoxTcp_searchTcp.IsChecked = findParams?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true;
            CheckBoxOverTcp_searchTcp.IsChecked = findParams?.ConnectorType.HasFlag(ENConnectorType.OverTcp) ?? false;
            Timeout_searchTcp.Text = findParams?.TimeOut.ToString() ?? "100";

            //параметры добавления устройства по TCP
            edTimeout.Text = findParams?.TimeOut.ToString() ?? "100";
            IpAddress.Text = findParams?.IpAdr ?? "192.168.0.1";
            Port.Text = findParams?.IpPort.ToString() ?? "502";
            IsModbusToTcp = findParams?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true;

            //параметры подбора по COM
            var devFilter = Settings.Instance.FindSettingsCom;
            // Saved serial filter values use -1 for any parity, stop bits or baud. The +1 shifts
            // past the any entry at index 0, so a saved parity of -1 selects index 0 and 0 selects
            // index 1, matching how bFindCorrect_Click maps them back.
            if (devFilter != null)
            {
                tbAdrFirst.Text = devFilter.ModbusArdFirst.ToString() ?? "1";
                tbAdrLast.Text = devFilter.ModbusArdLast.ToString() ?? "247";
                tbComFirst.Text = devFilter.ComFirst.ToString();
                tbComLast.Text = devFilter.ComLast.ToString();
                cbParity.SelectedIndex = devFilter.Parity + 1;
                cbStopBits.SelectedIndex = devFilter.StopBit + 1;
                // A baud of -1 selects the any entry; otherwise the saved rate is matched by its
                // text.
                if (devFilter.Baud != -1)
                {
                    cbBaundRate.SelectedValue = devFilter.Baud.ToString();
                }
                else
                {
                    cbBaundRate.SelectedIndex = 0;
                }
            }



        }
        private void bSettings_Click(object sender, RoutedEventArgs e)
        {
            var port = cbPort.SelectedValue as string;
            if (port == null) port = "";
            // Selections are remembered because Init, run after the dialog, rebuilds the combos
            // and resets them. A non-numeric address is passed as 0.
            var ind1 = cbDev.SelectedIndex;
            var ind2 = cbPort.SelectedIndex;
            int.TryParse(tbAdr.Text, out var ind3);

            // Opened modally, so port settings are changed before the lists are rebuilt.
            var st = new SettingsWindow(_clientManager, true, port, ind3);
            st.ShowDialog();
            // Reloads ports and schemas in case the settings dialog changed them.
            Init();
            try
            {
                cbDev.SelectedIndex = ind1;
                // The port is restored by name, not index, because the rebuilt list may order or
                // contain ports differently; failures to restore are swallowed.
                if (cbPort.Items.Contains(port)) cbPort.SelectedValue = port;
            }
            catch
            {
                // ignored
            }
        }
        private void bClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing through this button returns an empty list.
            _deviceForAdd.Clear();
            this.Close();
        }
        /// <summary>
        /// В этом обработчике устанавливаем все необходимые свойства и закрываем окно
        /// </summary>
        private void bAdd_Click(object sender, RoutedEventArgs e)
        {
            // Set before validation; the list is filled only when every check below passes.
            IsNeedAdd = true;
            var dev = new DeviceForAddDescriptor();
            if (IsRtuMode_AddDevice)
            {
                //проверки корректности введенных значений
                if (!(int.TryParse(tbAdr.Text, out var adr)))
                {
                    System.Windows.MessageBox.Show("Не удалось определить modbus-адрес устройства");
                    return;
                }
                if (cbDev.SelectedValue == null)
                {
                    System.Windows.MessageBox.Show("Не удалось определить описание устройства");
                    return;
                }

                // A real port has index above 0 and must be known to ConnParams; otherwise
                // connParams stays null. A null port makes FindDevSchema skip auto-detection, so
                // with the auto entry selected no schema is found and the model error is shown.
                ConnectorParamsSerialPort connParams = null;
                if (
                    cbPort.SelectedIndex > 0 &&
                    _clientManager.ConnParams.ContainsKey((string)cbPort.SelectedItem)
                    )
                    connParams =
                        new ConnectorParamsSerialPort((ConnectorParamsSerialPort)_clientManager
                            .ConnParams[(string)cbPort.SelectedItem]);

                // adr is an int cast to byte, so values above 255 wrap; for example 300 becomes
                // 44.
                var devSchema = FindDevSchema((byte)adr, connParams);
                if (devSchema == null)
                {
                    System.Windows.MessageBox.Show("Не удалось определить модель устройства");
                    return;
                }

                // The port name stays empty when the placeholder is selected, and the duplicate
                // check is then skipped.
                var portName = "";
                if (cbPort.SelectedIndex > 0 && cbPort.SelectedValue != null &&
                    ((string)cbPort.SelectedValue).Length > 0) portName = (string)cbPort.SelectedValue;
                // A device counts as a duplicate when another device has the same Modbus address
                // on the same COM port; BS_NONE is passed as the baud rate.
                if ((portName.Length > 0) &&
                    (_clientManager.Devices.IsContainDevWithAdr((byte)adr, (string)cbPort.SelectedValue,
                         ENBaudRate.BS_NONE)))
                {
                    System.Windows.MessageBox.Show(
                        "Невозможно добавление двух устройств с одинаковым адресом, подключенных к одному порту. Задайте другой адрес устройства или измените COM порт");
                    return;
                }

                // Serial settings and serial number stay empty; ConnParams may be null when no
                // port was chosen.
                dev.ComAdr = portName;
                dev.DevAdr = (int)adr;
                dev.Model = devSchema.Model;
                dev.Name = tbDevName.Text;
                dev.Serial = "";
                dev.Settings = "";
                dev.ConnParams = connParams;
                dev.DeviceSchema = devSchema;
                dev.IsRtuMode = true;
            }
            else
            {
                //проверки
                StringBuilder builder = new StringBuilder();
                // All three checks run before the message, so the user sees every invalid field at
                // once.
                if (!Devices.IsValidIpAdr(IpAddress.Text)) builder.AppendLine("IP адрес является не корректным\n");
                if (!Devices.IsValidIpPort(Port.Text)) builder.AppendLine("Порт является не корректным\n");
                if (!Devices.IsValidSlaveId(SlaveId.Text))
                    builder.AppendLine(
                        "Modbus-адрес является не корректным идентификатором устройства Modbus TCP\n");
                if (builder.Length > 0)
                {
                    System.Windows.MessageBox.Show(builder.ToString());
                    return;
                }

                //заполнение параметров
                var connParams = new ConnectorTcpClient(ConnectorTcpClient.GetEndPoint(IpAddress.Text + ":" + Port.Text), IsModbusToTcp);
                // A non-numeric timeout is stored as 0.
                int.TryParse(edTimeout.Text, out var timeout);
                connParams.TimeOutModbus = timeout;

                dev.ConnParams = connParams;
                // int.Parse is reached only after IsValidSlaveId accepted the text.
                dev.DevAdr = int.Parse(SlaveId.Text);
                dev.IsRtuMode = false;
                //проверка, нет ли дубликатов
                if (_clientManager.Devices.IsContainDevWithAdr((byte)dev.DevAdr, connParams))
                {
                    System.Windows.MessageBox.Show(
                        "Невозможно добавление двух устройств с одинаковым Modbus-адресом, подключенных к одному IP адресу и порту.\n Задайте другой Modbus-адрес устройства");
                    return;
                }

                // With the auto entry selected in TcpDevice this queries the device through the
                // TCP connector; otherwise the named schema is taken.
                var devSchema = FindDevSchema((byte)dev.DevAdr, null, connParams);
                if (devSchema == null)
                {
                    System.Windows.MessageBox.Show("Не удалось определить модель устройства");
                    return;
                }

                dev.Model = devSchema.Model;
                dev.DeviceSchema = devSchema;
                dev.Name = tbDevNameTcp.Text;

                // TCP add settings are saved only after every check passed, so the next window
                // opens with these values.
                Settings.Instance.FindSettings.IpAdr = IpAddress.Text;
                Settings.Instance.FindSettings.IpPort = int.Parse(Port.Text);
                Settings.Instance.FindSettings.ConnectorType = IsModbusToTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp;
                Settings.Instance.FindSettings.TimeOut = edTimeout.Text;
                Settings.Instance.SaveToFile();
            }

            // The list holds exactly this one descriptor when the window closes.
            _deviceForAdd.Clear();
            _deviceForAdd.Add(dev);
            this.Close();
        }
        /// <summary>
        /// Тут мы определяем схему устройства и получаем descriptor добавления
        /// </summary>
        private DeviceSchema FindDevSchema(byte adr, ConnectorParamsSerialPort portSettings = null, ConnectorTcpClient connectorTcpIp = null)
        {
            // Returns null when auto-detection fails or the chosen model name is not a key of
            // SchemasByModel.
            DeviceSchema schema = null;
            //если автоопределение или  схема не задана в резервном файле
            if ((cbDev.SelectedIndex == 0 && portSettings != null) || (TcpDevice.SelectedIndex == 0 && connectorTcpIp != null))
            {
                // Add mode follows IsRtuMode_AddDevice and find mode follows IsRtuMode to choose
                // the serial or TCP overload of FindDeviceSchema.
                schema = (IsAddDeviceMode && IsRtuMode_AddDevice || !IsAddDeviceMode && IsRtuMode) ?
                    _clientManager.FindDeviceSchema(adr, portSettings) : _clientManager.FindDeviceSchema(adr, connectorTcpIp);
            }
            //иначе используем выбранную схему для определения устройства
            else
            {
                // An RTU model chosen by hand is taken with or without a port
                if (connectorTcpIp == null && _clientManager.Schemas.SchemasByModel.ContainsKey((string)cbDev.SelectedValue)) schema = _clientManager.Schemas.SchemasByModel[(string)cbDev.SelectedValue];
                else if (connectorTcpIp != null && _clientManager.Schemas.SchemasByModel.ContainsKey((string)TcpDevice.SelectedValue)) schema = _clientManager.Schemas.SchemasByModel[(string)TcpDevice.SelectedValue];
                else return null;
            }
            return schema;
        }
        private void SendTestResultToAutoSearch(ConnectorParamsSerialPort portSettings)
        {
            // Copies a successfully tested serial setup into the search tab so the next search
            // uses the same line settings and port.
            if (portSettings == null) return;
            // Rates are matched by text in cbBaundRate; BS_NONE and any rate not listed select
            // index 0, the any entry.
            switch (portSettings.BaudRate)
            {
                case ENBaudRate.BS_115200:
                    cbBaundRate.SelectedValue = "115200";
                    break;
                case ENBaudRate.BS_76800:
                    cbBaundRate.SelectedValue = "76800";
                    break;
                case ENBaudRate.BS_57600:
                    cbBaundRate.SelectedValue = "57600";
                    break;
                case ENBaudRate.BS_38400:
                    cbBaundRate.SelectedValue = "38400";
                    break;
                case ENBaudRate.BS_28800:
                    cbBaundRate.SelectedValue = "28800";
                    break;
                case ENBaudRate.BS_19200:
                    cbBaundRate.SelectedValue = "19200";
                    break;
                case ENBaudRate.BS_9600:
                    cbBaundRate.SelectedValue = "9600";
                    break;
                case ENBaudRate.BS_4800:
                    cbBaundRate.SelectedValue = "4800";
                    break;
                case ENBaudRate.BS_2400:
                    cbBaundRate.SelectedValue = "2400";
                    break;
                case ENBaudRate.BS_1200:
                    cbBaundRate.SelectedValue = "1200";
                    break;
                default:
                    cbBaundRate.SelectedIndex = 0;
                    break;
            }

            // Stop bits and parity are selected by the text Print() gives; a text with no matching
            // item leaves the selection unchanged.
            cbStopBits.SelectedValue = portSettings.StopBits.Print();
            cbParity.SelectedValue = portSettings.Parity.Print();
            var comNum = 0;

            // "COM4" becomes 4, and both COM bounds are set to 4. The placeholder text or any
            // non-numeric name gives 0, and the bounds stay as they were.
            var com = cbPort.Text.Replace("COM", "");
            try{comNum = Convert.ToInt32(com);} catch {comNum = 0;}
            if (comNum > 0)
            {
                tbComFirst.Text = comNum.ToString();
                tbComLast.Text = comNum.ToString();
            }
        }
        private void bTest_Click(object sender, RoutedEventArgs e)
        {
            // A non-numeric address probes address 0.
            int.TryParse(tbAdr.Text, out var adr);
            if (IsRtuMode_AddDevice)
            {
                ConnectorParamsSerialPort connParams = null;
                // Here the stored port params object is used directly, not a new one, and the port
                // is looked up by the combo text.
                if (cbPort.Text != null && _clientManager.ConnParams.ContainsKey(cbPort.Text))
                {
                    connParams = _clientManager.ConnParams[cbPort.Text];
                }

                // Model and modification codes are read only after a successful connect, and the
                // link is closed with SendDisconnect afterwards.
                if (_clientManager.ConnectToDevice((byte)adr, connParams))
                {
                    var newSerial = _clientManager.CommandSender.SendReadModel((byte)adr, ENConnectorType.SerialPort);
                    var newModif = _clientManager.CommandSender.SendReadModification((byte)adr, ENConnectorType.SerialPort);
                    var schema = FindDevSchema((byte)adr, connParams);
                    // The probe passes when both codes are listed in the schema, when the schema
                    // lists no codes and the device returns 0 for both, or when the model code is
                    // listed, the schema has no modification codes and the device returns
                    // modification 0.
                    if (schema == null)
                    {
                        bTestResult.Content = this.FindResource("TestNotOK");
                    }
                    else if (schema.ModelCodes.Contains(newSerial) &&
                        schema.ModificationCodes.Contains(newModif) ||
                        (schema.ModelCodes.Count ==0 && newSerial == 0 && schema.ModificationCodes.Count == 0  && newModif == 0) ||
                        (schema.ModelCodes.Contains(newSerial) && schema.ModificationCodes.Count == 0 && newModif == 0))
                    {
                        bTestResult.Content = this.FindResource("TestOK");
                        SendTestResultToAutoSearch(connParams);
                    }
                    else
                    {
                        bTestResult.Content = this.FindResource("TestNotOK");
                    }
                    // Disconnects after every probe, passed or failed, so the add flow starts
                    // without an open link.
                    _clientManager.CommandSender.SendDisconnect();
                }
                else
                {
                    bTestResult.Content = this.FindResource("TestNotOK");
                }

                bTestResult.Visibility = Visibility.Visible;
            }
            else
            {
                // The result starts as failed and becomes OK only on a positive check below.
                bTestResultTcp.Content = this.FindResource("TestNotOK");

                // Проверка наличия IP
                if (!Utils.ValidateIPv4(IpAddress.Text.Trim()))
                {
                    System.Windows.MessageBox.Show("Проверьте корректность IP адреса");
                    return;
                }
                // The endpoint is built from "ip:port" text; only the IP address is checked
                // beforehand.
                IPEndPoint endPoint = ConnectorTcpClient.GetEndPoint(IpAddress.Text + ":" + Port.Text);
                var connParams = new ConnectorTcpClient(endPoint, IsModbusToTcp);
                int.TryParse(SlaveId.Text, out adr);
                _clientManager.ConnectToDevice((byte)adr, connParams);

                // The protocol flag chooses between Modbus TCP framing and Modbus carried over TCP
                // for both reads.
                var connType = IsModbusToTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp;
                int.TryParse(edTimeout.Text, out var timeout);
                ushort newSerial = _clientManager.CommandSender.SendReadModel((byte)adr, connType, timeout);
                ushort newModif = _clientManager.CommandSender.SendReadModification((byte)adr, connType, timeout);

                // When both codes are non-zero, the schema is compared as in the serial case. When
                // either code is 0, any non-empty reply to reading one holding register at 0x0001
                // counts as a pass.
                if (newSerial != 0 && newModif != 0)
                {
                    var schema = FindDevSchema((byte)adr, null, connParams);
                    if (schema != null &&
                        (schema.ModelCodes.Contains(newSerial) && schema.ModificationCodes.Contains(newModif) ||
                         (schema.ModelCodes.Count == 0 && newSerial == 0 && schema.ModificationCodes.Count == 0 && newModif == 0) ||
                         (schema.ModelCodes.Contains(newSerial) && schema.ModificationCodes.Count == 0 && newModif == 0)))
                        bTestResultTcp.Content = this.FindResource("TestOK");
                }
                else
                {
                    var res = _clientManager.CommandSender.SendReadHoldingRegisters((byte)adr, 0x0001, 1, null, connType);
                    if (res != null && res.Any()) bTestResultTcp.Content = this.FindResource("TestOK");
                }

                bTestResultTcp.Visibility = Visibility.Visible;
            }
        
            // Only the newest timer may hide the labels, so an earlier pending one is disposed
            // first.
            if (_hideTimer != null) _hideTimer.Dispose();
            // Fires once after 3000 ms, since a period of -1 disables repeats. The callback runs
            // on a pool thread, so it marshals through the dispatcher, and Hidden keeps the
            // labels' layout space.
            _hideTimer = new Timer(
                state => System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    bTestResult.Visibility = Visibility.Hidden;
                    bTestResultTcp.Visibility = Visibility.Hidden;
                })),
                null, 3000, -1);
        }
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // Lets the search loops break out when the window closes during a scan.
            _isNeedStopFind = true;
            if (_hideTimer != null) _hideTimer.Dispose();
        }

        #region Вторая вкладка ПОИСК обновление позиций COM портов
        private void bFindCorrect_Click(object sender, RoutedEventArgs e)
        {
            // A click during a running search asks to stop it; otherwise the same button starts a
            // new search.
            if ((_findParamsThread?.IsAlive ?? false) || (_findParamsManagerThread?.IsAlive ?? false))
            {
                if (System.Windows.MessageBox.Show("Уже выполняется поиск подключенных устройств. Остановить?",
                        "Поиск устройств", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
                {
                    return;
                }
                // Serial searches also get an explicit stop command; TCP searches stop on the flag
                // between single-address steps.
                if (IsRtuMode) _clientManager.CommandSender.SendStopFindParams(ENConnectorType.SerialPort);
                // Restores the idle button look and progress state at once, before the search
                // thread notices the flag.
                _isNeedStopFind = true; bFindCorrect.Content = "Найти"; bFindCorrect.Width = 60; bFindCorrect.Margin = new Thickness(100, 0, 0, 0);
                pbProgress.Visibility = Visibility.Hidden; pbProgress.Value = 0; OverlayGrid.Visibility = Visibility.Hidden; bAddAll.IsEnabled = true;
            }
            else
            {
                // Empty or non-numeric text or values over 255 are refused with a message before
                // the TCP validity checks below.
                if (!byte.TryParse(IsRtuMode ? tbAdrFirst.Text : SlaveIdStart_searchTcp.Text, out var adrFirst) ||
                    !byte.TryParse(IsRtuMode ? tbAdrLast.Text : SlaveIdEnd_searchTcp.Text, out var adrLast))
                {
                    System.Windows.MessageBox.Show("Не удалось определить modbus-адрес устройства");
                    return;
                }
                // Addresses come from the serial or TCP fields depending on IsRtuMode; the other
                // filter fields are filled below.
                DevFindFilter filter = new DevFindFilter
                {
                    ModbusArdFirst = adrFirst,
                    ModbusArdLast = adrLast,
                };

                //проверки
                if (!IsRtuMode)
                {
                    StringBuilder builder = new StringBuilder();
                    if (!Devices.IsValidIpAdr(IpAddress_searchTcp.Text)) builder.AppendLine("IP адрес является не корректным\n");
                    if (!Devices.IsValidIpPort(Port_searchTcp.Text)) builder.AppendLine("Порт является не корректным\n");
                    if (!Devices.IsValidSlaveId(SlaveIdStart_searchTcp.Text) || !Devices.IsValidSlaveId(SlaveIdEnd_searchTcp.Text))
                        builder.AppendLine("Modbus-адрес является не корректным идентификатором устройства Modbus TCP\n");
                    if (builder.Length > 0)
                    {
                        System.Windows.MessageBox.Show(builder.ToString());
                        return;
                    }

                    // A reversed TCP range collapses to the last address; for example, 10..5
                    // becomes 5..5.
                    if (filter.ModbusArdFirst > filter.ModbusArdLast)
                    {
                        filter.ModbusArdFirst = filter.ModbusArdLast;
                        SlaveIdStart_searchTcp.Text = SlaveIdEnd_searchTcp.Text;
                    }
                    // An empty or non-numeric timeout parses as 0, so it triggers the message and
                    // becomes 80. The filter then stores the corrected text.
                    int.TryParse(Timeout_searchTcp.Text, out int pingTime);
                    if (pingTime < 80) { System.Windows.MessageBox.Show("Время ожидания ответа не корректно или меньше 80 мс"); pingTime = 80; Timeout_searchTcp.Text = pingTime.ToString(); }
                    filter.TimeOut = Timeout_searchTcp.Text;
                }
 
                // Clears results and shows the progress overlay before the thread starts; bAddAll
                // stays disabled until findDevicesMain finishes.
                _deviceForAdd.Clear();
                dgDevices.Items.Refresh();
                pbProgress.Visibility = Visibility.Visible;
                pbProgress.Value = 0;
                OverlayGrid.Visibility = Visibility.Visible;
                bAddAll.IsEnabled = false;

                //параметры СОМ порта
                if (!(cbBaundRate.SelectedIndex > 0)) filter.Baud = -1;
                else filter.Baud = int.Parse((string)cbBaundRate.SelectedValue);
                // Combo index 0 means any and maps to -1; other indices shift down by one, so
                // parity index 1 becomes 0. The baud is parsed from the selected text.
                if (!(cbParity.SelectedIndex > 0)) filter.Parity = -1;
                else filter.Parity = (short)(cbParity.SelectedIndex - 1);
                if (!(cbStopBits.SelectedIndex > 0)) filter.StopBit = -1;
                else filter.StopBit = (short)(cbStopBits.SelectedIndex - 1);
                // short.Parse needs numeric text; the LostFocus validators reset non-numeric COM
                // bounds to 1.
                filter.ComFirst = short.Parse(tbComFirst.Text);
                filter.ComLast = short.Parse(tbComLast.Text);

                //параметры TCP
                filter.IpAdr = IpAddress_searchTcp.Text;
                // A non-numeric port stays 0 in the filter.
                int.TryParse(Port_searchTcp.Text, out var port);
                filter.IpPort = port;

                // Closes any open device link before the search uses the port or network.
                _clientManager.CommandSender.SendDisconnect();

                // TCP search settings are saved in both modes; the serial filter is saved later by
                // findDevicesMain.
                Settings.Instance.FindSettings.IpAdr = IpAddress_searchTcp.Text;
                Settings.Instance.FindSettings.IpPort = int.Parse(Port_searchTcp.Text);
                Settings.Instance.FindSettings.ConnectorType = IsModbusToTcp ? ENConnectorType.TCP : ENConnectorType.OverTcp;
                Settings.Instance.FindSettings.TimeOut = Timeout_searchTcp.Text;
                Settings.Instance.FindSettings.ModbusArdFirst = filter.ModbusArdFirst;
                Settings.Instance.FindSettings.ModbusArdLast = filter.ModbusArdLast;
                Settings.Instance.SaveToFile();

                // The filter object goes to the thread as its start argument and is then mutated
                // by the serial loop.
                _findParamsManagerThread = new Thread(findDevicesMain);
                _findParamsManagerThread.Start(filter);
            }
        }
        private async void findDevicesMain(object filter)
        {
            // Server pinging is paused for the whole search and restarted in the closing
            // dispatcher block.
            _clientManager.StopServerPing();
            string errorMsg = "Не удалось найти приборы";

            // This runs off the UI thread, so every control change goes through the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(() => { bFindCorrect.Content = "Остановить поиск"; bFindCorrect.Width = 155; bFindCorrect.Margin = new Thickness(7, 0, 0, 0); });

            // IsRtuMode is read once here to pick the serial scan or the TCP scan.
            if (IsRtuMode)
            {
                var devFilter = (DevFindFilter)filter;
                var comFirst = devFilter.ComFirst;
                var comLast = devFilter.ComLast;
                var baundFilter = devFilter.Baud;

                // Serial addresses are probed in blocks of five per FindDevices call.
                byte modbusStep = 5;
                var baudRates = (ENBaudRate[])Enum.GetValues(typeof(ENBaudRate));
                int baundsCnt = 0;
                // Counts the rates the loop below will visit, excluding BS_NONE; a baud filter of
                // -1 keeps all of them. Rates are visited from the last enum value to the first.
                for (int i = baudRates.Length - 1; i >= 0; i--)
                {
                    var baudRate = baudRates[i];
                    if (baundFilter > -1 && baundFilter != (int)baudRate) continue;
                    if (baudRate != ENBaudRate.BS_NONE) baundsCnt++;
                }
                // A copy is saved because devFilter itself is rewritten per step below; the copy
                // keeps the user's full ranges.
                Settings.Instance.FindSettingsCom =
                    new DevFindFilter
                    {
                        ModbusArdFirst = devFilter.ModbusArdFirst,
                        ModbusArdLast = devFilter.ModbusArdLast,
                        ConnectorType = devFilter.ConnectorType,
                        ComFirst = devFilter.ComFirst,
                        ComLast = devFilter.ComLast,
                        Baud = devFilter.Baud,
                        Parity = devFilter.Parity,
                        StopBit = devFilter.StopBit,
                    };

                // Total steps for the progress bar. For COM1..COM3, two rates and addresses 1..247
                // this is 3 * 2 * (1 + 246 / 5) = 3 * 2 * 50 = 300, matching the 50 blocks
                // starting at 1, 6, ..., 246.
                int stepsCnt = (comLast - comFirst + 1) * baundsCnt * (1 + (devFilter.ModbusArdLast - devFilter.ModbusArdFirst) / modbusStep);
                int currStep = 0;
                // The bounds and baud filter were copied into locals first, so rewriting devFilter
                // inside does not change the loop limits.
                for (short com = comFirst; com <= comLast; com++)
                {
                    //очищение списка на каждом проходе COM порта
                    _devices.Clear();

                    //Проходим по всем скоростям порта
                    for (int i = baudRates.Length - 1; i >= 0; i--)
                    {
                        // The flag breaks only the rate loop; any remaining COM ports still
                        // iterate, but each exits at once.
                        if (_isNeedStopFind)
                        {
                            break;
                        }

                        var baudRate = baudRates[i];
                        // Skips rates excluded by the filter and BS_NONE, in the same way as the
                        // counting loop above.
                        if (baundFilter > -1 && baundFilter != (int)baudRate) continue;
                        if (baudRate == ENBaudRate.BS_NONE) continue;

                        // The address range is remembered so it can be restored after this rate's
                        // blocks rewrite it.
                        byte startModbusAdr = devFilter.ModbusArdFirst;
                        byte maxModbusAdr = devFilter.ModbusArdLast;


                        // The counter is a short, so adding 5 near 247 does not wrap the way a
                        // byte would.
                        for (short modbusAdr = devFilter.ModbusArdFirst;
                            modbusAdr <= maxModbusAdr;
                            modbusAdr += modbusStep)
                        {
                            if (_isNeedStopFind)
                            {
                                break;
                            }

                            // Block end is start + 4, clipped to the range end; for a start of 246
                            // and a maximum of 247 the block is 246..247.
                            byte stepLastModbusAdr = (byte)(((modbusAdr + modbusStep - 1) > maxModbusAdr) ? maxModbusAdr : modbusAdr + modbusStep - 1);
                            currStep++;

                            MahApps.Metro.Controls.Extensions.Invoke(this, () =>
                            {
                                lFindState.Content = ("COM" + com.ToString() + " " +
                                                    ((int)baudRate).ToString() + " [" + modbusAdr.ToString() + ".." +
                                                    stepLastModbusAdr.ToString() + "]");
                            });

                            // A new thread is created for each block; its handle is kept so
                            // bFindCorrect_Click can check IsAlive.
                            _findParamsThread = new Thread(FindDevices);

                            // The shared filter is narrowed to one COM port, one rate and one
                            // address block for this call.
                            devFilter.ComFirst = com;
                            devFilter.ComLast = com;
                            devFilter.Baud = (int)baudRate;
                            devFilter.ModbusArdFirst = (byte)modbusAdr;
                            devFilter.ModbusArdLast = stepLastModbusAdr;
                            devFilter.ConnectorType = ENConnectorType.SerialPort;

                            _findParamsThread.Start(devFilter);


                            // Joined at once, so blocks run one after another and _devices is
                            // written only while this loop waits.
                            _findParamsThread.Join();

                            // Each hit becomes a grid row; without a schema it keeps the
                            // manual-choice model and stays unchecked.
                            foreach (var pair in _devices)
                            {
                                if (_isNeedStopFind)
                                {
                                    break;
                                }

                                var connectorSP = (ConnectorParamsSerialPort)pair.Value;
                                // The address is the key modulo 1000; for example a key of 2017
                                // gives address 17. The baud rate is shown as Settings text.
                                var devForAdd = new DeviceForAddDescriptor
                                {
                                    ComAdr = connectorSP.PortName,
                                    DevAdr = pair.Key % 1000,
                                    Model = "Выберете вручную",
                                    Serial = "",
                                    Settings = ((int)connectorSP.BaudRate).ToString(),
                                    ConnParams = new ConnectorParamsSerialPort(pair.Value),
                                    IsNeedAdd = false,
                                    IsReadOnly = false,
                                    IsRtuMode = true,
                                };

                                // Copies the found line settings into the client's stored params
                                // for that port before the schema lookup.
                                ApplyPortSettings(connectorSP);
                                //определяем схему, если возможно
                                var devSchema = _clientManager.FindDeviceSchema((byte)devForAdd.DevAdr,
                                    (ConnectorParamsSerialPort)devForAdd.ConnParams);
                                // A detected model marks the row as checked and read-only, so its
                                // model cannot be changed in the grid.
                                if (devSchema != null)
                                {
                                    devForAdd.Model = devSchema.Model;
                                    devForAdd.Serial = "";
                                    devForAdd.DeviceSchema = devSchema;
                                    devForAdd.IsNeedAdd = true;
                                    devForAdd.IsReadOnly = true;
                                }

                                // Rows are added on the UI thread because the grid is bound to
                                // this list.
                                MahApps.Metro.Controls.Extensions.Invoke(this, () =>
                                {
                                    _deviceForAdd.Add(devForAdd);
                                    dgDevices.Items.Refresh();
                                });
                            }

                            // currStep counts blocks, so 150 of 300 blocks shows 50.
                            MahApps.Metro.Controls.Extensions.Invoke(this, () =>
                            {
                                pbProgress.Value =
                                    100.0 * currStep /
                                    stepsCnt;
                            });
                            // Clearing after each block stops the next block's results from
                            // repeating earlier hits.
                            _devices.Clear();

                        }

                        // Restores the full address range so the next rate scans it from the start
                        // again.
                        devFilter.ModbusArdFirst = startModbusAdr;
                        devFilter.ModbusArdLast = maxModbusAdr;
                    }
                }
            }
            else
            {
                // The TCP scan starts only if the gateway answers a ping at the given address;
                // otherwise only the error text changes.
                if (_clientManager.CommandSender.SendPingGateway(((DevFindFilter)filter).IpAdr))
                {
                    int count = 0;
                    try
                    {
                        // Checkbox state is read on the UI thread. count is the number of checked
                        // protocol types and sizes the progress range.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if ((bool)CheckBoxTcp_searchTcp.IsChecked)
                            {
                                ((DevFindFilter)filter).ConnectorType |= ENConnectorType.TCP;
                                count++;
                            }

                            if ((bool)CheckBoxOverTcp_searchTcp.IsChecked)
                            {
                                ((DevFindFilter)filter).ConnectorType |= ENConnectorType.OverTcp;
                                count++;
                            }

                            // Saves the TCP search, including the OR-ed protocol flags, so the
                            // next window restores both checkboxes.
                            Settings.Instance.FindSettings = new DevFindFilter
                            {
                                IpAdr = IpAddress_searchTcp.Text,
                                IpPort = Convert.ToInt32(Port_searchTcp.Text),
                                ModbusArdFirst = ((DevFindFilter)filter).ModbusArdFirst,
                                ModbusArdLast = ((DevFindFilter)filter).ModbusArdLast,
                                ConnectorType = ((DevFindFilter)filter).ConnectorType,
                                TimeOut = ((DevFindFilter)filter).TimeOut
                            };
                        });
                    }
                    catch (Exception)
                    {
                        // Any failure while reading the fields, such as a non-numeric port text,
                        // ends the method without scanning.
                        return;
                    }
                    // Once the first await yields, the rest of this async method continues on a
                    // pool thread and the manager thread ends, so this sleeping thread keeps the
                    // IsAlive check in bFindCorrect_Click reporting a running search.
                    _findParamsThread = new Thread(EmptyWork);
                    _findParamsThread.Start();

                    // Each set flag is scanned as its own protocol, one address at a time.
                    var connTypes = ((DevFindFilter)filter).ConnectorType.GetFlags();
                    // Progress range for the TCP scan; a single-address range gives 0 and is
                    // raised to 1 to avoid dividing by zero.
                    int sum = count * (((DevFindFilter)filter).ModbusArdLast - ((DevFindFilter)filter).ModbusArdFirst);
                    sum = sum == 0 ? 1 : sum;
                    int currentIndex = 1;
                    foreach (ENConnectorType connType in connTypes)
                    {
                        // The loop variable is captured by the lambda below, but the call is
                        // awaited before the increment, so each call sees its own address.
                        for (byte i = ((DevFindFilter)filter).ModbusArdFirst; i <= ((DevFindFilter)filter).ModbusArdLast; i++)
                        {
                            if (_isNeedStopFind)
                            {
                                break;
                            }

                            // Each call searches one address with one protocol, using the filter's
                            // IP address, port and timeout.
                            await Task.Factory.StartNew(() => FindDevices(new DevFindFilter
                            {
                                ConnectorType = connType,
                                ModbusArdFirst = i,
                                ModbusArdLast = i,
                                IpAdr = ((DevFindFilter)filter).IpAdr,
                                IpPort = ((DevFindFilter)filter).IpPort,
                                TimeOut = ((DevFindFilter)filter).TimeOut
                            }));

                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                // With one protocol and addresses 1..247, sum is 246 and the 247th
                                // step shows 247 / 247 * 100 = 100.
                                pbProgress.Value = currentIndex / ((double)sum + 1) * 100;
                                lFindState.Content = string.Format("{0} {1}", i, connType.GetDescription());
                            });
                            currentIndex += 1;

                            // Serial fields do not apply here, so no port check is made; every hit
                            // becomes a row.
                            foreach (var pair in _devices)
                            {
                                var connectorTcp = (ConnectorTcpClient)pair.Value;
                                // The endpoint is rebuilt from its string form before the
                                // connector is used for the schema lookup.
                                connectorTcp.EndPoint = ConnectorTcpClient.GetEndPoint(connectorTcp.EndPointStr);

                                var devForAdd = new DeviceForAddDescriptor
                                {
                                    DevAdr = pair.Key % 1000,
                                    Model = "Выберете вручную",
                                    Serial = "",
                                    ConnParams = connectorTcp,
                                    IsNeedAdd = false,
                                    IsReadOnly = false
                                };
                                // The row's connector gets the search timeout; int.Parse relies on
                                // the text checked in bFindCorrect_Click.
                                connectorTcp.TimeOutModbus = int.Parse(((DevFindFilter)filter).TimeOut);
                                // The label follows the connector's own protocol flag, so rows
                                // from both protocols can be told apart.
                                devForAdd.ProtocolName = connectorTcp.IsModbusToTcp ? "Modbus TCP" : "Modbus через TCP";

                                //определяем схему, если возможно
                                var devSchema = _clientManager.FindDeviceSchema((byte)devForAdd.DevAdr,
                                    connectorTcp);
                                if (devSchema != null)
                                {
                                    devForAdd.Model = devSchema.Model;
                                    devForAdd.Serial = "";
                                    devForAdd.DeviceSchema = devSchema;
                                    devForAdd.IsNeedAdd = true;
                                    devForAdd.IsReadOnly = true;
                                }

                                MahApps.Metro.Controls.Extensions.Invoke(this, () =>
                                {
                                    _deviceForAdd.Add(devForAdd);
                                    dgDevices.Items.Refresh();
                                });

                                // Pauses 300 ms after each found device before the next one is
                                // processed.
                                Thread.Sleep(300);
                            }

                            // Emptied after each address so results are not added twice.
                            _devices.Clear();
                        }
                    }
                    // Ends the placeholder thread once the scan loops finish, so the IsAlive check
                    // no longer reports a search.
                    _findParamsThread.Abort();
                }
                else
                    errorMsg = "Преобразователь недоступен по заданному IP-адресу";
            }

            // Runs for both modes and also after a stop; it restores the idle UI and restarts
            // server pinging.
            MahApps.Metro.Controls.Extensions.Invoke(this, () =>
            {
                bFindCorrect.Content = "Найти"; bFindCorrect.Width = 60; bFindCorrect.Margin = new Thickness(100, 0, 0, 0);
                lFindState.Content = "";
                // The error text reports either no devices found or the gateway being unreachable.
                if (!DevicesForAdd.Any()) System.Windows.MessageBox.Show(errorMsg);
                // The stop flag is cleared here so the next search is not cancelled at once.
                _isNeedStopFind = false; pbProgress.Visibility = Visibility.Hidden; pbProgress.Value = 0; OverlayGrid.Visibility = Visibility.Hidden; bAddAll.IsEnabled = true;
                _clientManager.StartServerPing();
            });
        }
        /// <summary>
        /// Does nothing but sleep; its only role is to keep a thread alive during a TCP scan.
        /// </summary>
        private void EmptyWork()
        {
            Thread.Sleep(10000000);
        }
        /// <summary>
        /// Runs one search command with the filter and merges new hits into _devices, skipping keys
        /// already present.
        /// </summary>
        private void FindDevices(object filter)
        {
            var devFilter = (DevFindFilter)filter;
            XmlSerializableDictionary<int, ConnectorParams> findRes = null;


            // The serial path passes the filter's single baud rate as both rate bounds.
            if (devFilter.ConnectorType == ENConnectorType.SerialPort)
            {
                //отсылаем команду поиска параметров
                findRes = _clientManager.CommandSender.SendFindParams(
                    devFilter.ModbusArdFirst,
                    devFilter.ModbusArdLast,
                    devFilter.ConnectorType,
                    devFilter.ComFirst,
                    devFilter.ComLast,
                    devFilter.Baud,
                    devFilter.Baud,
                    devFilter.Parity,
                    devFilter.StopBit,
                    devFilter.IpAdr,
                    devFilter.IpPort,
                    devFilter.TimeOut
                    );

                // Retries once when the first serial search returns nothing and IsFirstSearch is
                // set. The serial loop passes the same filter object each step, so once cleared
                // the flag stays cleared for later blocks of that search.
                if ((devFilter.ConnectorType == ENConnectorType.SerialPort) && (devFilter.IsFirstSearch) && ((findRes == null) || findRes.Count == 0))
                {
                    devFilter.IsFirstSearch = false;

                    findRes = _clientManager.CommandSender.SendFindParams(
                        devFilter.ModbusArdFirst,
                        devFilter.ModbusArdLast,
                        devFilter.ConnectorType,
                        devFilter.ComFirst,
                        devFilter.ComLast,
                        devFilter.Baud,
                        devFilter.Baud,
                        devFilter.Parity,
                        devFilter.StopBit,
                        devFilter.IpAdr,
                        devFilter.IpPort,
                        devFilter.TimeOut
                        );
                }
            }
            else
            {
                // TCP searches pass -1 for the COM and baud bounds and fixed parity and stop-bit
                // values; only the address range, protocol, IP address, port and timeout vary.
                findRes = _clientManager.CommandSender.SendFindParams(
                    devFilter.ModbusArdFirst,
                    devFilter.ModbusArdLast,
                    devFilter.ConnectorType,
                    -1,
                    -1,
                    -1,
                    -1,
                    0,
                    1,
                    devFilter.IpAdr,
                    devFilter.IpPort,
                    devFilter.TimeOut
                    );
            }

            // A null or empty reply adds nothing, and the caller simply sees an empty _devices.
            if (findRes == null || findRes.Count == 0) return;
            foreach (var pair in findRes)
            {
                // In serial mode only serial connectors on ports known to ConnParams are kept;
                // their line settings are applied to the stored port first.
                if (IsRtuMode)
                {
                    ConnectorParamsSerialPort connectorSP = pair.Value as ConnectorParamsSerialPort;
                    if (connectorSP == null) //если все же пустой - кушаем его
                    {
                        continue;
                    }

                    var comName = connectorSP?.PortName;
                    ApplyPortSettings(connectorSP);

                    if ((_clientManager.ConnParams.ContainsKey(comName)) &&
                        (!_devices.ContainsKey(pair.Key))
                       )
                    {
                        _devices.Add(pair.Key, pair.Value);
                    }
                }
                else
                {
                    // Duplicate keys from the reply are ignored, and the first entry wins.
                    if (!_devices.ContainsKey(pair.Key))
                    {
                        _devices.Add(pair.Key, pair.Value);
                    }
                }
            }
        }
        /// <summary>
        /// Stops a row from being checked while it has neither a schema nor a chosen model. It acts
        /// on the grid's selected row.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var dev = dgDevices.SelectedItem as DeviceForAddDescriptor;
            if (dev != null && dev.IsNeedAdd)
            {
                // A row whose model was picked by hand is allowed even without a schema, because
                // bAddAll_Click resolves the schema by model name.
                if ((dev.DeviceSchema == null) &&
                    (dev.Model == "Выберете вручную"))
                {
                    dev.IsNeedAdd = false;
                    ((CheckBox)sender).IsChecked = false;
                }
            }
        }
        /// <summary>
        /// Copies line settings field by field into the client's existing params object for the
        /// port; the port name itself is not copied.
        /// </summary>
        private void ApplyPortSettings(ConnectorParamsSerialPort newPortSettings)
        {
            if (newPortSettings == null) return;

            var comName = newPortSettings.PortName;
            // Ports that ConnParams does not know are ignored, so a found port that is not
            // configured changes nothing.
            if (_clientManager.ConnParams.ContainsKey(comName))
            {
                ConnectorParamsSerialPort curPortParams = _clientManager.ConnParams[comName];
                curPortParams.BaudRate = newPortSettings.BaudRate;
                curPortParams.DataBits = newPortSettings.DataBits;
                curPortParams.DtrEnable = newPortSettings.DtrEnable;
                curPortParams.handshake = newPortSettings.handshake;
                curPortParams.Parity = newPortSettings.Parity;
                curPortParams.RtsEnable = newPortSettings.RtsEnable;
                curPortParams.StopBits = newPortSettings.StopBits;
            }
        }
        #endregion

        /// <summary>
        /// Resolves schemas for rows with a hand-picked model, unchecks rows left without one, and
        /// applies port settings for checked serial rows. The whole list, unchecked rows included,
        /// stays in DevicesForAdd.
        /// </summary>
        private void bAddAll_Click(object sender, RoutedEventArgs e)
        {
            IsNeedAdd = true;
            foreach (var dev in DevicesForAdd)
            {
                // Rows still showing the manual-choice text are skipped here, so they end with no
                // schema and are unchecked below.
                if ((dev.DeviceSchema == null) && (dev.Model != "Выберете вручную"))
                {
                    foreach (var pair in _clientManager.Schemas.SchemasByModel)
                    {
                        if (pair.Key == dev.Model)
                        {
                            dev.DeviceSchema = pair.Value;
                            break;
                        }
                    }
                }
                if (dev.DeviceSchema == null)
                {
                    dev.IsNeedAdd = false;
                }
                if (!dev.IsNeedAdd) continue;
                // Serial settings found by the search are written into the stored port params
                // before the window closes.
                if (dev.ConnParams is ConnectorParamsSerialPort) ApplyPortSettings((ConnectorParamsSerialPort)dev.ConnParams); //применяем настройки для уже существующего подключения
            }
            this.Close();
        }

        #region VALIDATION
        /// <summary>
        /// Non-byte text, such as empty, non-numeric or over 255, resets that field to 1. Otherwise
        /// the first address is clamped to 1..250 and to the last address.
        /// </summary>
        private void tbAdrFirst_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbAdrFirst == null || tbAdrFirst.Text == null) return;
            if (tbAdrLast == null || tbAdrLast.Text == null) return;
            byte first = 0; byte last = 0;
            if (!byte.TryParse(tbAdrFirst.Text, out first) ) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbAdrFirst.Text = "1"; }
            else if (!byte.TryParse(tbAdrLast.Text, out last)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbAdrLast.Text = "1"; }
            else
            {
                // The checks are not exclusive: with first 252 and last 247 the text is first set
                // to 250, then the first > last branch sets it to 247.
                if (first > 250) { tbAdrFirst.Text = "250"; }
                if (first < 1) { tbAdrFirst.Text = "1"; }
                else if (first > last) { tbAdrFirst.Text = last.ToString(); }
            }
        }
        /// <summary>
        /// Mirrors the handler above for the upper bound: 0 becomes 1, and a value below the first
        /// address is raised to it.
        /// </summary>
        private void tbAdrLast_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbAdrFirst == null || tbAdrFirst.Text == null) return;
            if (tbAdrLast == null || tbAdrLast.Text == null) return;
            byte first = 0; byte last = 0;
            if (!Byte.TryParse(tbAdrFirst.Text, out first)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-250]"); tbAdrFirst.Text = "1"; }
            else if (!Byte.TryParse(tbAdrLast.Text, out last)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-250]"); tbAdrLast.Text = "1"; }
            else
            {
                if (last > 250) { tbAdrLast.Text = "250"; }
                if (last < 1) { tbAdrLast.Text = "1"; }
                else if (last < first) { tbAdrLast.Text = first.ToString(); }
            }
        }
        /// <summary>
        /// COM bounds get the same byte parsing and ordering, but no upper clamp beyond the byte
        /// range.
        /// </summary>
        private void tbComFirst_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbComFirst == null || tbComFirst.Text == null) return;
            if (tbComLast == null || tbComLast.Text == null) return;
            byte first = 0; byte last = 0;
            if (!byte.TryParse(tbComFirst.Text, out first)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbComFirst.Text = "1"; }
            else if (!byte.TryParse(tbComLast.Text, out last)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbComLast.Text = "1"; }
            else
            {
                if (first < 1) { tbComFirst.Text = "1"; }
                else if (first > last) { tbComFirst.Text = last.ToString(); }
            }
        }
        /// <summary>
        /// A last COM below the first is raised to the first; for example, first 5 and last 3 gives
        /// last 5.
        /// </summary>
        private void tbComLast_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbComFirst == null || tbComFirst.Text == null) return;
            if (tbComLast == null || tbComLast.Text == null) return;
            byte first = 0; byte last = 0;
            if (!byte.TryParse(tbComFirst.Text, out first)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbComFirst.Text = "1"; }
            else if (!byte.TryParse(tbComLast.Text, out last)) { System.Windows.MessageBox.Show("Адрес должен находиться в пределах [1-254]"); tbComLast.Text = "1"; }
            else
            {
                if (last < 1) { tbComLast.Text = "1"; }
                else if (last < first) { tbComLast.Text = first.ToString(); }
            }
        }
        #endregion

        /// <summary>
        /// Switches to the find layout and rebuilds the device combos, which resets their selection
        /// lists.
        /// </summary>
        private void TabItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OnShowFindDevices();
            SetDevices();
        }
        /// <summary>
        /// The protocol flag is reseeded from saved settings on each tab switch, so unsaved choices
        /// on the other tab are dropped.
        /// </summary>
        private void OnShowFindDevices()
        {
            Width = 500; Height = 500;
            IsModbusToTcp = Settings.Instance.FindSettings?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true;
            IsAddDeviceMode = false;
        }

        /// <summary>
        /// Switches to the add layout and rebuilds the device combos.
        /// </summary>
        private void TabItem_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            OnShowAddDevice();
            SetDevices();
        }
        private void OnShowAddDevice()
        {
            Width = 420; Height = 370;
            IsModbusToTcp = Settings.Instance.FindSettings?.ConnectorType.HasFlag(ENConnectorType.TCP) ?? true;
            IsAddDeviceMode = true;
        }

        #region MVVM
        /// <summary>
        /// Every setter passes the name explicitly, so the caller-name default is not relied on.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region interface_Implements
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #endregion

        /// <summary>
        /// Border and padding are swapped so their sum stays 2, 2, 2, 4 in every state, and the
        /// button content does not shift on hover.
        /// </summary>
        private void bMouseSettingsEnter(object sender, MouseEventArgs e) { var bt = sender as Button; if (bt == null) return; bt.BorderThickness = new Thickness(1); bt.Padding = new Thickness(1, 1, 1, 3); }
        private void bMouseSettingsLeave(object sender, MouseEventArgs e) { var bt = sender as Button; if (bt == null) return; bt.BorderThickness = new Thickness(0); bt.Padding = new Thickness(2, 2, 2, 4); }
        private void bMouseEnter(object sender, MouseEventArgs e) { var bt = sender as Button; if (bt == null) return; bt.BorderThickness = new Thickness(2); bt.Padding = new Thickness(0, 0, 0, 2); }
        private void bMouseLeave(object sender, MouseEventArgs e) {var bt = sender as Button; if (bt == null) return; bt.BorderThickness = new Thickness(0); bt.Padding = new Thickness(2, 2, 2, 4); }
        /// <summary>
        /// Swaps the border brush between two fixed colours while the pointer is over the button.
        /// </summary>
        private void bCancelMouseEnter(object sender, MouseEventArgs e) { var bt = sender as Button; if (bt == null) return; bt.BorderBrush = new SolidColorBrush(Color.FromRgb(86, 204, 242)); }
        private void bCancelMouseLeave(object sender, MouseEventArgs e) { var bt = sender as Button; if (bt == null) return; bt.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 152, 120)); }
    }


}
