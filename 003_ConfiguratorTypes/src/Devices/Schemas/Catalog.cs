/*
 * Describes a catalog of register addresses with its sets and register type. Clone copies the
 * address list and clones each Set through Set.Clone, while the description and register type are
 * reused as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class Catalog
    {
        public Catalog(string description, List<ushort> registersAddresses, List<Set> sets, Enum registerType)
        {
            Description = description;
            RegistersAddresses = registersAddresses;
            Sets = sets;
            RegisterType = registerType;
        }

        public Enum RegisterType { get; }

        public string Description { get; }

        /// <summary>
        /// Exposed as read-only, but it is the list passed to the constructor, so whoever holds
        /// that list can still change it.
        /// </summary>
        public IReadOnlyCollection<ushort> RegistersAddresses { get; }

        public IReadOnlyCollection<Set> Sets { get; }

        public Catalog Clone()
        {
            var clonedRegistersAdr = RegistersAddresses.ToList();
            var clonedSets = Sets.Select(p => p.Clone()).ToList();
            return new Catalog(Description, clonedRegistersAdr, clonedSets, RegisterType);
        }
    }
}
