/*
 * Models one device with registers and coils. It keeps three DeviceConfig sets built from its own
 * DeviceSchema copy: online values as read from the device, UI values shown and edited on the PC,
 * and defaults. Bulk reads move data from the device into OnlineConfig, grouped by the schema's
 * read mode, and bulk writes send UiConfig values in descending register priority; both take the
 * CommandSender lock and release it in finally. User script methods named in the schema run at
 * load, read, before and after write and before save, each followed by expression recalculation.
 * Writing a register tied to a connection setting updates ConnectorParams, may stage a new
 * address, and calls reconnectHandler.
 */
using System;
using System.Linq;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Protocol;
using static ConfiguratorTypes.Utils;

namespace ConfiguratorTypes.Devices
{
    /// <summary>
    /// Each instance owns its schema copy and its three configs; the CommandSender is passed in
    /// rather than created here.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Signature of reconnectHandler, which receives this device after a connection setting
        /// such as speed or address has been changed on it.
        /// </summary>
        public delegate void ReconnectToDeviceDelegate(Device device);

        #region Fields

        /// <summary>
        /// Required: the constructor throws when it is null, so the send paths use it without
        /// checks.
        /// </summary>
        private readonly CommandSender _commandSender;
        /// <summary>
        /// Holds a new address written to the address register until it is applied;
        /// WriteKickRegister copies it to Address after writing the apply register, and 0 means
        /// nothing is staged.
        /// </summary>
        private byte _tempAddress;

        #endregion

        #region Constructors 

        /// <summary>
        /// The order matters: the configs need Schema, and the OnLoad methods need all three
        /// configs, so those run last.
        /// </summary>
        public Device(DeviceSchema schema, byte address, CommandSender commandSender, string name = "", ConnectorParams connectorParams = null)
        {
            _commandSender = commandSender ?? throw new ArgumentNullException("CommandSender must be not null");
            // The device keeps the object returned by DeviceSchema.Copy, not the schema argument
            // itself.
            Schema = DeviceSchema.Copy(schema);
            Address = address;
            Name = name;

            // Serial-port params are rebuilt through the ConnectorParamsSerialPort constructor
            // that takes the given params; any other type, or null, is stored as given.
            if (connectorParams is ConnectorParamsSerialPort)
                ConnectorParams = new ConnectorParamsSerialPort(connectorParams);
            else
                ConnectorParams = connectorParams;

            // OnlineConfig and DefaultConfig are built the same way; UiConfig passes false as a
            // third argument.
            OnlineConfig = new DeviceConfig(Schema, this);
            UiConfig = new DeviceConfig(Schema, this, false);
            DefaultConfig = new DeviceConfig(Schema, this);

            // Runs OnLoad user methods on all three configs before the device is used.
            ExecOnLoadUserMethod();
        }

        #endregion

        #region Properties

        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 1; it is changed by the constructor, ChangeAddress, an address-register write,
        /// or a staged _tempAddress.
        /// </summary>
        public byte Address { get; private set; } = 1;

        /// <summary>
        /// Supplies register and coil layouts, user methods and read/write parameters to every
        /// method here.
        /// </summary>
        public DeviceSchema Schema { get; }

        /// <summary>
        /// Данные устройства, которые есть в памяти на данный момент
        /// </summary>
        public DeviceConfig OnlineConfig { get; }

        /// <summary>
        /// Данные устройства, которые отображаются на ПК на данный момент
        /// </summary>
        public DeviceConfig UiConfig { get; }

        /// <summary>
        /// Built like OnlineConfig; in this class only OnLoad methods and expression recalculation
        /// act on it.
        /// </summary>
        public DeviceConfig DefaultConfig { get; }

        /// <summary>
        /// Параментры соединения с устройством
        /// </summary>
        public ConnectorParams ConnectorParams { get; set; }

        /// <summary>
        /// Decides whether ExecOnReadUserMethods also runs OnRead methods and recalculation on
        /// OnlineConfig.
        /// </summary>
        public bool IsOnline { get; set; }
        public bool IsCanConnect { get; set; }
        /// <summary>
        /// False until one ReadAllRegisterData completes all four reads; nothing here sets it back
        /// to false.
        /// </summary>
        public bool IsValuesReaded { get; private set; }

        /// <summary>
        /// Reset to 0 and set to 100 by the public WriteAllRegisterData; each register type's loop
        /// adds up to 50 in between.
        /// </summary>
        public int writeProgress = 0;
        /// <summary>
        /// Address of the register the write loop is on; set back to 0 when the loop ends.
        /// </summary>
        public int writingRegAddr = 0;
        /// <summary>
        /// Reset to 0 at the start of ReadAllRegisterData; each of the four read passes adds up to
        /// 50, and it is set to 100 once all succeed.
        /// </summary>
        public int readProgress = 0;

        #endregion 

        #region Methods

        /// <summary>
        /// The bulk reads and writes call this, so ConnectorParams must not be null then.
        /// </summary>
        public ENConnectorType GetConnectionType() => ConnectorParams.GetConnectionType();

        /// <summary>
        /// Called after a connection setting is written, either directly in WriteRegisterData or in
        /// WriteKickRegister after the apply register; null means no reconnect is made.
        /// </summary>
        public ReconnectToDeviceDelegate reconnectHandler;

        /// <summary>
        /// Only changes the address used for later commands; nothing is sent to the device.
        /// </summary>
        public void ChangeAddress(byte newAdr) => Address = newAdr;
        /// <summary>
        /// Copies read values into the editable config, then runs OnRead methods so derived values
        /// are refreshed.
        /// </summary>
        public void OnlineConfigToUIConfig()
        {
            UiConfig.ApplyConfig(OnlineConfig);
            ExecOnReadUserMethods();
        }
        /// <summary>
        /// Resets UiConfig to defaults, then reruns OnLoad methods, which also run on OnlineConfig
        /// and DefaultConfig.
        /// </summary>
        public void LoadDefaultSettings()
        {
            UiConfig.SetDefaultValues(this);
            ExecOnLoadUserMethod();
        }

        /// <summary>
        /// User methods run by executing the script call ch.um('name') through each config's
        /// UserCalculation; every OnLoad method runs on all three configs in schema order, and
        /// expressions are recalculated only after all of them.
        /// </summary>
        public void ExecOnLoadUserMethod()
        {
            foreach (var method in Schema.CalculationMethods)
            {
                if (method.MethodType != ENCalculationMethodType.OnLoad)
                    continue;

                UiConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
                OnlineConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
                DefaultConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
            }

            RecalculateUserExpressions(OnlineConfig);
            RecalculateUserExpressions(UiConfig);
            RecalculateUserExpressions(DefaultConfig);
        }

        /// <summary>
        /// Runs beforeSaveConfig methods on UiConfig only, then recalculates UiConfig expressions.
        /// </summary>
        public void ExecBeforeSaveConfig()
        {
            foreach (var method in Schema.CalculationMethods)
            {
                if (method.MethodType != ENCalculationMethodType.beforeSaveConfig)
                    continue;

                UiConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
            }
            RecalculateUserExpressions(UiConfig);
        }

        /// <summary>
        /// Holding registers are recalculated first, so input-register expressions run after all
        /// holding ones.
        /// </summary>
        public void RecalculateUserExpressions(DeviceConfig deviceConfig)
        {
            RecalculateUserExpressions(deviceConfig, ENRegisterType.Holding);
            RecalculateUserExpressions(deviceConfig, ENRegisterType.Input);
        }

        /// <summary>
        /// Collects registers flagged IsNeedCalculation and recalculates them in descending
        /// Priority order.
        /// </summary>
        private void RecalculateUserExpressions(DeviceConfig deviceConfig, ENRegisterType registerType)
        {
            var registerWithExps = new System.Collections.Generic.List<Register>();

            if (registerType == ENRegisterType.Holding)
            {
                foreach (var item in Schema.HoldingRegisters)
                    if (item.Value.IsNeedCalculation)
                        registerWithExps.Add(item.Value);
            }

            if (registerType == ENRegisterType.Input)
            {
                foreach (var item in Schema.InputRegisters)
                    if (item.Value.IsNeedCalculation)
                        registerWithExps.Add(item.Value);
            }

            // In-place exchange sort to descending Priority: [1,5,3] becomes [5,1,3] at i=0, then
            // [5,3,1] at i=1. It is not stable; [2a,2b,3] ends as [3,2b,2a].
            if (registerWithExps.Count > 1)
            {
                for (int i = 0; i < registerWithExps.Count; i++)
                {
                    for (int j = i + 1; j < registerWithExps.Count; j++)
                    {
                        if (registerWithExps[i].Priority < registerWithExps[j].Priority)
                        {
                            (registerWithExps[i], registerWithExps[j]) = (registerWithExps[j], registerWithExps[i]);
                        }
                    }
                }
            }

            // Each register's mutable data in the given config recalculates against that config's
            // UserCalculation.
            foreach (var register in registerWithExps)
                deviceConfig.GetRegisterMutableData(register).RecalculateExpressions(deviceConfig.UserCalculation);
        }

        /// <summary>
        /// Recalculates online expressions, takes the lock, reads holding registers, input
        /// registers, input coils and output coils, releases the lock, then runs OnRead methods and
        /// recalculates again. An exception from any read propagates after the unlock, which skips
        /// the OnRead methods and leaves readProgress and IsValuesReaded as they were.
        /// </summary>
        public void ReadAllRegisterData()
        {
            readProgress = 0;

            RecalculateUserExpressions(OnlineConfig);

            // The lock is released in both branches, and also when a read throws. When the lock is
            // not taken, an exception reports that another user is reading.
            if (_commandSender.SendLock()) 
            {
                // Read once and reused for all four passes.
                var connType = GetConnectionType();

                try
                {
                    ReadAllRegisterData(ENRegisterType.Holding, connType);
                    ReadAllRegisterData(ENRegisterType.Input, connType);
                    ReadAllCoilData(ENCoilType.Input, connType);
                    ReadAllCoilData(ENCoilType.Output, connType);

                    // Set only once all reads succeeded. WriteRegisterData treats a connection
                    // register as changed while this is still false.
                    IsValuesReaded = true;
                }
                finally
                {
                    _commandSender.SendUnlock();
                }
                // Runs after the lock has been released.
                ExecOnReadUserMethods();
                RecalculateUserExpressions(OnlineConfig);
            }
            else
            {
                _commandSender.SendUnlock();
                throw new Exception("Чтение осуществляется другим пользователем. Повторите попытку позже");
            }
            
            // Reached only when every read succeeded; it replaces whatever the passes added up to.
            readProgress = 100;
        }

        #region Intenal funcs

        /// <summary>
        /// Reads input or output coils into OnlineConfig by the schema's read mode; returns at once
        /// when the schema has no coils of this type.
        /// </summary>
        private void ReadAllCoilData(ENCoilType coilType, ENConnectorType connType)
        {
            var registers = Schema.GetRegisters(coilType);

            if (!registers.Any())
                return;

            // All: one request from the lowest to the highest coil address, gaps included; coils
            // at 10 and 14 give one request of 5 starting at 10.
            if (Schema.ReadWriteParams.ReadMode == ENReadMode.All)
            {
                var maxAddress = Schema.GetMaxCoilAddress(coilType);
                var minAddress = Schema.GetMinCoilAddress(coilType);

                ReadCoilData(coilType, minAddress, connType, (ushort)(maxAddress - minAddress + 1));

                readProgress += 50;
            }
            else if (Schema.ReadWriteParams.ReadMode == ENReadMode.Single)
            {
                // Single: one request per coil, with progress in proportion; 4 coils starting from
                // 0 give 12, 25, 37, 50.
                int progressStart = readProgress;
                int regReded = 0;

                foreach (var item in registers)
                {
                    ReadCoilData(coilType, item.Key, connType);

                    regReded++;

                    readProgress = progressStart + (int)(regReded / (float)registers.Count * 50);
                }
            }
            else if (Schema.ReadWriteParams.ReadMode == ENReadMode.Block)
            {
                // Block: here maxAddress holds the lowest coil address and minAddress the highest.
                // The loop walks upward and sends one read per run of consecutive coils, closing a
                // run at a gap or at the last address.
                var maxAddress = Schema.GetMinCoilAddress(coilType);
                var minAddress = Schema.GetMaxCoilAddress(coilType);

                ushort currentStartAddress = maxAddress;
                ushort currentCount = 1;

                int progressStart = readProgress;

                // Coils at 3,4,5,8,9: i=6 is a gap, so count 6-3=3 reads 3..5 and the start
                // becomes 7; i=7 gives count 0 and no read, start 8; i=9 is the end, so count
                // 9-8+1=2 reads 8..9.
                for (var i = maxAddress; i <= minAddress; i++)
                {
                    if (!registers.ContainsKey(i) || i == minAddress)
                    {
                        currentCount = (ushort)(i - currentStartAddress);
                        if (i == minAddress)
                            currentCount++;

                        if (currentCount > 0)
                            ReadCoilData(coilType, currentStartAddress, connType, currentCount);


                        currentStartAddress = (ushort)(i + 1);

                        readProgress = progressStart + (int)((i - maxAddress) / (float)(minAddress - maxAddress) * 50);
                    }
                }
            }
        }
        /// <summary>
        /// Sends one read of count coils from adr and stores each returned bit at adr plus its
        /// index. An empty reply throws; a value the config rejects is skipped and the rest are
        /// still stored.
        /// </summary>
        private void ReadCoilData(ENCoilType coilType, ushort adr, ENConnectorType connType, ushort count = 1)
        {
            // Rejects ranges past 16 bits; adr 65530 with count 10 fails, since 65540 > 0xFFFF.
            if (adr + count > 0xFFFF)
                throw new ArgumentException("Адрес и количество должны быть меньше 65535");

            bool[] values = Array.Empty<bool>();

            if (coilType == ENCoilType.Input)
                values = _commandSender.SendReadInputs(Address, adr, count, Schema, connType);

            if (coilType == ENCoilType.Output)
                values = _commandSender.SendReadCoils(Address, adr, count, Schema, connType);

            // An empty array, including when coilType matches neither branch, counts as a failed
            // read.
            if (values.Length == 0)
                throw new Exception("ошибка чтения данных");

            ushort currentAdr = 0;

            foreach (var value in values)
            {
                try
                {
                    OnlineConfig.SetCoilVal(coilType, (ushort)(adr + currentAdr), value);
                }
                catch
                {

                }
                currentAdr++;
            }
        }

        /// <summary>
        /// OnRead methods always run on UiConfig; OnlineConfig gets them, and its recalculation,
        /// only while IsOnline is true.
        /// </summary>
        private void ExecOnReadUserMethods()
        {
            foreach (var method in Schema.CalculationMethods)
            {
                if (method.MethodType != ENCalculationMethodType.OnRead)
                    continue;

                UiConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
                if (IsOnline)
                    OnlineConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
            }

            if (IsOnline)
                RecalculateUserExpressions(OnlineConfig);

            RecalculateUserExpressions(UiConfig);
        }

        #region Read register data

        /// <summary>
        /// Reads one register, one word or two for 32-bit types, and returns the raw bits as a uint
        /// without storing anything; float types come back as their bit pattern. Throws when the
        /// address is not in the schema, the register is write-only, or the reply is empty.
        /// </summary>
        public uint ReadRegisterSingleValue(ENRegisterType registerType, ushort adr, ENConnectorType connType)
        {
            var registers = Schema.GetRegisters(registerType);
            if (!registers.ContainsKey(adr))
                throw new Exception("Не удается найти регистр для чтения");

            var regAdr = adr;

            Register register = null;
            register = registers[regAdr];

            ENDataType dataType = ENDataType.Unsigned;
            if (register != null)
                dataType = register.DataType;

            if (register != null && register.IsWriteOnly)
                throw new Exception($"Регистр с адресом {register.Adr} предназначен только для записи");

            ushort[] values = Array.Empty<ushort>();

            // The six 32-bit types need two words; every other type is read as one.
            ushort count = 1;
            if (dataType == ENDataType.FloatBE ||
                dataType == ENDataType.FloatLE ||
                dataType == ENDataType.Int32BE ||
                dataType == ENDataType.Int32LE ||
                dataType == ENDataType.UInt32BE ||
                dataType == ENDataType.UInt32LE)
                count = 2;

            if (registerType == ENRegisterType.Input)
                values = _commandSender.SendReadInputRegisters(Address, adr, count, Schema, connType);

            if (registerType == ENRegisterType.Holding)
                values = _commandSender.SendReadHoldingRegisters(Address, adr, count, Schema, connType);


            if (values.Length == 0)
                throw new Exception("ошибка чтения данных");

            // A one-word type is returned as this first word unchanged.
            uint value = values[0];

            if (dataType == ENDataType.FloatBE ||
                dataType == ENDataType.FloatLE ||
                dataType == ENDataType.Int32BE ||
                dataType == ENDataType.Int32LE ||
                dataType == ENDataType.UInt32BE ||
                dataType == ENDataType.UInt32LE)
            {
                // Big-endian: the first word is high, so [0x1234, 0x5678] gives 0x12345678.
                if (dataType == ENDataType.FloatBE ||
                dataType == ENDataType.Int32BE ||
                dataType == ENDataType.UInt32BE)
                {
                    if (values.Length > 1)
                    {
                        value <<= 16;
                        value += values[1];
                    }
                }

                // Little-endian: the second word is high, so [0x1234, 0x5678] gives 0x56781234.
                // With a one-word reply the value is that word alone.
                if (dataType == ENDataType.FloatLE ||
                dataType == ENDataType.Int32LE ||
                dataType == ENDataType.UInt32LE)
                {
                    if (values.Length > 1)
                    {
                        uint val = values[1];
                        value += val << 16;
                    }
                }
            }

            return value;
        }


        /// <summary>
        /// Reads count registers from adr into OnlineConfig. A request longer than
        /// MaxCountInOneRead recurses for the tail first, then reads its own first chunk; with a
        /// maximum of 100, adr 0 and count 250, the reads run 200..249, 100..199, then 0..99.
        /// </summary>
        private void ReadRegisterData(ENRegisterType registerType, ushort adr, ENConnectorType connType, ushort count = 1)
        {
            if (adr + count > 0xFFFF)
                throw new ArgumentException("Адрес и количество должны быть меньше 65535");

            if (count > Schema.ReadWriteParams.MaxCountInOneRead)
            {
                ReadRegisterData(registerType, (ushort)(adr + Schema.ReadWriteParams.MaxCountInOneRead), connType, (ushort)(count - Schema.ReadWriteParams.MaxCountInOneRead));
                count = Schema.ReadWriteParams.MaxCountInOneRead;
            }


            var Registers = Schema.GetRegisters(registerType);
            // A one-register request at an address with no register sends nothing.
            if (!Registers.ContainsKey(adr) && count == 1)
                return;

            // A start above the highest register sends nothing, and a range past it is trimmed:
            // max 20, adr 15, count 10 becomes count 6, covering 15..20.
            ushort MaxRegAdr = Schema.GetMaxRegisterAddress(registerType);
            if (adr > MaxRegAdr)
                return;

            if (adr + count > MaxRegAdr)
            {
                count = (ushort)(MaxRegAdr - adr + 1);
            }

            ushort[] values = Array.Empty<ushort>();

            if (registerType == ENRegisterType.Input)
                values = _commandSender.SendReadInputRegisters(Address, adr, count, Schema, connType);

            if (registerType == ENRegisterType.Holding)
            {
                // Every holding-register request, including each chunk of a split read, is
                // preceded by a 100 ms pause.
                System.Threading.Thread.Sleep(100);
                values = _commandSender.SendReadHoldingRegisters(Address, adr, count, Schema, connType);
            }

            if (values.Length == 0)
                throw new Exception("ошибка чтения данных");

            // currentAdr is the offset of the register address; it moves with i, and both take one
            // extra step for a 32-bit register.
            ushort currentAdr = 0;

            // Example: adr 10, reply [A,B,C], Int32BE register at 10, one-word register at 12. At
            // i=0, (A<<16)+B is stored at 10 and B is skipped; at i=2, C is stored at 12. Words at
            // addresses with no register are passed over.
            for (int i = 0; i < values.Length; i++)
            {
                ushort currentRegAdr = (ushort)(adr + currentAdr);
                if (!Registers.ContainsKey(currentRegAdr))
                {
                    currentAdr++;
                    continue;
                }

                Register register = null;
                register = Registers[currentRegAdr];

                ENDataType dataType = ENDataType.Unsigned;
                if (register != null)
                    dataType = register.DataType;


                uint value = values[i];

                if (dataType == ENDataType.FloatBE ||
                    dataType == ENDataType.FloatLE ||
                    dataType == ENDataType.Int32BE ||
                    dataType == ENDataType.Int32LE ||
                    dataType == ENDataType.UInt32BE ||
                    dataType == ENDataType.UInt32LE)
                {
                    if (dataType == ENDataType.FloatBE ||
                    dataType == ENDataType.Int32BE ||
                    dataType == ENDataType.UInt32BE)
                    {
                        if (values.Length > i + 1)
                        {
                            value <<= 16;
                            value += values[i + 1];
                        }
                    }

                    if (dataType == ENDataType.FloatLE ||
                    dataType == ENDataType.Int32LE ||
                    dataType == ENDataType.UInt32LE)
                    {
                        if (values.Length > i + 1)
                        {
                            uint val = values[i + 1];
                            value += val << 16;
                        }
                    }

                    currentAdr++;
                    i++;
                }
                // A value the config rejects is dropped and the loop continues.
                try
                {
                    OnlineConfig.SetRegisterValue(registerType, currentRegAdr, value);

                }
                catch
                {

                }

                currentAdr++;
            }
        }
        /// <summary>
        /// Reads one register type into OnlineConfig by the schema's read mode; each pass adds up
        /// to 50 to readProgress.
        /// </summary>
        private void ReadAllRegisterData(ENRegisterType registerType, ENConnectorType connType)
        {
            // All: one span from the lowest to the highest address, which ReadRegisterData then
            // splits by MaxCountInOneRead and trims.
            if (Schema.ReadWriteParams.ReadMode == ENReadMode.All)
            {
                var maxAddress = Schema.GetMaxRegisterAddress(registerType);
                var minAddress = Schema.GetMinRegisterAddress(registerType);

                ReadRegisterData(registerType, minAddress, connType, (ushort)(maxAddress - minAddress + 1));

                readProgress += 50;
            }
            else if (Schema.ReadWriteParams.ReadMode == ENReadMode.Single)
            {
                var registers = Schema.GetRegisters(registerType);
                int progressStart = readProgress;
                int regReded = 0;

                foreach (var item in registers)
                {
                    // Single: write-only registers are skipped, and 32-bit types are requested as
                    // two words.
                    if (item.Value.IsWriteOnly)
                        continue;

                    ushort regCount = 1;
                    if (item.Value.DataType == ENDataType.FloatBE ||
                        item.Value.DataType == ENDataType.FloatLE ||
                        item.Value.DataType == ENDataType.Int32LE ||
                        item.Value.DataType == ENDataType.Int32BE ||
                        item.Value.DataType == ENDataType.UInt32LE ||
                        item.Value.DataType == ENDataType.UInt32BE)
                        regCount = 2;

                    ReadRegisterData(registerType, item.Key, connType, regCount);

                    regReded++;

                    readProgress = progressStart + (int)(regReded / (float)registers.Count * 50);
                }
            }
            else if (Schema.ReadWriteParams.ReadMode == ENReadMode.Block)
            {
                var Registers = Schema.GetRegisters(registerType);

                if (Registers.Count == 0)
                    return;

                // Block: as in ReadAllCoilData, maxAddress holds the lowest address and minAddress
                // the highest. A write-only register also closes a run and is not read: with 3, 4,
                // write-only 5, then 6, i=5 reads 3..4 and i=6, the end, reads 6 alone.
                var maxAddress = Schema.GetMinRegisterAddress(registerType);
                var minAddress = Schema.GetMaxRegisterAddress(registerType);

                ushort currentStartAddress = maxAddress;
                ushort currentCount = 1;

                int progressStart = readProgress;

                for (var i = maxAddress; i <= minAddress; i++)
                {
                    if (!Registers.ContainsKey(i) || i == minAddress || Registers[i].IsWriteOnly)
                    {
                        currentCount = (ushort)(i - currentStartAddress);
                        if (i == minAddress)
                            currentCount++;

                        if (currentCount > 0)
                            ReadRegisterData(registerType, currentStartAddress, connType, currentCount);


                        currentStartAddress = (ushort)(i + 1);

                        readProgress = progressStart + (int)((i - maxAddress) / (float)(minAddress - maxAddress) * 50);
                    }
                }
            }
        }

        #endregion

        #endregion

        #region Write register data

        /// <summary>
        /// Writes each output coil from UiConfig one at a time with count 1, so SendWriteCoil is
        /// used; the first failure throws and stops the loop.
        /// </summary>
        public void WriteAllCoilData()
        {
            ENConnectorType connType = GetConnectionType();

            foreach (var item in Schema.OutputCoils)
            {
                WriteCoilData(item.Key, 1, connType);
            }
        }

        #region Internal Funcs

        /// <summary>
        /// Gathers count output-coil values from UiConfig starting at adr; a single value goes out
        /// as a single-coil write, more as a multi-coil write, and a false result throws.
        /// </summary>
        private void WriteCoilData(ushort adr, ushort count, ENConnectorType connType)
        {
            if (adr + count > 0xFFFF)
                throw new ArgumentException("Адрес и количество должны быть меньше 65535");

            bool[] values = new bool[count];

            for (ushort i = 0; i < count; i++)
            {
                values[i] = UiConfig.GetRegisterValue(ENCoilType.Output, (ushort)(adr + i));
            }

            bool isWrited = false;
            if (values.Length == 1)
                isWrited = _commandSender.SendWriteCoil(Address, adr, values[0], Schema, connType);

            if (values.Length > 1)
                isWrited = _commandSender.SendWriteCoils(Address, adr, values, Schema, connType);

            if (!isWrited)
                throw new Exception("ошибка записи данных");
        }
        #endregion

        /// <summary>
        /// Writes one word to a holding register that must exist in the schema. A failure throws
        /// unless the register is AlwaysValidOnWrite, a flag that is also passed to the sender.
        /// </summary>
        public void WriteData(ushort adr, ushort val, ENConnectorType connType)
        {
            // The list holds one value, so the single-register send is the one used.
            System.Collections.Generic.List<ushort> values = new System.Collections.Generic.List<ushort>
            {
                (ushort)val
            };

            Register register = null;
            if (Schema.HoldingRegisters.ContainsKey(adr))
                register = Schema.HoldingRegisters[adr];

            if (register == null)
                throw new ArgumentException("Не удается найти регистр в схеме");


            bool isWrited = false;

            if (values.Count == 1)
                isWrited = _commandSender.SendWriteHoldingRegister(Address, adr, values[0], register.AlwaysValidOnWrite, Schema, connType);

            if (values.Count > 1)
                isWrited = _commandSender.SendWriteHoldingRegisters(Address, adr, values.ToArray(), Schema, connType);

            if (!isWrited && !register.AlwaysValidOnWrite)
                throw new Exception("ошибка записи данных");
        }

        /// <summary>
        /// Runs BeforeWrite methods on UiConfig; recalculation happens only if at least one such
        /// method exists.
        /// </summary>
        private void ExecBeforeWrite()
        {
            bool isApplied = false;

            foreach (var method in Schema.CalculationMethods)
            {
                if (method.MethodType != ENCalculationMethodType.BeforeWrite)
                    continue;

                UiConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
                isApplied = true;
            }

            if (isApplied)
                RecalculateUserExpressions(UiConfig);
        }
        /// <summary>
        /// Same pattern as ExecBeforeWrite, for AfterWrite methods.
        /// </summary>
        private void ExecAfterWrite()
        {
            bool isApplied = false;

            foreach (var method in Schema.CalculationMethods)
            {
                if (method.MethodType != ENCalculationMethodType.AfterWrite)
                    continue;

                UiConfig.UserCalculation.Execute($"ch.um('{method.Name}')");
                isApplied = true;
            }

            if (isApplied)
                RecalculateUserExpressions(UiConfig);
        }

        #region Internal Funcs

        /// <summary>
        /// True when SaveRegister is non-negative and the UI value at that address is not 999; any
        /// exception gives false.
        /// </summary>
        private bool GetIsSaveRegExists(ENRegisterType registerType)
        {
            bool Res = false;
            try
            {
                if (Schema.ReadWriteParams.SaveRegister >= 0 &&
                    UiConfig.GetRegisterValue(registerType, (ushort)Schema.ReadWriteParams.SaveRegister) != 999)
                    Res = true;
            }
            catch
            {
                Res = false;
            }

            return Res;
        }
        /// <summary>
        /// Same test for ApplyRegister; WriteRegisterData uses it to choose between reconnecting at
        /// once and waiting for WriteKickRegister.
        /// </summary>
        private bool GetIsApplyRegExists(ENRegisterType registerType)
        {
            bool Res = false;
            try
            {
                if (Schema.ReadWriteParams.ApplyRegister >= 0 &&
                    UiConfig.GetRegisterValue(registerType, (ushort)Schema.ReadWriteParams.ApplyRegister) != 999)
                    Res = true;
            }
            catch
            {
                Res = false;
            }

            return Res;
        }

        /// <summary>
        /// Runs after all registers are written: writes 1 to the save register, then 1 to the apply
        /// register, ignoring failures of both. The apply write is the step that commits a staged
        /// address.
        /// </summary>
        private void WriteKickRegister(ENConnectorType connType)
        {
            if (GetIsSaveRegExists(ENRegisterType.Holding))
                try
                {
                    WriteData((ushort)Schema.ReadWriteParams.SaveRegister, 1, connType);
                }
                catch { }

            if (GetIsApplyRegExists(ENRegisterType.Holding))
            {
                try
                {
                    WriteData((ushort)Schema.ReadWriteParams.ApplyRegister, 1, connType);

                    // These two lines run only if the apply write did not throw; otherwise the
                    // staged address is kept.
                    if (_tempAddress > 0)
                        Address = _tempAddress;

                    _tempAddress = 0;
                }
                catch { }

                // The reconnect runs whenever an apply register exists, even if its write failed,
                // after a 20 ms pause.
                if (reconnectHandler != null)
                {
                    System.Threading.Thread.Sleep(20);
                    reconnectHandler(this);
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs BeforeWrite methods, takes the lock, writes holding then input registers, writes
        /// the save and apply registers, unlocks, then runs AfterWrite methods. An exception from a
        /// write propagates after the unlock, which skips the AfterWrite methods and leaves
        /// writeProgress short of 100.
        /// </summary>
        public void WriteAllRegisterData()
        {
            writeProgress = 0;

            // Runs before any register is sent, so the values it sets in UiConfig are the ones
            // written.
            ExecBeforeWrite();

            if (_commandSender.SendLock())
            {
                // The lock is released also when a write throws
                try
                {
                    WriteAllRegisterData(ENRegisterType.Holding, GetConnectionType());
                    WriteAllRegisterData(ENRegisterType.Input, GetConnectionType());
                    WriteKickRegister(GetConnectionType());
                }
                finally
                {
                    _commandSender.SendUnlock();
                }
                ExecAfterWrite();
            }
            else
            {
                _commandSender.SendUnlock();
                throw new Exception("Запись осуществляется другим пользователем. Повторите попытку позже");
            }


            writeProgress = 100;
        }


        /// <summary>
        /// Writes each register of the given type whose UiConfig mode is ReadWrite, highest
        /// Priority first, using the same exchange sort as RecalculateUserExpressions. Errors on
        /// AlwaysValidOnWrite registers are ignored; any other error ends the loop.
        /// </summary>
        private void WriteAllRegisterData(ENRegisterType registerType, ENConnectorType connType)
        {
            var registers = Schema.GetRegisters(registerType);

            var writableRegisters = new System.Collections.Generic.List<Register>();
            foreach (var register in registers.Values)
            {
                if (UiConfig.GetRegisterMutableData(register).Mode == ENRegisterMode.ReadWrite)
                {
                    writableRegisters.Add(register);
                }
            }

            if (writableRegisters.Count > 1)
            {
                for (int i = 0; i < writableRegisters.Count; i++)
                {
                    for (int j = i + 1; j < writableRegisters.Count; j++)
                    {
                        if (writableRegisters[i].Priority < writableRegisters[j].Priority)
                        {
                            (writableRegisters[i], writableRegisters[j]) = (writableRegisters[j], writableRegisters[i]);
                        }
                    }
                }
            }

            // Progress is in proportion; 4 writable registers starting from 0 give 12, 25, 37, 50.
            int progressStart = writeProgress;
            int regWrited = 0;

            writingRegAddr = 0;
            foreach (var item in writableRegisters)
            {
                writingRegAddr = item.Adr;
                if (item.AlwaysValidOnWrite)
                {
                    try
                    {
                        WriteRegisterData(registerType, item.Adr, connType);
                    }
                    catch { }
                }
                else
                {
                    WriteRegisterData(registerType, item.Adr, connType);
                }

                regWrited++;

                writeProgress = progressStart + (int)(regWrited / (float)writableRegisters.Count * 50);
            }

            writingRegAddr = 0;
        }
        /// <summary>
        /// Sends one register's UiConfig value, as one word or as two for 32-bit types. If the
        /// register carries a connection setting, it also updates connection state and may
        /// reconnect. Throws for input registers, for an address missing from UiConfig, and when
        /// the send failed and no connection setting was handled.
        /// </summary>
        private void WriteRegisterData(ENRegisterType registerType, ushort adr, ENConnectorType connType)
        {
            if (adr > 0xFFFF)
                throw new ArgumentException("Адрес и количество должны быть меньше 65535");

            if (registerType == ENRegisterType.Input)
                throw new ArgumentException("Нет возможности для записи в Input регистры");

            ushort[] values = new ushort[1];
            var mData = UiConfig.GetRegisterMutableData(registerType, adr);

            if (mData == null)
                throw new ArgumentException("Не удается найти регистр в схеме");

            var dataType = mData.Register.DataType;
            uint value = UiConfig.GetRegisterValue(registerType, adr);

            if ((dataType == ENDataType.FloatBE ||
              dataType == ENDataType.FloatLE ||
              dataType == ENDataType.Int32LE ||
              dataType == ENDataType.Int32BE ||
              dataType == ENDataType.UInt32LE ||
              dataType == ENDataType.UInt32BE))
            {
                // Float and integer types split alike: BE puts the high half first, LE the low
                // half, so 0x12345678 gives [0x1234, 0x5678] or [0x5678, 0x1234].
                values = new ushort[2];

                if (dataType == ENDataType.FloatBE)
                {
                    values[0] = (ushort)((value & 0xFFFF0000) >> 16);
                    values[1] = (ushort)(value & 0x0000FFFF);
                }

                if (dataType == ENDataType.FloatLE)
                {
                    values[0] = (ushort)(value & 0x0000FFFF);
                    values[1] = (ushort)((value & 0xFFFF0000) >> 16);
                }

                if (dataType == ENDataType.Int32BE ||
                    dataType == ENDataType.UInt32BE)
                {
                    values[0] = (ushort)((value & 0xFFFF0000) >> 16);
                    values[1] = (ushort)(value & 0x0000FFFF);
                }

                if (dataType == ENDataType.Int32LE ||
                    dataType == ENDataType.UInt32LE)
                {
                    values[0] = (ushort)(value & 0x0000FFFF);
                    values[1] = (ushort)((value & 0xFFFF0000) >> 16);
                }
            }
            else
            {
                // For one-word types only the low 16 bits are sent.
                values[0] = (ushort)value;
            }

            bool isWrited = false;
            if (values.Length == 1)
            {
                // Only the one-word send takes AlwaysValidOnWrite; the two-word call does not.
                isWrited = _commandSender.SendWriteHoldingRegister(Address, adr, values[0], mData.Register.AlwaysValidOnWrite, Schema, connType);
            }

            if (values.Length > 1)
            {
                isWrited = _commandSender.SendWriteHoldingRegisters(Address, adr, values, Schema, connType);
            }

            // Decides below whether a connection change reconnects now (no apply register) or
            // waits for WriteKickRegister.
            var isApplyCmd = GetIsApplyRegExists(registerType);

            var oRegisterMutableData = OnlineConfig.GetRegisterMutableData(registerType, adr);
            // Compares with the low word only; Address 1 and a new value of 5 set this true even
            // when UI and online values match.
            bool isAddrChanged = mData.ConnectionParam == ENConnectionParam.Addr && Address != (byte)values[0];

            // Connection handling needs the register in OnlineConfig as well. It runs when the UI
            // and online values differ, when no full read has completed yet, or when the address
            // changes.
            if (mData.ConnectionParam != ENConnectionParam.None &&
                oRegisterMutableData != null)
            {
                if ((UiConfig.GetRegisterValue(registerType, adr) != OnlineConfig.GetRegisterValue(registerType, adr)
                    || !IsValuesReaded) 
                    || isAddrChanged)
                {
                    var options = UiConfig.GetRegisterCatalogOptions(registerType, adr);

                    // For serial connections prms is the stored ConnectorParams, so changes
                    // persist; for other types a new instance takes the changes and is not kept.
                    var prms = connType == ENConnectorType.SerialPort ? (ConnectorParamsSerialPort)ConnectorParams : new ConnectorParamsSerialPort();

                    // Each handled setting marks the write successful whatever the send returned;
                    // an unhandled one clears it, so the check at the end throws if the send had
                    // failed.
                    isWrited = true;
                    switch (mData.ConnectionParam)
                    {
                        case ENConnectionParam.Speed:
                            // Register values are mapped to port settings through the register's
                            // catalog options by the Utils helpers.
                            prms.BaudRate = Utils.RegToBaudRate(options, values[0]);
                            if (reconnectHandler != null && !isApplyCmd) reconnectHandler(this);
                            break;

                        // With an apply register, or with no handler, the new address stays in
                        // _tempAddress; otherwise Address changes now and the handler reconnects.
                        case ENConnectionParam.Addr:
                            _tempAddress = (byte)values[0];
                            if (reconnectHandler != null && !isApplyCmd)
                            {
                                _tempAddress = 0;
                                Address = (byte)values[0];
                                reconnectHandler(this);
                            }

                            break;

                        case ENConnectionParam.Party:
                            prms.Parity = Utils.RegToParity(options, values[0]);
                            if(reconnectHandler != null && !isApplyCmd) reconnectHandler(this);
                            break;

                        case ENConnectionParam.StopBits:
                            prms.StopBits = Utils.RegToStopBits(options, values[0]);
                            if(reconnectHandler != null && !isApplyCmd ) reconnectHandler(this);
                            break;

                        case ENConnectionParam.DataBits:
                            // DataBits takes the raw register value, with no catalog mapping.
                            prms.DataBits = values[0];
                            if (reconnectHandler != null && !isApplyCmd) reconnectHandler(this);
                            break;
                        default:
                            isWrited = false;
                            break;
                    }
                }
            }


            // Throws when the send failed and no connection setting was handled above.
            if (!isWrited)
                throw new Exception("ошибка записи данных");
        }
        #endregion

        #endregion 
    }
}
