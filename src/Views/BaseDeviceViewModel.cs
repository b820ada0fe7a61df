/*
 * View model that mirrors one Device's activation state and config for a view. Setting IsActivated
 * activates or deactivates the device, then resyncs the flag from the device. Saving the config
 * goes through the device manager and is refused while the device is active.
 */
using Aurora;
using Aurora.Api;
using Aurora.Api.Manager;
using Aurora.View;
using System.Windows.Input;

namespace AuroraDeviceCommon.Views
{
    public abstract class BaseDeviceViewModel : NotifyPropertyChangedBase
    {
        public string deviceId;
        private readonly IAuroraEnvironment Aurora;
        private readonly IDeviceManager DeviceManager;
        protected readonly Device _Device;
        private bool isActivated = false;

        public ICommand CMD_VisibleChanged { get; }
        public ICommand CMD_SaveConfigs { get; }

        public string DeviceId { get => deviceId; set => SetProperty(ref deviceId, value); }

        public bool IsActivated
        {
            get => isActivated;
            set
            {
                if (isActivated != value)
                {
                    isActivated = value;
                    // The handler may overwrite isActivated with the device's real state, so a
                    // failed activation notifies the view with the corrected value.
                    HandleActivationChange(value);
                    NotifyPropertyChanged(nameof(IsActivated));
                }
            }
        }

        /// <summary>
        /// Looked up from the manager on every access, so it reflects the stored config; it is null
        /// when there is no device.
        /// </summary>
        public IDeviceConfig DevConfig => _Device == null ? null : DeviceManager.GetDeviceConfig(_Device.DeviceId);

        public BaseDeviceViewModel(IAuroraEnvironment aurora, Device device)
        {
            Aurora = aurora;
            DeviceManager = aurora.DeviceManager;
            _Device = device;
            DeviceId = _Device.DeviceId;
            // The field is set directly so building the view model never activates or deactivates
            // the device.
            isActivated = _Device.IsActivated;

            CMD_SaveConfigs = new DelegateCommand(SaveConfigs);
            CMD_VisibleChanged = new DelegateCommand(VisibleChanged);
        }

        protected virtual void HandleActivationChange(bool value)
        {
            if (!value)
                _Device.Deactivate();
            else
                _Device.Activate();

            // The value is reread because Activate or Deactivate may fail and leave the device in
            // its previous state.
            isActivated = _Device.IsActivated;
        }

        protected void SaveConfigs(object obj)
        {
            if (_Device == null)
                return;

            // Configs are not saved while the device is active.
            if (_Device.IsActivated)
            {
                return;
            }

            DeviceManager.SaveDeviceConfig(_Device.DeviceId);
        }

        protected abstract void VisibleChanged(object obj);
    }
}
