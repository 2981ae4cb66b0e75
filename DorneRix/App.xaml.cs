/*
 * Application subclass whose startup and exit overrides only defer to the base class, plus an
 * Activate method that brings the main window forward.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DorneRix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        /// <summary>
        /// Depends on MainWindow having been set, which happens once the first window is created.
        /// </summary>
        public void Activate()
        {
            // Reactivate application's main window
            MainWindow.Activate();
        }
        
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
