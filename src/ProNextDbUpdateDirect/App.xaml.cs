using System.Windows;

namespace ProNextDbUpdateDirect
{
    /// <summary>
    /// Starts the application with MainWindow, as StartupUri in App.xaml sets.
    /// </summary>
    public partial class App : Application
    {
    }
}
