using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SollaVo.Control
{
    /// <summary>
    /// Asks for one line of text, written to the named property of the view model given
    /// (RenameViewModel.NewName, AddWebLinkViewModel.Url).
    /// </summary>
    public partial class InputWindow : Window
    {
        public InputWindow(Window owner, string title, object viewModel, string propertyName)
        {
            InitializeComponent();

            Owner = owner;
            Title = title;
            DataContext = viewModel;
            // Written on each key, so OK pressed with Enter (no focus change) still sees the text.
            InputTextBox.SetBinding(TextBox.TextProperty, new Binding(propertyName) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
