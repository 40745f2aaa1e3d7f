/*
 * Runs the configurator server's settings window: listen address and port, COM ports, recent HTTP
 * clients and autostart. The constructor fills the IPv4 address list, derives the listen mode and
 * port from Settings.Instance.ServerUrl, and shows the stored autostart state. The timer tick
 * refreshes the port list and client grid, and it ends the process once the server manager sets
 * IsNeedClose. Apply validates the input through GetConnectString and passes the resulting URL to
 * ReInitHttp. Autostart is a Task Scheduler logon task that is created or deleted through the COM
 * types of the TaskScheduler namespace; helpers for the current user's Run registry key also
 * exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Ports;
using Configurator;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;
using TaskScheduler;
using TPT = TaskScheduler._TASK_TRIGGER_TYPE2;
using TAIT = TaskScheduler._TASK_TRIGGER_TYPE2;

namespace ServerApp
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Gives every handler access to the shared server manager; assigned in the constructor
        /// after the address list is filled.
        /// </summary>
        readonly AppManager _appManager;
        /// <summary>
        /// Tray icon owned by the application context; this form shows it on minimize and hides and
        /// disposes it on shutdown.
        /// </summary>
        readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// Name of the task in the scheduler's root folder, used for lookup, registration and
        /// deletion alike.
        /// </summary>
        readonly string _taskName = "RALDEVEXServerAutostart";

        public SettingsForm(NotifyIcon notifyIcon)
        {
            InitializeComponent();
            this.Text = "RaltaBex";
            // GetLocalIPAddress throws when no IPv4 address exists, which aborts construction
            // before _appManager is set.
            foreach (string addr in GetLocalIPAddress())
            {
                cbOuterPoints.Items.Add(addr);
            }
            // DropDownList limits the user to the listed addresses.
            cbOuterPoints.DropDownStyle = ComboBoxStyle.DropDownList;
            tbPort.UseWaitCursor = false;
            tbPort.Cursor = Cursors.Default;

            _appManager = new AppManager();
            Application.DoEvents();
            dgClients.DataSource = null;
            dgClients.ReadOnly = true;
            // Время контакта хранится как DateTime и показывается, как его ToString()
            cTime.DefaultCellStyle.Format = "G";

            // Without administrator rights the URL is forced to local port 8084, and the branch
            // below then always picks local mode.
            if (!CheckAdminRole())
            {
                Settings.Instance.ServerUrl = "http://localhost:8084/";
            }

            if (Settings.Instance.ServerUrl.Contains("localhost") || !CheckAdminRole())
            {
                // Only disables the address combo; rbListenModeLocal is already checked by
                // InitializeComponent.
                SelectListenMode(true);
            }
            else
            {
                rbListenModeOuter.Checked = true;
                // Selection matches the host of the stored URL exactly, so 10.0.0.1 is not taken
                // for 10.0.0.10.
                for (int i = 0; i < cbOuterPoints.Items.Count; i++)
                {
                    if (new Uri(Settings.Instance.ServerUrl).Host == cbOuterPoints.Items[i].ToString())
                    {
                        cbOuterPoints.SelectedItem = cbOuterPoints.Items[i];
                    }
                }
                SelectListenMode(false);
            }

            //Установка IP в качестве слушающего, если нет корректного выбора по умолчанию
            if (cbOuterPoints.Items.Count > 0)
            {
                // The fallback to the first address also applies in local mode, so a later switch
                // to network mode starts with a valid choice.
                if (cbOuterPoints.SelectedIndex < 0)
                {
                    cbOuterPoints.SelectedIndex = 0;
                }
            }

            //Получение порта из настроек
            if ((Settings.Instance.ServerUrl.Length > 0) && (Settings.Instance.ServerUrl.LastIndexOf(':') > 6))
            {
                string str = Settings.Instance.ServerUrl.Substring(Settings.Instance.ServerUrl.LastIndexOf(':') + 1);
                tbPort.Text = str.Substring(0, str.Length - 1);
            }

            if (CheckAdminRole())
            {
                this.Text += " (Администратор)";
            }
            else
            {
                // Non-administrators can use neither network mode nor autostart.
                rbListenModeOuter.Enabled = false;
                cbStartup.Enabled = false;
                cbStartup.Text += " (Нужны права администратора)";
            }

            this._notifyIcon = notifyIcon;
            
            // Setting Checked raises CheckedChanged whenever the value changes, even on a disabled
            // box, so the handler is detached while the found state is shown: the task is not
            // registered again at every start.
            cbStartup.CheckedChanged -= cbStartup_CheckedChanged;
            cbStartup.Checked = GetStartupTaskScheduler();
            cbStartup.CheckedChanged += cbStartup_CheckedChanged;

            // One direct call fills the port list and client grid now instead of after the first
            // 5000 ms interval.
            updateTimer_Tick(null, null);
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // Окно, чей конструктор бросил, не достроено: таймер уже идёт, а менеджера нет
            if (_appManager == null)
                return;

            //Обновление списока портов
            if (_appManager.ServerManager.Modbus.Connector.Parameters.GetConnectionType() == ConfiguratorTypes.Connections.ENConnectorType.SerialPort)
            {
                var parameters = (ConfiguratorTypes.Connections.ConnectorParamsSerialPort)_appManager.ServerManager.Modbus.Connector.Parameters;

                // The list is rebuilt from SerialPort.GetPortNames on each tick, but only while
                // the connector is a serial port.
                lbPorts.Items.Clear();
                string[] portList = SerialPort.GetPortNames();
                foreach (string port in portList)
                {
                    lbPorts.Items.Add(port);
                }
            }

            IReadOnlyDictionary<IPAddress, DateTime> clList;
            clList = _appManager.ServerManager.GetHttpClients();

            // The grid is refilled on each tick. i2 tracks the row just added, which matches
            // insertion order because the sort runs only after the loop.
            dgClients.Rows.Clear();
            int i2 = 0;
            foreach (KeyValuePair<IPAddress, DateTime> addr in clList)
            {
                dgClients.Rows.Add();

                // IPv4 and IPv6 loopback clients are both shown under the local label instead of
                // an address.
                if (addr.Key.Equals(IPAddress.Loopback) || addr.Key.Equals(IPAddress.IPv6Loopback) || addr.Key.ToString() == "::1")
                {
                    dgClients.Rows[i2].Cells[0].Value = "Локальный";
                }
                else
                {
                    dgClients.Rows[i2].Cells[0].Value = addr.Key.ToString();
                }

                // The time is kept as DateTime, so the sort below puts the latest contact first.
                dgClients.Rows[i2].Cells[1].Value = addr.Value;

                i2++;
            }
            dgClients.Sort(dgClients.Columns[1], ListSortDirection.Descending);

            // Once the manager sets IsNeedClose, the timer stops and the tray icon is removed
            // before the process exits, so no icon is left behind.
            if (_appManager.ServerManager.IsNeedClose)
            {
                updateTimer.Stop();
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                Environment.Exit(0);
            }
        }

        // Перехватываем событие закрытия формы и отменяем его
        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is cancelled whatever the close reason, so the window only hides; the
            // process ends through ShowExitConfirm or the timer's IsNeedClose check.
            e.Cancel = true;
            this.WindowState = FormWindowState.Minimized;
            this.Hide();
        }

        /// <summary>
        /// Returns false when the user answers No. On Yes it stops the server and ends the process,
        /// so control does not return to the caller.
        /// </summary>
        public bool ShowExitConfirm()
        {
            DialogResult result = MessageBox.Show("Вы уверены, что хотите отключить сервер конфигуратора?", "Выход из программы", MessageBoxButtons.YesNo);

            if (result == DialogResult.No)
                return false;

            _appManager.ServerManager.StopWork();

            System.Threading.Thread.Sleep(500);
            Environment.Exit(0);

            return true;

        }

        // Реагируем на событие изменения размера окна
        private void SettingsForm_Resize(object sender, EventArgs e)
        {
            // Если форма была свернута, отображаем иконку в трее
            if (WindowState == FormWindowState.Minimized)
                _notifyIcon.Visible = true;
        }

        //Применение настроек режима сервера связи
        private void bApply_Click(object sender, EventArgs e)
        {
            try
            {
                // Local mode binds "localhost"; network mode uses the selected address text.
                if (rbListenModeLocal.Checked)
                {
                    _appManager.ServerManager.ReInitHttp(GetConnectString("localhost", tbPort.Text));
                }
                else
                {
                    // With no selection, SelectedItem is null, so ToString throws and the catch
                    // below reports it as an error.
                    if (cbOuterPoints.SelectedItem.ToString().Length == 0)
                    {
                        throw new Exception("Не удалось найти внешние точки прослушивания");
                    }

                    _appManager.ServerManager.ReInitHttp(GetConnectString(cbOuterPoints.SelectedItem.ToString(), tbPort.Text));
                }

                MessageBox.Show("Настройки применены");
            }
            catch (Exception exc)
            {
                string textError = exc.Message;
                // Only the exact Russian access-denied message is replaced by the
                // run-as-administrator hint; every other message is shown as is.
                if (textError == "Отказано в доступе")
                {
                    textError = "Для прослушивания внешнего IP адреса запустите программу с правами администратора";
                }
                MessageBox.Show("Ошибка применения настроек: " + textError);
            }
        }

        // Получение состояния автозагрузки из реестра
        bool GetStartupRegdit()
        {
            try
            {
                string strName = "RALDEVEX_ConfiguratorServerApp";
                // Opens the current user's Run key for writing. A missing value gives false, and
                // any exception, such as a null key, is swallowed to give false.
                RegistryKey rkLocalMachine = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (rkLocalMachine.GetValue(strName) != null)
                    return true;
            }
            catch { };
            return false;
        }

        // Установка состояния автозагрузки в реестре
        bool SetStartupRegdit()
        {
            try
            {
                string strName = "RALDEVEX_ConfiguratorServerApp";
                RegistryKey rkLocalMachine = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (cbStartup.Checked)
                {
                    // The value stored is the running executable's path; the checkbox state
                    // decides between adding and removing it.
                    rkLocalMachine.SetValue(strName, Application.ExecutablePath);
                }
                else
                {
                    // Passing false makes the removal of an absent value a no-op instead of an
                    // error.
                    rkLocalMachine.DeleteValue(strName, false);
                }

                return true;
            }
            catch
            {
                MessageBox.Show("Для изменения параметров автозагрузки перезапустите приложение с правами администратора");
                return false;
            }
        }

        // Получаем IP-адрес
        public static List<string> GetLocalIPAddress()
        {
            List<string> ipAddrList = new List<string>();
            // Keeps only the IPv4 addresses of this host's DNS entry, in the order they are
            // returned.
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddrList.Add(ip.ToString());
                }
            }
            if (ipAddrList.Count == 0)
            {
                throw new Exception("No network adapters with an IPv4 address in the system!");
            }
            return ipAddrList;
        }

        /// <summary>
        /// Only the address combo depends on the mode; the port box stays enabled in both.
        /// </summary>
        private void SelectListenMode(bool isLocal)
        {
            if (isLocal)
            {
                cbOuterPoints.Enabled = false;
            }
            else
            {
                cbOuterPoints.Enabled = true;
            }
        }

        static string GetConnectString(string addrStr, string portStr)
        {
            IPAddress ip = IPAddress.None;
            // Checks run in order: length, then address, then numeric range. "" or "80" fails the
            // length test, "0999" passes it but equals 999 and fails the range, and "99999" fails
            // because it exceeds 65535.
            if (portStr.Length < 4)
            {
                throw new Exception("Порт должен быть больше 999 и меньше 65536");
            }

            if (addrStr == "localhost")
            { 
                ip = IPAddress.Loopback;
            }
            else if (!IPAddress.TryParse(addrStr, out ip))
            {
                throw new Exception("Адрес - ошибочный формат записи");
            }

            int port = Convert.ToInt32(portStr);
            if (port < 1000 || port > 65535)
            {
                throw new Exception("Порт должен быть больше 999 и меньше 65536");
            }

            return "http://" + addrStr + ":" + portStr + "/";
        }

        private void cbStartup_CheckedChanged(object sender, EventArgs e)
        {
            // Each change of the box by the user creates or deletes the scheduler task.
            SetStartupTaskScheduler();
        }

        private void rbListenModeLocal_CheckedChanged(object sender, EventArgs e)
        {
            if (rbListenModeLocal.Checked)
                SelectListenMode(true);
        }

        private void rbListenModeOuter_CheckedChanged(object sender, EventArgs e)
        {
            if (rbListenModeOuter.Checked)
                SelectListenMode(false);
        }

        private void tbPort_KeyPress(object sender, KeyPressEventArgs e)
        {

            // Control characters such as Backspace pass; every other non-digit keystroke is
            // discarded.
            if (!(char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar)))
            {
                e.Handled = true;
            }

        }

        // Получение состояния автозагрузки из Task Scheduler
        private bool GetStartupTaskScheduler()
        {
            TaskScheduler.TaskScheduler scheduler;

            try
            {
                // Creates the Task Scheduler service from its class id; Connect with all-null
                // arguments connects to the local machine with the current user's credentials.
                scheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")));
                scheduler.Connect(null, null, null, null);
            }
            catch (Exception)
            {
                // По какой-то причине таск-шедулер не запустился
                // Врядли мы сможет настроить таск при такой ошибке
                return false;
            }

            var userId = Environment.UserDomainName + @"\" + Environment.UserName;

            IRegisteredTask oStartTask = null;
            // Looks in the root folder, which is where SetStartupTaskScheduler registers the task.
            ITaskFolder rootFolder = scheduler.GetFolder(@"\");
            try
            {
                oStartTask = rootFolder.GetTask(_taskName);
            }
            catch (Exception)
            {
                // Ошибка в случае если нет задачи
            }

            // Задачи нет, возвращаем FALSE
            if (oStartTask == null) return false;
            // Задача отключена, возвращаем FALSE
            if (!oStartTask.Enabled) return false;

            // Задача обнаружена, возвращаем TRUE
            return true;
        }

        // Установка состояния автозагрузки в Task Scheduler
        private bool SetStartupTaskScheduler()
        {
            // Переменная для хранения метода создания \ удаления задачи
            int _createTaskFlag = 0;
            if (cbStartup.Checked)
            {
                // In the Task Scheduler API, 6 is TASK_CREATE (2) plus TASK_UPDATE (4), so
                // registering replaces any task with the same name. The value 8 is only compared
                // below to choose DeleteTask and is never passed to the scheduler.
                _createTaskFlag = 6;    // значок + (создать \ обновить задачу)
            }
            else
            {
                _createTaskFlag = 8;    // значок x (удалить задачу)
            }

            TaskScheduler.TaskScheduler scheduler;

            try
            {
                scheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")));
                scheduler.Connect(null, null, null, null);
            }
            catch (Exception e)
            {
                // По какой-то причине таск-шедулер не запустился
                // Работу программы нельзя продолжать

                MessageBox.Show("Ошибка задания автозагрузки: " + e.Message);
                return false;
            }

            var userId = Environment.UserDomainName + @"\" + Environment.UserName;

            // Задание условий задачи
            ITaskDefinition oTask = scheduler.NewTask(0);

            // Описание задачи
            oTask.RegistrationInfo.Author = @"VelviBex";
            oTask.RegistrationInfo.Description = @"RALDEVEX Server autostart task";

            // Права доступа
            oTask.Principal.LogonType = _TASK_LOGON_TYPE.TASK_LOGON_S4U;
            // Выполнять с наивысшими правами
            oTask.Principal.RunLevel = _TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST;
            oTask.Principal.UserId = userId;

            // Включить задачу при входе в систему пользователя
            var oStartupTrigger = oTask.Triggers.Create(TPT.TASK_TRIGGER_LOGON);

            // Если эта задача уже выполняется, то новый экземпляр запускать не будем
            oTask.Settings.MultipleInstances = _TASK_INSTANCES_POLICY.TASK_INSTANCES_IGNORE_NEW;

            // Добавление исполняемого файла в задачу
            IExecAction oAction = (IExecAction)oTask.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);

            // No arguments are set on the action, so a logon start has no "hide" argument and
            // Program shows the window.
            oAction.Path = Assembly.GetEntryAssembly().Location;
            oAction.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

            ITaskFolder rootFolder = scheduler.GetFolder(@"\");
            try
            {
                // DeleteTask takes flags 0. RegisterTaskDefinition receives flag 6, the user id,
                // no password and the interactive-token logon type.
                if (_createTaskFlag == 8)
                    rootFolder.DeleteTask(_taskName, 0);
                else
                    rootFolder.RegisterTaskDefinition(
                        _taskName, oTask,
                        _createTaskFlag, userId, null,
                        _TASK_LOGON_TYPE.TASK_LOGON_INTERACTIVE_TOKEN,
                        null);
            }
            catch (Exception)
            {
                // Автозагрузка не была получена, поставляем CheckBox в состояние FALSE
                cbStartup.Checked = false;
                // The Checked = false above raises CheckedChanged while the handler is attached,
                // so a failed registration reenters this method on the delete branch. If the box
                // was already unchecked, no event fires.
                return false;
            }

            return true;
        }

        /// <summary>
        /// IsInRole(Administrator) is true only for an elevated token when UAC is on, so an
        /// administrator running without elevation is treated as a normal user.
        /// </summary>
        bool CheckAdminRole()
        {
            bool isElevated;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            return isElevated;
        }
    }
}
