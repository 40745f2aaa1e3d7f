/*
 * Turns baud-rate, parity and stop-bit enum values into fixed text. The strings are the same ones
 * StringToEnum parses, so every listed value printed here and parsed there comes back unchanged.
 */
using ConfiguratorTypes.Connections;
using System;

namespace ConfiguratorTypes.Tools
{
    /// <summary> Перевести Enum в строку </summary>
    public static class EnumToString
    {
        /// <summary> Перевести Enum в строку </summary>
        public static string Print(this ENBaudRate baudRate)
        {
            // Each listed rate gives its digits, e.g. BS_9600 gives "9600". Any other value falls
            // through the default and gives "0", which ParseEnBaudRate would read back as
            // BS_115200.
            switch (baudRate)
            {
                case ENBaudRate.BS_115200:
                    return "115200";
                case ENBaudRate.BS_76800:
                    return "76800";
                case ENBaudRate.BS_57600:
                    return "57600";
                case ENBaudRate.BS_38400:
                    return "38400";
                case ENBaudRate.BS_28800:
                    return "28800";
                case ENBaudRate.BS_19200:
                    return "19200";
                case ENBaudRate.BS_9600:
                    return "9600";
                case ENBaudRate.BS_4800:
                    return "4800";
                case ENBaudRate.BS_2400:
                    return "2400";
                case ENBaudRate.BS_1200:
                    return "1200";
                default:
                    break;
            }

            return "0";
        }

        /// <summary> Перевести Enum в строку </summary>
        public static string Print(this System.IO.Ports.Parity parity)
        {
            // Parity.None shares the fall-through with values not listed, so both give "None"; the
            // other four give their member names.
            switch (parity)
            {
                case System.IO.Ports.Parity.Odd:
                    return "Odd";
                case System.IO.Ports.Parity.Even:
                    return "Even";
                case System.IO.Ports.Parity.Mark:
                    return "Mark";
                case System.IO.Ports.Parity.Space:
                    return "Space";
                case System.IO.Ports.Parity.None:
                default:
                    break;
            }

            return "None";
        }

        /// <summary> Перевести Enum в строку </summary>
        public static string Print(this System.IO.Ports.StopBits stopBits)
        {
            // StopBits.None and any value not listed give "None"; One, OnePointFive and Two give
            // their member names, matching the names ParseStopBits accepts.
            switch (stopBits)
            {
                case System.IO.Ports.StopBits.One:
                    return "One";
                case System.IO.Ports.StopBits.OnePointFive:
                    return "OnePointFive";
                case System.IO.Ports.StopBits.Two:
                    return "Two";
                case System.IO.Ports.StopBits.None:
                default:
                    break;
            }

            return "None";
        }

    }
}
