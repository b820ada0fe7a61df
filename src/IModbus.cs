/*
 * Contract for Modbus-style register access: connect using a device config, then read and write
 * bits, words, double words and reals by address. Every call yields an int status code, and reads
 * return it paired with the value.
 */
using Aurora.Api;
using Aurora.Api.Devices;
using NModbus;
using NModbus.Serial;

namespace AuroraDeviceCommon
{
    public interface IModbus
    {
        int Connect(IDeviceConfig config);
        int Disconnect();

        int WriteBit(ushort address, bool bit);
        int WriteWord(ushort address, short value);
        int WriteDoubleWord(ushort address, int value);
        int WriteReal(ushort address, float word);

        /// <summary>
        /// Block writes start at the address and take their length from the array.
        /// </summary>
        int WriteBitBlock(ushort address, bool[] bits);
        int WriteWordBlock(ushort address, short[] words);

        (int code, bool value) ReadBit(ushort address);
        (int code, bool value) ReadInputBit(ushort address);
        (int code, short value) ReadWord(ushort address);
        (int code, short value) ReadInputWord(ushort address);
        (int code, int value) ReadDoubleWord(ushort address);
        (int code, float value) ReadReal(ushort address);

        (int code, bool[] value) ReadBitBlock(ushort address, int count);
        (int code, bool[] value) ReadInputBitBlock(ushort address, int count);
        (int code, short[] value) ReadWordBlock(ushort address, int count);
        (int code, short[] value) ReadInputWordBlock(ushort address, int count);
    }
}
