// Stand-in for the NModbus and NModbus.Serial packages (not served): a working Modbus master written from the
// Modbus application protocol, over TCP (MBAP header) and over serial RTU frames (slave, PDU, CRC-16).
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusFactory
    {
        /// <summary>
        /// A failed exchange here throws at once with no retry, where NModbus's transport retries a
        /// request, three times by default.
        /// </summary>
        public IModbusMaster CreateMaster(TcpClient client) => new ModbusMaster(client.GetStream(), false);
    }

    public static class ModbusCrc
    {
        // writes the CRC-16/MODBUS of a frame's other bytes into its last two, low byte first
        public static void Append(byte[] frame)
        {
            ushort crc = Compute(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        public static bool IsValid(byte[] frame)
        {
            ushort crc = Compute(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }

        private static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }

    internal class ModbusMaster : IModbusMaster
    {
        private readonly Stream _Stream;
        private readonly bool _Rtu;
        private ushort _TransactionId;

        internal ModbusMaster(Stream stream, bool rtu)
        {
            _Stream = stream;
            _Rtu = rtu;
        }

        /// <summary>
        /// Point counts go to the wire as given, with no range check. NModbus throws
        /// ArgumentException for counts outside 1 to 2000 bits or 1 to 125 registers.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(slaveAddress, 1, startAddress, numberOfPoints);
        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadBits(slaveAddress, 2, startAddress, numberOfPoints);
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) => ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) => Exchange(slaveAddress, Pdu(5, coilAddress, value ? 0xFF00 : 0));
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) => Exchange(slaveAddress, Pdu(6, registerAddress, value));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            byte[] bytes = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            }
            Exchange(slaveAddress, Pdu(15, startAddress, data.Length, bytes));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] bytes = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                bytes[2 * i] = (byte)(data[i] >> 8);
                bytes[2 * i + 1] = (byte)data[i];
            }
            Exchange(slaveAddress, Pdu(16, startAddress, data.Length, bytes));
        }

        public void Dispose()
        {
            _Stream.Dispose();
        }

        private bool[] ReadBits(byte slave, byte function, ushort start, ushort count)
        {
            byte[] pdu = Exchange(slave, Pdu(function, start, count));
            if (pdu[1] != (count + 7) / 8) throw new IOException($"Modbus: {pdu[1]} data bytes for {count} bits");
            bool[] bits = new bool[count];
            for (int i = 0; i < count; i++)
            {
                bits[i] = (pdu[2 + i / 8] & (1 << (i % 8))) != 0;
            }
            return bits;
        }

        private ushort[] ReadRegisters(byte slave, byte function, ushort start, ushort count)
        {
            byte[] pdu = Exchange(slave, Pdu(function, start, count));
            if (pdu[1] != count * 2) throw new IOException($"Modbus: {pdu[1]} data bytes for {count} registers");
            ushort[] words = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                words[i] = (ushort)((pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i]);
            }
            return words;
        }

        // function, address, value or quantity, and for 15 and 16 the byte count and data
        private static byte[] Pdu(byte function, ushort address, int value, byte[] data = null)
        {
            byte[] pdu = new byte[data == null ? 5 : 6 + data.Length];
            pdu[0] = function;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            pdu[3] = (byte)(value >> 8);
            pdu[4] = (byte)value;
            if (data != null)
            {
                pdu[5] = (byte)data.Length;
                data.CopyTo(pdu, 6);
            }
            return pdu;
        }

        private byte[] Exchange(byte slave, byte[] request)
        {
            byte[] pdu = _Rtu ? ExchangeRtu(slave, request) : ExchangeTcp(slave, request);
            // An exception answer from the slave throws IOException carrying its code, where
            // NModbus throws SlaveException.
            if (pdu.Length == 2 && pdu[0] == (request[0] | 0x80)) throw new IOException($"Modbus exception {pdu[1]} for function {request[0]}");
            if (pdu[0] != request[0] || pdu.Length != (request[0] <= 4 ? 2 + pdu[1] : 5)) throw new IOException($"Modbus: malformed answer to function {request[0]}");
            return pdu;
        }

        private byte[] ExchangeTcp(byte slave, byte[] request)
        {
            ushort id = ++_TransactionId;
            byte[] frame = new byte[7 + request.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[4] = (byte)((request.Length + 1) >> 8);
            frame[5] = (byte)(request.Length + 1);
            frame[6] = slave;
            request.CopyTo(frame, 7);
            _Stream.Write(frame, 0, frame.Length);

            byte[] header = ReadExactly(7);
            int length = (header[4] << 8) | header[5];
            if (header[0] != frame[0] || header[1] != frame[1] || header[2] != 0 || header[3] != 0 || header[6] != slave || length < 3)
            {
                throw new IOException("Modbus: malformed MBAP header");
            }
            return ReadExactly(length - 1);
        }

        private byte[] ExchangeRtu(byte slave, byte[] request)
        {
            byte[] frame = new byte[request.Length + 3];
            frame[0] = slave;
            request.CopyTo(frame, 1);
            ModbusCrc.Append(frame);
            _Stream.Write(frame, 0, frame.Length);

            // slave, function, then an exception code, a byte count (functions 1 to 4) or four echoed bytes; CRC last
            byte[] head = ReadExactly(3);
            int rest = (head[1] & 0x80) != 0 ? 2 : head[1] <= 4 ? head[2] + 2 : 5;
            byte[] answer = new byte[3 + rest];
            head.CopyTo(answer, 0);
            ReadExactly(rest).CopyTo(answer, 3);
            if (answer[0] != slave || !ModbusCrc.IsValid(answer))
            {
                throw new IOException("Modbus: RTU answer with a wrong slave or CRC");
            }
            byte[] pdu = new byte[answer.Length - 3];
            Array.Copy(answer, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = _Stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException("Modbus: connection closed");
                read += n;
            }
            return buffer;
        }
    }
}

namespace NModbus.Serial
{
    public static class ModbusFactoryExtensions
    {
        public static IModbusMaster CreateRtuMaster(this ModbusFactory factory, SerialPort serialPort) => new ModbusMaster(serialPort.BaseStream, true);
    }
}
