/*
 * Parses text, mostly read from XML, into connection and register-schema enums. The serial-port
 * parsers compare the raw string exactly, case-sensitive and untrimmed, and fall back to a default
 * on anything else. The schema parsers pass the text through Format, which trims and lower-cases
 * it, and throw InvalidCastException through ThrowException when no case matches. Two of them
 * return None for null or blank text before formatting. ParseEnRegisterMode is built on
 * TryParseDefEnRegisterMode, which reports failure instead of throwing.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;
using System;
using System.IO.Ports;

namespace ConfiguratorTypes.Tools
{
    /// <summary>  Преоборазует строку в Enum </summary>
    public static class StringToEnum
    {
        ///<summary> Преоборазует строку в ENBaudRate </summary>
        public static ENBaudRate ParseEnBaudRate(this string enumStr)
        {
            // Exact, case-sensitive match on the digits. Null, " 9600" with a space, or any rate
            // not listed all fall to the default and give BS_115200.
            switch (enumStr)
            {
                case "1200":
                    return ENBaudRate.BS_1200;
                case "2400":
                    return ENBaudRate.BS_2400;
                case "4800":
                    return ENBaudRate.BS_4800;
                case "9600":
                    return ENBaudRate.BS_9600;
                case "19200":
                    return ENBaudRate.BS_19200;
                case "28800":
                    return ENBaudRate.BS_28800;
                case "38400":
                    return ENBaudRate.BS_38400;
                case "57600":
                    return ENBaudRate.BS_57600;
                case "76800":
                    return ENBaudRate.BS_76800;
                case "115200":
                    return ENBaudRate.BS_115200;
                default:
                    return ENBaudRate.BS_115200;
            }
        }

        ///<summary> Преоборазует строку в StopBits </summary>
        public static StopBits ParseStopBits(this string enumStr)
        {
            // Names are case-sensitive; lower-case "one" or any unknown text, null included, gives
            // One through the default.
            switch (enumStr)
            {
                case "None":
                    return StopBits.None;
                case "One":
                    return StopBits.One;
                case "OnePointFive":
                    return StopBits.OnePointFive;
                case "Two":
                    return StopBits.Two;
                default:
                    return StopBits.One;
            }
        }

        ///<summary> Преоборазует строку в Parity </summary>
        public static Parity ParseParity(this string enumStr)
        {
            // Anything not matching a member name exactly, null included, gives Parity.None.
            switch (enumStr)
            {
                case "None":
                    return Parity.None;
                case "Even":
                    return Parity.Even;
                case "Mark":
                    return Parity.Mark;
                case "Odd":
                    return Parity.Odd;
                case "Space":
                    return Parity.Space;
                default:
                    return Parity.None;
            }
        }




        ///<summary> Преоборазует строку в ENConnectionParam </summary>
        public static ENConnectionParam ParseEnConnectionParam(this string enumStr)
        {
            // The blank check comes first because Format calls Trim, which throws
            // NullReferenceException on null.
            if (string.IsNullOrWhiteSpace(enumStr)) return ENConnectionParam.None;

            // After Format, " Speed " becomes "speed" and matches; "parity" returns the member
            // named Party.
            switch (Format(enumStr))
            {
                case "none":
                    return ENConnectionParam.None;
                case "speed":
                    return ENConnectionParam.Speed;
                case "addr":
                    return ENConnectionParam.Addr;
                case "parity":
                    return ENConnectionParam.Party;
                case "databits":
                    return ENConnectionParam.DataBits;
                case "stopbits":
                    return ENConnectionParam.StopBits;
                default:
                    return ThrowException<ENConnectionParam>(enumStr);
            }

        }

        /// <summary> Преоборазует строку в ENRegisterType </summary>
        public static ENRegisterType ParseEnRegisterType(this string enumStr)
        {
            // There is no blank guard here: null makes Format throw NullReferenceException, and
            // empty text reaches the default and throws InvalidCastException.
            switch (Format(enumStr))
            {
                case "holding":
                    return ENRegisterType.Holding;
                case "input":
                    return ENRegisterType.Input;
                default:
                    return ThrowException<ENRegisterType>(enumStr);
            }
        }

        /// <summary> Преоборазует строку в ENReadMode </summary>
        public static ENReadMode ParseEnReadMode(this string enumStr)
        {

            // Matching ignores case and outer spaces; unmatched text such as "blocks" throws
            // InvalidCastException.
            switch (Format(enumStr))
            {
                case "all":
                    return ENReadMode.All;
                case "group":
                    return ENReadMode.All;
                case "block":
                    return ENReadMode.Block;
                case "single":
                    return ENReadMode.Single;
                default:
                    return ThrowException<ENReadMode>(enumStr);
            }


        }

        /// <summary> Преоборазует строку в ENWriteMode </summary>
        public static ENWriteMode ParseEnWriteMode(this string enumStr)
        {

            // Only "single" is accepted; every other value throws.
            switch (Format(enumStr))
            {
                case "single":
                    return ENWriteMode.Single;
                default:
                    return ThrowException<ENWriteMode>(enumStr);
            }

        }

        /// <summary> Преоборазует строку в ENCoilType </summary>
        public static ENCoilType ParseEnCoilType(this string enumStr)
        {

            // The word "input" is also accepted by ParseEnRegisterType; each parser maps it into
            // its own enum.
            switch (Format(enumStr))
            {
                case "output":
                    return ENCoilType.Output;
                case "input":
                    return ENCoilType.Input;
                default:
                    return ThrowException<ENCoilType>(enumStr);
            }


        }

        /// <summary> Преоборазует строку в ENDataType </summary>
        public static ENDataType ParseEnDataType(this string enumStr)
        {
            // Lower-casing lets "FloatBE" or "UINT32LE" match the lower-case cases; a name with no
            // case, such as "int16", throws.
            switch (Format(enumStr))
            {
                case "signed":
                    return ENDataType.Signed;
                case "unsigned":
                    return ENDataType.Unsigned;
                case "hex":
                    return ENDataType.Hex;
                case "floatbe":
                    return ENDataType.FloatBE;
                case "floatle":
                    return ENDataType.FloatLE;
                case "int32be":
                    return ENDataType.Int32BE;
                case "int32le":
                    return ENDataType.Int32LE;
                case "uint32be":
                    return ENDataType.UInt32BE;
                case "uint32le":
                    return ENDataType.UInt32LE;
                default:
                    return ThrowException<ENDataType>(enumStr);
            }
        }

        /// <summary> Преоборазует строку в ENReverseMode </summary>
        public static ENReverseMode ParseEnReverseMode(this string enumStr)
        {
            // Null or blank text means no reversal rather than an error, as in
            // ParseEnConnectionParam and unlike the other schema parsers here.
            if (string.IsNullOrWhiteSpace(enumStr)) return ENReverseMode.None;

            // For example, "ByteBit" becomes "bytebit" and gives ByteBitReverse; the order of the
            // words decides which combined member is chosen.
            switch (Format(enumStr))
            {
                case "none":
                    return ENReverseMode.None;
                case "bit":
                    return ENReverseMode.BitReverse;
                case "byte":
                    return ENReverseMode.ByteReverse;
                case "bitbyte":
                    return ENReverseMode.BitByteReverse;
                case "bytebit":
                    return ENReverseMode.ByteBitReverse;
                default:
                    return ThrowException<ENReverseMode>(enumStr);
            }
        }

        /// <summary> Преоборазует строку в ENRegisterMode </summary>
        public static ENRegisterMode ParseEnRegisterMode(this string enumStr)
        {
            // A failure from the Try form becomes the same InvalidCastException that the other
            // parsers throw.
            if (TryParseDefEnRegisterMode(enumStr, out ENRegisterMode mode))
                return mode;
            else
                return ThrowException<ENRegisterMode>(enumStr);
        }

        /// <summary> Try Преоборазует строку в ENRegisterMode </summary>
        public static bool TryParseDefEnRegisterMode(this string enumStr, out ENRegisterMode mode)
        {
            // Format runs without a blank check, so null throws here too instead of returning
            // false.
            switch (Format(enumStr))
            {
                case "read":
                    mode = ENRegisterMode.Read;
                    break;
                case "readwrite":
                    mode = ENRegisterMode.ReadWrite;
                    break;
                default:
                    // An out parameter must be set on every path, so Read is assigned even though
                    // the false result tells the caller to ignore it.
                    mode = ENRegisterMode.Read;
                    return false;
            }

            return true;
        }

        /// <summary> Преоборазует строку в ENCalculationMethodType </summary>
        public static ENCalculationMethodType ParseEnCalculationMethodType(this string enumStr)
        {
            // Case is ignored, so "BeforeSaveConfig" reaches the member spelled beforeSaveConfig.
            switch (Format(enumStr))
            {
                case "common":
                    return ENCalculationMethodType.Common;
                case "onload":
                    return ENCalculationMethodType.OnLoad;
                case "onread":
                    return ENCalculationMethodType.OnRead;
                case "beforewrite":
                    return ENCalculationMethodType.BeforeWrite;
                case "afterwrite":
                    return ENCalculationMethodType.AfterWrite;
                case "beforesaveconfig":
                    return ENCalculationMethodType.beforeSaveConfig;
                default:
                    return ThrowException<ENCalculationMethodType>(enumStr);
            }


        }

        ///<summary> Форматирует строку из XML </summary>
        private static string Format(string str)
        {
            // Trims, then lower-cases with the current culture; the caller must pass non-null
            // text.
            return str.Trim().ToLower();
        }

        ///<summary> генерирует исключение в XML </summary>
        private static T ThrowException<T>(string enumStr) where T : Enum
        {
            // Declared to return T so that a switch default can return it; it always throws, and
            // the message holds the raw, unformatted text and the enum type name.
            throw new InvalidCastException("Не удалось привести \"" + enumStr + "\" к \"" + typeof(T).Name + "\".");
        }
    }
}
