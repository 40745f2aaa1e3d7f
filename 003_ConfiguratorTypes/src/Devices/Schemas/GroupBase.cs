using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Base for register and coil groups. IsVisible raises change notifications so a bound view can
    /// hide a group.
    /// </summary>
    public abstract class GroupBase : INotifyPropertyChanged
    {
        protected GroupBase(
            string name,
            IReadOnlyCollection<ushort> registers)
        {
            Name = name;
            Registers = registers;
        }

        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; }

        // сделано, чтобы крутилка при поиске по группам с клашей скрывала группы, не
        // содержащие найденные регистры. Свойство прибайнено к крутилке видимости элемента группы.
        private bool _isVisible = true;

        /// <summary>
        /// Видимость
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Assigning the same value raises no event.
                if (value == _isVisible)
                    return;

                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }


        /// <summary>
        /// Список входящих регистров
        /// </summary>
        public IReadOnlyCollection<ushort> Registers { get; }


        protected abstract GroupBase Clone(string name, IReadOnlyCollection<ushort> registers);

        /// <summary>
        /// The address list is copied into a new List, so the clone does not share the collection
        /// instance.
        /// </summary>
        public GroupBase Clone() => Clone(Name, Registers.ToList());

        public abstract Enum GetRegisterType();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
