/*
 * A settings dialog working on the caller's SettingsViewModel. On load it fills two combo boxes
 * with every value of the speed and quality enums. OK and Cancel close it with a true or false
 * result, and reset writes default values straight into the view model.
 */
using System;
using System.Linq;
using System.Windows;

namespace SollaVo.Control
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    internal partial class Settings : Window
    {
        public Settings(Window owner, ViewModels.SettingsViewModel settingsViewModel)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = settingsViewModel;
        }

        private ViewModels.SettingsViewModel SettingsViewModel => (ViewModels.SettingsViewModel)DataContext;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Cast turns the untyped Array from GetValues into a typed sequence for the combo box.
            TranscodingSpeedComboBox.ItemsSource = Enum.GetValues(typeof(ViewModels.TranscodingSpeed)).Cast<ViewModels.TranscodingSpeed>();
            TranscodingQualityComboBox.ItemsSource = Enum.GetValues(typeof(ViewModels.TranscodingQuality)).Cast<ViewModels.TranscodingQuality>();
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnResetToDefaultButtonClick(object sender, RoutedEventArgs e)
        {
            SettingsViewModel.TranscodingQuality = ViewModels.TranscodingQuality.good;
            // Only the core count and CPU speed are used. The first hardware value is discarded.
            Utilities.WindowsUtilities.GetPCHardware(out _, out var cores, out var cpuSpeed);
            var speed = ViewModels.TranscodingSpeed.ultrafast;
            // Both limits must be met. For example, 4 cores at 3000 gives fast, while 8 cores at
            // 2900 or 2 cores at 4000 stays ultrafast.
            if (cores >= 4u && cpuSpeed >= 3000u)
            {
                speed = ViewModels.TranscodingSpeed.fast;
            }

            SettingsViewModel.TranscodingSpeed = speed;
            // Reset changes the view model at once, before OK or Cancel is chosen.
            SettingsViewModel.ForceConversion = false;
        }
    }
}
