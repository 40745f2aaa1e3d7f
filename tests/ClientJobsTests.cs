// Работа клиента 004 от начала до конца: Device и DeviceSchema из 003 с HttpCommandSender самого клиента против ядра сервера
// (ServerFixture) и заглушки устройства. Ссылка на проект клиента кладёт его data (settings.xml, Schemas/) в рабочий каталог
// тестов, как в build/Client. Конструкторы ClientManager, Schemas и ConfigProject (и ConfigProject.CreateDevices) зовут
// MessageBox, а WPF под Mono нет: их объекты создаются без конструктора, с полями, что он бы заполнил; методы — клиента.
// Окна WPF здесь не запустить: проверяются вызовы проекта, которыми идут их работы.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using WinConfiguratorWPF;
using Xunit;
using static ConfiguratorTypes.Connections.ENConnectorType;
using static ConfiguratorTypes.Devices.Schemas.ENRegisterType;

namespace ConfiguratorTests
{
    /// <summary>
    /// The Server collection gives every test one shared ServerFixture and runs the tests one at a
    /// time, which the address, lock and connector changes below rely on.
    /// </summary>
    [Collection("Server")]
    public class ClientJobsTests
    {
        readonly ServerFixture F;
        readonly ClientManager Cm;

        public ClientJobsTests(ServerFixture f)
        {
            F = f;
            var client = typeof(ClientManager).Assembly;
            // Settings is reached by name and its Instance read through reflection; the assertion
            // shows that the settings.xml in the working directory points the client at the
            // fixture's server.
            var settings = client.GetType("WinConfiguratorWPF.Settings").GetProperty("Instance").GetValue(null);
            Assert.Equal(ServerFixture.Url, settings.GetType().GetProperty("ServerUrl").GetValue(settings));
            var schema = Sample.Schema();
            // Only the three fields this client needs are set: a command sender made through its
            // non-public constructor, a Schemas holding just the sample schema keyed by model plus
            // firmware, and an empty Devices list.
            Cm = Bare<ClientManager>("<CommandSender>k__BackingField", Activator.CreateInstance(client.GetType("WinConfiguratorWPF.Protocol.HttpCommandSender"), true),
                "<Schemas>k__BackingField", Bare<Schemas>("_schemasByModel", new Dictionary<string, DeviceSchema> { [schema.Model + schema.Firmware] = schema }),
                "<Devices>k__BackingField", new Devices());
        }

        /// <summary> Объект клиента без конструктора; поля парами имя, значение </summary>
        static T Bare<T>(params object[] fields)
        {
            // GetUninitializedObject runs neither the constructor nor field initializers, so every
            // field not named in the pairs keeps its default value.
            var o = FormatterServices.GetUninitializedObject(typeof(T));
            // Arguments alternate name and value, and each name must be a non-public instance
            // field found on T.
            for (int i = 0; i < fields.Length; i += 2)
                typeof(T).GetField((string)fields[i], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, fields[i + 1]);
            return (T)o;
        }

        /// <summary>
        /// Every test device sits at address 1 with the RX100 schema and the fixture's connector
        /// parameters for kind t.
        /// </summary>
        Device Dev(ENConnectorType t) => new Device(Cm.Schemas.GetSchema("RX100"), 1, Cm.CommandSender, "RX100", F.Params(t));

        /// <summary> Как ReconnectToDev выбирает поиск схемы по виду соединения </summary>
        DeviceSchema Find(byte adr, ConnectorParams p) => p is ConnectorParamsSerialPort s ? Cm.FindDeviceSchema(adr, s) : Cm.FindDeviceSchema(adr, (ConnectorTcpClient)p);

        /// <summary> «Прочитать всё» главного окна </summary>
        Device Read(ENConnectorType t)
        {
            var dev = Dev(t);
            // Connecting must succeed before the read; ReadAllRegisterData fills OnlineConfig, and
            // OnlineConfigToUIConfig copies it into UiConfig, which the callers inspect.
            Assert.True(Cm.ConnectToDevice(dev));
            dev.ReadAllRegisterData();
            dev.OnlineConfigToUIConfig();
            return dev;
        }

        /// <summary>
        /// Values come in the order the schema's register map yields its addresses, so expected
        /// arrays follow that order.
        /// </summary>
        static uint[] Regs(Device d, DeviceConfig c, ENRegisterType type) => d.Schema.GetRegisters(type).Keys.Select(a => c.GetRegisterValue(type, a)).ToArray();
        static bool[] Coils(Device d, DeviceConfig c, ENCoilType type) => d.Schema.GetRegisters(type).Keys.Select(a => c.GetRegisterValue(type, a)).ToArray();

        /// <summary>
        /// All from ServerCoreTests supplies the connector kinds, so each theory here runs once per
        /// kind; Assert.Same requires the probe to return the very schema object held in Schemas.
        /// </summary>
        [Theory, MemberData(nameof(ServerCoreTests.All), MemberType = typeof(ServerCoreTests))]
        public void ProbeMatchesSampleSchema(ENConnectorType t) => Assert.Same(Cm.Schemas.GetSchema("RX100"), Find(1, F.Params(t)));

        [Theory, MemberData(nameof(ServerCoreTests.All), MemberType = typeof(ServerCoreTests))]
        public void ReadAllShowsDeviceTables(ENConnectorType t)
        {
            var dev = Read(t);
            var c = dev.UiConfig;
            // Значения заглушки из ServerFixture; уставку (1), задержку (3) и реле 2 пишут другие тесты
            Assert.Equal(new uint[] { 2, 1000 }, new ushort[] { 0, 2 }.Select(a => c.GetRegisterValue(Holding, a)));
            // Raw 65526 is -10 as a signed 16-bit word; the last assertion shows the first input
            // register printed as -1,0.
            Assert.Equal(new uint[] { 65526, 0, 0 }, Regs(dev, c, Input));
            // Выходные катушки — таблица катушек (функция 1, пишут в неё 5/15), входные — дискретные входы (функция 2)
            Assert.True(c.GetRegisterValue(ENCoilType.Output, 0));
            Assert.Equal(new[] { false, true }, Coils(dev, c, ENCoilType.Input));
            Assert.Equal("-1,0", c.PrintRegisterValue(dev.Schema.InputRegisters[0]));
        }

        [Theory, MemberData(nameof(ServerCoreTests.All), MemberType = typeof(ServerCoreTests))]
        public void WriteAllReadsBack(ENConnectorType t)
        {
            var dev = Read(t);
            var c = dev.UiConfig;
            // The connector kind's number makes each run write its own values, so a value left by
            // another kind's run cannot pass the check.
            int n = (int)t;
            // The relay is set to the opposite of what the device holds, so the write shows in the
            // read-back whatever its starting state.
            bool relay = !c.GetRegisterValue(ENCoilType.Output, 1);
            // Formatted -1.5 - n comes back as raw (ushort)(-15 - 10n): for n = 0, -1.5 becomes
            // -15, stored as 65521.
            c.SetRegisterFormattedValue(Holding, 1, -1.5 - n);
            c.SetRegisterFormattedValue(Holding, 3, 100 + n);
            c.SetCoilVal(ENCoilType.Output, 1, relay);
            dev.WriteAllRegisterData();
            dev.WriteAllCoilData();
            // Only registers are read back here, and the coil assertion shows that this read also
            // refreshes the output coils in OnlineConfig.
            dev.ReadAllRegisterData();
            Assert.Equal(new uint[] { (ushort)(-15 - 10 * n), (uint)(100 + n) }, new ushort[] { 1, 3 }.Select(a => dev.OnlineConfig.GetRegisterValue(Holding, a)));
            Assert.Equal(relay, dev.OnlineConfig.GetRegisterValue(ENCoilType.Output, 1));
        }

        /// <summary> Как SetAdrWindow: порт открыт на адресе 0 (по TCP — заданы параметры), код модели — первый из схемы </summary>
        bool Move(ConnectorParams p, ushort adr)
        {
            // On a serial port the client connects at address 0; over TCP only the connector
            // parameters are sent, and the address write then targets the device by its serial
            // number.
            if (p is ConnectorParamsSerialPort s) Cm.ConnectToDevice(0, s);
            else Cm.CommandSender.SendSetConnectorParams(p);
            return Cm.CommandSender.SendWriteDeviceAddress(ServerFixture.Serial, adr, p.GetConnectionType(), (ushort)Cm.Schemas.GetSchema("RX100").ModelCodes.First());
        }

        [Theory, MemberData(nameof(ServerCoreTests.All), MemberType = typeof(ServerCoreTests))]
        public void AddressChangedBySerialIsFoundThere(ENConnectorType t)
        {
            var p = F.Params(t);
            try
            {
                Assert.True(Move(p, 7));
                Assert.Equal("RX100", Find(7, p)?.Model);
                Assert.Null(Find(1, p));
            }
            finally
            {
                // Moving back to 1 in finally keeps address 1 for the other tests of the
                // collection even when an assertion fails; the check after it confirms the
                // restore.
                Move(p, 1);
            }
            Assert.NotNull(Find(1, p));
        }

        /// <summary> Блокировка от другого клиента (127.0.0.2) берётся, то есть свободна; сразу снимается </summary>
        static bool LockIsFree()
        {
            var free = ServerFixture.Post(ServerFixture.Cmd("lock", SerialPort), "127.0.0.2").IsSuccess;
            ServerFixture.Post(ServerFixture.Cmd("unlock", SerialPort), "127.0.0.2");
            return free;
        }

        [Fact]
        public void FailedReadAndWriteReleaseServerLock()
        {
            // Устройства 2 нет: чтение и запись бросают, взяв блокировку сервера
            var dev = new Device(Cm.Schemas.GetSchema("RX100"), 2, Cm.CommandSender, "RX100", F.Params(TCP));
            // The connector parameters are set to TCP first so that the device calls go out over
            // that connection.
            Assert.True(Cm.CommandSender.SendSetConnectorParams(F.Params(TCP)));
            try
            {
                Assert.ThrowsAny<Exception>(() => dev.ReadAllRegisterData());
                // Checking the lock after each failure shows that a throwing read or write still
                // releases the server lock.
                Assert.True(LockIsFree());
                Assert.ThrowsAny<Exception>(() => dev.WriteAllRegisterData());
                Assert.True(LockIsFree());
            }
            finally
            {
                // SendUnlock in finally releases any lock this client still holds if an assertion
                // fails.
                Cm.CommandSender.SendUnlock();
            }
        }

        [Fact]
        public void WriteOfMoreThan120RegistersIsRefusedUnsent()
        {
            Assert.True(Cm.ConnectToDevice(Dev(TCP)));
            // 121 values, one over the limit, make the write return false, and address 500 still
            // reading 0 shows that none of them was stored.
            Assert.False(Cm.CommandSender.SendWriteHoldingRegisters(1, 500, Enumerable.Repeat((ushort)7, 121).ToArray(), null, TCP));
            Assert.Equal(new ushort[] { 0 }, Cm.CommandSender.SendReadHoldingRegisters(1, 500, 1, null, TCP));
        }

        [Fact]
        public void ConnectorParamsComeBackOfTheirKind()
        {
            Assert.True(Cm.CommandSender.SendSetConnectorParams(F.Params(OverTcp)));
            // Each kind of parameters set on the server comes back as its own type: TCP client
            // parameters equal to those sent, serial parameters with the same port name.
            Assert.True(F.Params(OverTcp).IsEqual(Assert.IsType<ConnectorTcpClient>(Cm.CommandSender.SendGetConnectorParams())));
            Assert.True(Cm.CommandSender.SendSetConnectorParams(F.Params(SerialPort)));
            Assert.Equal(F.Port, Assert.IsType<ConnectorParamsSerialPort>(Cm.CommandSender.SendGetConnectorParams()).PortName);
        }

        /// <summary> Первый запуск клиента без settings.xml или с испорченным: настройки по умолчанию. Каталог меняется
        /// в коллекции Server, пока другие её тесты не идут </summary>
        [Fact]
        public void ClientSettingsWithoutReadableFileKeepDefaults()
        {
            var type = typeof(ClientManager).Assembly.GetType("WinConfiguratorWPF.Settings");
            var cwd = Environment.CurrentDirectory;
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // The working directory is process-wide, so finally restores it and removes the
                // temporary directory.
                Environment.CurrentDirectory = dir;
                // The first pass has no settings.xml at all; the second has a truncated file that
                // does not parse as XML. In both, a fresh Settings built through its non-public
                // constructor keeps the default URL.
                foreach (var content in new[] { null, "<Root><ServerURL>" })
                {
                    if (content != null) File.WriteAllText("settings.xml", content);
                    Assert.Equal("http://localhost:8084/", type.GetProperty("ServerUrl").GetValue(Activator.CreateInstance(type, true)));
                }
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ProjectSavesAndLoadsDevices()
        {
            var file = Path.GetTempFileName();
            try
            {
                // Как поиск по IP: параметры из ответа findParams, где EndPoint не передаётся
                var found = (ConnectorTcpClient)Cm.CommandSender.SendFindParams(1, 1, TCP, ipAdr: "127.0.0.1", ipPort: F.TcpPort).Values.Single();
                // The three devices use serial, OverTcp and the searched TCP parameters, so each
                // kind of connector goes through saving.
                var devs = new[] { Dev(SerialPort), Dev(OverTcp), new Device(Cm.Schemas.GetSchema("RX100"), 1, Cm.CommandSender, "RX100", found) };
                for (int i = 0; i < devs.Length; i++)
                {
                    devs[i].Name = "Котёл " + i;
                    // Each device gets its own name and its own holding register 3 value (42, 43
                    // and 44), so the loaded descriptors can be matched in order.
                    devs[i].UiConfig.SetRegisterFormattedValue(Holding, 3, 42 + i);
                    Cm.ReconnectToDev(devs[i]);
                    Cm.Devices.AddDevice(devs[i]);
                }
                // The project gets only the client manager and an empty descriptor list, yet the
                // saved file holds the devices added to Cm.Devices.
                var project = Bare<ConfigProject>("_clientManager", Cm, "_deviceDescriptors", new List<DeviceProjDescriptor>());
                project.Name = "Проект";
                project.SaveToFile(file);
                // Описатели читаются, как их читает LoadFromFile
                var doc = new XmlDocument();
                doc.Load(file);
                Assert.Equal("Проект", doc.SelectSingleNode("Root/Name").InnerText);
                var loaded = doc.SelectNodes("Root/Devices/DeviceDescriptor").Cast<XmlNode>().Select(n =>
                {
                    var d = new DeviceProjDescriptor();
                    Assert.True(d.DeserializeFromXml(n));
                    return d;
                }).ToList();
                // Each descriptor keeps the name, address, schema name, the connect flag and the
                // device's whole UiConfig XML as text.
                Assert.Equal(devs.Select(d => $"{d.Name} 1 RX100 True {d.UiConfig.SaveConfig().OuterXml}"),
                    loaded.Select(d => $"{d.Name} {d.Adr} {d.SchemaName} {d.IsCanConnect} {d.UiConfigContent}"));
                // Zip pairs descriptors with devices in order; each descriptor holds either TCP or
                // serial parameters, and whichever is set must equal the device's.
                Assert.All(loaded.Zip(devs, (d, dev) => (d.ConnectorTcp ?? (ConnectorParams)d.PortSettings).IsEqual(dev.ConnectorParams)), Assert.True);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DeviceConfigFileLoadsIntoDeviceOfItsSchema()
        {
            var file = Path.GetTempFileName();
            try
            {
                var dev = Dev(TCP);
                dev.UiConfig.SetRegisterFormattedValue(Holding, 1, -2.5);
                dev.UiConfig.SetCoilVal(ENCoilType.Output, 1, true);
                dev.ExecBeforeSaveConfig();
                dev.UiConfig.SaveConfigToFile(file);
                // The schema is found from the saved file alone, and it is the same object as the
                // sample's.
                Assert.Same(Cm.Schemas.GetSchema("RX100"), Cm.FindDeviceSchemaByConfig(file));
                var other = Dev(SerialPort);
                other.UiConfig.LoadConfigFromFile(file);
                // Loading into a second device reproduces the saved configuration exactly,
                // compared as XML text.
                Assert.Equal(dev.UiConfig.SaveConfig().OuterXml, other.UiConfig.SaveConfig().OuterXml);
                // Файл другой модели: схемы для него нет, и устройство его не берёт
                File.WriteAllText(file, File.ReadAllText(file).Replace("<Model>RX100<", "<Model>RX200<"));
                Assert.Null(Cm.FindDeviceSchemaByConfig(file));
                Assert.Throws<ArgumentException>(() => other.UiConfig.LoadConfigFromFile(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DebugScriptRunsSchemaMethodsOnDevice()
        {
            var dev = Read(TCP);
            Cm.ReconnectToDev(dev);
            // Как DebugWindow: Calculation над UiConfig, сперва методы onload, затем текст скрипта
            var methods = dev.Schema.CalculationMethods.ToList();
            var calc = new Calculation(dev, dev.UiConfig, methods, false);
            // OnLoad methods run in list order, each called by name through execUserMethod, before
            // any script text.
            foreach (var m in methods.Where(m => m.MethodType == ENCalculationMethodType.OnLoad))
                calc.Execute($"ch.execUserMethod('{m.Name}')");
            // minSetpoint reads back as -50 after the OnLoad methods have run.
            Assert.Equal(-50, calc.Execute("ch.getVar('minSetpoint')"));
            // Entry 0 of the limits method equals the formatted value of holding register 1.
            Assert.Equal(dev.UiConfig.GetRegisterFormattedValue(Holding, 1), calc.Execute("ch.um('limits')[0]"));
            // writeValToDev returns true once holding register 3 is written, and readValFromDev
            // with 'h' reads it back from the device as the raw uint 321.
            Assert.Equal(true, calc.Execute("ch.writeValToDev(3, 321)"));
            Assert.Equal(321u, calc.Execute("ch.readValFromDev(3, 'h')"));
        }
    }
}
