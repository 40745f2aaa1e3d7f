/*
 * Register group bound to one register type, stored in the layout alongside coil groups. Cloning
 * through the base Clone passes a copied address list and keeps the same type.
 */
using System;
using System.Collections.Generic;

namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Группа регистров
    /// </summary>
    public class Group : GroupBase
    {
        public Group(string name, IReadOnlyCollection<ushort> registers, ENRegisterType registersType)
            : base(name, registers)
        {
            RegistersType = registersType;
        }

        public ENRegisterType RegistersType { get; }

        protected override GroupBase Clone(string name, IReadOnlyCollection<ushort> registers)
        {
            return new Group(name, registers, RegistersType);
        }

        public override Enum GetRegisterType() => RegistersType;
    }
}
