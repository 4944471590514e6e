/*
 * Holds a single preview image for binding and raises PropertyChanged when a different BitmapImage
 * is assigned.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace SollaVo.ViewModels
{
    class VideoPreviewViewModel : INotifyPropertyChanged
    {
        private BitmapImage _imageSource;

        public BitmapImage ImageSource
        {
            get { return _imageSource; }
            set
            {
                // The check compares references, so assigning the same image again raises nothing.
                if (_imageSource == value) return;
                _imageSource = value;
                RaisePropertyChanged(nameof(ImageSource));
            }
        }

        private void RaisePropertyChanged([CallerMemberName] string member = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
