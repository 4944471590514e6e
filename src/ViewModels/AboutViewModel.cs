/*
 * Supplies the About window's version and licensing lines. Both are set once in the constructor
 * and exposed through properties that raise PropertyChanged. The version comes from the running
 * assembly. The licensing line names the saved user when the native IsKeyValid accepts the saved
 * username and product key, and shows the trial message otherwise.
 */
using SollaVo.Utilities;
using SollaVo.Properties;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SollaVo.ViewModels
{
    class AboutViewModel : INotifyPropertyChanged
    {
        #region Fields

        private string _version;
        private string _licensing;
        #endregion

        #region Constructor

        public AboutViewModel()
        {
            //get the version of executing assembly
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Version = Version.Substring(0, Version.Length - 2);

            // Null settings become "", so the ToLower and Trim below have a string to work on.
            string username = string.IsNullOrEmpty(Settings.Default.username) ? "" : Settings.Default.username;
            string productKey = string.IsNullOrEmpty(Settings.Default.productkey) ? "" : Settings.Default.productkey;
            // The username is lower-cased and trimmed and the key trimmed, matching the check in
            // LicensingViewModel.
            if (IsKeyValid(username.ToLower().Trim(), productKey.Trim()))
            {
                // The username is shown as saved, not lower-cased or trimmed.
                Licensing = "Software licensed for " + username + ".";

            }
            else
            {
                Licensing = Utilities.Licensing.GetTrialMessage();
            }
        }

        #endregion

        #region Properties
        public string Version
        {
            get { return _version; }
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        public string Licensing
        {
            get { return _licensing; }
            set
            {
                if (_licensing != value)
                {
                    _licensing = value;
                    OnPropertyChanged(nameof(Licensing));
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

    }
}
