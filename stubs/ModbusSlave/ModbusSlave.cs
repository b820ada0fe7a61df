// Stand-in for the PLC (a device) that ModbusDevice talks to: a Modbus slave on 127.0.0.1 that serves four tables
// over Modbus TCP (MBAP), or with rtu over RTU frames (slave, PDU, CRC-16) carried on the TCP connection,
// as a serial line bridged by socat delivers them. Usage: ModbusSlave.exe PORT [rtu]
using NModbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class ModbusSlave : IDisposable
    {
        private readonly TcpListener _Listener;
        private readonly bool _Rtu;
        private readonly List<TcpClient> _Clients = new List<TcpClient>();

        public bool[] Coils { get; } = new bool[10000];
        public bool[] Inputs { get; } = new bool[10000];
        public ushort[] HoldingRegisters { get; } = new ushort[10000];
        public ushort[] InputRegisters { get; } = new ushort[10000];

        public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public ModbusSlave(int port, bool rtu)
        {
            _Rtu = rtu;
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var slave = new ModbusSlave(int.Parse(args[0]), args.Length > 1 && args[1] == "rtu");
            Console.WriteLine($"ModbusSlave serving on 127.0.0.1:{slave.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _Listener.Stop();
            lock (_Clients)
            {
                _Clients.ForEach(client => client.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    lock (_Clients)
                    {
                        _Clients.Add(client);
                    }
                    new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // disposed
            }
        }

        private void Serve(Stream stream)
        {
            try
            {
                while (true)
                {
                    if (_Rtu)
                    {
                        ServeRtu(stream);
                    }
                    else
                    {
                        ServeTcp(stream);
                    }
                }
            }
            catch (Exception)
            {
                // connection closed
            }
        }

        private void ServeTcp(Stream stream)
        {
            byte[] header = ReadExactly(stream, 7);
            byte[] response = Process(ReadExactly(stream, ((header[4] << 8) | header[5]) - 1));
            byte[] frame = new byte[7 + response.Length];
            Array.Copy(header, frame, 7);
            frame[4] = (byte)((response.Length + 1) >> 8);
            frame[5] = (byte)(response.Length + 1);
            response.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);
        }

        // slave, function, address and value or quantity, for 15 and 16 a byte count and data; CRC last
        private void ServeRtu(Stream stream)
        {
            // Frames are cut by their length fields alone, with no timing. Modbus RTU on a serial
            // line marks the end of a frame by a silent interval of 3.5 character times.
            byte[] head = ReadExactly(stream, 7);
            int rest = head[1] == 15 || head[1] == 16 ? head[6] + 2 : 1;
            byte[] frame = new byte[7 + rest];
            head.CopyTo(frame, 0);
            ReadExactly(stream, rest).CopyTo(frame, 7);
            if (!ModbusCrc.IsValid(frame))
            {
                return; // a slave stays silent on a corrupt frame
            }

            byte[] pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            // The slave address in frame[0] is never compared with an address of this slave, so
            // every address is answered and echoed back. A Modbus serial slave answers only its
            // own address and stays silent on broadcast address 0.
            byte[] response = Process(pdu);
            byte[] answer = new byte[response.Length + 3];
            answer[0] = frame[0];
            response.CopyTo(answer, 1);
            ModbusCrc.Append(answer);
            stream.Write(answer, 0, answer.Length);
        }

        private byte[] Process(byte[] pdu)
        {
            byte function = pdu[0];
            // Unknown functions get exception 1 and ranges past the table's end get exception 2.
            // The quantity is not checked against the protocol's limits (1 to 2000 bits, 1 to 125
            // registers), which a Modbus slave answers with exception 3.
            if (function == 0 || (function > 6 && function != 15 && function != 16))
            {
                return new byte[] { (byte)(function | 0x80), 1 };
            }

            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];
            int count = function == 5 || function == 6 ? 1 : value;
            Array table = function == 2 ? Inputs : function == 4 ? InputRegisters : function == 3 || function == 6 || function == 16 ? (Array)HoldingRegisters : Coils;
            if (address + count > table.Length)
            {
                return new byte[] { (byte)(function | 0x80), 2 };
            }

            lock (this)
            {
                switch (function)
                {
                    case 1:
                    case 2:
                        bool[] bits = (bool[])table;
                        byte[] bitAnswer = new byte[2 + (count + 7) / 8];
                        for (int i = 0; i < count; i++)
                        {
                            if (bits[address + i]) bitAnswer[2 + i / 8] |= (byte)(1 << (i % 8));
                        }
                        return Answer(bitAnswer, function);
                    case 3:
                    case 4:
                        ushort[] words = (ushort[])table;
                        byte[] wordAnswer = new byte[2 + count * 2];
                        for (int i = 0; i < count; i++)
                        {
                            wordAnswer[2 + 2 * i] = (byte)(words[address + i] >> 8);
                            wordAnswer[3 + 2 * i] = (byte)words[address + i];
                        }
                        return Answer(wordAnswer, function);
                    case 5:
                        // Any value other than 0xFF00 clears the coil. The protocol allows only
                        // 0xFF00 and 0x0000 and answers any other value with exception 3.
                        Coils[address] = value == 0xFF00;
                        break;
                    case 6:
                        HoldingRegisters[address] = (ushort)value;
                        break;
                    case 15:
                        for (int i = 0; i < count; i++)
                        {
                            Coils[address + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                        }
                        break;
                    case 16:
                        for (int i = 0; i < count; i++)
                        {
                            HoldingRegisters[address + i] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                        }
                        break;
                }
            }

            // a write is answered with its function, address and value or quantity
            byte[] echo = new byte[5];
            Array.Copy(pdu, echo, 5);
            return echo;
        }

        private static byte[] Answer(byte[] answer, byte function)
        {
            answer[0] = function;
            answer[1] = (byte)(answer.Length - 2);
            return answer;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
