/*
 * Wraps one connected device for the device list. It copies the device's friendly name once and
 * tracks whether the entry is selected; both properties raise PropertyChanged only on a real
 * change. DeviceType is worked out from the wrapped device's class.
 */
using SollaVo.Chromecast;
using SollaVo.DLNA;
using SollaVo.Player;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SollaVo.ViewModels
{
    class ConnectedDeviceViewModel : INotifyPropertyChanged
    {
        #region Fields

        private string _friendlyName;
        private bool _isSelected;

        #endregion

        #region Constructor
        public ConnectedDeviceViewModel(IConnectedDevice connectedDevice)
        {
            ConnectedDevice = connectedDevice;
            // Copied once, so a later change of the device's name is not shown.
            FriendlyName = connectedDevice.FriendlyName;
        }

        #endregion

        #region Properties

        public IConnectedDevice ConnectedDevice { get; }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                if (_friendlyName != value)
                {
                    _friendlyName = value;
                    RaisePropertyChanged(nameof(FriendlyName));
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Only ChromecastDevice and DLNADevice are matched by class; every other implementation
        /// reports AirPlay.
        /// </summary>
        public DeviceType DeviceType
        {
            get
            {
                switch (ConnectedDevice)
                {
                    case ChromecastDevice device:
                        return DeviceType.Chromecast;
                    case DLNADevice device:
                        return DeviceType.DLNA;
                    default:
                        return DeviceType.AirPlay;
                }
            }
        }

        #endregion

        #region INotify
        private void RaisePropertyChanged([CallerMemberName] string member = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
