using System.Windows;
using SoftwareInspect.Utils;

namespace CompanyRegister
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

    }
}
