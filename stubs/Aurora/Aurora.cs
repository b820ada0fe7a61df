// Stand-in for the Aurora automation host framework (the maker's own, not served):
// only what AuroraDeviceCommon calls, plus the host's few classes that hand configs and the environment in.
using Aurora.Api;
using Aurora.Api.Devices;
using Aurora.Api.Manager;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml.Serialization;

namespace Aurora.Api
{
    public class Logger
    {
        private readonly string _Name;

        public Logger(string name)
        {
            _Name = name;
        }

        public void I(string msg) => Write("I", msg);
        public void W(string msg) => Write("W", msg);
        public void E(string msg) => Write("E", msg);
        public void D(string msg, string func) => Write("D", $"[{func}] {msg}");
        public void FuncE(string msg, string func) => Write("E", $"[{func}] {msg}");

        private void Write(string level, string msg)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_Name}] {level}: {msg}");
        }
    }

    public static class Hermes
    {
        public static class E
        {
            // one error code composed of its category, module and detail parts
            public static int C(int category, int module, int detail) => category + module + detail;
        }
    }

    public interface IDeviceConfig
    {
        ConnConfig ConnConfig { get; }
    }

    public class DeviceConfig : IDeviceConfig
    {
        public ConnConfig ConnConfig { get; set; }
    }

    public abstract class Device
    {
        public string DeviceId { get; set; }
        public bool IsSimul { get; set; }
        public bool IsActivated { get; private set; }
        public IDeviceConfig Config { get; set; }

        public int Activate()
        {
            int ret = DoActivate(Config);
            IsActivated = ret == 0;
            return ret;
        }

        public int Deactivate()
        {
            int ret = DoDeactivate();
            IsActivated = false;
            return ret;
        }

        protected abstract int DoActivate(IDeviceConfig config);
        protected abstract int DoDeactivate();
    }
}

namespace Aurora.Api.Devices
{
    [XmlInclude(typeof(ModbusTcpIpConnConfig))]
    [XmlInclude(typeof(ModbusSerialConnConfig))]
    public abstract class ConnConfig
    {
    }

    public class Address
    {
        public string IpAddress { get; set; }
        public int PortNumber { get; set; }
    }

    public class SocketConnConfig : ConnConfig
    {
        public Address Address { get; set; }
    }

    public class ModbusTcpIpConnConfig : SocketConnConfig
    {
        public int Slave { get; set; }
    }

    public class SerialConnConfig : ConnConfig
    {
        public int PortNum { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
    }

    public class ModbusSerialConnConfig : SerialConnConfig
    {
        public int Slave { get; set; }
    }
}

namespace Aurora.Api.Manager
{
    public interface IDeviceManager
    {
        IDeviceConfig GetDeviceConfig(string deviceId);
        void SaveDeviceConfig(string deviceId);
    }

    public class DeviceManager : IDeviceManager
    {
        private readonly string _ConfigFolder;
        private readonly Dictionary<string, Device> _Devices = new Dictionary<string, Device>();

        public DeviceManager(string configFolder)
        {
            _ConfigFolder = configFolder;
        }

        public void Add(Device device)
        {
            _Devices[device.DeviceId] = device;
        }

        public IDeviceConfig GetDeviceConfig(string deviceId) => _Devices[deviceId].Config;

        public void SaveDeviceConfig(string deviceId)
        {
            IDeviceConfig config = GetDeviceConfig(deviceId);
            using (var writer = new StreamWriter(Path.Combine(_ConfigFolder, deviceId + ".xml")))
            {
                new XmlSerializer(config.GetType()).Serialize(writer, config);
            }
        }
    }
}

namespace Aurora
{
    public interface IAlarmService
    {
        void SetAlarm(int code, bool set);
    }

    public class AlarmService : IAlarmService
    {
        private static readonly Logger LOG = new Logger("Alarm");

        private readonly HashSet<int> _SetCodes = new HashSet<int>();

        public void SetAlarm(int code, bool set)
        {
            if (set ? _SetCodes.Add(code) : _SetCodes.Remove(code))
            {
                LOG.W($"alarm {code} {(set ? "set" : "cleared")}");
            }
        }
    }

    public interface IAuroraEnvironment
    {
        IDeviceManager DeviceManager { get; }
        IAlarmService AlarmService { get; }
    }

    public class AuroraEnvironment : IAuroraEnvironment
    {
        public IDeviceManager DeviceManager { get; set; }
        public IAlarmService AlarmService { get; set; } = new AlarmService();
    }

    public static class ApplicationExtensions
    {
        // the host stores its environment in the application's Properties at start-up
        public static IAuroraEnvironment AuroraEnv(this System.Windows.Application application)
        {
            return (IAuroraEnvironment)application.Properties[nameof(AuroraEnv)];
        }
    }
}

namespace Aurora.View
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(name);
            return true;
        }

        protected void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _Execute;

        public DelegateCommand(Action<object> execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _Execute(parameter);
    }
}
