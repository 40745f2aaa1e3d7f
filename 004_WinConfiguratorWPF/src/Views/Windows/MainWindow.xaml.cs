/*
 * Code-behind of the main window: after the terms of use are accepted it creates the
 * ClientManager, a GUIMessager writing to tbStatus and a UiPool that places controls into the grid
 * gRegisters. lbDevices lists DeviceViewModel wrappers over _clientManager.Devices.List, and
 * selecting one builds a row per register and coil filled from that device's UiConfig, with
 * _shownDevice marking whose values are on screen. Values typed into the grid reach UiConfig only
 * through ApplyEnteredValues, which runs before switching device, writing, saving a configuration
 * or saving a project. During live update a 500 ms timer redraws the grid from OnlineConfig. Menu
 * actions run inside Run, which turns any exception into an error in the status line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using WinConfiguratorWPF.ViewModels;

namespace WinConfiguratorWPF.Views.Windows
{
    /// <summary>
    /// Главное окно: список устройств, таблица регистров и вызов остальных окон
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Dialog filters are description|pattern pairs; projects and device configurations share
        /// the .xml extension, so the extension alone doesn't tell the two file kinds apart.
        /// </summary>
        private const string PROJECT_FILTER = "Проект (*.xml)|*.xml|Все файлы (*.*)|*.*";
        private const string CONFIG_FILTER = "Конфигурация устройства (*.xml)|*.xml|Все файлы (*.*)|*.*";

        /// <summary>
        /// Created in MetroWindow_Loaded, so it is still null if the window closes because the
        /// terms were refused; MetroWindow_Closing uses ?. for that case.
        /// </summary>
        private ClientManager _clientManager;
        private GUIMessager _messager;
        /// <summary>
        /// Hands out a Label, TextBox or ComboBox per register and column, and finds them again by
        /// register and column; while it is still creating elements, CheckPool refuses to rebuild
        /// the grid.
        /// </summary>
        private UiPool _uiPool;
        /// <summary>
        /// Устройство, регистры которого сейчас показаны в таблице
        /// </summary>
        private Device _shownDevice;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the handler may set control values
        /// directly; the timer is started only by miLive_Checked.
        /// </summary>
        private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

        public MainWindow()
        {
            InitializeComponent();
            // Пока идёт живое обновление, показанные значения берутся из OnlineConfig
            _liveTimer.Tick += (s, e) => { if (_shownDevice != null) ShowValues(_shownDevice.OnlineConfig); };
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a DeviceViewModel.
        /// </summary>
        private Device SelectedDevice => (lbDevices.SelectedItem as DeviceViewModel)?.Device;

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Без принятого соглашения работа невозможна
            if (!Settings.Instance.IsTermsOfUseAccepted)
            {
                ShowOwned(new TermsOfUseWindow());
                // The flag is read again after the modal dialog returns; if it is still unset, the
                // window closes before any manager, messager or pool exists.
                if (!Settings.Instance.IsTermsOfUseAccepted)
                {
                    Close();
                    return;
                }
            }

            // Stored as a window resource under this key, so elements that look the key up get
            // Visible or Collapsed according to the setting.
            Resources["DeviceImageVisibility"] = Settings.Instance.IsNeedShowDeviceImage ? Visibility.Visible : Visibility.Collapsed;
            _clientManager = new ClientManager();
            _messager = new GUIMessager(tbStatus);
            _uiPool = new UiPool(gRegisters, pbPool);
            if (_clientManager.IsOfflineMode)
                _messager.warn("Нет связи с сервером " + Settings.Instance.ServerUrl + ", работа в оффлайн режиме", "Сервер");
            else
                _messager.success("Подключено к серверу " + Settings.Instance.ServerUrl, "Сервер");
        }

        /// <summary>
        /// The timer stops first so that no tick redraws the grid while the client is shutting
        /// down.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            _liveTimer.Stop();
            // Shutdown останавливает и живое обновление, и поток опроса сервера
            _clientManager?.Shutdown();
            // Settings are saved on every close, including a close caused by refusing the terms.
            Settings.Instance.SaveToFile();
        }

        /// <summary>
        /// Each click flips the log type: Row becomes List, and any other type becomes Row.
        /// </summary>
        private void tbStatus_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
            _messager?.changeLogType(_messager.logType == ENLogType.Row ? ENLogType.List : ENLogType.Row);

        private void ShowOwned(Window window)
        {
            window.Owner = this;
            // ShowDialog blocks until the dialog closes, so callers can read its results
            // (IsNeedAdd, isChanged) on the following line.
            window.ShowDialog();
        }

        private void RefreshDevices()
        {
            // New view models are built on every refresh, so the previous selection is found again
            // by comparing Device references, not view models.
            var selected = SelectedDevice;
            var list = _clientManager.Devices.List.Select(d => new DeviceViewModel(d)).ToList();
            lbDevices.ItemsSource = list;
            // If the device is gone, FirstOrDefault gives null and nothing is selected. The
            // SelectionChanged that follows does nothing when the device is already shown.
            lbDevices.SelectedItem = list.FirstOrDefault(vm => vm.Device == selected);
        }

        /// <summary>
        /// Выполнить действие; ошибку вывести в статусную строку
        /// </summary>
        private bool Run(string category, Action action)
        {
            try
            {
                // An exception stops the action where it happens and earlier steps stay done: in
                // miWriteAll_Click a bad number leaves the fields before it copied into UiConfig
                // while nothing is written to the device.
                action();
                return true;
            }
            catch (Exception ex)
            {
                _messager.error(ex.Message, category);
                return false;
            }
        }

        private Device GetSelectedDevice()
        {
            var dev = SelectedDevice;
            if (dev == null)
                _messager.warn("Не выбрано устройство", "Устройства");
            return dev;
        }

        #region Устройства

        /// <summary>
        /// Выбранное устройство показывает свой UiConfig; живое обновление прежнего устройства прекращается
        /// </summary>
        private void lbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dev = SelectedDevice;
            // Selecting the device already shown does nothing; while the pool is creating
            // elements, CheckPool refuses the switch with a warning.
            if (dev == null || dev == _shownDevice || !CheckPool()) return;
            // Введённое в таблицу остаётся в UiConfig прежнего устройства
            Run("Устройства", () => ApplyEnteredValues(_shownDevice));
            // If live update was on, clearing the check raises miLive_Unchecked, which stops the
            // timer and the live update before the grid is rebuilt for another device.
            miLive.IsChecked = false;
            // Must follow ApplyEnteredValues: ShowRegisters frees the controls and resets
            // _shownDevice, after which the previous device's typed values can no longer be read.
            ShowRegisters(dev);
        }

        private void miAddDevice_Click(object sender, RoutedEventArgs e) => AddDevices(0);

        private void miFindDevices_Click(object sender, RoutedEventArgs e) => AddDevices(1);

        private void AddDevices(int startTab)
        {
            var window = new NewDeviceWindow(_clientManager, startTab);
            ShowOwned(window);
            if (!window.IsNeedAdd)
                return;

            // Entries not marked for adding, or without a resolved schema, are skipped without a
            // message.
            foreach (var d in window.DevicesForAdd.Where(d => d.IsNeedAdd && d.DeviceSchema != null))
            {
                var device = new Device(d.DeviceSchema, (byte)d.DevAdr, _clientManager.CommandSender, d.Name, d.ConnParams);
                _clientManager.ReconnectToDev(device);
                _clientManager.Devices.AddDevice(device);
                _messager.success("Добавлено устройство " + device.Schema.Model + ", адрес " + device.Address, "Устройства");
            }
            RefreshDevices();
        }

        private void miDeviceSettings_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev == null) return;
            var window = new DeviceSettingsWindow(_clientManager, dev);
            ShowOwned(window);
            // The device is reconnected only when the settings window reports a change; the list
            // is refreshed in both cases.
            if (window.isChanged)
                _clientManager.ReconnectToDev(dev);
            RefreshDevices();
        }

        private void miDebug_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev != null)
                ShowOwned(new DebugWindow(_clientManager, dev));
        }

        private void miDelete_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev == null) return;
            _clientManager.Devices.DelDevice(dev);
            // If the deleted device was on screen, live update is switched off and the grid
            // emptied so that neither the timer nor later actions touch its rows.
            if (dev == _shownDevice)
            {
                miLive.IsChecked = false;
                ClearRegisters();
            }
            RefreshDevices();
        }

        private void miReadAll_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev == null || !CheckPool()) return;
            // A false result from ConnectToDevice is turned into an exception so that Run reports
            // it like any other failure.
            if (Run("Чтение", () =>
                {
                    if (!_clientManager.ConnectToDevice(dev))
                        throw new Exception("Не удалось подключиться к устройству");
                    dev.ReadAllRegisterData();
                    // The grid shows UiConfig, so the data read is copied there before
                    // ShowRegisters rebuilds the grid; values typed but not applied are dropped by
                    // the rebuild.
                    dev.OnlineConfigToUIConfig();
                    ShowRegisters(dev);
                }))
                _messager.success("Данные прочитаны", "Чтение");
            RefreshDevices();
        }

        private void miWriteAll_Click(object sender, RoutedEventArgs e)
        {
            // Uses the shown device, not the selected one, because the grid's values belong to
            // _shownDevice and the two differ when CheckPool refused a selection change.
            var dev = _shownDevice;
            if (dev == null)
            {
                _messager.warn("Не выбрано устройство", "Запись");
                return;
            }
            if (Run("Запись", () =>
                {
                    // Applied before connecting, so an entry that fails to parse stops the action
                    // before anything is sent to the device.
                    ApplyEnteredValues(dev);
                    if (!_clientManager.ConnectToDevice(dev))
                        throw new Exception("Не удалось подключиться к устройству");
                    dev.WriteAllRegisterData();
                    dev.WriteAllCoilData();
                }))
                _messager.success("Данные записаны", "Запись");
        }

        /// <summary>
        /// Введённые в таблицу значения переносим в UiConfig показанного устройства
        /// </summary>
        private void ApplyEnteredValues(Device dev)
        {
            // The controls belong to _shownDevice, so any other device is left unchanged. Every
            // caller runs this inside Run, where a parse error becomes a status message.
            if (dev == null || dev != _shownDevice) return;
            foreach (var reg in dev.Schema.HoldingRegisters.Values)
            {
                var tb = _uiPool.FindTextBox(reg, EColType.Value);
                // Read-only boxes (input registers and registers whose mode isn't ReadWrite) are
                // skipped. double.Parse follows the current culture and throws on text that is not
                // a number, such as an empty box.
                if (tb != null && !tb.IsReadOnly)
                    dev.UiConfig.SetRegisterFormattedValue(ENRegisterType.Holding, reg.Adr, double.Parse(tb.Text));
            }
            foreach (var coil in dev.Schema.OutputCoils.Values)
            {
                // Only output coils are copied; a combo box with no selection gives null, which
                // fails the pattern, so that coil keeps its UiConfig value.
                if (_uiPool.FindComboBox(coil, EColType.Value)?.SelectedItem is bool val)
                    dev.UiConfig.SetCoilVal(ENCoilType.Output, coil.Adr, val);
            }
        }

        private void miSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev == null) return;
            var dialog = new SaveFileDialog { Filter = CONFIG_FILTER };
            if (dialog.ShowDialog(this) != true) return;
            if (Run("Конфигурация", () =>
                {
                    // For a selected device that is not on screen ApplyEnteredValues returns at
                    // once, so its UiConfig is saved as it stands.
                    ApplyEnteredValues(dev);
                    dev.ExecBeforeSaveConfig();
                    dev.UiConfig.SaveConfigToFile(dialog.FileName);
                }))
                _messager.success("Конфигурация сохранена: " + dialog.FileName, "Конфигурация");
        }

        /// <summary>
        /// Конфигурация из файла в UiConfig выбранного устройства: схема файла должна быть схемой устройства
        /// </summary>
        private void miOpenConfig_Click(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            if (dev == null || !CheckPool()) return;
            var dialog = new OpenFileDialog { Filter = CONFIG_FILTER };
            if (dialog.ShowDialog(this) != true) return;
            if (Run("Конфигурация", () =>
                {
                    // Устройство держит копию схемы: сравниваем модель
                    if (_clientManager.FindDeviceSchemaByConfig(dialog.FileName)?.Model != dev.Schema.Model)
                        throw new Exception("Конфигурация не для модели " + dev.Schema.Model);
                    // Live update is switched off before loading; otherwise timer ticks would keep
                    // drawing OnlineConfig over the values just loaded.
                    miLive.IsChecked = false;
                    dev.UiConfig.LoadConfigFromFile(dialog.FileName);
                    dev.ExecOnLoadUserMethod();
                    ShowRegisters(dev);
                }))
                _messager.success("Конфигурация загружена: " + dialog.FileName, "Конфигурация");
        }

        private void miLive_Checked(object sender, RoutedEventArgs e)
        {
            var dev = GetSelectedDevice();
            // The conditions short-circuit, so StartLiveUpdate runs only with a device and a ready
            // pool. Resetting IsChecked below raises miLive_Unchecked, which then returns early.
            if (dev == null || !CheckPool() || !_clientManager.StartLiveUpdate(dev))
            {
                if (dev != null) _messager.error("Не удалось подключиться к устройству", "Обновление");
                miLive.IsChecked = false;
                return;
            }
            // The grid is built for this device before the timer starts, since Tick draws into the
            // rows of _shownDevice.
            ShowRegisters(dev);
            _liveTimer.Start();
            _messager.info("Обновление онлайн включено", "Обновление");
        }

        private void miLive_Unchecked(object sender, RoutedEventArgs e)
        {
            // The timer stops in every case, including after a failed switch-on.
            _liveTimer.Stop();
            // Снятие отметки после неудачного включения
            if (!_clientManager.GetIsLiveUpdate())
                return;
            _clientManager.StopLiveUpdate();
            _messager.info("Обновление онлайн выключено", "Обновление");
        }

        #endregion

        #region Таблица регистров

        /// <summary>
        /// Creation is checked twice, so the warning and the result are two separate readings.
        /// </summary>
        private bool CheckPool()
        {
            if (_uiPool.IsPoolCreating())
                _messager.warn("Ещё не завершилось создание элементов интерфейса, повторите позже", "Интерфейс");
            return !_uiPool.IsPoolCreating();
        }

        private void ClearRegisters()
        {
            // Controls go back to the pool before the rows that held them are removed.
            _uiPool.FreeAllElements();
            gRegisters.RowDefinitions.Clear();
            // With _shownDevice null, timer ticks and ApplyEnteredValues do nothing until
            // ShowRegisters sets it again.
            _shownDevice = null;
        }

        /// <summary>
        /// Строка на каждый регистр и катушку: имя и поле значения
        /// </summary>
        private void ShowRegisters(Device dev)
        {
            ClearRegisters();
            int row = 0;
            // Holding registers come first, then input registers, each group in priority order,
            // followed by the coils. Rows are numbered across all groups: 3 holding, 2 input and 2
            // coils fill rows 0–2, 3–4 and 5–6.
            var registers = _clientManager.SortRegistersByPriority(dev.Schema.HoldingRegisters)
                .Concat(_clientManager.SortRegistersByPriority(dev.Schema.InputRegisters));
            foreach (var reg in registers)
            {
                // AddRow runs before row++, so the name label and the value control share one row.
                AddRow(reg, row);
                var tb = _uiPool.AllocateTextBox(reg, EColType.Value, row++).elementControl;
                // These read-only boxes are the ones ApplyEnteredValues skips, so their text never
                // goes back to UiConfig.
                tb.IsReadOnly = reg.Type == ENRegisterType.Input ||
                                dev.UiConfig.GetRegisterMutableData(reg).Mode != ENRegisterMode.ReadWrite;
            }
            foreach (var coil in dev.Schema.InputCoils.Values.Concat(dev.Schema.OutputCoils.Values))
            {
                AddRow(coil, row);
                var cb = _uiPool.AllocateComboBox(coil, EColType.Value, row++).elementControl;
                // The items are boxed bools, so a bool assigned to SelectedItem by ShowValues
                // matches one of them, and ApplyEnteredValues reads the choice back as a bool.
                cb.ItemsSource = new[] { false, true };
                cb.IsEnabled = !coil.IsReadOnly;
            }
            // Set only after every row exists, because ShowValues walks _shownDevice's schema to
            // find the controls.
            _shownDevice = dev;
            ShowValues(dev.UiConfig);
        }

        private void AddRow(RegisterBase reg, int row)
        {
            gRegisters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _uiPool.AllocateLabel(reg, EColType.Name, row).elementControl.Content = reg.FormattedName;
        }

        private void ShowValues(DeviceConfig config)
        {
            foreach (var reg in _shownDevice.Schema.HoldingRegisters.Values.Concat(_shownDevice.Schema.InputRegisters.Values))
            {
                var tb = _uiPool.FindTextBox(reg, EColType.Value);
                // A box that has keyboard focus is left alone so that a live tick doesn't
                // overwrite what the user is typing.
                if (tb != null && !tb.IsKeyboardFocused)
                    tb.Text = config.PrintRegisterValue(reg);
            }
            foreach (var coil in _shownDevice.Schema.InputCoils.Values.Concat(_shownDevice.Schema.OutputCoils.Values))
            {
                var cb = _uiPool.FindComboBox(coil, EColType.Value);
                if (cb != null)
                    cb.SelectedItem = config.GetRegisterValue(coil);
            }
        }

        #endregion

        #region Проекты

        private void miNewProject_Click(object sender, RoutedEventArgs e)
        {
            miLive.IsChecked = false;
            // Live update is switched off before the devices are removed.
            _clientManager.Devices.DelAllDevices();
            ClearRegisters();
            RefreshDevices();
            _messager.info("Новый проект", "Проект");
        }

        private void miOpenProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = PROJECT_FILTER };
            if (dialog.ShowDialog(this) != true) return;
            miLive.IsChecked = false;
            // The current devices are removed before loading, so a file that fails leaves only
            // what LoadFromFile added before its error.
            _clientManager.Devices.DelAllDevices();
            ClearRegisters();
            if (Run("Проект", () => ConfigProject.LoadFromFile(_clientManager, dialog.FileName)))
                _messager.success("Проект загружен: " + dialog.FileName, "Проект");
            RefreshDevices();
        }

        private void miSaveProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = PROJECT_FILTER };
            if (dialog.ShowDialog(this) != true) return;
            // Пустой список описателей: SaveToFile собирает их из текущих устройств
            if (Run("Проект", () =>
                {
                    // Brings typed values into the shown device's UiConfig so that the project
                    // saves them.
                    ApplyEnteredValues(_shownDevice);
                    // The project name is the file name without its extension: "line1.xml" gives
                    // "line1".
                    new ConfigProject(_clientManager, dialog.FileName,
                        Path.GetFileNameWithoutExtension(dialog.FileName), new List<DeviceProjDescriptor>()).SaveToFile();
                }))
                _messager.success("Проект сохранён: " + dialog.FileName, "Проект");
        }

        #endregion

        #region Прочие окна

        private void miSetAdr_Click(object sender, RoutedEventArgs e) => ShowOwned(new SetAdrWindow(_clientManager));

        private void miPorts_Click(object sender, RoutedEventArgs e)
        {
            var dev = SelectedDevice;
            // PortName is an empty string unless the selected device connects through a serial
            // port; the address is -1 only when no device is selected.
            ShowOwned(new SettingsWindow(_clientManager, true,
                (dev?.ConnectorParams as ConnectorParamsSerialPort)?.PortName ?? "", dev?.Address ?? -1));
            RefreshDevices();
        }

        private void miServer_Click(object sender, RoutedEventArgs e)
        {
            // The list is refreshed after the dialog closes.
            ShowOwned(new SettingsWindow(_clientManager, false));
            RefreshDevices();
        }

        private void miAbout_Click(object sender, RoutedEventArgs e) => ShowOwned(new AboutWindow());

        private void miTerms_Click(object sender, RoutedEventArgs e) => ShowOwned(new TermsOfUseWindow());

        #endregion
    }
}
