/*
 * Groups coil addresses under one coil type. The Clone override lets GroupBase copy a group while
 * keeping its CoilType, which GetRegisterType also reports.
 */
using System;
using System.Collections.Generic;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class CoilGroup : GroupBase
    {
        public CoilGroup(string name, IReadOnlyCollection<ushort> registers, ENCoilType coilType) : base(name, registers)
        {
            CoilType = coilType;
        }

        public ENCoilType CoilType { get; }

        protected override GroupBase Clone(string name, IReadOnlyCollection<ushort> registers)
        {
            return new CoilGroup(name, registers, CoilType);
        }

        public override Enum GetRegisterType()
        {
            return CoilType;
        }
    }
}
