using System.Collections.Generic;

namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Компоновка. Содержит информацию о структуре интерфейса с устройством.
    /// </summary>
    public class Layout
    {
        /// <summary>
        /// Является списком групп регистров
        /// </summary>
        public ICollection<GroupBase> Groups { get; } = new List<GroupBase>();
        /// <summary>
        /// Является списком каталогов
        /// </summary>
        public ICollection<Catalog> Catalogs { get; } = new List<Catalog>();
    }
}
