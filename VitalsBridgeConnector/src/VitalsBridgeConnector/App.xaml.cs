using System.Windows;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// The program: shows MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
