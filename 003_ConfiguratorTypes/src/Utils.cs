/*
 * Helpers for Unix-time conversion, array slicing, bit and byte reversal of 16-bit words, and
 * decoding of serial-port settings read from a device register. Each RegTo method first looks for
 * an Option whose Value equals the register value and decodes that option's text. With no options,
 * or no match, it falls back to a fixed index table. Text decoding and the index tables each have
 * their own default, so an unknown register value still yields a setting. The IPv4 check is a
 * separate text test.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace ConfiguratorTypes
{
    ///<summary> Дополнительные функции</summary>
    public static class Utils
    {
        ///<summary> Максимальное кол-во регистров в групповой команде </summary>
        public const ushort maxRegistersInGroupCommand = 120;

        ///<summary> Конвертация DataTime в UnixTime («UnixTime» не интерпретируемые функции даты и времени, которые возвращают время как long значения).  </summary>
        public static long dateTimeToUnixTime(DateTime time)
        {
            // The difference is taken as given, with no time-zone conversion of the argument, and
            // the cast drops any fraction: 1.9 seconds past the epoch gives 1.
            return (long)(time - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        ///<summary> Конвертация DataTime в UnixTime в миллисекундах </summary>
        public static long dateTimeToUnixTimeMs(DateTime time)
        {
            // Same rule in milliseconds; ticks below a millisecond are dropped.
            return (long)(time - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        ///<summary> Вырезает  массив элементов в заданном интервале</summary>
        public static T[] Slice<T>(this T[] arr, uint indexFrom, uint indexTo)
        {
            // indexTo is exclusive: Slice(2, 5) on a ten-element array returns the elements at 2,
            // 3 and 4, and equal indices give an empty array.
            if (indexFrom > indexTo)
            {
                throw new ArgumentOutOfRangeException("indexFrom is bigger than indexTo!");
            }

            uint length = indexTo - indexFrom;
            T[] result = new T[length];
            // Array.Copy throws ArgumentException if indexTo runs past the end of arr.
            Array.Copy(arr, indexFrom, result, 0, length);

            return result;
        }

        ///<summary> Реверсирует порядок битов в значении </summary>
        public static ushort reverseBits(ushort v)
        {
            ushort r;
            r = v;               // r will be reversed bits of v; first get LSB of v
            int shift = 15;      // extra shift needed at end
            // Each pass shifts r left and appends the next bit of v, so r gathers v's bits in
            // reverse while the upper bits of the starting copy shift out of the 16-bit r. Example
            // 0x0006: r goes 6, 13, 27, shift ends at 13, and 27 << 13 cut to 16 bits is 0x6000.
            for (v >>= 1; v != 0; v >>= 1)
            {
                r <<= 1;
                r |= (byte)(v & 1);
                --shift;
            }
            r <<= shift;         // shift when v's highest bits are zero
            return r;
        }

        ///<summary> Меняет прядок байтов в значении </summary>
        public static ushort reverseBytes(ushort x)
        {
            // Swaps the low and high bytes: 0x1234 becomes 0x3412.
            return (ushort)((((x & 0xFF) << 8) | ((x >> 8) & 0xFF)));
        }


        ///<summary> возвращает скорость порта COM порта по значению. </summary>
        public static ENBaudRate RegToBaudRate(IReadOnlyCollection<Option> options, ushort regVal)
        {
            // With no options, the register value is read as an index into the fixed rate table,
            // e.g. 2 gives BS_9600.
            if (options.Count <= 0)
                return IndexToBaudRate(regVal);

            foreach (Option opt in options)
            {
                if (opt.Value == regVal)
                {
                    return OptToBaudRate(opt);
                }
            }

            // A value that matches no option also falls back to the index table.
            return IndexToBaudRate(regVal);
        }
        private static ENBaudRate OptToBaudRate(Option opt)
        {
            ENBaudRate baudRate = ENBaudRate.BS_19200;
            // Spaces are removed so that "9 600" matches "9600"; the first rate found in the text
            // wins, and text with no rate gives BS_19200.
            string backString = opt.Text.Replace(" ", "");
            if (backString.Contains("1200")) return ENBaudRate.BS_1200;
            else if (backString.Contains("2400")) return ENBaudRate.BS_2400;
            else if (backString.Contains("4800")) return ENBaudRate.BS_4800;
            else if (backString.Contains("9600")) return ENBaudRate.BS_9600;
            else if (backString.Contains("19200")) return ENBaudRate.BS_19200;
            else if (backString.Contains("28800")) return ENBaudRate.BS_28800;
            else if (backString.Contains("38400")) return ENBaudRate.BS_38400;
            else if (backString.Contains("57600")) return ENBaudRate.BS_57600;
            else if (backString.Contains("76800")) return ENBaudRate.BS_76800;
            else if (backString.Contains("115200")) return ENBaudRate.BS_115200;

            return baudRate;
        }

        ///<summary> возвращает контроль четности по значению. </summary>
        public static Parity RegToParity(IReadOnlyCollection<Option> options, ushort regVal)
        {
            // Same lookup order as RegToBaudRate: matching option text first, the index table
            // otherwise.
            if (options.Count <= 0)
                return IndexToParity(regVal);

            foreach (Option opt in options)
            {
                if (opt.Value == regVal)
                {
                    return OptToParity(opt);
                }
            }

            return IndexToParity(regVal);
        }
        private static Parity OptToParity(Option opt)
        {
            Parity parity = Parity.None;

            // Every test lower-cases the text, and "none" is tried first. The two Cyrillic words
            // for even and odd are compared whole after Trim, because the odd word contains the
            // even word and a substring test would read it as Even.
            if (opt.Text.ToLower().Contains("none") || opt.Text.ToLower().Contains("нет") || opt.Text.ToLower().Contains("отсутствует")) return Parity.None;
            else if (opt.Text.ToLower().Contains("even") || opt.Text.ToLower().Trim() == "четный") return Parity.Even;
            else if (opt.Text.ToLower().Contains("odd") || opt.Text.ToLower().Trim() == "нечетный") return Parity.Odd;
            else if (opt.Text.ToLower().Contains("mark")) return Parity.Mark;
            else if (opt.Text.ToLower().Contains("space")) return Parity.Space;

            // Text that matches none of the tests gives None.
            return parity;
        }

        ///<summary> возвращает кол-во стоп битов по значению. </summary>
        public static StopBits RegToStopBits(IReadOnlyCollection<Option> options, ushort regVal)
        {
            // Same lookup order as the other RegTo methods.
            if (options.Count <= 0)
                return IndexToStopBits(regVal);

            foreach (Option opt in options)
            {
                if (opt.Value == regVal)
                {
                    return OptToStopBits(opt);
                }
            }

            return IndexToStopBits(regVal);
        }
        private static StopBits OptToStopBits(Option opt)
        {
            StopBits stopBits = StopBits.One;

            // The single-digit texts "0", "1" and "2" are tried first as whole values, so a bare
            // "0" gives StopBits.None.
            if (opt.Text.ToLower().Trim().Length == 1 && opt.Text.ToLower().Trim() == "0") return StopBits.None;
            else if (opt.Text.ToLower().Trim().Length == 1 && opt.Text.ToLower().Trim() == "1") return StopBits.One;
            else if (opt.Text.ToLower().Trim().Length == 1 && opt.Text.ToLower().Trim() == "2") return StopBits.Two;
            // Order matters: OnePointFive is tested before "one", which its text contains.
            // Anything unrecognised gives One.
            if (opt.Text.ToLower().Contains("1 стоп")) return StopBits.One;
            else if (opt.Text.ToLower().Contains("2 стоп")) return StopBits.Two;
            else if (opt.Text.ToLower().Contains("none") || opt.Text.ToLower().Contains("нет")) return StopBits.None;
            else if (opt.Text.ToLower().Contains("onepointfive") || opt.Text.ToLower().Contains("полтора") || opt.Text.ToLower().Contains("1.5")) return StopBits.OnePointFive;
            else if (opt.Text.ToLower().Contains("one") || opt.Text.ToLower().Contains("один")) return StopBits.One;
            else if (opt.Text.ToLower().Contains("two") || opt.Text.ToLower().Contains("два")) return StopBits.Two;

            return stopBits;
        }

        ///<summary> Возвращает скорость по индексу </summary>
        private static ENBaudRate IndexToBaudRate(int speedInd)
        {
            // Indices 0 to 8 cover 2400 up to 115200 in ascending order; 1200 has no index, and
            // any other index, such as 9, gives BS_19200.
            ENBaudRate ret = ENBaudRate.BS_19200;

            try
            {
                switch (speedInd)
                {
                    case 0:
                        ret = ENBaudRate.BS_2400;
                        break;
                    case 1:
                        ret = ENBaudRate.BS_4800;
                        break;
                    case 2:
                        ret = ENBaudRate.BS_9600;
                        break;
                    case 3:
                        ret = ENBaudRate.BS_19200;
                        break;
                    case 4:
                        ret = ENBaudRate.BS_28800;
                        break;
                    case 5:
                        ret = ENBaudRate.BS_38400;
                        break;
                    case 6:
                        ret = ENBaudRate.BS_57600;
                        break;
                    case 7:
                        ret = ENBaudRate.BS_76800;
                        break;
                    case 8:
                        ret = ENBaudRate.BS_115200;
                        break;
                    default:
                        ret = ENBaudRate.BS_19200;
                        break;
                }

            }
            catch
            {
                ret = ENBaudRate.BS_19200;
            }

            return ret;
        }

        ///<summary> Возвращает четность по индексу </summary>
        private static Parity IndexToParity(int parityInd)
        {
            // Indices 0 to 4 give None, Even, Odd, Mark and Space; any other index gives None.
            Parity ret = Parity.None;

            try
            {

                switch (parityInd)
                {
                    case 0:
                        ret = Parity.None;
                        break;
                    case 1:
                        ret = Parity.Even;
                        break;
                    case 2:
                        ret = Parity.Odd;
                        break;
                    case 3:
                        ret = Parity.Mark;
                        break;
                    case 4:
                        ret = Parity.Space;
                        break;
                    default:
                        ret = Parity.None;
                        break;
                }
            }
            catch
            {
                ret = Parity.None;
            }

            return ret;
        }

        ///<summary> Возвращает кол-во стоп-битов по индексу </summary>
        private static StopBits IndexToStopBits(int stopBitsInd)
        {
            // This table starts at 1: 1 is One, 2 is Two, 3 is OnePointFive, and 0 or any other
            // value gives One, so it never yields StopBits.None.
            StopBits ret = StopBits.One;

            try
            {

                switch (stopBitsInd)
                {
                    case 1:
                        ret = StopBits.One;
                        break;
                    case 2:
                        ret = StopBits.Two;
                        break;
                    case 3:
                        ret = StopBits.OnePointFive;
                        break;
                    default:
                        ret = StopBits.One;
                        break;
                }
            }
            catch
            {
                ret = StopBits.One;
            }

            return ret;
        }

        ///<summary> Проверка ip адреса на корректность </summary>
        public static bool ValidateIPv4(string ipString)
        {
            // Null or blank text fails before splitting.
            if (string.IsNullOrWhiteSpace(ipString)) return false; 
            string[] splitValues = ipString.Split('.');

            // "1.2.3" or "1.2.3.4.5" fails here on the part count.
            if (splitValues.Length != 4) return false;
            // Each of the four parts must parse as a byte, 0 to 255; a part of "256", or an empty
            // part as in "1..2.3", fails.
            return splitValues.All(r => byte.TryParse(r, out byte tempForParsing));
        }
    }
}
