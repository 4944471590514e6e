/*
 * Shows an owned About dialog whose data context is a new AboutViewModel. OK closes it with a true
 * dialog result, and clicking the hyperlink opens a fixed web address.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SollaVo.ViewModels;

namespace SollaVo.Control
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = new AboutViewModel();
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends the ShowDialog call with true, which requires the window
            // to be shown modally.
            DialogResult = true;
            Close();
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the hard-coded address, not the link's e.Uri.
            Process.Start("https://www.player-vendor.example");
        }
    }
}
