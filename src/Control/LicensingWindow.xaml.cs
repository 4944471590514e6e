/*
 * An owned licensing dialog whose data context is a new LicensingViewModel. Activate closes it
 * with a true dialog result, the other button closes it with false, and the hyperlink starts a
 * fixed store address.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SollaVo.ViewModels;

namespace SollaVo.Control
{
    /// <summary>
    /// Interaction logic for LicensingWindow.xaml
    /// </summary>
    public partial class LicensingWindow : Window
    {
        public LicensingWindow(Window owner)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = new LicensingViewModel();
        }

        private void OnActivateButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The false result lets the caller tell dismissal apart from activation.
            DialogResult = false;
            Close();
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Uses the hard-coded address, not e.Uri.
            Process.Start("https://store.player-vendor.example/player");
        }
    }
}
