using System.Windows;
using SollaVo.ViewModels;

namespace SollaVo.Control
{
    /// <summary>
    /// Shows an unhandled exception's text. The App ends the program once it is closed.
    /// </summary>
    internal partial class CrashWindow : Window
    {
        public CrashWindow(ExceptionViewModel exceptionViewModel)
        {
            InitializeComponent();

            DataContext = exceptionViewModel;
        }
    }
}
