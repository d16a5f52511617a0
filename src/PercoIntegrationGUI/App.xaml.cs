using System.Windows;

namespace PercoIntegrationGUI
{
    public partial class App : Application
    {
    }
}
