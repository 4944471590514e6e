/*
 * Holds the transcoding speed, the transcoding quality and the force-conversion choice as bindable
 * properties. Each setter stores the value and raises PropertyChanged only when it differs from
 * the current one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SollaVo.ViewModels
{
    class SettingsViewModel : INotifyPropertyChanged
    {
        private TranscodingSpeed _transcodingSpeed;
        private TranscodingQuality _transcodingQuality;
        /// <summary>
        /// The enum fields start at their zero values and ForceConversion starts false.
        /// </summary>
        private bool _forceConversion;

        public TranscodingSpeed TranscodingSpeed
        {
            get { return _transcodingSpeed; }
            set
            {
                if (_transcodingSpeed == value) return;
                _transcodingSpeed = value;
                RaisePropertyChanged(nameof(TranscodingSpeed));
            }
        }

        public TranscodingQuality TranscodingQuality
        {
            get { return _transcodingQuality; }
            set
            {
                if (_transcodingQuality == value) return;
                _transcodingQuality = value;
                RaisePropertyChanged(nameof(TranscodingQuality));
            }
        }

        public bool ForceConversion
        {
            get { return _forceConversion; }
            set
            {
                if (_forceConversion == value) return;
                _forceConversion = value;
                RaisePropertyChanged(nameof(ForceConversion));
            }
        }

        /// <summary>
        /// Setters pass the property name explicitly with nameof, so the CallerMemberName default
        /// is not used here.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string member = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
