/*
 * Holds the current values of one device's coils and registers, keyed by address, seeded from a
 * DeviceSchema and a per-register RegisterMutableData that carries the value factor and fixed
 * digit count. Reads and writes go through the address tables, and the formatted accessors convert
 * between raw words and scaled display numbers. A negative value factor names another register of
 * the same type whose value picks the decimal places. Layout lookups find the group or catalog of
 * a register, and catalog sets choose option lists from the values of condition registers. The
 * values round-trip through an XML document with Root, Model, Firmware, UserComments and four
 * address lists.
 */
using ConfiguratorTypes.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;

namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Класс конфигурации устройства
    /// </summary>
    public class DeviceConfig
    {
        /// <summary>
        /// Kept for the life of the config; formatted access reads each register's DataType from
        /// it, and LoadConfig compares its Model against the file.
        /// </summary>
        private readonly DeviceSchema _schema;
        /// <summary>
        /// Passed on to each Calculation built here, both in the constructor and in
        /// SetDefaultValues.
        /// </summary>
        private readonly bool _isReadOnly;

        #region ИНИЦИАЛИЗАЦИЯ
        /// <summary>
        /// Fills every table from the schema, one entry per schema address, then builds the
        /// calculation over the finished tables.
        /// </summary>
        public DeviceConfig(DeviceSchema schema, Device device, bool isReadOnly = true)
        {
            _schema = schema;
            _isReadOnly = isReadOnly;
            
            // Keys come from a schema dictionary and are therefore unique, so Add cannot meet a
            // duplicate here.
            foreach (var input in schema.InputCoils)            
                _inputCoils.Add(input.Key, input.Value.DefaultValue);            

            foreach (var output in schema.OutputCoils)
                _outputCoils.Add(output.Key, output.Value.DefaultValue);

            foreach (var reg in schema.InputRegisters)
            {
                // 32-bit integer defaults are kept whole; other defaults are cut to their low word.
                _inputRegisters.Add(reg.Key, GetDefaultRawValue(reg.Value));
                // The value table and the mutable-data table get the same keys, so a ContainsKey
                // on the value table can be followed by an indexer on the mutable table.
                _mutableDataInputRegisters.Add(reg.Key, new RegisterMutableData(reg.Value.MutableDataTemplate));
            }

            foreach (var reg in schema.HoldingRegisters)
            {
                _holdingRegisters.Add(reg.Key, GetDefaultRawValue(reg.Value));
                _mutableDataHoldingRegisters.Add(reg.Key, new RegisterMutableData(reg.Value.MutableDataTemplate));
            }

            // Built after all four value tables and both mutable tables are filled.
            UserCalculation = new Calculation(device, this, _schema.CalculationMethods, isReadOnly);         
        }

        /// <summary>
        /// Значение по умолчанию в регистре: 32-битные целые целиком, остальные типы - младшее слово
        /// </summary>
        private static uint GetDefaultRawValue(Register reg) =>
            reg.DataType == ENDataType.Int32BE || reg.DataType == ENDataType.Int32LE || reg.DataType == ENDataType.UInt32BE || reg.DataType == ENDataType.UInt32LE
                ? (uint)reg.DefaultValue : (ushort)reg.DefaultValue;
        
        /// <summary>
        /// Редактируемая часть регистров
        /// </summary>
        private readonly Dictionary<ushort, bool> _inputCoils = new Dictionary<ushort, bool>();

        /// <summary>
        /// Output coils by address; written only for addresses already present, by SetCoilVal,
        /// ApplyConfig and LoadConfig.
        /// </summary>
        private readonly Dictionary<ushort, bool> _outputCoils = new Dictionary<ushort, bool>();
        /// <summary>
        /// Raw contents: 32-bit types keep the whole value in one uint, 16-bit types use only the
        /// low 16 bits; for float types the uint holds the bits of the single.
        /// </summary>
        private readonly Dictionary<ushort, uint> _inputRegisters = new Dictionary<ushort, uint>();
        private readonly Dictionary<ushort, uint> _holdingRegisters = new Dictionary<ushort, uint>();

        /// <summary>
        /// Измененяемые свойства регистров
        /// </summary>
        private readonly Dictionary<ushort, RegisterMutableData> _mutableDataInputRegisters = new Dictionary<ushort, RegisterMutableData>();
        /// <summary>
        /// Keyed like _holdingRegisters; the formatted accessors read ValueFactor and
        /// FixedDigitsCount from here, not from the schema.
        /// </summary>
        private readonly Dictionary<ushort, RegisterMutableData> _mutableDataHoldingRegisters = new Dictionary<ushort, RegisterMutableData>();

        /// <summary>
        /// Копирующий конструктор только ради Checksum
        /// </summary>
        /// <param name="deviceConfig"></param>
        public DeviceConfig(DeviceConfig deviceConfig)
        {
            // Copies the schema and the four value tables only; the mutable-data tables stay
            // empty, UserCalculation stays null and the read-only flag keeps its default.
            _schema = deviceConfig._schema;

            foreach (KeyValuePair<ushort, bool> input in deviceConfig._inputCoils)            
                _inputCoils.Add(input.Key, input.Value);            

            foreach (KeyValuePair<ushort, bool> output in deviceConfig._outputCoils)
                _outputCoils.Add(output.Key, output.Value);
            

            foreach (var element in deviceConfig._inputRegisters)
                _inputRegisters.Add(element.Key, element.Value);

            foreach (var element in deviceConfig._holdingRegisters)
                _holdingRegisters.Add(element.Key, element.Value);
        }

        /// <summary>
        /// Replaced by a new instance on every SetDefaultValues call.
        /// </summary>
        public Calculation UserCalculation { get; private set; }

        /// <summary>
        /// Written as the UserComments element by SaveConfig and overwritten from it by LoadConfig.
        /// </summary>
        public string userComments = "";


        #endregion

        /// <summary>
        /// Rewrites every address whose schema entry defines a default, keeps the current values of
        /// the others, drops addresses the schema lacks and then rebuilds UserCalculation over the
        /// result.
        /// </summary>
        public void SetDefaultValues(Device device)
        {
            void SetDefaultCoils(IDictionary<ushort, bool> values, IReadOnlyDictionary<ushort, Coil> scheme)
            {
                foreach (var coil in scheme.Values)
                {
                    // Coils without a defined default keep whatever value they had, for example
                    // one read by LoadConfig.
                    if (coil.IsDefaultValueDefine)
                    {
                        values[coil.Adr] = coil.DefaultValue;
                    }
                }
                //Удалить лишнее
                foreach (var adr in values.Keys.ToList())  //ToList, так как нельзя менять перечисляемый объект
                {
                    // Drops addresses that the schema does not know, such as ones read from a file
                    // written for another layout.
                    if (!scheme.ContainsKey(adr))
                    {
                        values.Remove(adr);
                    }
                }
            }
            void SetDefaultRegisters(IDictionary<ushort, uint> values, IDictionary<ushort, RegisterMutableData> mutableData, IReadOnlyDictionary<ushort, Register> scheme)
            {
                foreach (var reg in scheme.Values)
                {
                    if (reg.IsDefaultValueDefine)
                    {
                        values[reg.Adr] = GetDefaultRawValue(reg);
                        // The mutable data is reset together with the value, so a changed factor
                        // or digit count on that register is discarded as well.
                        mutableData[reg.Adr] = new RegisterMutableData(reg.MutableDataTemplate);
                    }
                }
                //Удалить лишнее
                foreach (var adr in values.Keys.ToList())  //ToList, так как нельзя менять перечисляемый объект
                {
                    if (!scheme.ContainsKey(adr))
                    {
                        values.Remove(adr);
                        // Removing from both tables keeps their keys matching for later indexer
                        // lookups.
                        mutableData.Remove(adr);
                    }
                }
            }

            SetDefaultCoils(_inputCoils, _schema.InputCoils);
            SetDefaultCoils(_outputCoils, _schema.OutputCoils);
            SetDefaultRegisters(_inputRegisters, _mutableDataInputRegisters, _schema.InputRegisters);
            SetDefaultRegisters(_holdingRegisters, _mutableDataHoldingRegisters, _schema.HoldingRegisters);

            // Created after the tables are settled, so the new calculation receives the reset
            // config.
            UserCalculation = new Calculation(device, this, _schema.CalculationMethods, _isReadOnly);
        }


        #region Методы обращения к регистрам качеству int

        /// <summary>
        /// Takes the register kind and address from the schema register itself.
        /// </summary>
        public RegisterMutableData GetRegisterMutableData(Register register)
        {
            return GetRegisterMutableData(register.Type, register.Adr);
        }
       
        /// <summary>
        /// The address must be present in the value table of the given kind; anything else,
        /// including the right address under the wrong kind, throws IndexOutOfRangeException.
        /// </summary>
        public RegisterMutableData GetRegisterMutableData(ENRegisterType registerType, ushort adr)
        {
            if (registerType == ENRegisterType.Input && _inputRegisters.ContainsKey(adr))
            {
                return _mutableDataInputRegisters[adr];
            }
            if (registerType == ENRegisterType.Holding && _holdingRegisters.ContainsKey(adr))
            {
                return _mutableDataHoldingRegisters[adr];
            }
            throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
        }

        /// <summary>
        /// Returns the raw stored uint with no scaling or sign handling; GetRegisterFormattedValue
        /// does that.
        /// </summary>
        public uint GetRegisterValue(ENRegisterType registerType, ushort adr)
        {
            if (registerType == ENRegisterType.Input && _inputRegisters.TryGetValue(adr, out var inputRegister))
            {
                return inputRegister;
            }
            if (registerType == ENRegisterType.Holding && _holdingRegisters.TryGetValue(adr, out var holdinRegister))
            {
                return holdinRegister;
            }
            
            throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");            
        }

        public bool GetRegisterValue(Coil coil)
        {
            return GetRegisterValue(coil.Type, coil.Adr);
        }

        /// <summary>
        /// Coil counterpart of the register read: the same name, but it returns a bool and throws
        /// IndexOutOfRangeException for an unknown address or kind.
        /// </summary>
        public bool GetRegisterValue(ENCoilType registerType, ushort adr)
        {
            if (registerType == ENCoilType.Input && _inputCoils.TryGetValue(adr, out var inputCoil))
            {
                return inputCoil;
            }
            if (registerType == ENCoilType.Output && _outputCoils.TryGetValue(adr, out var outputCoil))
            {
                return outputCoil;
            }

            throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
        }

        /// <summary>
        /// Formats with the standard numeric "N" pattern in the current culture, so group
        /// separators appear: 1234.5 with 2 digits prints as 1,234.50 under an English culture.
        /// </summary>
        public string PrintRegisterValue(Register register)
        {
            ENRegisterType registerType = register.Type;
            var formattedValue = GetRegisterFormattedValue(registerType, register.Adr);
            // The digit count here comes from GetDigitsCountAfterDot, which can differ from the
            // rounding used inside GetRegisterFormattedValue.
            int digitsCount = GetDigitsCountAfterDot(registerType, register.Adr);
            return formattedValue.ToString($"N{digitsCount}");
        }

        /// <summary>
        /// Turns the raw word into a display number in four steps: sign reinterpretation by data
        /// type, scaling by the value factor, rounding, and for float types reinterpretation of the
        /// bits.
        /// </summary>
        public double GetRegisterFormattedValue(ENRegisterType registerType, ushort adr)
        {
            var registerMutableData = GetRegisterMutableData(registerType, adr);
            double valueFactor = registerMutableData.ValueFactor;
            int digitsCount = registerMutableData.FixedDigitsCount;

            // Signed is only the starting value; both register kinds overwrite it from the schema.
            ENDataType dataType = ENDataType.Signed;
            if (registerType == ENRegisterType.Holding)
                dataType = _schema.HoldingRegisters[adr].DataType;
            if (registerType == ENRegisterType.Input)
                dataType = _schema.InputRegisters[adr].DataType;

            double value = GetRegisterValue(registerType, adr);

            if(dataType== ENDataType.Signed)
            {
                // The low 16 bits are read as a two's-complement short: raw 65535 becomes -1 and
                // raw 32768 becomes -32768.
                value = (short)((ushort)value);
            }

            if(dataType== ENDataType.Int32LE || dataType == ENDataType.Int32BE)
            {
                // The same for 32-bit signed types: raw 4294967295 becomes -1.
                value=(int)((uint)value);   
            }

            // A non-negative factor multiplies the value. With raw 1234, factor 0.1 and no fixed
            // digits, the result is 123.4 rounded to 3 places, which stays 123.4; a factor of 0
            // gives 0.
            if (valueFactor >= 0)
            {
                value = Math.Round(value * valueFactor, digitsCount > 0 ? digitsCount : 3);
            }
                
            else
            {
                // A negative factor is an address: -12 means register 12 of the same kind, whose
                // raw value is the number of decimal places. If it holds 2, raw 1234 becomes
                // 12.34; values outside 1 to 5 leave the number unscaled.
                ushort indxRef = (ushort)(-valueFactor);
                switch (GetRegisterValue(registerType, indxRef))
                {
                    case 0: value = Math.Round(value, digitsCount > 0 ? digitsCount : 0); break;
                    case 1: value = Math.Round(value * 0.1, digitsCount > 0 ? digitsCount : 1); break;
                    case 2: value = Math.Round(value * 0.01, digitsCount > 0 ? digitsCount : 2); break;
                    case 3: value = Math.Round(value * 0.001, digitsCount > 0 ? digitsCount : 3); break;
                    case 4: value = Math.Round(value * 0.0001, digitsCount > 0 ? digitsCount : 4); break;
                    case 5: value = Math.Round(value * 0.00001, digitsCount > 0 ? digitsCount : 5); break;
                    // Referenced values above 5 fall here, so the number is only rounded to
                    // FixedDigitsCount places, or to whole units.
                    default: value = Math.Round(value, digitsCount > 0 ? digitsCount : 0); break;
                }
            }

            if (dataType == ENDataType.FloatBE || dataType == ENDataType.FloatLE)
            {
                // The scaled number is turned back into a uint (Convert.ToUInt32 rounds and throws
                // OverflowException below 0 or above uint.MaxValue) and its bits are read as a
                // single. Raw 1065353216 with factor 1 yields 1.0; a factor other than 1 changes
                // the bits before they are read.
                value = BitConverter.ToSingle(BitConverter.GetBytes((int)Convert.ToUInt32(value)), 0);
            }

            return value;
        }

        /// <summary>
        /// A fixed digit count wins; otherwise a positive factor maps to the decimal places it
        /// produces, and a negative factor takes the places from the referenced register.
        /// </summary>
        private int GetDigitsCountAfterDot(ENRegisterType registerType, ushort adr)
        {
            var registerMutableData = GetRegisterMutableData(registerType, adr);
            double valueFactor = registerMutableData.ValueFactor;
            int digitsCount = registerMutableData.FixedDigitsCount;
            if (digitsCount > 0)
                return digitsCount;               
           
            if (valueFactor >= 0)
            {
                // Each bound sits just above a power of ten so that stored factors carrying small
                // floating-point error still match: 0.001 gives 3, 0.05 gives 1, 0.5 gives 0, and
                // a factor of 0 gives 5.
                if (valueFactor <= 0.000011) return 5;
                if (valueFactor <= 0.000101) return 4;
                if (valueFactor <= 0.001001) return 3;
                if (valueFactor <= 0.010001) return 2;
                if (valueFactor <= 0.100001) return 1;
                return 0;
            }
            else
            {
                ushort indxRef = (ushort)(-valueFactor);
                // The referenced raw value is used as is, with no limit to 0 through 5 as applied
                // on the read path.
                return (int)GetRegisterValue(registerType, indxRef);
            }
        }

        /// <summary>
        /// Only overwrites an existing address, so the coil set never grows through this method.
        /// </summary>
        public void SetCoilVal(ENCoilType coilType, ushort adr, bool val)
        {
            if (coilType == ENCoilType.Input && _inputCoils.ContainsKey(adr))
            {
                _inputCoils[adr] = val;
                return;
            }
            if (coilType == ENCoilType.Output && _outputCoils.ContainsKey(adr))
            {
                _outputCoils[adr] = val;
                return;
            }
            
            throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
        }

        /// <summary>
        /// Stores the raw word unchanged: no scaling, no range check and no bounds check.
        /// </summary>
        public void SetRegisterValue(ENRegisterType registerType, ushort adr, uint val)
        {
            // The mutable data is looked up only to confirm the address exists in the chosen
            // table; it is not used otherwise.
            RegisterMutableData registerMutableData = null;
            if (registerType == ENRegisterType.Input && _inputRegisters.ContainsKey(adr))
            {
                registerMutableData = _mutableDataInputRegisters[adr];
            }
            if (registerType == ENRegisterType.Holding && _holdingRegisters.ContainsKey(adr))
            {
                registerMutableData = _mutableDataHoldingRegisters[adr];
            }
            if (registerMutableData == null)
            {
                throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
            }
            if (registerType == ENRegisterType.Input)
                _inputRegisters[adr] = val;

            if (registerType == ENRegisterType.Holding)
                _holdingRegisters[adr] = val;
        }

        /// <summary>
        /// Inverse of GetRegisterFormattedValue: scales the display value to a raw number, converts
        /// it for the data type, runs the overflow and bounds checks and only then stores it, so
        /// any throw leaves the register unchanged.
        /// </summary>
        public void SetRegisterFormattedValue(ENRegisterType registerType, ushort adr, double val, bool isNeedCheck = true)
        {
            RegisterMutableData registerMutableData = null;
            if (registerType == ENRegisterType.Input && _inputRegisters.ContainsKey(adr))
            {
                registerMutableData = _mutableDataInputRegisters[adr];
            }
            if (registerType == ENRegisterType.Holding && _holdingRegisters.ContainsKey(adr))
            {
                registerMutableData = _mutableDataHoldingRegisters[adr];
            }
            if (registerMutableData == null)
            {
                throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
            }
            double valueFactor = 1;
            ENDataType dataType = ENDataType.Signed;

            if (registerType == ENRegisterType.Holding)
            {
                valueFactor = _mutableDataHoldingRegisters[adr].ValueFactor;
                dataType = _schema.HoldingRegisters[adr].DataType;
            }
            if (registerType == ENRegisterType.Input)
            {
                valueFactor = _mutableDataInputRegisters[adr].ValueFactor;
                dataType = _schema.InputRegisters[adr].DataType;
            }

            double value = 0;
            // A positive factor divides: 12.3 with factor 0.1 becomes 123. Any other factor takes
            // the referenced-register branch, where stored digits 2 turn 12.34 into 1234.
            if (valueFactor > 0)
                value = val / valueFactor;
            else
            {
                ushort indxRef = (ushort)(-valueFactor);
                switch (GetRegisterValue(registerType, indxRef))
                {
                    case 1: value = val * 10.0; break;
                    case 2: value = val * 100.0; break;
                    case 3: value = val * 1000.0; break;
                    case 4: value = val * 10000.0; break;
                    case 5: value = val * 100000.0; break;
                    // Digit counts of 0 or above 5 store the value unscaled.
                    default: value = val; break;
                }
            }

            if (registerMutableData.Register.DataType != ENDataType.FloatLE && registerMutableData.Register.DataType != ENDataType.FloatBE)
                value = Math.Round(value);         // Убираем цифры после запятой!!!

            // For 16-bit types the value is then cut to its low 16 bits, so a negative signed
            // value like -1 is stored as 65535, matching the read path (through long: a negative
            // double cast straight to an unsigned type is undefined and gives 0 under Mono).
            // Float types store the bits of the single, as the read path reinterprets them.
            uint convertVal = (uint)(long)value;
            // Float types keep the IEEE single bits of the scaled value, for example 1.0 is stored
            // as 1065353216.
            if (dataType == ENDataType.FloatBE || dataType == ENDataType.FloatLE)
                convertVal = BitConverter.ToUInt32(BitConverter.GetBytes((float)value), 0);
            if (dataType != ENDataType.FloatBE && dataType != ENDataType.FloatLE && dataType != ENDataType.Int32LE && dataType != ENDataType.Int32BE && dataType != ENDataType.UInt32LE && dataType != ENDataType.UInt32BE)
                convertVal = (ushort)(long)value;

            // With isNeedCheck set, overflow throws; without it, the stored value is clamped to
            // one below the type's maximum. The checks look only above the top: values below zero
            // are passed on to the bounds check further down.
            if (dataType == ENDataType.Unsigned && value > uint.MaxValue)
            {
                if (isNeedCheck)
                    throw new IndexOutOfRangeException("Переполнение значения регистра: " + registerMutableData.Register.Name + "(" + registerMutableData.Register.Description + ")");
                else
                    convertVal = uint.MaxValue - 1;
            }

            // The 32-bit limits are tested first; for Signed and Unsigned types the 16-bit checks
            // below are stricter and run as well, and they set the final clamp.
            if (dataType == ENDataType.Signed && value > Int32.MaxValue)
            {
                if (isNeedCheck)
                    throw new IndexOutOfRangeException("Переполнение значения регистра: " + registerMutableData.Register.Name + "(" + registerMutableData.Register.Description + ")");
                else
                    convertVal = Int32.MaxValue - 1;
            }

            if (dataType != ENDataType.FloatBE && dataType != ENDataType.FloatLE)
            {
                // For an Unsigned register, 70000 with isNeedCheck false is stored as 65534.
                if (dataType == ENDataType.Unsigned && value > ushort.MaxValue)
                {
                    if (isNeedCheck)
                        throw new IndexOutOfRangeException("Переполнение значения регистра: " + registerMutableData.Register.Name + "(" + registerMutableData.Register.Description + ")");
                    else
                        convertVal = ushort.MaxValue - 1;
                }

                // For a Signed register, 40000 with isNeedCheck false is stored as 32766.
                if (dataType == ENDataType.Signed && value > Int16.MaxValue)
                {
                    if (isNeedCheck)
                        throw new IndexOutOfRangeException("Переполнение значения регистра: " + registerMutableData.Register.Name + "(" + registerMutableData.Register.Description + ")");
                    else
                        convertVal = Int16.MaxValue - 1;
                }
            }

            // The bounds are checked against the display value val, not the scaled raw value, and
            // they are skipped entirely when isNeedCheck is false.
            if (isNeedCheck && !registerMutableData.IsValueInBounds(val))
            {
                throw new IndexOutOfRangeException("Не удается установить значение: " + registerMutableData.Register.Name + "(" + registerMutableData.Register.Description + ") . Оно не попадает в диапазон [minVal, maxVal]");
            }

            if (registerType == ENRegisterType.Input)
                _inputRegisters[adr] = convertVal;

            if (registerType == ENRegisterType.Holding)
                _holdingRegisters[adr] = convertVal;
        }
        #endregion

        #region Применяется при проверке регистров при вводе значений в поля внутрш самих регистров.


        /// <summary>
        /// Метод - эквивалент SetRegisterFormattedValue
        /// Применяется для проверки регистров без доступа к полям. Т.е. внутри самих регистров
        /// При вводе в регистр значения, это же значение должно проверяться на этой подпрограмме. И только потом 
        /// присваиваться NumericUpDown. 
        /// К стати, мы регистр еще не изменили. Проверка идет на этом этапе.
        /// 
        /// Возращает true, если все с регистрои в порядке
        /// </summary>
        /// <param name="currRegister"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool CheckRegister(RegisterMutableData currRegister, double val)
        {
            // A null register is reported as invalid rather than throwing.
            if (currRegister == null)
                return false;

            ENRegisterType registerType = currRegister.Register.Type;
            ushort adr = currRegister.Register.Adr;

            // Factor and type are read from this config's tables by the register's address, so the
            // address must exist there, or the indexers throw KeyNotFoundException.
            double valueFactor = 1;
            ENDataType dataType = ENDataType.Signed;

            if (registerType == ENRegisterType.Holding)
            {
                valueFactor = _mutableDataHoldingRegisters[adr].ValueFactor;
                dataType = _schema.HoldingRegisters[adr].DataType;
            }
            if (registerType == ENRegisterType.Input)
            {
                valueFactor = _mutableDataInputRegisters[adr].ValueFactor;
                dataType = _schema.InputRegisters[adr].DataType;
            }

            double value = 0;
            // Same scaling as SetRegisterFormattedValue, so both accept and reject the same
            // inputs.
            if (valueFactor > 0)
                value = val / valueFactor;
            else
            {
                ushort indxRef = (ushort)(-valueFactor);
                switch (GetRegisterValue(registerType, indxRef))
                {
                    case 1: value = val * 10.0; break;
                    case 2: value = val * 100.0; break;
                    case 3: value = val * 1000.0; break;
                    case 4: value = val * 10000.0; break;
                    case 5: value = val * 100000.0; break;
                    default: value = val; break;
                }
            }

            // Unlike the setter, 32-bit integer types are not rounded here, and there is no 32-bit
            // overflow test; only the 16-bit limits and the bounds are checked.
            if (currRegister.Register.DataType != ENDataType.FloatLE && currRegister.Register.DataType != ENDataType.FloatBE && 
                currRegister.Register.DataType != ENDataType.Int32LE && currRegister.Register.DataType != ENDataType.Int32BE &&
                currRegister.Register.DataType != ENDataType.UInt32LE && currRegister.Register.DataType != ENDataType.UInt32BE)
                    value = Math.Round(value);         // Убираем цифры после запятой!!!

            if (dataType != ENDataType.FloatBE && dataType != ENDataType.FloatLE)
            {
                if (dataType == ENDataType.Unsigned && value > ushort.MaxValue)
                {
                    return false;
                }

                if (dataType == ENDataType.Signed && value > Int16.MaxValue)
                {
                    return false;
                }
            }

            // Bounds use the unscaled val, the same number the setter passes to IsValueInBounds.
            return currRegister.IsValueInBounds(val);
        }

        #endregion

        /// <summary>
        /// Returns the zero-based position of the register's address in the enumeration order of
        /// its group, or -1 when no group holds it.
        /// </summary>
        public int GetRegisterIndexInGroup(RegisterBase register)
        {
            int indxReg = -1;
            
            GroupBase group=GetRegisterGroup(register);
            if (group == null)
                return indxReg;

            // GetRegisterGroup has already confirmed the address is in this collection, so the
            // loop returns from inside.
            foreach (ushort addr in group.Registers)
            {
                indxReg++;
                if (addr == register.Adr)
                    return indxReg;
            }
            return indxReg;
        }

        /// <summary>
        /// Returns the first group in layout order whose register kind and address list both match,
        /// or null.
        /// </summary>
        public GroupBase GetRegisterGroup(RegisterBase registerBase)
        {
            Enum registerType = registerBase.GetRegisterType();
            foreach (var group in _schema.Layout.Groups)
            {
                // Boxed enums compare by type as well as value, so ENRegisterType.Input and
                // ENCoilType.Input never match each other even with the same underlying number.
                if (group.GetRegisterType().Equals(registerType) && group.Registers.Contains(registerBase.Adr))
                {
                    return group;
                }
            }

            return null;
        }

        private Catalog DefineRegisterCatalog(Enum registerEnum, ushort adr)
        {
            // Throws for an address unknown to this config before any catalog is searched.
            RegisterBase register = GetRegister(registerEnum, adr);

            return GetRegisterCatalog(register);
        }     



        /// <summary>
        /// First catalog in layout order that lists this address under the same register kind, or
        /// null.
        /// </summary>
        public Catalog GetRegisterCatalog(RegisterBase register)
        {
            Enum registerType = register.GetRegisterType();
            foreach(var catalog in _schema.Layout.Catalogs)
            {
                if (catalog.RegisterType.Equals(registerType) && catalog.RegistersAddresses.Contains(register.Adr))
                {
                    return catalog;
                }
            }
            return null;
        }


        /// <summary>
        /// Accepts either enum kind; the address must exist in the value table of that kind, and
        /// the register object is then taken from the schema, otherwise IndexOutOfRangeException is
        /// thrown.
        /// </summary>
        private RegisterBase GetRegister(Enum registerType, ushort adr)
        {
            RegisterBase register = null;
            if (registerType is ENRegisterType regType)
            {
                if (regType == ENRegisterType.Input && _inputRegisters.ContainsKey(adr))
                {
                    register = _schema.InputRegisters[adr];
                }
                if (regType == ENRegisterType.Holding && _holdingRegisters.ContainsKey(adr))
                {
                    register = _schema.HoldingRegisters[adr];
                }
            }

            else if (registerType is ENCoilType coilType)
            {
                if (coilType == ENCoilType.Input && _inputCoils.ContainsKey(adr))
                {
                    register = _schema.InputCoils[adr];
                }
                if (coilType == ENCoilType.Output && _outputCoils.ContainsKey(adr))
                {
                    register = _schema.OutputCoils[adr];
                }
            }

            if (register == null)
            {
                throw new IndexOutOfRangeException("Схема устройства не содержит этого адреса регистра");
            }

            return register;
        }

        /// <summary>
        /// Picks the options of the first matching set in catalog order; an empty list means no
        /// catalog or no matching set.
        /// </summary>
        public IReadOnlyCollection<Option> GetRegisterCatalogOptions(ENRegisterType registerType, ushort adr, int val = -1)
        {
            Catalog catalog = DefineRegisterCatalog(registerType, adr);
            if (catalog == null)
            {
                return new List<Option>();
            }

            // The catalog was found by Contains, so the index is never -1.
            int indxReg = catalog.RegistersAddresses.IndexOf(adr);
            foreach (Set set in catalog.Sets)
            {
                // A priority of 0 marks a set that applies unconditionally and ends the search,
                // even if later sets would match.
                if (set.Priority == 0)
                {
                    return set.Options;
                }

                // Condition registers are matched by position: with catalog addresses [10, 11] and
                // adr 11, index 1 picks the set's second condition register. Sets with too few
                // condition registers are skipped.
                if (set.ConditionRegisters.Count > indxReg)
                {
                    ushort addr = set.ConditionRegisters.ElementAt(indxReg);
                    // val -1 means read the condition register's current value (of the same
                    // register kind); any other val is tested in its place, which lets a caller
                    // check a value before it is stored.
                    uint value = (uint)val;
                    if (val == -1)
                    {
                        value = GetRegisterValue(registerType, addr);
                    }
                    if (set.ConditionValues.Contains(value))
                    {
                        return set.Options;
                    }
                }
            }

            return new List<Option>();
        }

        /// <summary>
        /// Coil variant: no condition value is compared, so the first set that has priority 0 or a
        /// condition register at this position supplies the options.
        /// </summary>
        public IReadOnlyCollection<Option> GetRegisterCatalogOptions(ENCoilType registerType, ushort adr)
        {
            Catalog catalog = DefineRegisterCatalog(registerType, adr);
            if (catalog == null)
            {
                return new List<Option>();
            }

            int indxReg = catalog.RegistersAddresses.IndexOf(adr);
            foreach (Set set in catalog.Sets)
            {
                if (set.Priority == 0)
                {
                    return set.Options;
                }

                if (set.ConditionRegisters.Count > indxReg)
                {
                    return set.Options;
                }
            }

            return new List<Option>();
        }

        /// <summary>
        /// Copies values only when all four table sizes match; otherwise it returns silently. Only
        /// counts are compared, not addresses, and mutable data, comments and the calculation are
        /// not copied.
        /// </summary>
        public void ApplyConfig(DeviceConfig deviceConfig)
        {
            if (_inputCoils.Count != deviceConfig._inputCoils.Count)
            {
                return;
            }
            if (_outputCoils.Count != deviceConfig._outputCoils.Count)
            {
                return;
            }
            if (_inputRegisters.Count != deviceConfig._inputRegisters.Count)
            {
                return;
            }
            if (_holdingRegisters.Count != deviceConfig._holdingRegisters.Count)
            {
                return;
            }

            foreach (KeyValuePair<ushort, bool> coil in deviceConfig._inputCoils)
            {
                // The indexer overwrites existing addresses and adds any that are absent.
                _inputCoils[coil.Key] = coil.Value;
            }
            foreach (KeyValuePair<ushort, bool> coil in deviceConfig._outputCoils)
            {
                _outputCoils[coil.Key] = coil.Value;
            }
            foreach (KeyValuePair<ushort, uint> input in deviceConfig._inputRegisters)
            {
                _inputRegisters[input.Key] = input.Value;
            }
            foreach (KeyValuePair<ushort, uint> holding in deviceConfig._holdingRegisters)
            {
                _holdingRegisters[holding.Key] = holding.Value;
            }
        }


        #region Save/Load - схемы регистров

        public void SaveConfigToFile(string fileName)
        {
            // The document is built before the try, so errors while building propagate as they are;
            // a save error is passed on with the file name.
            XmlDocument xmldoc = SaveConfig();
            try
            {
                xmldoc.Save(fileName);
            }
            catch (Exception ex)
            {
                throw new IOException($"Не удалось сохранить конфигурацию в файл {fileName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds the XML from the value tables only; mutable data is not written. The element and
        /// attribute names, including "adress" and "HoldinRegisters", must stay matched with
        /// LoadConfig or saved files stop loading.
        /// </summary>
        public XmlDocument SaveConfig()
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.CreateXmlDeclaration("1.0", "utf-8", "yes");
            XmlElement root = xmldoc.CreateElement("Root");
            xmldoc.AppendChild(root);
            XmlElement element = xmldoc.CreateElement("Model");
            element.InnerText = this._schema.Model;
            root.AppendChild(element);
            element = xmldoc.CreateElement("Firmware");
            // Firmware is written for information; LoadConfig reads it but checks only Model.
            element.InnerText = this._schema.Firmware;
            root.AppendChild(element);
            element = xmldoc.CreateElement("UserComments");
            element.InnerText = this.userComments;
            root.AppendChild(element);
            XmlElement inputCoils = xmldoc.CreateElement("InputCoils");
            root.AppendChild(inputCoils);
            foreach (KeyValuePair<ushort, bool> input in this._inputCoils)
            {
                var el = xmldoc.CreateElement("Coil");
                el.SetAttribute("adress", input.Key.ToString());
                // bool.ToString writes "True" or "False"; register values are written as decimal
                // uints.
                el.SetAttribute("value", input.Value.ToString());
                inputCoils.AppendChild(el);
            }
            XmlElement outputCoils = xmldoc.CreateElement("OutputCoils");
            root.AppendChild(outputCoils);
            foreach (KeyValuePair<ushort, bool> output in this._outputCoils)
            {
                var el = xmldoc.CreateElement("Coil");
                el.SetAttribute("adress", output.Key.ToString());
                el.SetAttribute("value", output.Value.ToString());
                outputCoils.AppendChild(el);
            }
            XmlElement inputReg = xmldoc.CreateElement("InputRegisters");
            root.AppendChild(inputReg);
            foreach (KeyValuePair<ushort, uint> input in this._inputRegisters)
            {
                var el = xmldoc.CreateElement("Register");
                el.SetAttribute("adress", input.Key.ToString());
                el.SetAttribute("value", input.Value.ToString());
                inputReg.AppendChild(el);
            }
            XmlElement holding = xmldoc.CreateElement("HoldinRegisters");
            root.AppendChild(holding);
            foreach (KeyValuePair<ushort, uint> input in this._holdingRegisters)
            {
                var el = xmldoc.CreateElement("Register");
                el.SetAttribute("adress", input.Key.ToString());
                el.SetAttribute("value", input.Value.ToString());
                holding.AppendChild(el);
            }
            return xmldoc;
        }

        public void LoadConfigFromFile(string fileName)
        {
            // Read errors from File.ReadAllText pass through unchanged.
            string s = File.ReadAllText(fileName);
            this.LoadConfig(s);
        }

        /// <summary>
        /// Replaces comments and all four value tables from the XML after checking the root and the
        /// model; mutable data and UserCalculation are left as they were.
        /// </summary>
        public void LoadConfig(string configContent)
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.LoadXml(configContent);
            }
            catch
            {
                // The parser's own exception is not kept, so only this message reaches the caller.
                throw new ArgumentException("Неверный файл конфигурации. Не удается загрузить xml");
            }

            // Selected from the document node, so it matches only a document element named Root.
            XmlNode root = xmldoc.SelectSingleNode("Root");
            if (root == null)
            {
                throw new ArgumentException("Неверный файл конфигурации. Корневой узел не найден");
            }

            string model = root.GetString("Model", "");
            string firmware = root.GetString("Firmware", "");
            // Checked before anything is cleared, so a wrong model leaves the config untouched.
            if (model != this._schema.Model)
            {
                throw new ArgumentException("Неверный файл конфигурации. Модель отличается");
            }

            this.userComments = root.GetString("UserComments", "");

            // From here on the tables are rebuilt from the file alone; addresses missing from the
            // file disappear, and addresses absent from the schema are accepted.
            this._inputCoils.Clear();
            this._outputCoils.Clear();
            this._inputRegisters.Clear();
            this._holdingRegisters.Clear();

            foreach (XmlNode node in root.SelectNodes("InputCoils/Coil"))
            {
                int addr = node.GetAttributeInt("adress", -1);
                // Addresses outside 0 to 65535, including the -1 fallback, are skipped rather than
                // rejected.
                if (addr < 0 || addr > ushort.MaxValue)
                {
                    continue;
                }

                bool b = node.GetAttributeBool("value", false);
                // Add throws on a duplicate address in the file, leaving the tables partly filled.
                this._inputCoils.Add((ushort)addr, b);

            }
            foreach (XmlNode node in root.SelectNodes("OutputCoils/Coil"))
            {
                int addr = node.GetAttributeInt("adress", -1);
                if (addr < 0 || addr > ushort.MaxValue)
                {
                    continue;
                }

                bool b = node.GetAttributeBool("value", false);
                this._outputCoils.Add((ushort)addr, b);
            }


            foreach (XmlNode node in root.SelectNodes("InputRegisters/Register"))
            {
                int addr = node.GetAttributeInt("adress", -1);
                if (addr < 0 || addr > ushort.MaxValue)
                {
                    continue;
                }

                // Values are stored raw with no check against the register's data type or bounds.
                uint value = node.GetAttributeUInt("value", 0);
                this._inputRegisters.Add((ushort)addr, value);
                
            }
            // Reads the "HoldinRegisters" element, the same spelling SaveConfig writes.
            foreach (XmlNode node in root.SelectNodes("HoldinRegisters/Register"))
            {
                int addr = node.GetAttributeInt("adress", -1);
                if (addr < 0 || addr > ushort.MaxValue)
                {
                    continue;
                }

                uint value = node.GetAttributeUInt("value",0);
                this._holdingRegisters.Add((ushort)addr, value);
            }
        }

        #endregion
    }
}
