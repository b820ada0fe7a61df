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

        int WriteBitBlock(ushort address, bool[] bits);
        int WriteWordBlock(ushort address, short[] words);

        (int result, bool bit) ReadBit(ushort address);
        (int result, bool bit) ReadInputBit(ushort address);
        (int result, short value) ReadWord(ushort address);
        (int result, short value) ReadInputWord(ushort address);
        (int result, int value) ReadDoubleWord(ushort address);
        (int result, float value) ReadReal(ushort address);

        (int result, bool[] bits) ReadBitBlock(ushort address, int count);
        (int result, bool[] bits) ReadInputBitBlock(ushort address, int count);
        (int result, short[] words) ReadWordBlock(ushort address, int count);
        (int result, short[] words) ReadInputWordBlock(ushort address, int count);
    }
}
