namespace NordaTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Activates the main window.
        /// </summary>
        public void Activate()
        {
            // MainWindow is null until a window has been created, so calling this before startup
            // throws.
            this.MainWindow.Activate();
        }
    }
}
