/*
 * Holds a diagnostic text for display and raises PropertyChanged whenever it is set to a different
 * string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SollaVo.ViewModels
{
    public class DiagnoseViewModel : INotifyPropertyChanged
    { 
        #region Fields
        private string _diagnoseText;


        #endregion

        #region Properties

        public string DiagnoseText
        {
            get { return _diagnoseText; }
            set
            {
                // Strings compare by value, so setting the same text again raises nothing.
                if (_diagnoseText != value)
                {
                    _diagnoseText = value;
                    RaisePropertyChanged(nameof(DiagnoseText));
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
