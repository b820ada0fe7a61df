/*
 * Exposes Modbus bit, word, double-word, float and block access as a Device, forwarding each call
 * to one ModbusConn. Activation connects the ModbusConn with the device config, and deactivation
 * disconnects it. In simulation mode both succeed with 0 without opening any transport. Every read
 * and write first checks IsActivated and returns -17000 when it is false. Int addresses are
 * narrowed to UInt16 by an unchecked cast, so 70000 becomes 4464.
 */
using Aurora.Api;
using System;

namespace AuroraDeviceCommon
{
    public class ModbusDevice : Device
    {
        /// <summary>
        /// Created once per device and reused across activations, so reconnecting reuses the same
        /// connection object.
        /// </summary>
        ModbusConn _ModbusConn; // Client

        public ModbusDevice(bool isSimul)
        {
            IsSimul = isSimul;
            _ModbusConn = new ModbusConn();
        }

        protected override int DoActivate(IDeviceConfig config)
        {
            if (IsSimul)
            {
                // Simulation reports success without touching _ModbusConn.
                return 0;
            }

            return _ModbusConn.Connect(config);
        }

        protected override int DoDeactivate()
        {
            if (IsSimul)
            {
                return 0;
            }

            return _ModbusConn.Disconnect();
        }

        public int WriteBit(int address, bool bit)
        {
            // Returns -17000 without touching the connection when the device is not active.
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteBit((UInt16)address, bit);
        }
        public int WriteWord(int address, Int16 value)
        {
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteWord((UInt16)address, value);
        }
        public int WriteDoubleWord(int address, Int32 value)
        {
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteDoubleWord((UInt16)address, value);
        }
        public int WriteReal(int address, float word)
        {
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteReal((UInt16)address, word);
        }
        public int WriteBitBlock(int address, bool[] bits)
        {
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteBitBlock((UInt16)address, bits);
        }
        public int WriteWordBlock(int address, Int16[] words)
        {
            if (!IsActivated) { return -17000; }

            return _ModbusConn.WriteWordBlock((UInt16)address, words);
        }

        public (int code, bool value) ReadBit(int address)
        {
            if (!IsActivated) { return (-17000, false); }

            return _ModbusConn.ReadBit((UInt16)address);
        }
        public (int code, bool value) ReadInputBit(int address)
        {
            if (!IsActivated) { return (-17000, false); }

            return _ModbusConn.ReadInputBit((UInt16)address);
        }
        public (int code, Int16 value) ReadWord(int address)
        {
            // When inactive the value is -1 rather than 0, but only the code tells failure from a
            // real -1.
            if (!IsActivated) { return (-17000, -1); }

            return _ModbusConn.ReadWord((UInt16)address);
        }

        public (int code, Int32 value) ReadDoubleWord(int address)
        {
            if (!IsActivated) { return (-17000, -1); }

            return _ModbusConn.ReadDoubleWord((UInt16)address);
        }
        public (int code, float value) ReadReal(int address)
        {
            if (!IsActivated) { return (-17000, -1); }

            return _ModbusConn.ReadReal((UInt16)address);
        }
        public (int code, bool[] value) ReadBitBlock(int address, int count)
        {
            // When inactive, block reads return a null array, so callers must check the code
            // before using it.
            if (!IsActivated) { return (-17000, null); }

            return _ModbusConn.ReadBitBlock((UInt16)address, count);
        }
        public (int code, bool[] value) ReadInputBitBlock(int address, int count)
        {
            if (!IsActivated) { return (-17000, null); }

            return _ModbusConn.ReadInputBitBlock((UInt16)address, count);
        }
        public (int code, Int16[] value) ReadWordBlock(int address, int count)
        {
            if (!IsActivated) { return (-17000, null); }

            return _ModbusConn.ReadWordBlock((UInt16)address, count);
        }
        public (int code, Int16[] value) ReadInputWordBlock(int address, int count)
        {
            if (!IsActivated) { return (-17000, null); }

            return _ModbusConn.ReadInputWordBlock((UInt16)address, count);
        }
    }
}
