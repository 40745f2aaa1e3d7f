/*
 * Builds a device description from an XML schema file and keeps it as lookups by address. The
 * constructor loads the document and reads the header values. It then fills the coil and register
 * maps, and only after that the layout groups, which keep just the addresses already present in
 * those maps; catalogs, calculation methods and read/write settings follow. An entry whose address
 * is already present is ignored, so the first definition wins. The protected copy constructor,
 * reached through Copy, rebuilds the collections from another schema, and the query methods answer
 * address ranges and model matching from the four maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using ConfiguratorTypes.Tools;

namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Схема устройства.
    /// Содержит информацию о доступных для устройства адресах, об используемых форматах данных, информацию о командах управления и интерфейс устройства.
    /// </summary>
    public class DeviceSchema
    {
        /// <summary>
        ///Код модели устройства
        ///</summary>
        private readonly List<int> _modelCodes = new List<int>();

        /// <summary>
        ///Код модификации устройства
        ///</summary>
        private readonly List<int> _modificationCodes = new List<int>();

        /// <summary>
        ///Список регистров типа coil устройства поддерживающих чтение, с их адресами и форматами данных
        ///</summary>
        private readonly Dictionary<ushort, Coil> _inputCoils = new Dictionary<ushort, Coil>();

        /// <summary>
        ///Список регистров типа coil устройства поддерживающих запись, с их адресами и форматами данных
        ///</summary>
        private readonly Dictionary<ushort, Coil> _outputCoils = new Dictionary<ushort, Coil>();

        /// <summary>
        ///Список регистров типа input устройства поддерживающих чтение, с их адресами и форматами данных
        ///</summary>
        private readonly Dictionary<ushort, Register> _inputRegisters = new Dictionary<ushort, Register>();

        /// <summary>
        ///Список регистров типа holding устройства поддерживающих чтение и запись, с их адресами и форматами данных
        ///</summary>
        private readonly Dictionary<ushort, Register> _holdingRegisters = new Dictionary<ushort, Register>();

        /// <summary>
        /// Компоновка
        /// </summary>
        public Layout Layout { get; } = new Layout();

        /// <summary>
        /// Расчетные методы схемы
        /// </summary>
        public List<CalculationMethod> CalculationMethods { get; } = new List<CalculationMethod>();

        /// <summary>
        /// Параметры чтения и записи регистров устройства
        /// </summary>
        public ReadWriteParams ReadWriteParams { get; } = new ReadWriteParams();


        /// <summary>
        ///Инициализация схемы устройства
        ///</summary>
        ///<param name="fileName">
        ///Путь к файлу схемы
        ///</param>
        public DeviceSchema(string fileName)
        {
            var doc = new XmlDocument();

            try
            {
                // Any load failure, such as a missing file or malformed XML, is rethrown as
                // ArgumentException carrying only the inner message text; the original exception
                // is not attached as InnerException.
                doc.Load(fileName);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Неверный файл схемы. Не удается загрузить xml. " + ex.Message);
            }

            // The root element must be named Schema: the path is evaluated against the document,
            // so a root with any other name ends construction here.
            var rootNode = doc.SelectSingleNode("Schema");
            if (rootNode == null)
                throw new ArgumentException("Неверный файл схемы. Корневой узел не найден");

            // Модель
            Model = rootNode.GetString("Model");
            // Версия прошивки
            Firmware = rootNode.GetString("Firmware");

            // Нужно ли перезагружаться после пакетной записи новых адресов?
            IsNeedRestartAfterMassAddrWrite = rootNode.GetBool("NeedRestartAfterMassAddrWrite", false);

            // Код модели
            var codesStr = rootNode.GetString("ModelCode").Split(',');
            // Codes form a comma-separated list, and pieces that do not parse as int are skipped
            // without error; for example "12, 7,x" gives 12 and 7, since int.TryParse accepts
            // surrounding whitespace.
            foreach (var t in codesStr)
                if (int.TryParse(t, out var modelCode))
                    _modelCodes.Add(modelCode);

            // Код модификации
            codesStr = rootNode.GetString("ModificationCode").Split(',');
            // Same comma-separated rule as the model codes, with unparseable pieces dropped.
            foreach (var t in codesStr)
                if (int.TryParse(t, out var modificationCode))
                    _modificationCodes.Add(modificationCode);

            // Обработка реестров типа Coil
            foreachChildNode("Coils/Coil", (node) =>
            {
                // получаем основные свойства регистра
                if (!tryGetDefaultRegisterProperties(node, out var adr, out string description, out string name))
                    return;

                // The type text is lower-cased before parsing and falls back to input when the
                // attribute gives nothing.
                var type = node.GetAttributeString("type", "input")
                    .ToLower()
                    .ParseEnCoilType();

                var defaultValueStr = node.GetAttributeString("defaultValue", string.Empty);
                var hasDefaultValue = !string.IsNullOrWhiteSpace(defaultValueStr);
                var defaultValue = false;
                // Only 0 or 1 set the value: "1" gives true and "0" false, while "2" or "yes"
                // still set hasDefaultValue but leave the value false.
                if (hasDefaultValue && int.TryParse(defaultValueStr, out int defValue))
                    if (defValue == 0 || defValue == 1)
                        defaultValue = defValue == 1;

                // The cast to ushort is lossless because tryGetDefaultRegisterProperties accepted
                // only addresses 0..65535.
                var coil = new Coil((ushort)adr, description, name, type, hasDefaultValue, defaultValue);

                // A coil goes only into the map of its own type; a repeated address keeps the
                // first coil and drops later ones without error.
                if (coil.Type == ENCoilType.Output)
                    if (!_outputCoils.ContainsKey(coil.Adr))
                        _outputCoils.Add(coil.Adr, coil);
                if (coil.Type == ENCoilType.Input)
                    if (!_inputCoils.ContainsKey(coil.Adr))
                        _inputCoils.Add(coil.Adr, coil);
            });

            // Обработка реестров типа Register
            foreachChildNode("Registers/Register", (node) =>
            {

                // получаем основные свойства регистра
                if (!tryGetDefaultRegisterProperties(node, out var adr, out string description, out string name))
                    return;

                // Every expression field starts empty and gets text only when the matching
                // attribute is not taken as a plain value; the whole set then travels into the
                // Register.
                var calcExpressions = new Register.CalcExpressions
                {
                    minValueExpression = "",
                    maxValueExpression = "",
                    defaultValueExpression = "",
                    valueFactorExpression = "",
                    accessModeExpression = ""
                };

                // Unlike the coil type, the register type, data type and reverse mode texts are
                // not lower-cased here before parsing.
                var type = node.GetAttributeString("type", "holding")
                    .ParseEnRegisterType();

                var dataType = node.GetAttributeString("dataType", "signed")
                    .ParseEnDataType();

                var reverseMode = node.GetAttributeString("reverseMode", "none")
                    .ParseEnReverseMode();

                var accessMode = node.GetAttributeString("accessMode", "");
                // Unrecognised access mode text is kept as an expression, and readWriteParams is
                // still passed to the Register with whatever value the parse left in it.
                if (!accessMode.TryParseDefEnRegisterMode(out ENRegisterMode readWriteParams))
                {
                    calcExpressions.accessModeExpression = accessMode;
                }

                // Signed 16-bit bounds are the starting point; the switch re-reads minValue and
                // maxValue against wider defaults for unsigned and 32-bit data types, and any
                // other data type keeps the 16-bit range.
                var (minValue, maxValue) = handleMinAndMAx(-32768, 32767);

                switch (dataType)
                {
                    case ENDataType.Unsigned:
                        (minValue, maxValue) = handleMinAndMAx(0, 65535);
                        break;
                    case ENDataType.Int32LE:
                    case ENDataType.Int32BE:
                        (minValue, maxValue) = handleMinAndMAx(-2147483648L, 2147483647L);
                        break;
                    case ENDataType.UInt32BE:
                    case ENDataType.UInt32LE:
                        (minValue, maxValue) = handleMinAndMAx(0, 4294967295L);
                        break;
                }

                // Without a defaultValue attribute the value falls back to the truncated minimum,
                // so a register with minValue 0 reports 0 with hasDefaultValue false.
                var hasDefaultValue = tryGetDefaultValue(out var defaultValue, minValue);

                // onChange is trimmed and defaults to "1"; the text is passed through in the
                // expression set.
                var userMethodOnChange = node.GetAttributeString("onChange", "1").Trim();
                calcExpressions.userMethodOnChange = userMethodOnChange;

                // заполняем значение множителя
                float valueFactor = 1;
                // A comma is taken as a dot and the number parsed with the invariant culture, so "0.1"
                // and "0,1" both give 0.1 under any culture.
                var valueFactorStr = node.GetAttributeString("valueFactor", "1").Trim().Replace(',', '.');
                // An empty attribute skips parsing entirely and leaves the factor at 1.
                if (valueFactorStr.Length >= 1)
                {
                    var isReverse = false;
                    // обработка знака инвертирования
                    if (valueFactorStr[0] == 'R' || valueFactorStr[0] == 'r')
                    {
                        isReverse = true; // true значит инвертирую, флаг
                        valueFactorStr = valueFactorStr.Remove(0, 1);
                    }

                    // Unparseable text keeps the full raw attribute, prefix included, as the
                    // expression with factor 1, and the prefix still flips the sign, so "Rk*2"
                    // yields expression "Rk*2" and factor -1.
                    if (!float.TryParse(valueFactorStr, NumberStyles.Float, CultureInfo.InvariantCulture, out valueFactor))
                    {
                        calcExpressions.valueFactorExpression = node.GetAttributeString("valueFactor", "1").Trim();
                        valueFactor = 1;
                    }

                    if (isReverse)
                        valueFactor *= -1;
                }

                // Количество отображаемых цифр после запятой (dataType должен быть float или ulfoat)
                var fixedDigitsCount = node.GetAttributeInt("fixedDigitsCount", 0);
                // Counts outside 0..7 are reset to 0 rather than clamped, so 9 becomes 0.
                if (fixedDigitsCount < 0 || fixedDigitsCount > 7)
                    fixedDigitsCount = 0;

                // Приоритет регистра
                var priority = node.GetAttributeInt("priority", 0);

                // Пропускать ошибку ответа микроконтроллера при записи в регистр
                var alwaysValidOnWrite = node.GetAttributeBool("alwaysValidOnWrite", false);
                // dontCheckAnswerOnWrite is read only when alwaysValidOnWrite is false, so either
                // attribute set to true enables the flag.
                if (!alwaysValidOnWrite)
                    alwaysValidOnWrite = node.GetAttributeBool("dontCheckAnswerOnWrite", false);

                // Только для записи
                var isWriteOnly = node.GetAttributeBool("isWriteOnly", false);

                // Параметр соединения - подключение устройства
                var connectionParam = node.GetAttributeString("connectionParam", "").ParseEnConnectionParam();
                // Any connection parameter other than None forces priority -99, overriding the
                // priority attribute.
                if (connectionParam != ENConnectionParam.None)
                    priority = -99;

                // формируем регистр
                var reg = new Register((ushort)adr, description, name, type, dataType, hasDefaultValue,
                    priority, defaultValue, calcExpressions, reverseMode, alwaysValidOnWrite,
                    readWriteParams, valueFactor, minValue, maxValue, isWriteOnly, fixedDigitsCount,
                    connectionParam);

                // Same first-wins rule as for coils: a register goes only into the map of its own
                // type, and a repeated address is dropped.
                if (reg.Type == ENRegisterType.Holding)
                    if (!_holdingRegisters.ContainsKey(reg.Adr))
                        _holdingRegisters.Add(reg.Adr, reg);
                if (reg.Type == ENRegisterType.Input)
                    if (!_inputRegisters.ContainsKey(reg.Adr))
                        _inputRegisters.Add(reg.Adr, reg);

                (double minValue, double maxValue) handleMinAndMAx(float defaultMin, float defaultMax)
                {
                    var minValue = node.GetAttributeFloat("minValue", defaultMin);

                    // The raw attribute text, or the default bound as a string, is saved as the
                    // expression whenever the float comes out below defaultMin + 1. This covers a
                    // value sitting at the floor, as when the attribute is absent; for signed
                    // 16-bit, -32768 < -32767 holds.
                    if (minValue < defaultMin + 1)
                        calcExpressions.minValueExpression = node.GetAttributeString("minValue", defaultMin.ToString());

                    var maxValue = node.GetAttributeFloat("maxValue", defaultMax);

                    // Mirror of the minimum rule: any maximum above defaultMax - 1 saves its text,
                    // so 32767 > 32766 stores it for signed 16-bit.
                    if (maxValue > defaultMax - 1)
                        calcExpressions.maxValueExpression = node.GetAttributeString("maxValue", defaultMax.ToString());
                    return (minValue, maxValue);
                }

                bool tryGetDefaultValue(out int defaultValue, double minValue)
                {
                    var defaultValueStr = node.GetAttributeString("defaultValue", string.Empty);
                    // The out value starts as the truncated minimum, and blank text returns false
                    // with that value.
                    defaultValue = (int)minValue;
                    if (string.IsNullOrWhiteSpace(defaultValueStr)) return false;

                    // This parse uses the current culture, unlike valueFactor, and the cast
                    // truncates, so "12.7" read with a dot-decimal culture gives 12. Text that
                    // fails to parse keeps the minimum and is saved as an expression.
                    if (float.TryParse(defaultValueStr, out var defaultValueFloat))
                        defaultValue = (int)defaultValueFloat;
                    else
                        calcExpressions.defaultValueExpression = node.GetAttributeString("defaultValue", defaultValue.ToString());

                    // Any non-blank defaultValue counts as present, whether it parsed or became an
                    // expression.
                    return true;
                }
            });


            // Обработка групп
            foreachChildNode("Layout/Group", node =>
            {
                var name = node.GetAttributeString("name"); // Название группы

                // A registersType attribute makes this a register group and returns early, so a
                // coilsType on the same node is then not read.
                var regsTypeStr = node.GetAttributeString("registersType", string.Empty);

                // проверка для группы реестров
                if (!string.IsNullOrWhiteSpace(regsTypeStr))
                {
                    var regsType = regsTypeStr.ParseEnRegisterType();

                    var regsStr = node.GetString("Registers", string.Empty).Split(',');
                    var registers = new List<ushort>();

                    // Registers is comma-separated text. Pieces that are not ushort, or that are
                    // not defined in the map of the group's type, are dropped: "1,2,99" with only
                    // 1 and 2 defined gives [1,2]. This check depends on registers having been
                    // parsed before groups.
                    foreach (var regStr in regsStr)
                    {
                        if (ushort.TryParse(regStr, out var reg))
                        {
                            var contains = false;
                            if (regsType == ENRegisterType.Holding) contains = _holdingRegisters.ContainsKey(reg);
                            if (regsType == ENRegisterType.Input) contains = _inputRegisters.ContainsKey(reg);
                            if (contains) registers.Add(reg);
                        }
                    }

                    var group = new Group(name, registers, regsType);
                    Layout.Groups.Add(group);
                    return;
                }

                // проверка для группы реестров типа coil
                regsTypeStr = node.GetAttributeString("coilsType", string.Empty);

                if (!string.IsNullOrWhiteSpace(regsTypeStr))
                {
                    var regsType = regsTypeStr.ParseEnCoilType();

                    var regsStr = node.GetString("Coils", string.Empty).Split(',');
                    var registers = new List<ushort>();

                    // Same filtering as register groups, checked against the coil maps filled
                    // earlier in the constructor.
                    foreach (var regStr in regsStr)
                    {
                        if (ushort.TryParse(regStr, out var reg))
                        {
                            var contains = false;
                            if (regsType == ENCoilType.Input) contains = InputCoils.ContainsKey(reg);
                            if (regsType == ENCoilType.Output) contains = OutputCoils.ContainsKey(reg);
                            if (contains) registers.Add(reg);
                        }
                    }

                    var group = new CoilGroup(name, registers, regsType);
                    Layout.Groups.Add(group);
                }
            });


            // Обработка каталогов
            foreachChildNode("Layout/Catalog/Register", node => { parseCatalog(node, StringToEnum.ParseEnRegisterType, "holding"); });
            foreachChildNode("Layout/Catalog/Coil", node => { parseCatalog(node, StringToEnum.ParseEnCoilType, "output"); });

            foreachChildNode("Calculation/Method", node =>
            {
                // Methods with a blank name or blank body are skipped.
                var methodName = node.GetAttributeString("name", "");
                if (methodName.Trim().Length == 0) return;

                var methodSrc = node.InnerText;
                if (methodSrc.Trim().Length == 0) return;

                var methodType = node.GetAttributeString("type", "common")
                    .ToLower()
                    .Trim()
                    .ParseEnCalculationMethodType();

                // Only CRLF pairs are removed, so lines are joined with no separator ("a\r\nb"
                // becomes "ab"), and lone LF characters remain.
                methodSrc = methodSrc.Replace("\r\n", "").Trim();

                methodName = methodName.Trim();

                CalculationMethods.Add(new CalculationMethod(methodName, methodSrc, methodType));
            });

            // Параметры чтения и записи регистров устройства

            var rootNodeReadWrite = rootNode.SelectSingleNode("ReadWriteSettings");

            // Without a ReadWriteSettings node, ReadWriteParams keeps the values its constructor
            // set.
            if (rootNodeReadWrite != null)
            {
                // Метод чтения: Все регистры, Непрерывно регистры, Один регистр
                var readMode = rootNodeReadWrite.GetString("ReadMode", "All").Trim().ToLower();

                // Таймаут ответа при чтении в мс
                ReadWriteParams.ReadModeMs = rootNodeReadWrite.SelectSingleNode("ReadMode").GetAttributeInt("timeoutMs", 100);

                // Максимальное количество регистров за один запрос
                ReadWriteParams.MaxCountInOneRead = (ushort)rootNodeReadWrite.SelectSingleNode("ReadMode").GetAttributeInt("maxCountInOneRead", 120);

                // Метод записи: Все регистры, одновременно, Один регистр
                var writeMode = rootNodeReadWrite.GetString("WriteMode", "Single").Trim().ToLower();

                // Таймаут ответа при записи в мс
                ReadWriteParams.WriteModeMs = rootNodeReadWrite.SelectSingleNode("WriteMode").GetAttributeInt("timeoutMs", 100);

                // Both modes are parsed from lower-cased, trimmed text, with All and Single as the
                // defaults.
                ReadWriteParams.ReadMode = readMode.ParseEnReadMode();
                ReadWriteParams.WriteMode = writeMode.ParseEnWriteMode();


                // Регистр Записи "Применить" Параметры
                var applyRegister = rootNodeReadWrite.GetInt("ApplyRegister", -1);

                // Регистр Записи "Сохранить" Параметры
                var saveRegister = rootNodeReadWrite.GetInt("SaveRegister", -1);

                ReadWriteParams.ApplyRegister = applyRegister;
                ReadWriteParams.SaveRegister = saveRegister;
            }


            //////////////////////////////// ЛОКАЛЬНЫЕ ФУНКЦИИ /////////////////////////////////

            void foreachChildNode(string nodePath, Action<XmlNode> parseNode)
            {
                // Paths are relative to the Schema root, and a null result from SelectNodes is
                // treated as no nodes.
                var nodes = rootNode.SelectNodes(nodePath);
                if (nodes != null)
                    foreach (XmlNode node in nodes)
                        parseNode(node);
            }
        }

        /// <summary>
        ///Инициализация схемы устройства копированием существующей
        ///</summary>
        ///<param name="source">
        ///Исходная схема, копию которой создают
        ///</param>
        protected DeviceSchema(DeviceSchema source)
        {
            // Codes and maps are copied into fresh collections, but they hold the same Coil and
            // Register instances as source. Groups and catalogs are cloned, and calculation
            // methods are rebuilt from name, source and type.
            Model = source.Model;
            Firmware = source.Firmware;
            ReadWriteParams = new ReadWriteParams(source.ReadWriteParams);

            foreach (var modelCode in source.ModelCodes)
                _modelCodes.Add(modelCode);

            foreach (var modificationCode in source.ModificationCodes)
                _modificationCodes.Add(modificationCode);

            // Plain Add meets no duplicate here because the source keys are already unique.
            foreach (var coil in source.InputCoils)
                _inputCoils.Add(coil.Key, coil.Value);

            foreach (var coil in source.OutputCoils)
                _outputCoils.Add(coil.Key, coil.Value);

            foreach (var register in source.InputRegisters)
                _inputRegisters.Add(register.Key, register.Value);

            foreach (var register in source.HoldingRegisters)
                _holdingRegisters.Add(register.Key, register.Value);


            foreach (var group in source.Layout.Groups)
                Layout.Groups.Add(group.Clone());

            foreach (var catalog in source.Layout.Catalogs)
                Layout.Catalogs.Add(catalog.Clone());

            foreach (var method in source.CalculationMethods)
                CalculationMethods.Add(new CalculationMethod(method.Name, method.Source, method.MethodType));
        }

        /// <summary>
        ///Модель устройства
        ///</summary>
        public string Model { get; }

        /// <summary>
        ///Версия прошивки
        ///</summary>
        public string Firmware { get; }

        /// <summary>
        ///Нужно ли перезагружаться после пакетной записи новых адресов?
        ///</summary>
        public bool IsNeedRestartAfterMassAddrWrite { get; }

        /// <summary>
        ///Код модели устройства
        ///</summary>
        public IReadOnlyCollection<int> ModelCodes => _modelCodes;

        /// <summary>
        ///Код модификации устройства
        ///</summary>
        public IReadOnlyCollection<int> ModificationCodes => _modificationCodes;


        /// <summary>
        ///Список регистров типа coil устройства поддерживающих чтение, с их адресами и форматами данных
        ///</summary>
        public IReadOnlyDictionary<ushort, Coil> InputCoils => _inputCoils;

        /// <summary>
        ///Список регистров типа coil устройства поддерживающих запись, с их адресами и форматами данных
        ///</summary>
        public IReadOnlyDictionary<ushort, Coil> OutputCoils => _outputCoils;

        /// <summary>
        ///Список регистров типа input устройства поддерживающих чтение, с их адресами и форматами данных
        ///</summary>
        public IReadOnlyDictionary<ushort, Register> InputRegisters => _inputRegisters;

        /// <summary>
        ///Список регистров типа holding устройства поддерживающих чтение и запись, с их адресами и форматами данных
        ///</summary>
        public IReadOnlyDictionary<ushort, Register> HoldingRegisters => _holdingRegisters;

        /// <summary>
        /// Выдает все регистры всех типов
        /// </summary>
        public IEnumerable<RegisterBase> GetAllRegisters()
        {
            // Lazy sequence that yields input coils, then output coils, input registers and
            // holding registers.
            foreach (var reg in InputCoils.Values)
                yield return reg;

            foreach (var reg in OutputCoils.Values)
                yield return reg;

            foreach (var reg in InputRegisters.Values)
                yield return reg;

            foreach (var reg in HoldingRegisters.Values)
                yield return reg;
        }


        private static bool ParseConditionalStr(string conditional, ref List<ushort> regs, int regsCnt, ref List<uint> vals)
        {
            // Parses text like "r10+=1,2". The number between 'r' and '+' is the first register,
            // and regsCnt consecutive addresses are added from it; the values after '=' are split
            // on commas. With regsCnt 2 this gives regs [10,11] and vals [1,2].
            var pos = conditional.IndexOf('=');

            if (pos != -1)
            {
                try
                {
                    var conditionalRegs = conditional.Substring(0, pos);

                    var startpos = conditionalRegs.IndexOf('r');
                    var endpos = conditionalRegs.IndexOf('+');
                    // A missing '+' makes endpos -1, so the text is rejected.
                    if (startpos >= endpos) return false;

                    var start = int.Parse(conditionalRegs.Substring(startpos + 1, endpos - startpos - 1));

                    for (var i = start; i < start + regsCnt; i++)
                        regs.Add((ushort)i);


                    var conditionalValues = conditional.Substring(pos + 1).Split(',');

                    foreach (var conditionalValue in conditionalValues)
                        if (uint.TryParse(conditionalValue, out var val))
                            vals.Add(val);
                }
                catch
                {
                    // A parse exception returns false, but addresses already added stay in regs.
                    return false;
                }
            }

            // Text without '=' returns true and leaves both lists untouched.
            return true;
        }


        /// <summary>
        ///Создает копию объекта схемы
        ///</summary>
        /// <param name="source">Исходный объект</param>
        ///<returns>
        ///Копия схемы
        ///</returns>
        public static DeviceSchema Copy(DeviceSchema source)
        {
            return new DeviceSchema(source);
        }

        public ushort GetMinCoilAddress(ENCoilType type)
        {
            // The search starts from the maximum, so an empty map gives 0 for both minimum and
            // maximum.
            var minAdr = GetMaxCoilAddress(type);

            foreach (var reg in GetRegisters(type))
                if (reg.Key < minAdr)
                    minAdr = reg.Key;

            return minAdr;
        }

        public ushort GetMaxCoilAddress(ENCoilType type)
        {
            ushort maxAdr = 0;

            foreach (var reg in GetRegisters(type))
                if (reg.Key > maxAdr)
                    maxAdr = reg.Key;

            return maxAdr;
        }

        /// <summary>
        /// Вернет максимальный адрес регистра
        /// </summary>
        public ushort GetMaxRegisterAddress(ENRegisterType type)
        {
            ushort maxAdr = 0;
            // Write-only registers are ignored. With holding keys 5, 9 and 12, where 12 is
            // write-only, the maximum is 9 and GetMinRegisterAddress returns 5; if every register
            // is write-only, both return 0.
            foreach (var reg in GetRegisters(type))
                if (reg.Key > maxAdr && reg.Value.IsWriteOnly == false)
                    maxAdr = reg.Key;

            return maxAdr;
        }

        /// <summary>
        /// Вернет минимальный адрес регистра
        /// </summary>
        public ushort GetMinRegisterAddress(ENRegisterType type)
        {
            var minAdr = GetMaxRegisterAddress(type);

            foreach (var reg in GetRegisters(type))
                if (reg.Key < minAdr && reg.Value.IsWriteOnly == false)
                    minAdr = reg.Key;

            return minAdr;
        }


        /// <summary>
        ///Проверяет является ли данная схема схемой того же устройства
        ///</summary>
        ///<param name="schema">
        ///Схема с которой сравниваем
        ///</param>
        public bool IsSameModelSchema(DeviceSchema schema)
        {
            // Codes are checked one way only: each code of this schema must appear in the other.
            // So {1} against {1,2} matches, but {1,2} against {1} does not.
            if (Model != schema.Model)
                return false;

            foreach (var modelCode in ModelCodes)
                if (schema.ModelCodes.Contains(modelCode) == false)
                    return false;

            foreach (var modificationCode in ModificationCodes)
                if (schema.ModificationCodes.Contains(modificationCode) == false)
                    return false;

            return true;
        }

        public RegisterBase GetRegister(ushort adr, Enum registerType)
        {
            // The dictionary indexer throws KeyNotFoundException for an address that is not
            // defined, and any other enum type falls through to ArgumentOutOfRangeException.
            if (registerType is ENRegisterType type) return GetRegisters(type)[adr];
            if (registerType is ENCoilType coilType) return GetRegisters(coilType)[adr];

            throw new ArgumentOutOfRangeException(nameof(registerType), registerType, null);
        }

        public IReadOnlyDictionary<ushort, Coil> GetRegisters(ENCoilType registerType)
        {
            switch (registerType)
            {
                case ENCoilType.Input:
                    return InputCoils;
                case ENCoilType.Output:
                    return OutputCoils;
                default:
                    throw new ArgumentOutOfRangeException(nameof(registerType), registerType, null);
            }
        }

        public IReadOnlyDictionary<ushort, Register> GetRegisters(ENRegisterType registerType)
        {
            switch (registerType)
            {
                case ENRegisterType.Input:
                    return InputRegisters;
                case ENRegisterType.Holding:
                    return HoldingRegisters;
                default:
                    throw new ArgumentOutOfRangeException(nameof(registerType), registerType, null);
            }
        }

        internal static bool tryGetDefaultRegisterProperties(XmlNode node, out int address, out string description, out string name)
        {
            // A missing adr defaults to -1, and together with the range check this rejects nodes
            // whose address does not fit a ushort.
            address = node.GetAttributeInt("adr", -1);
            name = node.GetAttributeString("name", string.Empty);
            description = node.GetAttributeString("description", string.Empty);

            return address >= 0 && address <= 65535;
        }

        private void parseCatalog<TRegisterType>(
            XmlNode node,
            Func<string, TRegisterType> defineRegisterType,
            string defaultType) where TRegisterType : Enum
        {
            var adrsStr = node.GetAttributeString("adrs", "").Split(',');
            var addresses = new List<ushort>();

            // Addresses are comma-separated, with pieces that are not ushort skipped; an empty
            // result drops the whole catalog before its sets are read.
            foreach (var adrStr in adrsStr)
                if (ushort.TryParse(adrStr, out var adr))
                    addresses.Add(adr);

            var description = node.GetAttributeString("description", "");

            if (addresses.Count == 0) return;
            var registerTypeStr = node.GetAttributeString("type", defaultType);
            var registerType = defineRegisterType(registerTypeStr);
            var sets = new List<Set>();

            foreach (XmlNode setNode in node.SelectNodes("Set"))
            {
                var conditional = new List<ushort>();
                var conditionalCount = new List<uint>();
                // acts supplies the conditional registers and values, with the catalog's address
                // count as the run length; the result of the parse is not checked here.
                ParseConditionalStr(setNode.GetAttributeString("acts", ""), ref conditional, addresses.Count, ref conditionalCount);

                var options = new List<Option>();
                foreach (XmlNode optionNode in setNode.SelectNodes("Option"))
                {
                    // Options whose val is -1 or whose text is empty are skipped.
                    var optionVal = optionNode.GetAttributeInt("val", -1);
                    var optionText = optionNode.GetAttributeString("text", "");
                    if (optionVal != -1 && optionText.Length != 0) options.Add(new Option((ushort)optionVal, optionText));
                }

                var set = new Set(options, conditional, conditionalCount);
                sets.Add(set);
            }

            var catalog = new Catalog(description, addresses, sets, registerType);
            Layout.Catalogs.Add(catalog);
        }
    }
}
