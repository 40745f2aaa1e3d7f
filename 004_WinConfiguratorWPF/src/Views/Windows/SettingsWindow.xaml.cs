/*
 * Dialog that edits either the serial port parameters kept per port by ClientManager or the server
 * address, depending on the constructor flag. Init and ShowExistSettings load the stored values
 * into the controls. Switching ports writes the combo values back through ApplyPortSettings before
 * the next port is shown. Save validates and applies the values, then reconnects to the server if
 * the URL changed or to the devices otherwise, applies the parameters and writes Settings to file.
 * The connect button applies and tests a new server address without closing.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Tools;
using MahApps.Metro.Controls;

namespace WinConfiguratorWPF.Views.Windows
{
    /// <summary>
    /// Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : MetroWindow
    {
        private readonly ClientManager _clientManager;
        /// <summary>
        /// Cleared while Init refills cbPort, so the selection handler neither applies nor reloads
        /// settings during the refill.
        /// </summary>
        private bool _isNeedSelectionChange = true;
        private readonly bool _isSerialPort;
        private ConnectorParamsSerialPort _currPortSettings = null;

        /// <summary>
        /// Set only by ApplySettings in server mode; in serial mode it stays false, so Save
        /// reconnects the devices rather than the server.
        /// </summary>
        private bool _isNeedReconnect;

        public SettingsWindow(ClientManager clientManager, bool isNeedShowPorts, string selectedPort = "", int modbusAdr = -1)
        {
            _isSerialPort = isNeedShowPorts;
            _clientManager = clientManager;

            // The port list is refreshed before Init copies it into the combo box.
            clientManager.UpdatePortList();
            InitializeComponent();

            Init(selectedPort);

            if (_isSerialPort == false)
            {
                Title = "Настройка подключения к серверу";
                Height = 170;
                Ip_Port_container.Visibility = Visibility.Visible;
                SerialPort_Container.Visibility = Visibility.Collapsed;
            }
            else
            {
                Title = "Настройка подключения";
                Height = 200;
                Ip_Port_container.Visibility = Visibility.Collapsed;
                SerialPort_Container.Visibility = Visibility.Visible;
            }
        }

        private void Init(string selectedPort = "")
        {
            var portsName = _clientManager.PortsNames;
            _isNeedSelectionChange = false;
            cbPort.Items.Clear();
            foreach (var pn in portsName)
            {
                cbPort.Items.Add(pn);
            }

            _isNeedSelectionChange = true;
            ShowExistSettings(selectedPort);
        }

        private void ShowExistSettings(string portName = "")
        {
            var ip = "";
            var port = "";
            GetIpAndPort(ref ip, ref port);

            edIp.Text = ip;
            edPort.Text = port;

            // With no port parameters known, the user is asked to check the server connection
            // string and no port settings are current.
            if (_clientManager.ConnParams == null || _clientManager.ConnParams.Count == 0)
            {
                MessageBox.Show("Не удается подключиться к серверу. Проверьте корректность строки подключения к серверу.");
                _currPortSettings = null;
            }
            else
            {
                var pp = _clientManager.ActiveConnParam;
                // An empty or unknown port name falls back to the active connection parameters.
                if (portName.Length == 0 || !_clientManager.ConnParams.ContainsKey(portName))
                    pp = _clientManager.ActiveConnParam;
                else
                    pp = _clientManager.ConnParams[portName];

                _currPortSettings = pp;

                // Changing SelectedItem here can raise cbPort_SelectionChanged, which applies and
                // reloads settings for the newly selected port.
                cbPort.SelectedItem = pp.PortName;
                
                if (cbPort.Items.Count == 0)
                {
                    cbBaundRate.SelectedIndex = -1;
                    cbParity.SelectedIndex = -1;
                    cbStopBits.SelectedIndex = -1;
                }
                else
                {
                    // Combo items are strings, so the baud-rate enum is shown as its integer
                    // value, and parity and stop bits go through EnumToString.Print.
                    cbBaundRate.SelectedItem = ((int)pp.BaudRate).ToString();
                    cbParity.SelectedItem = EnumToString.Print(pp.Parity);
                    cbStopBits.SelectedItem = EnumToString.Print(pp.StopBits);
                }
                
            }
        }

        private void ApplyPortSettings()
        {
            var pp = _currPortSettings;
            // Values are written into the ClientManager entry keyed by the port text; an empty or
            // unknown port name changes nothing.
            if (_clientManager.ConnParams.ContainsKey((string)cbPort.Text))
            {
                pp = _clientManager.ConnParams[cbPort.Text];
            }
            else
            {
                return;
            }

            pp.BaudRate = StringToEnum.ParseEnBaudRate((string)cbBaundRate.SelectedValue);
            pp.Parity = StringToEnum.ParseParity((string)cbParity.SelectedValue);
            pp.StopBits = StringToEnum.ParseStopBits((string)cbStopBits.SelectedValue);
        }

        private bool ApplySettings()
        {
            // Serial mode never fails here, so Save always goes on.
            if (_isSerialPort)
                ApplyPortSettings();
            else
            {
                try
                {
                    // Validation throws with a message meant for the user; returning false keeps
                    // the window open.
                    TestServerUrlString();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    return false;
                }

                // Only a changed URL leads to a full server reconnect on Save.
                if (Settings.Instance.ServerUrl != GetServerUrl())
                {
                    _isNeedReconnect = true;
                }
                else
                {
                    _isNeedReconnect = false;
                }

                Settings.Instance.ServerUrl = GetServerUrl();
                if (Settings.Instance.SerialParams == null) return true;
            }

            return true;
        }

        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            // ApplySettings must run first because it decides _isNeedReconnect.
            if (!ApplySettings()) return;

            if (_isNeedReconnect)
                _clientManager.ReconnectToServer();
            else
            {
                _clientManager.ReconnectToDevices(true);
            }

            // In either branch, parameters are applied and written to file only after the
            // reconnect.
            _clientManager.ApplyParams();
            Settings.Instance.SaveToFile();

            Close();
        }

        private void cbPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isNeedSelectionChange)
                return;
            // Stores the current combo values before ShowExistSettings loads the settings of the
            // newly selected port.
            ApplyPortSettings();
            ShowExistSettings((string)cbPort.SelectedItem);
        }
        private void bConnectToServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TestServerUrlString();
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
                return;
            }

            // The new URL goes into Settings at once, but only Save writes it to file.
            Settings.Instance.ServerUrl = GetServerUrl();
            _clientManager.ReconnectToServer();
            // Init without a port name rebuilds the port list after the reconnect and shows the
            // active parameters.
            Init();

            if (!_clientManager.IsOfflineMode)
                MessageBox.Show("Подключение установлено");
        }

        private void BSetLocalServer_OnClick(object sender, RoutedEventArgs e)
        {
            edIp.Text = "localhost";
            // Only fills the fields; the address takes effect on connect or save.
            edPort.Text = "8084";
        }

        /// <summary>
        /// Returns true or throws. An empty or non-numeric port makes Convert.ToInt32 throw, and
        /// callers show that message like the others. Port 999 is rejected, while 1000 and 65535
        /// pass.
        /// </summary>
        private bool TestServerUrlString()
        {
            var localIp = IPAddress.None;
            // Inputs under four characters are rejected before any parsing.
            if (edIp.Text.Length < 4)
            {
                throw new Exception("Адрес должен быть задан в формате xxx.xxx.xxx.xxx либо localhost");
            }

            if (edIp.Text == "localhost")
            {
                localIp = IPAddress.Loopback;
            }
            else
            if (!IPAddress.TryParse(edIp.Text, out localIp))
            {
                throw new Exception("Адрес - ошибочный формат записи");
            }

            var portCanConnect = Convert.ToInt32(edPort.Text);
            if ((portCanConnect < 1000) || (portCanConnect > 65535))
            {
                throw new Exception("Порт должен быть больше 999 и меньше 65536");
            }

            return true;
        }

        private string GetServerUrl()
        {
            return "http://" + edIp.Text + ":" + edPort.Text + "/";
        }

        private void GetIpAndPort(ref string ip, ref string port)
        {
            // The colon after the scheme sits at index 4 for http and 5 for https, so a last colon
            // beyond index 6 marks an explicit port. Otherwise ip and port keep the values passed
            // in.
            if (Settings.Instance.ServerUrl.Length > 0 && Settings.Instance.ServerUrl.LastIndexOf(':') > 6)
            {
                var idx = Settings.Instance.ServerUrl.LastIndexOf(':');
                var tUrl = Settings.Instance.ServerUrl.Substring(idx + 1);

                port = tUrl.Substring(0, tUrl.Length - 1);

                tUrl = Settings.Instance.ServerUrl.Substring(0, idx);

                idx = tUrl.LastIndexOf('/');
                ip = tUrl.Substring(idx + 1);
            }
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void bMouseEnter(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            // Border 2 with padding 0,0,0,2 and border 0 with padding 2,2,2,4 both add up to
            // 2,2,2,4 per side, so the content does not move on hover.
            element.BorderThickness = new Thickness(2);
            element.Padding = new Thickness(0,0,0,2);
        }

        private void bMouseLeave(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            element.BorderThickness = new Thickness(0);
            element.Padding = new Thickness(2,2,2,4);
        }

        private void bCancelMouseEnter(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            // The cancel button changes only its border colour on hover; thickness is left to the
            // other handlers.
            element.BorderBrush = new SolidColorBrush(Color.FromRgb(86,204, 242));
        }
        private void bCancelMouseLeave(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            element.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 152, 120));
        }
    }
}
