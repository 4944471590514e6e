using System.Windows;

namespace SollaVo
{
    public partial class App : Application
    {
    }
}
