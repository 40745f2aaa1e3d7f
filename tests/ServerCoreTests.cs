// Тесты ядра сервера 001: Manager.Instance слушает localhost, как в программе; устройство — заглушка stubs/ModbusDevice
// (Modbus TCP и RTU через TCP на 127.0.0.1, RTU через пару pty socat). Команды идут POST-ом, как их шлёт CommandSender клиента.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Configurator;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Protocol;
using Xunit;
using static ConfiguratorTypes.Connections.ENConnectorType;

namespace ConfiguratorTests
{
    /// <summary> Manager.Instance — одиночка: все тесты, которым нужен сервер, входят в эту коллекцию </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary> Сервер и одно устройство-заглушка (адрес 1, серийный 12345, модель 100, модификация 1) на трёх транспортах </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Model and Modification are the values that readModel and readModification must return
        /// from the stub.
        /// </summary>
        public const ushort Serial = 12345, Model = 100, Modification = 1;
        /// <summary>
        /// Url is static so that the static Post and Send helpers can reach the server without a
        /// fixture instance; the constructor fills it from Settings.
        /// </summary>
        public static string Url;
        /// <summary> Каталог решения: программы собраны в его build/ </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Port is the pty link the server opens as its serial port, and Line is the other end,
        /// which the stub device serves.
        /// </summary>
        public readonly string Port, Line;
        /// <summary>
        /// Each fixture picks free loopback ports for the stub's Modbus TCP and RTU-over-TCP
        /// listeners.
        /// </summary>
        public readonly int TcpPort = FreePort(), RtuPort = FreePort();
        /// <summary>
        /// Every process started here goes into this list so that Dispose can kill it.
        /// </summary>
        readonly List<Process> _procs = new List<Process>();

        public ServerFixture()
        {
            // The port in Url is polled up to 120 times at one-second intervals, about two
            // minutes. Manager.Instance is touched only after that, since touching it is what
            // starts listening.
            Url = Settings.Instance.ServerUrl;
            // Занятый порт сервер встречает Environment.Exit(1): ждём, пока другой запущенный сервер его освободит
            for (int i = 0; i < 120 && IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == new Uri(Url).Port); i++) Thread.Sleep(1000);
            // The first access creates the singleton server. The collection fixture makes all
            // server tests share it.
            Assert.NotNull(Manager.Instance);
            // The search starts at ttyUSB40 and takes the first unused name; for example, if
            // ttyUSB40 exists, it tries ttyUSB41. Keeping the link under /dev is what lets
            // getPortList be expected to list it.
            int n = 40;
            while (File.Exists("/dev/ttyUSB" + n)) n++;
            Port = "/dev/ttyUSB" + n;
            Line = "/tmp/modbus-device-tty" + n;
            // socat joins two raw ptys with echo off, so bytes pass unchanged between Port and
            // Line.
            Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Line}");
            // Waits up to 400 × 50 ms = 20 s for both links to appear.
            for (int i = 0; i < 400 && !(File.Exists(Port) && File.Exists(Line)); i++) Thread.Sleep(50);
            Assert.True(File.Exists(Port) && File.Exists(Line), "socat не создал " + Port + " и " + Line);
            // Pointing --serial-path at Line means the server, talking on Port, reaches the stub
            // through the pty pair. The other options preload registers and coils.
            var dev = Start("mono", $"{Root}/build/Device/ModbusDevice.exe --tcp-port {TcpPort} --rtu-tcp-port {RtuPort} --serial-path {Line}"
                + " --input 5=1234 --input 6=4321 --discrete 3=1 --coil 9=1 --holding 1=235 --holding 2=1000 --input 0=65526 --coil 0=1 --discrete 1=1 --holding 0=2");
            // Заглушка не запустилась: её stderr — в сообщении
            var ready = dev.StandardOutput.ReadLine();
            // ReadLine returns null if the stub exits before printing; stderr then becomes the
            // failure message.
            Assert.True(ready == "ready", ready ?? dev.StandardError.ReadToEnd());
        }

        Process Start(string file, string args)
        {
            // Output is redirected so the constructor can read the stub's ready line and, on
            // failure, its stderr.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _procs.Add(p);
            return p;
        }

        /// <summary>
        /// Walks up the parent directories until it finds Configurator.sln. At the filesystem root,
        /// GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Configurator.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once, so the port
            // is only known to be free at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Killing the processes removes socat but not its links, so they are deleted
            // explicitly afterwards.
            foreach (var p in _procs) p.Kill();
            // socat убит и ссылки на pty не убрал
            File.Delete(Port);
            File.Delete(Line);
        }

        /// <summary> Параметры подключения к заглушке на транспорте t </summary>
        public ConnectorParams Params(ENConnectorType t) => t == SerialPort
            ? new ConnectorParamsSerialPort { PortName = Port, BaudRate = ENBaudRate.BS_9600 }
            : (ConnectorParams)new ConnectorTcpClient(new IPEndPoint(IPAddress.Loopback, t == TCP ? TcpPort : RtuPort), t == TCP) { TimeOutModbus = 1000 };

        /// <summary> Как HttpCommandSender клиента: XML команды в UTF-8 POST-ом на адрес сервера (url или Url); from — другой адрес клиента </summary>
        public static CommandResult Post(Command cmd, string from = null, int timeout = 30000, string url = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(from == null ? url ?? Url : Url.Replace("localhost", "127.0.0.1"));
            if (from != null)
            {
                req.Host = new Uri(Url).Authority;
                req.ServicePoint.BindIPEndPointDelegate = (s, r, n) => new IPEndPoint(IPAddress.Parse(from), 0);
            }
            req.Method = "POST";
            // ContentLength is taken from the UTF-8 byte count, not the string length, so
            // non-ASCII text in the command is counted correctly.
            var body = Encoding.UTF8.GetBytes(XMLSerializer.Serialize(cmd));
            req.ContentType = "text/xml; charset=utf-8";
            req.ContentLength = body.Length;
            req.Timeout = timeout;
            // The body is written and its stream closed before GetResponse sends the request.
            // GetResponse throws WebException on an error status or when there is no answer within
            // Timeout.
            using (var st = req.GetRequestStream()) st.Write(body, 0, body.Length);
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
                return XMLSerializer.Deserialize<CommandResult>(sr.ReadToEnd());
        }

        /// <summary> Команда с аргументами парами имя, значение </summary>
        public static Command Cmd(string name, ENConnectorType type, params object[] args)
        {
            // Arguments come in name, value pairs; for example, Cmd("connect", t, "adr", 1) adds
            // adr = "1", and a bool becomes "True". An odd argument count throws
            // IndexOutOfRangeException.
            var cmd = Commands.CreateCommand(name, type);
            for (int i = 0; i < args.Length; i += 2) cmd.Arguments.Add((string)args[i], args[i + 1].ToString());
            return cmd;
        }

        public static CommandResult Send(string name, ENConnectorType type, params object[] args) => Post(Cmd(name, type, args));
    }

    [Collection("Server")]
    public class ServerCoreTests
    {
        readonly ServerFixture F;
        /// <summary>
        /// xUnit injects the single fixture shared by the "Server" collection.
        /// </summary>
        public ServerCoreTests(ServerFixture f) { F = f; }

        /// <summary>
        /// Each theory runs once for each transport: serial through the pty, Modbus TCP, and RTU
        /// over TCP. Params maps TCP to TcpPort and every other TCP kind to RtuPort.
        /// </summary>
        public static TheoryData<ENConnectorType> All = new TheoryData<ENConnectorType> { SerialPort, TCP, OverTcp };

        static CommandResult Send(string name, ENConnectorType type, params object[] args) => ServerFixture.Send(name, type, args);

        /// <summary>
        /// A reply's "data" argument holds a serialized DataWrapper; the same wrapper type is used
        /// by Vals for the "vals" argument of write commands.
        /// </summary>
        static T[] Data<T>(CommandResult r) where T : struct => XMLSerializer.Deserialize<DataWrapper<T>>(r.Arguments.getStringVal("data", "")).data;

        /// <summary>
        /// Reads always go to device address 1, the stub's address.
        /// </summary>
        static T[] Read<T>(string name, ENConnectorType t, int adr, int count) where T : struct =>
            Data<T>(Send(name, t, "devAdr", 1, "startAdr", adr, "count", count));

        /// <summary> Запись выполнена: команда принята и флаг в data — true (так проверяет клиент) </summary>
        static bool Written(CommandResult r) => r.IsSuccess && Data<bool>(r).SequenceEqual(new[] { true });

        static string Vals<T>(params T[] v) where T : struct => XMLSerializer.Serialize(new DataWrapper<T>(v));

        void SetParams(ENConnectorType t)
        {
            var p = F.Params(t);
            var cmd = Commands.CreateCommand("setConnectorParams", p.GetConnectionType());
            // Serial and TCP client parameters are serialized as their concrete types so that the
            // server can read them back.
            cmd.Arguments.Add("param", p is ConnectorParamsSerialPort s ? XMLSerializer.Serialize(s) : XMLSerializer.Serialize((ConnectorTcpClient)p));
            Assert.True(ServerFixture.Post(cmd).IsSuccess);
        }

        void Use(ENConnectorType t)
        {
            SetParams(t);
            // Connecting to address 1 has to succeed; ConnectReadModelAndDisconnect relies on
            // address 5 failing because the stub answers only at address 1.
            Assert.True(Send("connect", t, "adr", 1).IsSuccess);
        }

        [Theory, MemberData(nameof(All))]
        public void ConnectorParamsRoundTrip(ENConnectorType t)
        {
            SetParams(t);
            // The query is sent with the SerialPort type whatever t is, and the reply's "type"
            // argument reports the connector that was last set.
            var r = Send("getConnectorParams", SerialPort);
            Assert.True(r.IsSuccess);
            Assert.Equal(t.ToString(), r.Arguments["type"]);
            if (t == SerialPort)
                Assert.True(F.Params(t).IsEqual(XMLSerializer.Deserialize<ConnectorParamsSerialPort>(r.Arguments["param"])));
            else
            {
                var p = XMLSerializer.Deserialize<ConnectorTcpClient>(r.Arguments["param"]);
                Assert.True(F.Params(t).IsEqual(p));
                // The Modbus timeout of 1000 from Params is also checked directly after the round
                // trip.
                Assert.Equal(1000, p.TimeOutModbus);
            }
        }

        [Theory, MemberData(nameof(All))]
        public void ConnectReadModelAndDisconnect(ENConnectorType t)
        {
            Use(t);
            Assert.False(Send("connect", t, "adr", 5).IsSuccess);
            Assert.Equal(new[] { ServerFixture.Model }, Data<ushort>(Send("readModel", t, "devAdr", 1, "timeOut", 500)));
            Assert.Equal(new[] { ServerFixture.Modification }, Data<ushort>(Send("readModification", t, "devAdr", 1, "timeOut", 500)));
            // Ответ-исключение устройства (адрес за концом таблицы) — ошибка команды
            Assert.Equal("Command result is not valid", Send("readHoldingRegisters", t, "devAdr", 1, "startAdr", 65535, "count", 2).CommandError.Message);
            Assert.True(Send("disconnect", t).IsSuccess);
            // Отключение закрывает последовательный порт; TCP-виды соединения не держат, и чтение идёт дальше
            Assert.Equal(t != SerialPort, Send("readHoldingRegisters", t, "devAdr", 1, "startAdr", 1, "count", 1).IsSuccess);
        }

        [Theory, MemberData(nameof(All))]
        public void WritesReadBack(ENConnectorType t)
        {
            Use(t);
            // Address and value depend on the connector's enum value, so each run writes its own
            // registers; for (int)t = 2, a = 120 and v = 1002.
            int a = 100 + 10 * (int)t, v = 1000 + (int)t;
            Assert.True(Written(Send("writeHoldingRegister", t, "devAdr", 1, "adr", a, "val", v, "isAlwaysValid", false)));
            Assert.True(Written(Send("writeHoldingRegisters", t, "devAdr", 1, "startAdr", a + 1, "vals", Vals((ushort)(v + 1), (ushort)(v + 2)))));
            Assert.Equal(new[] { v, v + 1, v + 2 }, Read<ushort>("readHoldingRegisters", t, a, 3).Select(x => (int)x));
            Assert.True(Written(Send("writeCoil", t, "devAdr", 1, "adr", a, "val", true, "isAlwaysValid", false)));
            Assert.True(Written(Send("writeCoils", t, "devAdr", 1, "startAdr", a + 1, "vals", Vals(false, true))));
            // Expected coils: a true from writeCoil, then false and true at a+1 and a+2 from
            // writeCoils.
            Assert.Equal(new[] { true, false, true }, Read<bool>("readCoils", t, a, 3));
            // Запись, отвергнутая устройством, не выполнена; без ответа (нет устройства 2) выполнена только с isAlwaysValid
            Assert.False(Written(Send("writeHoldingRegisters", t, "devAdr", 1, "startAdr", 65535, "vals", Vals<ushort>(1, 2))));
            // There is no device 2, so the write gets no answer and counts as not written unless
            // isAlwaysValid is set.
            Assert.False(Written(Send("writeHoldingRegister", t, "devAdr", 2, "adr", a, "val", v, "isAlwaysValid", false)));
            Assert.True(Written(Send("writeHoldingRegister", t, "devAdr", 2, "adr", a, "val", v, "isAlwaysValid", true)));
        }

        [Theory, MemberData(nameof(All))]
        public void FindParamsFindsDevice(ENConnectorType t)
        {
            // The result is ignored; disconnecting only makes sure the search starts without an
            // open connection.
            Send("disconnect", t);
            var port = t == TCP ? F.TcpPort : F.RtuPort;
            // Addresses 1 to 2 are searched at 9600 baud only. TCP kinds search the stub's
            // loopback endpoint.
            var r = Send("findParams", t, "devAdr", 1, "devAdrBegin", 1, "devAdrEnd", 2, "ipAdr", "127.0.0.1", "ipPort", port, "timeOut", 300,
                "comBegin", -1, "comEnd", -1, "baudRateBegin", 9600, "baudRateEnd", 9600, "parity", 0, "stopbit", 1);
            Assert.True(r.IsSuccess);
            if (t == SerialPort)
            {
                // The reply maps each found device address to its parameters, so key 1 is expected
                // to be present and key 2 absent.
                var found = XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorParamsSerialPort>>(r.Arguments["param"]);
                Assert.Equal(F.Port, found[1].PortName);
                Assert.Equal(ENBaudRate.BS_9600, found[1].BaudRate);
                Assert.False(found.ContainsKey(2));
            }
            else
            {
                var found = XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorTcpClient>>(r.Arguments["param"]);
                Assert.Equal($"127.0.0.1:{port}", found[1].EndPointStr);
                // IsModbusToTcp separates plain Modbus TCP from RTU over TCP.
                Assert.Equal(t == TCP, found[1].IsModbusToTcp);
            }
        }

        [Fact]
        public void SerialFindAfterIdleStopFindsDeviceBeyondFirstAddress()
        {
            Send("disconnect", SerialPort);
            // Стоп, когда поиск не идёт (клиент шлёт его в очередь за законченным поиском), не обрывает следующий поиск
            Assert.True(Send("stopFindParams", SerialPort).IsSuccess);
            // The range 0 to 1 puts the device at address 1, after the first address tried.
            var r = Send("findParams", SerialPort, "devAdr", 0, "devAdrBegin", 0, "devAdrEnd", 1, "comBegin", -1, "comEnd", -1,
                "baudRateBegin", 9600, "baudRateEnd", 9600, "parity", 0, "stopbit", 1);
            Assert.Equal(F.Port, XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorParamsSerialPort>>(r.Arguments["param"])[1].PortName);
        }

        [Fact]
        public void SerialFindUpToAddress255Ends()
        {
            Send("disconnect", SerialPort);
            // The range 254 to 255 contains no device, so the search must finish and return an
            // empty map.
            var r = Send("findParams", SerialPort, "devAdr", 254, "devAdrBegin", 254, "devAdrEnd", 255, "comBegin", -1, "comEnd", -1,
                "baudRateBegin", 9600, "baudRateEnd", 9600, "parity", 0, "stopbit", 1);
            Assert.True(r.IsSuccess);
            Assert.Empty(XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorParamsSerialPort>>(r.Arguments["param"]));
        }

        [Fact]
        public void ModbusWithoutConnectorDisposes() => new Configurator.ModBus.NModbusSerialPort().Dispose();

        [Fact]
        public async Task LockHoldsOtherClientsWritesUntilUnlock()
        {
            Use(TCP);
            // This client, sending from localhost, takes the lock.
            Assert.True(Send("lock", SerialPort).IsSuccess);
            Task<CommandResult> write;
            try
            {
                // The write comes from a second client address and runs in the background, because
                // it is expected to wait while the lock is held.
                write = Task.Run(() => ServerFixture.Post(ServerFixture.Cmd("writeHoldingRegister", TCP, "devAdr", 1, "adr", 300, "val", 4242, "isAlwaysValid", false), "127.0.0.2"));
                Assert.False(ServerFixture.Post(ServerFixture.Cmd("lock", SerialPort), "127.0.0.2").IsSuccess);
                Assert.False(write.IsCompleted);
                // Register 300 still reads 0, so the held write has not reached the stub.
                Assert.Equal(new ushort[] { 0 }, Read<ushort>("readHoldingRegisters", TCP, 300, 1));
            }
            finally
            {
                // Unlocking in finally means a failing assertion cannot leave the shared server
                // locked for the other tests.
                Assert.True(Send("unlock", SerialPort).IsSuccess);
            }
            // Once unlocked, the held write completes and reports success.
            Assert.True(Written(await write));
            Assert.Equal(new ushort[] { 4242 }, Read<ushort>("readHoldingRegisters", TCP, 300, 1));
        }

        [Fact]
        public void GetPortListListsSocatPort()
        {
            var r = Send("getPortList", SerialPort);
            Assert.True(r.IsSuccess);
            // The socat link created by the fixture must appear among the reply's argument values.
            Assert.Contains(F.Port, r.Arguments.Values);
        }

        [Fact]
        public void PingGatewayAnswersForLoopback() => Assert.True(Send("pingGateway", TCP, "ipAddr", "127.0.0.1").IsSuccess);

        [Fact]
        public void UnknownCommandIsAnError()
        {
            var r = Send("noSuchCommand", SerialPort);
            Assert.False(r.IsSuccess);
            Assert.Equal("Unknown command", r.CommandError.Message);
        }

        [Theory]
        [InlineData("readHoldingRegisters", "devAdr", 300, "devAdr must be in [0,240] range")]
        [InlineData("readCoils", "count", 65536, "startAdr or count must be in [0,65535] range")]
        [InlineData("writeHoldingRegister", "val", 70000, "val must be in [0,65535] range")]
        [InlineData("writeCoils", "startAdr", -1, "startAdr or val must be in [0,65535] range")]
        [InlineData("writeDeviceAdress", "devAdr", 0, "devAdr must be in (0,240] range")]
        public void OutOfRangeIsRefused(string name, string arg, int value, string message)
        {
            // The defaults keep every other argument valid, so only the argument under test is out
            // of range. For example, devAdr 0 is refused by writeDeviceAdress with "(0,240]",
            // while the reads accept [0,240].
            var args = new Dictionary<string, object> { ["devAdr"] = 1, ["startAdr"] = 0, ["count"] = 1, ["adr"] = 0, ["val"] = 1, ["vals"] = Vals(true), ["serial"] = 1 };
            args[arg] = value;
            // The dictionary is flattened into the name, value pairs that Cmd expects.
            var r = Send(name, TCP, args.SelectMany(p => new[] { p.Key, p.Value }).ToArray());
            Assert.False(r.IsSuccess);
            Assert.Equal(message, r.CommandError.Message);
        }
    }
}
