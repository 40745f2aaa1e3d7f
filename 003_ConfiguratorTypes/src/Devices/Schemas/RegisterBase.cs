/*
 * Base for register descriptions. It stores address, description, name and a default-value flag,
 * and precomputes a display label from name, decimal address and hex address. Subclasses report
 * their register kind as an Enum.
 */
using System;

namespace ConfiguratorTypes.Devices.Schemas
{
    public abstract class RegisterBase
    {
        protected RegisterBase(ushort adr, string description, string name, bool isDefaultValueDefine)
        {
            Adr = adr;
            Description = description;
            Name = name;
            IsDefaultValueDefine = isDefaultValueDefine;
            // X2 pads to at least two hex digits: address 10 gives "10 (0Ah)", and 4096 gives
            // "4096 (1000h)".
            string formattedName = $"{adr} ({adr.ToString("X2").ToUpper()}h)";
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Example: name "Temp" with address 255 gives "Temp: 255 (FFh)"; a blank or
                // whitespace name leaves the label without a prefix.
                formattedName = formattedName.Insert(0, name + ": ");
            }

            FormattedName = formattedName;
        }

        public ushort Adr { get; }
        public string Description { get; }
        public string Name { get; }
        public string FormattedName { get; }
        public bool IsDefaultValueDefine { get; }
        public abstract Enum GetRegisterType();
    }
}
