/*
 * Backs the licensing form. The username and product key are read from user settings, written back
 * and saved on each change, and checked with the native IsKeyValid after every edit. The hardware
 * identifier is read once from the native library into a 200-character buffer. IsValidKey drives
 * TrialMessage, which is empty for a valid key and otherwise comes from Licensing.GetTrialMessage.
 */
using SollaVo.Utilities;
using SollaVo.Properties;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.InteropServices;

namespace SollaVo.ViewModels
{
    class LicensingViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Starts empty rather than null, so the setters can call Trim on both fields from the
        /// first assignment.
        /// </summary>
        private string _username = string.Empty;
        private string _productKey = string.Empty;
        private string _trialMessage;
        private readonly string _hardwareId;
        /// <summary>
        /// False until a setter's check succeeds.
        /// </summary>
        private bool _isValidKey = false;

        #endregion

        #region Constructor

        public LicensingViewModel()
        {
            // Each setter checks only when the value differs from the field. An empty saved
            // username therefore triggers no check, and the ProductKey setter then checks both
            // saved values. If both are empty, no check runs and the key stays invalid.
            Username = string.IsNullOrEmpty(Settings.Default.username) ? "" : Settings.Default.username;
            ProductKey = string.IsNullOrEmpty(Settings.Default.productkey) ? "" : Settings.Default.productkey;
            //get hardwareId
            StringBuilder stringBuilder = new StringBuilder(200);
            GetHardwareId(stringBuilder);
            _hardwareId = stringBuilder.ToString();
            //update trial period
            UpdateTrialMessage();
        }
        #endregion

        #region Properties

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    Settings.Default.username = value;
                    // The username is lower-cased and trimmed and the key trimmed, the same form
                    // AboutViewModel checks.
                    IsValidKey = IsKeyValid(_username.ToLower().Trim(), _productKey.Trim());
                    // Settings are saved on every accepted change.
                    Settings.Default.Save();
                }
            }
        }
        public string ProductKey
        {
            get { return _productKey; }
            set
            {
                if (_productKey != value)
                {
                    _productKey = value;
                    Settings.Default.productkey = value;
                    IsValidKey = IsKeyValid(_username.ToLower().Trim(), _productKey.Trim());
                    Settings.Default.Save();
                }
            }
        }

        public string HardwareId
        {
            get { return _hardwareId; }
        }

        public bool IsValidKey
        {
            get { return _isValidKey; }
            // The trial message is updated before IsValidKey is announced, so listeners see both
            // in step.
            set
            {
                if (_isValidKey != value)
                {
                    _isValidKey = value;
                    UpdateTrialMessage();
                    OnPropertyChanged(nameof(IsValidKey));
                }
            }
        }

        /// <summary>
        /// Empty for a valid key; otherwise the current trial text.
        /// </summary>
        private void UpdateTrialMessage()
        {
            if (!_isValidKey)
            {
                TrialMessage = Licensing.GetTrialMessage();
            }
            else
            {
                TrialMessage = String.Empty;
            }
        }

        public string TrialMessage
        {
            get { return _trialMessage; }
            set
            {
                if (_trialMessage != value)
                {
                    _trialMessage = value;
                    OnPropertyChanged(nameof(TrialMessage));
                }
            }
        }
        #endregion

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// CharSet.Auto marshals the strings as Unicode on Windows NT-based systems.
        /// </summary>
        [DllImport("dda.dll", CharSet = CharSet.Auto)]
        static extern bool IsKeyValid(string username, string productKey);
        /// <summary>
        /// Declared with the Cdecl convention; it fills the given StringBuilder in place.
        /// </summary>
        [DllImport("dda.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetHardwareId(StringBuilder hardwareId);
    }
}
