/*
 * Evaluates semicolon-separated script text with the NReco LambdaParser, giving scripts a
 * CalculationHelper under the names calculationHelper and ch, plus its shared vars dictionary.
 * Calculation first rewrites the words more, less, and, or into operators, then evaluates each
 * statement in turn and returns the value of the last one. CalculationHelper connects scripts to a
 * device: it reads and writes registers in the working, online or UI config, talks to the live
 * device, stores script variables and runs named CalculationMethod scripts. Those methods get the
 * same helper back, so they share its variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class Calculation
    {
        private readonly CalculationHelper _calculationHelper;
        private readonly NReco.Linq.LambdaParser _lambdaParser = new NReco.Linq.LambdaParser();

        public Calculation(Device device, DeviceConfig deviceConfig, List<CalculationMethod> methods, bool isReadOnly)
        {
            // There is one helper per Calculation, so values stored with setVar survive between
            // Execute calls on the same instance.
            _calculationHelper = new CalculationHelper(device, deviceConfig, methods, isReadOnly);
        }

        public object Execute(string text)
        {
            // Blank or whitespace-only text yields null, and a null text throws here.
            if (text.Trim().Length == 0) return null;
            // Keywords are replaced only when they have a space on both sides, so "x more 5 and y
            // less 2" becomes "x > 5 && y < 2", while a keyword at the very start or end is left
            // alone.
            text = text.Replace(" more ", " > ").Replace(" less ", " < ").Replace(" and ", " && ").Replace(" or ", " || ");
            Dictionary<string, object> vars = new Dictionary<string, object>
            {
                {"calculationHelper", _calculationHelper},
                {"ch", _calculationHelper },
                {"vars", _calculationHelper.vars }
            };
            object result = null;

            // Single quotes become double quotes so scripts can write string literals either way,
            // and each piece between semicolons is then evaluated as its own expression.
            var conditions = text.Replace('\'', '\"').Split(';').ToList();
            for (var i = 0; i < conditions.Count; i++)
            {
                if (conditions[i].Trim().Length == 0) continue;
                try
                {
                    // Every statement shares the same vars, and only the value of the last
                    // non-empty statement is returned.
                    result = _lambdaParser.Eval(conditions[i], vars);
                }
                catch (Exception e)
                {
                    // A helper method that doesn't exist shows up three InnerException levels
                    // deep, and that case gets its own message carrying the member text.
                    var internalException = e.InnerException?.InnerException?.InnerException;
                    if (internalException is MissingMemberException)
                    {
                        throw new Exception(" не хватает метода в СalculationHelper: " + internalException.Message);
                    }
                    // i counts every piece from zero, empty ones included, so a failure in b
                    // within "a;;b" reports 2.
                    throw new Exception("Ошибка в строке №" + i + ". Сообщение: " + e.Message);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Scripts call these members by name from text, so renaming one or changing its parameters
    /// breaks existing scripts.
    /// </summary>
    public class CalculationHelper
    {
        public bool isReadOnly { get; private set; }
        /// <summary>
        /// Holds script-level variables, exposed to scripts as vars and shared with every user
        /// method run through this helper.
        /// </summary>
        public Dictionary<string, object> vars { get; private set; } = new Dictionary<string, object>();
        private Device device;
        private DeviceConfig deviceConfig;
        private List<CalculationMethod> methods = new List<CalculationMethod>();
        private NReco.Linq.LambdaParser lambdaParser = new NReco.Linq.LambdaParser();

        public CalculationHelper(Device device, DeviceConfig deviceConfig, List<CalculationMethod> methods, bool isReadOnly)
        {
            this.deviceConfig = deviceConfig;
            this.device = device;
            this.methods = methods;
            this.isReadOnly = isReadOnly;
        }

        /// <summary>
        /// Only entries whose key converts to a non-negative integer count. Empty input gives NaN,
        /// and if every key is negative the result stays Double.MaxValue. Example: {0:3, 1:1.5,
        /// -1:-9} returns 1.5.
        /// </summary>
        public double minInDictionary(Dictionary<object, object> args)
        {
            if (args.Count == 0) return Double.NaN;
            double min = Double.MaxValue;
            foreach (KeyValuePair<object, object> pair in args)
            {
                if (Convert.ToInt32(pair.Key) >= 0)
                {
                    if (Convert.ToDouble(pair.Value) < min) min = Convert.ToDouble(pair.Value);
                }
            }
            return min;
        }

        /// <summary>
        /// Mirrors minInDictionary: empty input gives NaN, and if every key is negative the result
        /// stays Double.MinValue.
        /// </summary>
        public double maxInDictionary(Dictionary<object, object> args)
        {
            double max = Double.MinValue;
            if (args.Count == 0) return Double.NaN;
            foreach (KeyValuePair<object, object> pair in args)
            {
                if (Convert.ToInt32(pair.Key) >= 0)
                {
                    if (Convert.ToDouble(pair.Value) > max) max = Convert.ToDouble(pair.Value);
                }
            }
            return max;
        }

        public double getRegVal(object reg)
        {
            return getRegisterValue(reg, null, null);
        }

        public double getRegVal(object reg, object type, object set)
        {
            return getRegisterValue(reg, type, set);
        }

        /// <summary>
        /// A type of "i" (any case, trimmed) selects input registers, and anything else selects
        /// holding registers. A null set reads deviceConfig, "dev" reads the device's online
        /// config, and any other value reads its UI config. Example: getRegVal(40, "I", "ui") reads
        /// input register 40 from UiConfig. Addresses outside 0..65535 throw from Convert.ToUInt16.
        /// </summary>
        public double getRegisterValue(object reg, object type, object set)
        {
            var regionType = ENRegisterType.Holding;
            if (type != null && Convert.ToString(type).Trim().ToLower() == "i") regionType = ENRegisterType.Input;
            var forDev = false;
            if (set != null && Convert.ToString(set).Trim().ToLower() == "dev") forDev = true;
            if (set == null) return deviceConfig.GetRegisterFormattedValue(regionType, Convert.ToUInt16(reg));
            return forDev
                ? device.OnlineConfig.GetRegisterFormattedValue(regionType, Convert.ToUInt16(reg))
                : device.UiConfig.GetRegisterFormattedValue(regionType, Convert.ToUInt16(reg));
        }

        public bool setRegVal(object adr, object val)
        {
            return setRegisterValue(adr, val, null);
        }

        public bool setRegVal(object adr, object val, object type)
        {
            return setRegisterValue(adr, val, type);
        }

        public bool setRegisterValue(object adr, object val, object type)
        {
            var regionType = ENRegisterType.Holding;
            if (type != null && Convert.ToString(type).Trim().ToLower() == "i") regionType = ENRegisterType.Input;
            // These conversions run outside the try, so a bad value or address throws instead of
            // returning false.
            var f = Convert.ToDouble(val);
            var register = Convert.ToUInt16(adr);
            try
            {
                deviceConfig.SetRegisterFormattedValue(regionType, register, f, false);
            }
            catch
            {
                return false;
            }

            // Holding registers defined in the schema then run their on-change calculations with
            // the config's UserCalculation.
            if (regionType == ENRegisterType.Holding && device.Schema.HoldingRegisters.ContainsKey(register))
            {
                deviceConfig.GetRegisterMutableData(regionType, register)
                    .CalculateOnChange(deviceConfig.UserCalculation);
            }

            return true;
        }

        public bool writeValToDev(object adr, object val)
        {
            // In read-only mode or when offline this returns false without touching the device.
            if (isReadOnly) return false;
            if (!device.IsOnline) return false;
            // The value must fit Int16 and is sent as its 16-bit pattern, so -1 goes out as 65535.
            // Out-of-range values throw, because the conversion sits outside the try.
            var v = Convert.ToInt16(val);
            var reg = Convert.ToUInt16(adr);
            try
            {
                var protocol = device.ConnectorParams.GetConnectionType();
                device.WriteData(reg, (ushort)v, protocol);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public object readValFromDev(object adr, object type)
        {
            // Returns 0 when offline or when the read fails, which looks the same as a real zero
            // reading.
            if (!device.IsOnline) return 0;
            var regionType = ENRegisterType.Holding;
            if (type != null && Convert.ToString(type).Trim().ToLower() == "i") regionType = ENRegisterType.Input;

            var reg = Convert.ToUInt16(adr);
            try
            {
                var protocol = device.ConnectorParams.GetConnectionType();
                return device.ReadRegisterSingleValue(regionType, reg, protocol);
            }
            catch
            {
                return 0;
            }
        }

        public bool setVar(string name, object val)
        {
            vars[name] = val;
            return true;
        }

        public object getVar(string name)
        {
            // An unknown name gives null rather than an exception.
            return vars.ContainsKey(name) ? vars[name] : null;
        }

        public bool recalcUserExpressions()
        {
            // Recalculates against this helper's deviceConfig and always reports true.
            device.RecalculateUserExpressions(deviceConfig);
            return true;
        }

        public bool moveOnlineToUIRegisters()
        {
            return true;
        }

        /// <summary>
        /// Builds argument dictionaries inside scripts, e.g. ch.um("name", ch.dict(0, 5)) passes
        /// key 0 with value 5.
        /// </summary>
        public Dictionary<object, object> dict(object key, object val)
        {
            return new Dictionary<object, object>() { { key, val } };
        }

        public Dictionary<object, object> dict(object keyFirst, object valFirts, object keySecond, object valSecond)
        {
            return new Dictionary<object, object>() { { keyFirst, valFirts }, { keySecond, valSecond } };
        }

        public Dictionary<object, object> um(string methodName, Dictionary<object, object> args)
        {
            return execUserMethod(methodName, args);
        }

        public Dictionary<object, object> um(string methodName)
        {
            return execUserMethod(methodName, null);
        }

        /// <summary>
        /// Runs the first method whose trimmed name equals the trimmed request. The value of its
        /// last statement is cast to a dictionary, so any other non-null type throws
        /// InvalidCastException. An unknown name returns an empty dictionary.
        /// </summary>
        public Dictionary<object, object> execUserMethod(string methodName, Dictionary<object, object> args)
        {
            foreach (var method in methods)
            {
                if (method.Name.Trim() == methodName.Trim())
                {
                    return (Dictionary<object, object>)method.Execute(lambdaParser, this, args);
                }
            }
            return new Dictionary<object, object>();
        }

        public Dictionary<object, object> execUserMethod(string methodName)
        {
            return execUserMethod(methodName, null);
        }
    }

}
