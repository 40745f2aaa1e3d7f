// Замена NModbus4 (его нет в доступных реестрах): мастер Modbus RTU (кадры с CRC-16) по последовательному порту или TCP-потоку
// и Modbus TCP (заголовок MBAP) по TCP-потоку; только члены, которые вызывает 001_Configurator.
// Ответ-исключение устройства и таймаут бросают исключение. Transport.ReadTimeout/WriteTimeout в мс, 0 — без ограничения.
// Смена адреса устройства WriteDeviceAdress(serial, modification, newAdr): широковещательный кадр на адрес 0 с функцией 0x64,
//   PDU = [0x64][serial hi][serial lo][код hi][код lo][newAdr hi][newAdr lo];
//   RTU: [0x00] PDU [CRC lo][CRC hi]; TCP: заголовок MBAP с unit id 0 и длиной 8, затем PDU.
//   Во втором поле — то, что вызывающий передаёт как modification (клиент передаёт туда код модели из схемы).
//   Никто не отвечает, мастер ответа не ждёт; устройство берёт новый адрес, если serial равен его серийному номеру,
//   а код — коду его модели.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Modbus.Serial
{
    public class SerialPortAdapter
    {
        internal readonly SerialPort Port;

        public SerialPortAdapter(SerialPort port)
        {
            Port = port;
        }
    }
}

namespace Modbus.Device
{
    /// <summary> Ответ-исключение устройства </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code) : base($"Устройство ответило исключением {code} на функцию {function}") { }
    }

    /// <summary> Канал обмена байтами; освобождение канала не закрывает ни порт, ни TcpClient </summary>
    public abstract class ModbusTransport
    {
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }
        internal abstract void Write(byte[] data);
        internal abstract int ReadSome(byte[] buf, int offset, int count);

        internal byte[] Read(int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = ReadSome(buf, got, count - got);
                if (n <= 0) throw new IOException("Соединение закрыто");
                got += n;
            }
            return buf;
        }
    }

    internal class SerialTransport : ModbusTransport
    {
        readonly SerialPort _port;
        public SerialTransport(SerialPort port) { _port = port; }
        public override int ReadTimeout { get => Math.Max(_port.ReadTimeout, 0); set => _port.ReadTimeout = value == 0 ? SerialPort.InfiniteTimeout : value; }
        public override int WriteTimeout { get => Math.Max(_port.WriteTimeout, 0); set => _port.WriteTimeout = value == 0 ? SerialPort.InfiniteTimeout : value; }
        internal override void Write(byte[] data)
        {
            _port.DiscardInBuffer();
            _port.Write(data, 0, data.Length);
        }
        internal override int ReadSome(byte[] buf, int offset, int count) => _port.Read(buf, offset, count);
    }

    internal class TcpTransport : ModbusTransport
    {
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        public TcpTransport(TcpClient client) { _client = client; _stream = client.GetStream(); }
        public override int ReadTimeout { get => _client.ReceiveTimeout; set => _client.ReceiveTimeout = value; }
        public override int WriteTimeout { get => _client.SendTimeout; set => _client.SendTimeout = value; }
        internal override void Write(byte[] data) => _stream.Write(data, 0, data.Length);
        internal override int ReadSome(byte[] buf, int offset, int count) => _stream.Read(buf, offset, count);
    }

    /// <summary> Общие функции Modbus; кадрирование (RTU или MBAP) — в наследниках </summary>
    public abstract class ModbusMaster : IDisposable
    {
        protected ModbusMaster(ModbusTransport transport) { Transport = transport; }

        public ModbusTransport Transport { get; }

        /// <summary> Отправляет PDU устройству slave </summary>
        protected abstract void Send(byte slave, byte[] pdu);

        /// <summary> Принимает ответ на функцию fc и возвращает его PDU; неверный кадр — IOException </summary>
        protected abstract byte[] Receive(byte slave, byte fc);

        /// <summary>
        /// Does nothing here; in NModbus4, disposing the master disposes its transport and with it
        /// the serial port or TCP connection.
        /// </summary>
        public void Dispose() { }

        /// <summary> Ответ на функцию fc; ответ-исключение — SlaveException </summary>
        byte[] Reply(byte slave, byte fc)
        {
            var resp = Receive(slave, fc);
            if (resp[0] == (fc | 0x80)) throw new SlaveException(fc, resp.Length > 1 ? resp[1] : (byte)0);
            if (resp[0] != fc) throw new IOException("Ответ на другую функцию");
            return resp;
        }

        static byte[] Pdu(byte fc, params ushort[] words)
        {
            var pdu = new byte[1 + words.Length * 2];
            pdu[0] = fc;
            for (int i = 0; i < words.Length; i++)
            {
                pdu[1 + i * 2] = (byte)(words[i] >> 8);
                pdu[2 + i * 2] = (byte)words[i];
            }
            return pdu;
        }

        protected static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        /// <summary>
        /// A failed request is sent once and throws at once here; NModbus4's transport repeats a
        /// failed request up to its Retries count, which is three by default.
        /// </summary>
        byte[] ReadData(byte fc, byte slave, ushort startAdr, ushort count, int byteCount)
        {
            Send(slave, Pdu(fc, startAdr, count));
            var resp = Reply(slave, fc);
            if (resp.Length != byteCount + 2 || resp[1] != byteCount) throw new IOException("Неверная длина ответа");
            return resp;
        }

        bool[] ReadBits(byte fc, byte slave, ushort startAdr, ushort count)
        {
            var resp = ReadData(fc, slave, startAdr, count, (count + 7) / 8);
            var bits = new bool[count];
            for (int i = 0; i < count; i++) bits[i] = (resp[2 + i / 8] >> (i % 8) & 1) != 0;
            return bits;
        }

        ushort[] ReadRegisters(byte fc, byte slave, ushort startAdr, ushort count)
        {
            var resp = ReadData(fc, slave, startAdr, count, count * 2);
            var regs = new ushort[count];
            for (int i = 0; i < count; i++) regs[i] = (ushort)(resp[2 + i * 2] << 8 | resp[3 + i * 2]);
            return regs;
        }

        /// <summary> Запись с ответом-эхом первых пяти байт PDU (функции 5, 6, 15, 16) </summary>
        void WriteData(byte slave, byte[] pdu, bool isAlwaysValid)
        {
            Send(slave, pdu);
            try
            {
                var resp = Reply(slave, pdu[0]);
                for (int i = 0; i < 5; i++)
                    if (resp.Length != 5 || resp[i] != pdu[i]) throw new IOException("Неверный ответ на запись");
            }
            catch (Exception e) when (isAlwaysValid && !(e is SlaveException))
            {
                // Ответа нет или он искажён: запись всё равно считается выполненной
            }
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) => WriteData(slaveAddress, Pdu(5, coilAddress, (ushort)(value ? 0xFF00 : 0)), false);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value, bool isAlwaysValid) => WriteData(slaveAddress, Pdu(6, registerAddress, value), isAlwaysValid);

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var bytes = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
                if (data[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            WriteData(slaveAddress, Concat(Pdu(15, startAddress, (ushort)data.Length), Concat(new[] { (byte)bytes.Length }, bytes)), false);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
            WriteData(slaveAddress, Concat(Pdu(16, startAddress, (ushort)data.Length), Pdu((byte)(data.Length * 2), data)), false);

        /// <summary> Смена адреса устройства по серийному номеру (кадр описан в заголовке файла), без ожидания ответа </summary>
        public void WriteDeviceAdress(ushort serial, ushort modification, ushort newAdr) => Send(0, Pdu(0x64, serial, modification, newAdr));

        public Task<bool[]> ReadCoilsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => Task.Run(() => ReadCoils(slaveAddress, startAddress, numberOfPoints));

        public Task<bool[]> ReadInputsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => Task.Run(() => ReadInputs(slaveAddress, startAddress, numberOfPoints));

        public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => Task.Run(() => ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints));

        public Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => Task.Run(() => ReadInputRegisters(slaveAddress, startAddress, numberOfPoints));

        public Task WriteSingleCoilAsync(byte slaveAddress, ushort coilAddress, bool value, bool isAlwaysValid) =>
            Task.Run(() => WriteData(slaveAddress, Pdu(5, coilAddress, (ushort)(value ? 0xFF00 : 0)), isAlwaysValid));

        public Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value, bool isAlwaysValid) => Task.Run(() => WriteSingleRegister(slaveAddress, registerAddress, value, isAlwaysValid));

        public Task WriteMultipleCoilsAsync(byte slaveAddress, ushort startAddress, bool[] data) => Task.Run(() => WriteMultipleCoils(slaveAddress, startAddress, data));

        public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data) => Task.Run(() => WriteMultipleRegisters(slaveAddress, startAddress, data));
    }

    /// <summary> Мастер Modbus RTU: [адрес] PDU [CRC lo][CRC hi] </summary>
    public class ModbusSerialMaster : ModbusMaster
    {
        ModbusSerialMaster(ModbusTransport transport) : base(transport) { }

        public static ModbusSerialMaster CreateRtu(Modbus.Serial.SerialPortAdapter adapter) => new ModbusSerialMaster(new SerialTransport(adapter.Port));

        public static ModbusSerialMaster CreateRtu(TcpClient client) => new ModbusSerialMaster(new TcpTransport(client));

        internal static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        protected override void Send(byte slave, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            var crc = Crc(frame, pdu.Length + 1);
            frame[pdu.Length + 1] = (byte)crc;
            frame[pdu.Length + 2] = (byte)(crc >> 8);
            Transport.Write(frame);
        }

        protected override byte[] Receive(byte slave, byte fc)
        {
            var head = Transport.Read(2);
            byte[] body;
            if (head[1] == (fc | 0x80)) body = Transport.Read(3);
            else if (head[1] != fc) throw new IOException("Ответ на другую функцию");
            else if (fc <= 4)
            {
                var cnt = Transport.Read(1);
                body = Concat(cnt, Transport.Read(cnt[0] + 2));
            }
            else body = Transport.Read(6);
            var frame = Concat(head, body);
            var crc = Crc(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8)) throw new IOException("Ошибка CRC");
            if (frame[0] != slave) throw new IOException("Ответ от другого устройства");
            var pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return pdu;
        }
    }

    /// <summary> Мастер Modbus TCP: [транзакция][протокол 0][длина][unit id] PDU </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        ushort _transactionId;

        ModbusIpMaster(ModbusTransport transport) : base(transport) { }

        public static ModbusIpMaster CreateIp(TcpClient client) => new ModbusIpMaster(new TcpTransport(client));

        protected override void Send(byte slave, byte[] pdu)
        {
            _transactionId++;
            var frame = new byte[pdu.Length + 7];
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)_transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slave;
            pdu.CopyTo(frame, 7);
            Transport.Write(frame);
        }

        protected override byte[] Receive(byte slave, byte fc)
        {
            var head = Transport.Read(7);
            int len = head[4] << 8 | head[5];
            if ((head[0] << 8 | head[1]) != _transactionId || head[2] != 0 || head[3] != 0 || len < 2 || head[6] != slave)
                throw new IOException("Неверный заголовок MBAP");
            return Transport.Read(len - 1);
        }
    }
}
