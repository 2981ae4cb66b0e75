namespace NordaTra
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for WaitMessage.xaml
    /// </summary>
    public partial class WaitMessage : Window
    {
        /// <summary>
        /// Initializes a new instance of the WaitMessage class.
        /// </summary>
        public WaitMessage()
        {
            // Loads the XAML-defined spinner grid and status label; the named elements are null
            // until this call runs.
            this.InitializeComponent();
        }
    }
}
