/*
 * Describes one coil register from a schema. Its type decides whether it can be written, with
 * input coils read-only, and GetRegisterType reports that type to code working through
 * RegisterBase.
 */
using System;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class Coil : RegisterBase
    {
        public Coil(ushort adr, string description, string name, ENCoilType type, bool isDefaultValueDefine, bool defaultValue)
            : base(adr, description, name, isDefaultValueDefine)
        {
            Type = type;
            IsReadOnly = type == ENCoilType.Input;
            DefaultValue = defaultValue;
        }

        public ENCoilType Type { get; }

        public bool IsReadOnly { get; }

        public bool DefaultValue { get; }

        public override Enum GetRegisterType()
        {
            return Type;
        }
    }
}
