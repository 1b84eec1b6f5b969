using System.Windows;

namespace SoftwareInspect
{
    public partial class App : Application
    {
    }
}
