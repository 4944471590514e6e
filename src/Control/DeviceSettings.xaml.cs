/*
 * An owned dialog that uses the caller's DeviceViewModel instance as its data context, so its
 * bindings act on that shared object.
 */
using System.Windows;
using SollaVo.ViewModels;

namespace SollaVo.Control
{
    /// <summary>
    /// Interaction logic for DeviceSettings.xaml
    /// </summary>
    internal partial class DeviceSettings : Window
    {
        public DeviceSettings(Window owner, DeviceViewModel deviceViewModel)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = deviceViewModel;
        }
    }
}
