/*
 * Base for view models: a property setter passes its backing field to Set, which stores the value
 * and raises PropertyChanged only when the value changed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinConfiguratorWPF.ViewModels
{
    /// <summary>
    /// Базовый класс моделей представления: Set меняет поле и извещает привязки
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so a setter calls
        /// Set(ref _x, value) without naming itself.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
