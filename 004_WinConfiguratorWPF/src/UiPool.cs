/*
 * Keeps a fixed pool of WPF controls (1100 labels, 1100 text boxes and 1100 combo boxes) that are
 * created once, added hidden to one Grid, and then reused to show register rows instead of
 * building new controls for each row. The constructor fills the pool on a worker thread, runs each
 * batch on the UI thread and advances the progress bar as it goes. Until that finishes, lookups
 * return nothing, FreeAllElements does nothing and allocation throws, so callers check
 * IsPoolCreating first. Allocation takes the first unused control in the block for its type and
 * activates it at a grid row and column. It gives the control a name built from type, column,
 * register address and register type, and the Find methods search for that same name.
 * FreeAllElements hides every used control so the next screen can allocate them again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ConfiguratorTypes.Devices.Schemas;


namespace WinConfiguratorWPF
{
    class UiPool
    {
        /// <summary>
        /// This is the capacity per control type: a screen that needs more than 1100 controls of
        /// one type makes AllocateElement throw.
        /// </summary>
        private const int POOL_SIZE = 1100;
        private const int POOL_ELEMENT_TYPES_CNT = 3;

        /// <summary>
        /// Only the worker thread clears this flag, after the last batch and the progress bar
        /// update are done, and every public method reads it.
        /// </summary>
        private bool _isUiCreating;

        /// <summary>
        /// The list holds three consecutive blocks of POOL_SIZE in creation order Label, Edit,
        /// Combo, which matches the EControlType values 0, 1, 2, and every index calculation below
        /// depends on that layout.
        /// </summary>
        private readonly List<UiPoolElement> _elements = new List<UiPoolElement>(POOL_SIZE * POOL_ELEMENT_TYPES_CNT);


        public UiPool(Grid uiGrid, ProgressBar progressBar)
        {
            // Progress starts at 10 and each of the three batches adds 100/3 ≈ 33.3, reaching
            // about 110 before the final dispatcher call pins it to 100 and hides the bar.
            progressBar.Visibility = Visibility.Visible;
            progressBar.Value = 10;

            // While this flag is set, lookups return -1 or null and allocation throws, because
            // _elements is still being filled. It is set before the constructor returns.
            _isUiCreating = true;

            // Creation runs on a separate thread, but each control is built inside
            // Dispatcher.Invoke because WPF controls and the Grid belong to the UI thread; the
            // sleeps happen on the worker, which leaves the UI thread free to render the progress
            // bar between batches.
            var thread = new Thread(() =>
            {
                Thread.Sleep(200);

                void CreateElements(EControlType controlType)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // All 1100 controls of one type are built in a single dispatcher call, so
                        // the UI thread is busy for that whole batch.
                        for (var i = 0; i < POOL_SIZE; i++)
                        {
                            var elem = new UiPoolElement(controlType);
                            _elements.Add(elem);

                            uiGrid.Children.Add(elem.Control);

                            elem.IsVisible = false;
                        }

                        progressBar.Value = progressBar.Value + 100.0f / POOL_ELEMENT_TYPES_CNT;
                    }));

                    Thread.Sleep(100);
                }

                // These calls must stay in the order Label, Edit, Combo so that each type's block
                // starts at its enum value times POOL_SIZE.
                CreateElements(EControlType.Label);
                CreateElements(EControlType.Edit);
                CreateElements(EControlType.Combo);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    progressBar.Value = 100;
                    progressBar.Visibility = Visibility.Hidden;
                });

                // Invoke waits for the final UI update, so the flag is cleared only once the
                // progress bar is already hidden.
                _isUiCreating = false;
            });
            thread.Start();
        }

        /// <summary>
        /// Returns the first unused index in the block for the type; for Combo it scans 2200 to
        /// 3299. It returns -1 while the pool is still being built or when all 1100 of that type
        /// are in use.
        /// </summary>
        private int GetFreeId(EControlType type)
        {
            if (_isUiCreating)
                return -1;

            var startId = (int)type * POOL_SIZE;

            for (var i = startId; i < startId + POOL_SIZE; i++)
            {
                if (!_elements[i].IsUsed)
                    return i;
            }

            return -1;
        }

        public bool IsPoolCreating()
        {
            return _isUiCreating;
        }

        public (ComboBox elementControl, UiPoolElement element) AllocateComboBox(RegisterBase register, EColType colType, int row)
        {
            return AllocateElementControl<ComboBox>(EControlType.Combo, register, colType, row);
        }

        public (TextBox elementControl, UiPoolElement element) AllocateTextBox(RegisterBase register, EColType colType, int row)
        {
            return AllocateElementControl<TextBox>(EControlType.Edit, register, colType, row);
        }

        public (Label elementControl, UiPoolElement element) AllocateLabel(RegisterBase register, EColType colType, int row)
        {
            return AllocateElementControl<Label>(EControlType.Label, register, colType, row);
        }

        private (TElementControl elementControl, UiPoolElement element)
            AllocateElementControl<TElementControl>(EControlType controlType, RegisterBase register, EColType colType, int row)
            where TElementControl : Control
        {
            // The register's address and type become part of the element name, so the Find methods
            // must be given the same register and column to locate this control later.
            var elem = AllocateElement(controlType, register.Adr, register.GetRegisterType(), colType, row);

            // The as-cast would give null for a control of another class, but each EControlType
            // block holds only the matching control class.
            return (elem?.Control as TElementControl, elem);
        }

        public UiPoolElement AllocateElement(EControlType controlType, int regAdr, Enum regType, EColType colType, int row)
        {
            // Every failure throws instead of returning null: while the pool is building, when all
            // 1100 controls of the type are used, or when activation fails.
            if (_isUiCreating)
                throw new Exception("Еще не завершился процесс создания элементов интерфейса");

            //Получаем свободный элемент для элемента управления
            var elemId = GetFreeId(controlType);
            if (elemId < 0)
                throw new Exception("Не удалось получить новый элемент управления");

            //Ативируем свободный элемент
            if (!_elements[elemId].ActivateElem(regAdr, regType, colType, row))
            {
                throw new Exception("Не удалось активировать новый элемент управления");
            }

            return _elements[elemId];
        }

        public ComboBox FindComboBox(RegisterBase register, EColType colType)
        {
            return FindElementControl<ComboBox>(EControlType.Combo, register, colType);
        }

        public TextBox FindTextBox(RegisterBase register, EColType colType)
        {
            return FindElementControl<TextBox>(EControlType.Edit, register, colType);
        }

        public Label FindLabel(RegisterBase register, EColType colType)
        {
            return FindElementControl<Label>(EControlType.Label, register, colType);
        }

        private TElementControl FindElementControl<TElementControl>(EControlType controlType, RegisterBase register, EColType colType)
            where TElementControl : Control
        {
            var elem = FindElement(controlType,(int)register.Adr, register.GetRegisterType(),colType);
            
            return elem?.Control as TElementControl;
        }

        public UiPoolElement FindElement(EControlType controlType, RegisterBase register, EColType colType)
        {
            return FindElement(controlType,(int)register.Adr, register.GetRegisterType(), colType);
        }

        public UiPoolElement FindElement(EControlType controlType, int regAdr, Enum regType, EColType colType)
        {
            // For example, Edit with address 5, column Value and a register type that formats as T
            // gives "Edit_Value_5_T", so two registers that differ only in register type get
            // different names.
            var name = UiPoolElement.GenerateName(controlType,regAdr, regType, colType);

            return FindElement(controlType,name);
        }


        /// <summary>
        /// Only used elements are compared, so freed elements never match. If the same register and
        /// column were allocated twice, the lowest index wins.
        /// </summary>
        private UiPoolElement FindElement(EControlType controlType,string name)
        {
            if (_isUiCreating)
                return null;

            var startId = (int)controlType * POOL_SIZE;

            for (var i = startId; i < startId + POOL_SIZE; i++)
            {
                if (!_elements[i].IsUsed)

                    continue;

                if (_elements[i].Name == name)
                    return _elements[i];
            }

            return null;
        }

        /// <summary>
        /// The pool offers no release for a single element, so elements are reclaimed all at once
        /// here and hidden.
        /// </summary>
        public void FreeAllElements()
        {
            if (_isUiCreating)
                return;

            foreach (var elem in _elements)
            {
                if (elem.IsUsed)
                    elem.FreeElem();
            }
        }
    }


    /// <summary>
    /// Pairs one pooled control with its usage state; the control is created once and restyled on
    /// each activation.
    /// </summary>
    class UiPoolElement
    {
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// These static values are shared by all elements and read on each activation, so changing
        /// one affects controls activated afterwards but not ones already shown.
        /// </summary>
        public static int controlHeight = 28;
        public static SolidColorBrush borderBrush = new SolidColorBrush(Color.FromRgb(236, 236, 236));
        public static SolidColorBrush fontColorBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        public static Thickness borderThickness = new Thickness(0, 0, 1, 1);
        public static Thickness controlPadding = new Thickness(5, 0, 0, 0);


        private readonly EControlType _type;
        /// <summary>
        /// Kept so that repeated assignments skip touching Control.Visibility; it starts false,
        /// matching the Collapsed state set in the constructor.
        /// </summary>
        private bool _isVisible;


        public UiPoolElement(EControlType type)
        {
            _type = type;
            IsUsed = false;

            //Создаем элемент управления
            switch (_type)
            {
                case EControlType.Label:
                    Control = new Label();
                    break;
                case EControlType.Edit:
                    Control = new TextBox();
                    break;
                case EControlType.Combo:
                    Control = new ComboBox();
                    break;
                default:
                    throw new Exception("UIPoolElement type not defined");
            }

            Control.Visibility = Visibility.Collapsed;
        }


        public Control Control { get; }


        public bool IsUsed
        {
            get;
            private set;
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;

                _isVisible = value;

                Control.Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Row, column, items and tooltip are left as they were here; ActivateElem resets them when
        /// the control is reused.
        /// </summary>
        public void FreeElem()
        {
            IsUsed = false;
            Name = string.Empty;
            IsVisible = false;
        }

        public bool ActivateElem(int regAdr, Enum regType, EColType colType, int row)
        {
            if (Control == null)
                return false;

            Name = GenerateName(_type, regAdr, regType, colType);

            // Clearing ItemsSource, ToolTip and Tag removes data left over from the register this
            // control showed before.
            if (_type == EControlType.Combo)
            {
                ((ComboBox)Control).ItemsSource = null;
            }

            if (Control.ToolTip != null)
            {
                Control.ToolTip = null;
            }


            IsUsed = true;
            Grid.SetRow(Control, row);
            // EColType values serve directly as column indexes: Name is column 0 and Value is
            // column 1.
            Grid.SetColumn(Control, (int)colType);
            IsVisible = true;


            // The WPF Name gets the same generated key that FindElement compares against the Name
            // property.
            Control.Name = Name;
            Control.BorderThickness = borderThickness;
            Control.BorderBrush = borderBrush;
            Control.Foreground = fontColorBrush;
            
            Control.FontSize = 13;
            Control.Height = controlHeight;
            Control.Tag = null;

            if (Control.Background != Brushes.White)
                Control.Background = Brushes.White;

            return true;

        }

        public static string GenerateName(EControlType type, int regAdr, Enum regType, EColType colType)
        {
            return $"{type}_{colType}_{regAdr}_{regType}";
        }


    }

    /// <summary>
    /// Тип элемента пула; порядок задаёт номер блока (type * POOL_SIZE)
    /// </summary>
    public enum EControlType { Label, Edit, Combo }

    /// <summary>
    /// Столбец таблицы регистров, в который ставится элемент
    /// </summary>
    public enum EColType { Name, Value }

}
