using System.Windows;
using SollaVo.ViewModels;

namespace SollaVo.Control
{
    /// <summary>
    /// Shows the diagnose text; its check box switches MainViewModel.TestNewAlgo.
    /// </summary>
    internal partial class DiagnoseWindow : Window
    {
        public DiagnoseWindow(Window owner, DiagnoseViewModel diagnoseViewModel, MainViewModel mainViewModel)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = diagnoseViewModel;
            TestNewAlgoCheckBox.DataContext = mainViewModel;
        }
    }
}
