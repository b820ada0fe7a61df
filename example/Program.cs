// The library's example: does the host's part for a ModbusDevice over TCP. Usage: Example.exe HOST PORT SLAVE
using Aurora.Api;
using Aurora.Api.Devices;
using AuroraDeviceCommon;
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The connection is set in Config before Activate is called. The three arguments are
            // taken by position (HOST, PORT, SLAVE) without checking how many there are, so fewer
            // than three throws IndexOutOfRangeException. A port or slave that is not a number
            // throws FormatException from int.Parse.
            var device = new ModbusDevice(false)
            {
                DeviceId = "Plc",
                Config = new DeviceConfig
                {
                    ConnConfig = new ModbusTcpIpConnConfig
                    {
                        Address = new Address { IpAddress = args[0], PortNumber = int.Parse(args[1]) },
                        Slave = int.Parse(args[2])
                    }
                }
            };

            // Only 0 counts as success here. Any other code ends the run with exit code 1 before
            // any read, write or Deactivate.
            int code = device.Activate();
            Console.WriteLine($"Activate: {code}");
            if (code != 0)
            {
                return 1;
            }

            // Each write is followed by a read of the same address, so the output shows the round
            // trip. A write's return value is printed as it is, while a read gives a pair of value
            // and code.
            Console.WriteLine($"WriteWord 1234: {device.WriteWord(0, 1234)}");
            var word = device.ReadWord(0);
            Console.WriteLine($"ReadWord: {word.value} (code {word.code})");
            Console.WriteLine($"WriteReal 3.25: {device.WriteReal(10, 3.25f)}");
            var real = device.ReadReal(10);
            Console.WriteLine($"ReadReal: {real.value} (code {real.code})");
            Console.WriteLine($"WriteBit true: {device.WriteBit(5, true)}");
            var bit = device.ReadBit(5);
            Console.WriteLine($"ReadBit: {bit.value} (code {bit.code})");
            // Deactivate is reached only when Activate returned 0.
            Console.WriteLine($"Deactivate: {device.Deactivate()}");
            return 0;
        }
    }
}
