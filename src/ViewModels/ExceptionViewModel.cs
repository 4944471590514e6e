/*
 * Holds crash report text for display and tells bound views when it changes to a different string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SollaVo.ViewModels
{
    class ExceptionViewModel : INotifyPropertyChanged
    {
        #region Fields

        private string _crashContent;

        #endregion

        #region Properties

        public string CrashContent
        {
            get { return _crashContent; }
            set
            {
                if (_crashContent != value)
                {
                    _crashContent = value;
                    OnPropertyChanged(nameof(CrashContent));
                }
            }
        }

        #endregion

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual, so a subclass can extend or replace how changes are announced.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
