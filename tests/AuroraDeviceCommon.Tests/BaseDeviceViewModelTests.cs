/*
 * Drives a view model built on BaseDeviceViewModel against a real DeviceManager that saves configs
 * into a fresh temporary folder. Each test first puts a DeviceConfig on a ModbusDevice and
 * registers the device with the manager under its DeviceId. It then gives the view model an
 * AuroraEnvironment holding that manager and sets IsActivated. Finally it checks the device's own
 * state and, through CMD_SaveConfigs, the XML file the manager writes.
 */
using Aurora;
using Aurora.Api;
using Aurora.Api.Devices;
using Aurora.Api.Manager;
using AuroraDeviceCommon.Views;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AuroraDeviceCommon.Tests
{
    public class BaseDeviceViewModelTests : IDisposable
    {
        /// <summary>
        /// Minimal concrete view model with an empty VisibleChanged, so the tests see only
        /// activation and saving.
        /// </summary>
        private class DeviceViewModel : BaseDeviceViewModel
        {
            public DeviceViewModel(IAuroraEnvironment aurora, Device device) : base(aurora, device)
            {
            }

            protected override void VisibleChanged(object obj)
            {
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it together with any saved file.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly DeviceManager _Manager;

        public BaseDeviceViewModelTests()
        {
            Directory.CreateDirectory(_Folder);
            _Manager = new DeviceManager(_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// The device must be added before saving, because SaveDeviceConfig finds the config by
        /// DeviceId and the dictionary indexer throws for an unknown id.
        /// </summary>
        private DeviceViewModel ViewModelOf(Device device, ConnConfig connConfig)
        {
            device.Config = new DeviceConfig { ConnConfig = connConfig };
            _Manager.Add(device);
            return new DeviceViewModel(new AuroraEnvironment { DeviceManager = _Manager }, device);
        }

        [Fact]
        public void ActivatesTheDeviceAndSavesItsConfigOnlyWhileDeactivated()
        {
            var device = new ModbusDevice(true) { DeviceId = "Plc1" };
            var viewModel = ViewModelOf(device, new ModbusTcpIpConnConfig { Address = new Address { IpAddress = "127.0.0.1", PortNumber = 1502 }, Slave = 3 });
            var changed = new List<string>();
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            string file = Path.Combine(_Folder, "Plc1.xml");

            Assert.Equal("Plc1", viewModel.DeviceId);
            Assert.Same(device.Config, viewModel.DevConfig);

            viewModel.IsActivated = true;
            Assert.True(device.IsActivated);
            // Switching on raises exactly one PropertyChanged, named IsActivated.
            Assert.Equal(new[] { "IsActivated" }, changed);
            viewModel.CMD_SaveConfigs.Execute(null);
            // While the device is active, the save command writes no file.
            Assert.False(File.Exists(file));

            viewModel.IsActivated = false;
            Assert.False(device.IsActivated);
            viewModel.CMD_SaveConfigs.Execute(null);
            // Once the device is deactivated, saving writes Plc1.xml, with the
            // ModbusTcpIpConnConfig fields serialized as elements.
            string xml = File.ReadAllText(file);
            Assert.Contains("<PortNumber>1502</PortNumber>", xml);
            Assert.Contains("<Slave>3</Slave>", xml);
        }

        [Fact]
        public void IsActivatedFollowsADeviceThatFailsToActivate()
        {
            var device = new ModbusDevice(false) { DeviceId = "NotModbus" };
            var viewModel = ViewModelOf(device, new SocketConnConfig { Address = new Address { IpAddress = "127.0.0.1", PortNumber = 1502 } });

            // ModbusDevice(false) cannot activate with a plain SocketConnConfig, and the view
            // model then reports the device's real state rather than the value it was set to.
            viewModel.IsActivated = true;
            Assert.False(device.IsActivated);
            Assert.False(viewModel.IsActivated);
        }
    }
}
