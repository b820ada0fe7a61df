/*
 * Exercises ModbusDevice and ModbusConn against an in-process ModbusSlave whose coil, input and
 * register arrays the test reads and sets directly. The TCP test checks each read and write
 * against those tables, including how signed and 32-bit values map onto 16-bit registers. The
 * serial test reaches a slave through a pty that socat bridges to the slave's TCP port. The last
 * test covers a refused connection, out-of-range addresses, a non-Modbus config and a device built
 * with true. Calls return a code, 0 on success, and reads pair it with the value.
 */
using Aurora.Api;
using Aurora.Api.Devices;
using Stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AuroraDeviceCommon.Tests
{
    public class ModbusDeviceTests : IDisposable
    {
        /// <summary>
        /// One slave per test instance, disposed with it; the tests connect to whatever port its
        /// Port property reports.
        /// </summary>
        private readonly ModbusSlave _Plc = new ModbusSlave(0, false);

        public void Dispose()
        {
            _Plc.Dispose();
        }

        private static DeviceConfig TcpConfig(int port) => new DeviceConfig
        {
            ConnConfig = new ModbusTcpIpConnConfig { Address = new Address { IpAddress = "127.0.0.1", PortNumber = port }, Slave = 1 }
        };

        [Fact]
        public void TcpDeviceReadsAndWritesThePlcTables()
        {
            var device = new ModbusDevice(false) { Config = TcpConfig(_Plc.Port) };
            Assert.Equal(0, device.Activate());
            Assert.True(device.IsActivated);

            Assert.Equal(0, device.WriteBit(3, true));
            Assert.True(_Plc.Coils[3]);
            Assert.Equal((0, true), device.ReadBit(3));

            Assert.Equal(0, device.WriteWord(100, -1234));
            // Words are signed on the device side and raw ushort in the table, so -1234 is stored
            // as 64302.
            Assert.Equal(unchecked((ushort)-1234), _Plc.HoldingRegisters[100]);
            Assert.Equal((0, (short)-1234), device.ReadWord(100));

            Assert.Equal(0, device.WriteReal(200, 3.25f));
            // Floats and double words take two registers, low word first: 3.25f has the bits
            // 0x40500000, stored as 0x0000 then 0x4050.
            Assert.Equal(new ushort[] { 0x0000, 0x4050 }, _Plc.HoldingRegisters.Skip(200).Take(2));
            Assert.Equal((0, 3.25f), device.ReadReal(200));

            Assert.Equal(0, device.WriteDoubleWord(300, 123456789));
            // 123456789 is 0x075BCD15, stored as 0xCD15 then 0x075B, again low word first.
            Assert.Equal(new ushort[] { 0xCD15, 0x075B }, _Plc.HoldingRegisters.Skip(300).Take(2));
            Assert.Equal((0, 123456789), device.ReadDoubleWord(300));

            bool[] bits = { true, false, true, true, false, false, true, false, true };
            Assert.Equal(0, device.WriteBitBlock(400, bits));
            // Nine bits take more than one byte, so the packing of a second byte is checked as
            // well.
            Assert.Equal(bits, _Plc.Coils.Skip(400).Take(bits.Length));
            var bitBlock = device.ReadBitBlock(400, bits.Length);
            Assert.Equal(0, bitBlock.code);
            Assert.Equal(bits, bitBlock.value);

            short[] words = { 1, -2, 300, short.MinValue };
            Assert.Equal(0, device.WriteWordBlock(500, words));
            // short.MinValue is stored as 0x8000 and -2 as 0xFFFE.
            Assert.Equal(new ushort[] { 1, 0xFFFE, 300, 0x8000 }, _Plc.HoldingRegisters.Skip(500).Take(4));
            var wordBlock = device.ReadWordBlock(500, words.Length);
            Assert.Equal(0, wordBlock.code);
            Assert.Equal(words, wordBlock.value);

            // Modbus clients can only read discrete inputs and input registers, so the test sets
            // them on the slave side.
            _Plc.Inputs[7] = true;
            _Plc.Inputs[9] = true;
            _Plc.InputRegisters[50] = 0xFFFF;
            _Plc.InputRegisters[51] = 42;
            Assert.Equal((0, true), device.ReadInputBit(7));
            Assert.Equal(new[] { true, false, true }, device.ReadInputBitBlock(7, 3).value);
            Assert.Equal(new short[] { -1, 42 }, device.ReadInputWordBlock(50, 2).value);
            // ModbusConn also works on its own: Connect takes the same DeviceConfig, and
            // ReadInputWord reads a single input register.
            var conn = new ModbusConn();
            Assert.Equal(0, conn.Connect(TcpConfig(_Plc.Port)));
            Assert.Equal((0, (short)42), conn.ReadInputWord(51));
            conn.Disconnect();

            Assert.Equal(0, device.Deactivate());
            Assert.False(device.IsActivated);
            // After Deactivate every call is expected to fail with -17000, while a failed word
            // read returns -1 and a failed block read returns null.
            Assert.Equal(-17000, device.WriteWord(100, 1));
            Assert.Equal((-17000, (short)-1), device.ReadWord(100));
            Assert.Equal((-17000, (bool[])null), device.ReadInputBitBlock(7, 3));
        }

        [Fact]
        public void SerialRtuDeviceOnASocatLineToThePlc()
        {
            using (var plc = new ModbusSlave(0, true))
            {
                string portName = "COM" + plc.Port;
                // socat creates a raw pty, links it at COM plus the port number in the working
                // directory and forwards it to the slave's TCP port, so PortNum = plc.Port refers
                // to that link.
                var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={portName} tcp:127.0.0.1:{plc.Port}") { UseShellExecute = false });
                try
                {
                    // Waits up to 100 × 50 ms for the link to appear before the device opens it.
                    for (int i = 0; i < 100 && !File.Exists(portName); i++)
                    {
                        Thread.Sleep(50);
                    }
                    var device = new ModbusDevice(false)
                    {
                        Config = new DeviceConfig
                        {
                            ConnConfig = new ModbusSerialConnConfig
                            {
                                PortNum = plc.Port, BaudRate = 9600, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One,
                                ReadTimeout = 2000, WriteTimeout = 2000, Slave = 1
                            }
                        }
                    };
                    Assert.Equal(0, device.Activate());

                    Assert.Equal(0, device.WriteWord(5, -7));
                    Assert.Equal(unchecked((ushort)-7), plc.HoldingRegisters[5]);
                    Assert.Equal((0, (short)-7), device.ReadWord(5));

                    bool[] bits = { true, false, false, true, true };
                    Assert.Equal(0, device.WriteBitBlock(20, bits));
                    Assert.Equal(bits, device.ReadBitBlock(20, bits.Length).value);

                    Assert.Equal(0, device.Deactivate());
                }
                finally
                {
                    // socat is killed and its link removed even when an assertion fails.
                    socat.Kill();
                    socat.WaitForExit();
                    File.Delete(portName);
                }
            }
        }

        [Fact]
        public void ErrorPathsAndSimulation()
        {
            // Starting a listener on port 0 and stopping it again yields a port nothing listens
            // on, so Activate is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var device = new ModbusDevice(false) { Config = TcpConfig(closedPort) };
            Assert.Equal(-4000000, device.Activate());
            Assert.False(device.IsActivated);

            device.Config = TcpConfig(_Plc.Port);
            Assert.Equal(0, device.Activate());
            // A word one past the last holding register, and a two-coil block starting at the last
            // coil, both fail with the same code as the refused connection.
            Assert.Equal(-4000000, device.WriteWord(_Plc.HoldingRegisters.Length, 1));
            Assert.Equal(-4000000, device.ReadBitBlock(_Plc.Coils.Length - 1, 2).code);
            Assert.Equal(0, device.Deactivate());

            device.Config = new DeviceConfig { ConnConfig = new SocketConnConfig { Address = new Address { IpAddress = "127.0.0.1", PortNumber = _Plc.Port } } };
            // A plain SocketConnConfig, which is not a Modbus config, makes Activate return -12000
            // and leaves the device inactive.
            Assert.Equal(-12000, device.Activate());
            Assert.False(device.IsActivated);

            // Built with true and given no Config at all, the device still activates and
            // deactivates with code 0.
            var simulated = new ModbusDevice(true);
            Assert.Equal(0, simulated.Activate());
            Assert.True(simulated.IsActivated);
            Assert.Equal(0, simulated.Deactivate());
            Assert.False(simulated.IsActivated);
        }
    }
}
