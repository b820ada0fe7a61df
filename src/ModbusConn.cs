/*
 * Wraps an NModbus master that talks to one slave over either a TCP client or an RTU serial port.
 * Connect picks the transport from the config's runtime type. The public read/write methods turn
 * signed, 32-bit and float values into 16-bit register arrays and hand them to the NOLOCK helpers.
 * Those helpers issue the request and turn any exception or short reply into a logged -4000000. A
 * successful Connect must come before any read or write, because every request uses _ModbusMaster
 * directly. Success is reported as 0.
 */
using Aurora.Api;
using Aurora.Api.Devices;
using NModbus;
using NModbus.Serial;
using System;
using System.IO.Ports;
using System.Text;

namespace AuroraDeviceCommon
{
    public class ModbusConn : IModbus
    {
        /// <summary>
        /// Only one transport is opened per activation, but reconnecting through the other
        /// transport leaves the earlier object in place until Disconnect closes both.
        /// </summary>
        SerialPort _SerialPort;
        System.Net.Sockets.TcpClient _TcpClient;

        /// <summary>
        /// Set by ActiveSerial or ActiveTcpIp and used by every read and write; it is null until a
        /// connection succeeds.
        /// </summary>
        IModbusMaster _ModbusMaster;

        /// <summary>
        /// Slave id sent with every request; only the first byte of BitConverter.GetBytes is used,
        /// which is the low byte on a little-endian machine, so 3 is sent as 3.
        /// </summary>
        int _Slave;

        public ModbusConn()
        {
        }

        public int Connect(IDeviceConfig config)
        {
            // -12000 is the result when ConnConfig is neither a TCP nor a serial Modbus config;
            // TCP is tested first.
            int res = -12000;

            if (config.ConnConfig is ModbusTcpIpConnConfig tcpConfig)
            {
                _Slave = tcpConfig.Slave;
                res = ActiveTcpIp(tcpConfig);
            }
            else if (config.ConnConfig is ModbusSerialConnConfig serialConfig)
            {
                _Slave = serialConfig.Slave;
                res = ActiveSerial(serialConfig);
            }
            else
            {
                LOG.W($"Warning : wrong config {config}");
            }

            return res;
        }

        public int Disconnect()
        {
            // Null-conditional calls make this callable before Connect or twice in a row, and it
            // reports 0 in every case.
            _SerialPort?.Close();
            _TcpClient?.Close();
            _ModbusMaster?.Dispose();

            return 0;
        }

        private SerialPort CreateSerialPort(SerialConnConfig config)
        {
            // The port name is built from the number, so PortNum 3 opens "COM3"; the timeouts
            // apply to every later Modbus request on this port.
            return new SerialPort
            {
                PortName = $"COM{config.PortNum}",
                BaudRate = config.BaudRate,
                Parity = config.Parity,
                StopBits = config.StopBits,
                DataBits = config.DataBits,
                ReadTimeout = config.ReadTimeout,
                WriteTimeout = config.WriteTimeout
            };
        }

        private int ConnectSerial(SerialPort serialPort)
        {
            try
            {
                serialPort.Open();
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E(ex.ToString());
            }

            // Open failures such as a missing or busy port are logged and reported as -4000000.
            return -4000000;
        }

        private System.Net.Sockets.TcpClient ConnectTcpIp(ModbusTcpIpConnConfig config)
        {
            try
            {
                // This TcpClient constructor connects before returning, so an unreachable host
                // throws here and the method yields null.
                return new System.Net.Sockets.TcpClient(config.Address.IpAddress, config.Address.PortNumber);
            }
            catch (Exception ex)
            {
                LOG.E(ex.ToString());
            }

            return null;
        }

        internal int ActiveSerial(ModbusSerialConnConfig config)
        {
            _Slave = config.Slave;

            //Close serial port
            if (_SerialPort != null)
            {
                // The previous port is closed before a new one is created, so the same COM port
                // can be opened again on reconnect.
                _SerialPort.Close();
            }

            //Serial port setting & open
            _SerialPort = CreateSerialPort(config);
            // On a failed open the error code is returned at once and no master is created.
            int retCode = ConnectSerial(_SerialPort);

            if (retCode != 0) return retCode;

            //create modbus master
            var factory = new ModbusFactory();
            // The RTU master frames requests over the open serial port.
            _ModbusMaster = factory.CreateRtuMaster(_SerialPort);

            if (_ModbusMaster == null)
            {
                LOG.E($"ERROR: fail to init modbus ");
                return Hermes.E.C(-4000000, -17000, 0);
            }

            return 0;
        }

        internal int ActiveTcpIp(ModbusTcpIpConnConfig config)
        {
            _Slave = config.Slave;

            //Close tcp client
            if (_TcpClient != null)
            {
                _TcpClient.Close();
            }

            _TcpClient = ConnectTcpIp(config);
            // A null client means the connect failed and has already been logged.
            if (_TcpClient == null) return -4000000;

            //create modbus master
            var factory = new ModbusFactory();
            _ModbusMaster = factory.CreateMaster(_TcpClient);

            if (_ModbusMaster == null)
            {
                LOG.E($"ERROR: fail to init modbus ");
                return Hermes.E.C(-4000000, -17000, 0);
            }

            return 0;
        }

        // write
        public int WriteBit(UInt16 address, bool bit)
        {
            return WriteBit_NOLOCK(address, bit);
        }
        public int WriteWord(UInt16 address, Int16 value)
        {
            return WriteSingle_NOLOCK(address, (UInt16)value);
        }
        public int WriteDoubleWord(UInt16 address, Int32 value)
        {
            // The low word goes to address and the high word to address+1: 0x12345678 writes
            // 0x5678 then 0x1234, and -2 writes 0xFFFE then 0xFFFF.
            return WriteRegisters_NOLOCK(address, (UInt16)(value & 0xFFFF), (UInt16)(value >> 16));
        }
        public int WriteReal(UInt16 address, float word)
        {
            return WriteFloat_NOLOCK(address, word);
        }
        public int WriteBitBlock(UInt16 address, bool[] bits)
        {
            try
            {
                // Writes consecutive coils starting at address, one per array element.
                _ModbusMaster.WriteMultipleCoils(BitConverter.GetBytes(_Slave)[0], address, bits);
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{ex}");
                return -4000000;
            }
        }
        public int WriteWordBlock(UInt16 address, Int16[] words)
        {
            try
            {
                // The cast keeps each bit pattern, so -1 is sent as 0xFFFF.
                _ModbusMaster.WriteMultipleRegisters(BitConverter.GetBytes(_Slave)[0], address, words == null ? null : Array.ConvertAll(words, b => (UInt16)b));
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{ex}");
                return -4000000;
            }
        }

        // read
        public (int code, bool value) ReadBit(UInt16 address)
        {
            (int code, bool[] value) dat = ReadBit_NOLOCK(address, 1);

            // On failure the value is false, so only the code tells a failed read from a cleared
            // bit.
            return (dat.code, dat.value != null && dat.value[0]);
        }
        public (int code, bool value) ReadInputBit(UInt16 address)
        {
            (int code, bool[] value) dat = ReadInputBit_NOLOCK(address, 1);
            return (dat.code, dat.value != null && dat.value[0]);
        }
        public (int code, Int16 value) ReadWord(UInt16 address)
        {
            (int code, UInt16 value) dat = ReadSingle_NOLOCK(address);
            // The cast reinterprets the register, so 0xFFFF reads as -1.
            return (dat.code, (Int16)dat.value);
        }
        public (int code, Int16 value) ReadInputWord(UInt16 address)
        {
            (int code, UInt16 value) dat = ReadSingleInput_NOLOCK(address);
            return (dat.code, (Int16)dat.value);
        }

        public (int code, Int32 value) ReadDoubleWord(UInt16 address)
        {
            (int code, UInt16[] value) dat = ReadMulti_NOLOCK(address, 2);
            // Reverses WriteDoubleWord: [0x5678, 0x1234] gives 0x12345678, and [0xFFFE, 0xFFFF]
            // gives -2 because the shift lands in the sign bit.
            return (dat.code, dat.value == null ? 0 : (dat.value[1] << 16) | dat.value[0]);
        }
        public (int code, float value) ReadReal(UInt16 address)
        {
            return ReadFloat_NOLOCK(address);
        }
        public (int code, bool[] value) ReadBitBlock(UInt16 address, int count)
        {
            // The int count is narrowed to 16 bits by the cast before the request is made.
            return ReadBit_NOLOCK(address, (UInt16)count);
        }
        public (int code, bool[] value) ReadInputBitBlock(UInt16 address, int count)
        {
            return ReadInputBit_NOLOCK(address, (UInt16)count);
        }
        public (int code, Int16[] value) ReadWordBlock(UInt16 address, int count)
        {
            (int code, UInt16[] value) dat = ReadMulti_NOLOCK(address, (UInt16)count);
            return (dat.code, dat.value == null ? null : Array.ConvertAll(dat.value, b => (Int16)b));
        }
        public (int code, Int16[] value) ReadInputWordBlock(UInt16 address, int count)
        {
            (int code, UInt16[] value) dat = ReadMultiInput_NOLOCK(address, (UInt16)count);
            return (dat.code, dat.value == null ? null : Array.ConvertAll(dat.value, b => (Int16)b));
        }



        #region NOLOCK

        internal (int, UInt16[]) ReadMulti_NOLOCK(UInt16 address, UInt16 count)
        {
            UInt16[] value = Read_NOLOCK(address, count);
            // A null array from Read_NOLOCK is the only failure signal; it becomes -4000000.
            return (value == null ? -4000000 : 0, value);
        }

        internal (int, UInt16[]) ReadMultiInput_NOLOCK(UInt16 address, UInt16 count)
        {
            UInt16[] value = ReadInput_NOLOCK(address, count);
            return (value == null ? -4000000 : 0, value);
        }

        internal int WriteBit_NOLOCK(UInt16 address, bool value)
        {
            try
            {
                _ModbusMaster.WriteSingleCoil(BitConverter.GetBytes(_Slave)[0], address, value);
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to write bit - address: 0x{address:X}\n{ex.ToString()}");

                return -4000000;
            }
        }

        internal int WriteSingle_NOLOCK(UInt16 address, UInt16 value)
        {
            try
            {
                _ModbusMaster.WriteSingleRegister(BitConverter.GetBytes(_Slave)[0], address, value);
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to write word - address: 0x{address:X}\n{ex.ToString()}");

                return -4000000;
            }
        }

        internal int WriteFloat_NOLOCK(UInt16 address, float value)
        {
            byte[] temp = BitConverter.GetBytes(value);
            // The float's four bytes are packed low word first, so on a little-endian machine 1.0f
            // (0x3F800000) is written as [0x0000, 0x3F80].
            UInt16[] float_array = { (UInt16)((temp[1] << 8) | temp[0]), (UInt16)((temp[3] << 8) | temp[2]) };
            return WriteRegisters_NOLOCK(address, float_array);
        }

        internal int WriteRegisters_NOLOCK(UInt16 address, params UInt16[] values)
        {
            try
            {
                _ModbusMaster.WriteMultipleRegisters(BitConverter.GetBytes(_Slave)[0], address, values);
                return 0;
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{ex.ToString()}");
                return -4000000;
            }
        }

        // read
        internal (int, bool[]) ReadBit_NOLOCK(UInt16 address, UInt16 count = 1)
        {
            bool[] value = null;

            try
            {
                value = _ModbusMaster.ReadCoils(BitConverter.GetBytes(_Slave)[0], address, count);
            }
            catch (Exception)
            {
                LOG.E($"ERROR: fail to read word - address: 0x{address:X}");
            }

            // A thrown read leaves value null, which is mapped to -4000000; the exception itself
            // is not logged here.
            return (value == null ? -4000000 : 0, value);
        }
        internal (int, bool[]) ReadInputBit_NOLOCK(UInt16 address, UInt16 count = 1)
        {
            bool[] value = null;

            try
            {
                value = _ModbusMaster.ReadInputs(BitConverter.GetBytes(_Slave)[0], address, count);
            }
            catch (Exception)
            {
                LOG.E($"ERROR: fail to read word - address: 0x{address:X}");
            }

            return (value == null ? -4000000 : 0, value);
        }
        internal (int, UInt16) ReadSingle_NOLOCK(UInt16 address)
        {
            UInt16[] value = Read_NOLOCK(address, 1);
            return (value == null ? -4000000 : 0, value == null ? (UInt16)0 : value[0]);
        }
        internal (int, UInt16) ReadSingleInput_NOLOCK(UInt16 address)
        {
            UInt16[] value = ReadInput_NOLOCK(address, 1);
            // On failure the value is 0, so callers must check the code.
            return (value == null ? -4000000 : 0, value == null ? (UInt16)0 : value[0]);
        }
        internal (int, float) ReadFloat_NOLOCK(UInt16 address)
        {
            UInt16[] value = Read_NOLOCK(address, 2);
            if (value == null) return (-4000000, 0f);
            // Rebuilds the bytes in the order WriteFloat_NOLOCK used, low byte of word 0 first, so
            // [0x0000, 0x3F80] reads back as 1.0f.
            byte[] temp = { (byte)(value[0] & 0x00FF), (byte)((value[0] & 0xFF00) >> 8), (byte)(value[1] & 0x00FF), (byte)((value[1] & 0xFF00) >> 8) };
            return (0, BitConverter.ToSingle(temp, 0));
        }
        internal UInt16[] Read_NOLOCK(UInt16 address, UInt16 count)
        {
            UInt16[] value = null;

            try
            {
                value = _ModbusMaster.ReadHoldingRegisters(BitConverter.GetBytes(_Slave)[0], address, count);

                // A reply whose length differs from the requested count is treated as a failure,
                // so callers may index the result up to count-1.
                if (value == null || value.Length != count)
                {
                    LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // A thrown request leaves value null, so the null return after the catch signals
                // the failure.
                LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}\n{ex.ToString()}");
            }

            return value;
        }
        internal UInt16[] ReadInput_NOLOCK(UInt16 address, UInt16 count)
        {
            UInt16[] value = null;

            try
            {
                value = _ModbusMaster.ReadInputRegisters(BitConverter.GetBytes(_Slave)[0], address, count);

                if (value == null || value.Length != count)
                {
                    LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}\n{ex.ToString()}");
            }

            return value;
        }

        #endregion
        /// <summary>
        /// A single logger tagged "Modbus" is shared by every instance.
        /// </summary>
        private static readonly Logger LOG = new Logger("Modbus");
    }

}
