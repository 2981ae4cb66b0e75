using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NordaTra
{
    /// <summary>
    /// Interaction logic for HSToggle.xaml
    /// </summary>
    public partial class HSToggle : UserControl
    {
        protected static DependencyProperty IsHotspotEnabledProperty = DependencyProperty.Register("IsHotspotEnabled", typeof(bool), typeof(HSToggle), new PropertyMetadata(false, IsHotspotEnabledChanged));

        /// <summary>
        /// Gets or sets a value indicating whether hotspot is enabled.
        /// </summary>
        public bool IsHotspotEnabled
        {
            get
            {
                return (bool)GetValue(IsHotspotEnabledProperty);
            }

            set
            {
                SetValue(IsHotspotEnabledProperty, value);
            }
        }

        // The images and caption follow every change, whether it comes from the setter or the binding.
        private static void IsHotspotEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HSToggle toggle = (HSToggle)d;
            if ((bool)e.NewValue)
            {
                toggle.ToggleButton.Content = "Disable";
                toggle.On.Visibility = System.Windows.Visibility.Visible;
                toggle.Off.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                toggle.ToggleButton.Content = "Enable";
                toggle.On.Visibility = System.Windows.Visibility.Hidden;
                toggle.Off.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Raised when the hotspot toggle button is pressed.
        /// </summary>
        public event EventHandler Click;

        /// <summary>
        /// Initializes a new instance of the HSToggle class.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Controls will be disposed when the application is closed.")]
        public HSToggle()
        {
            InitializeComponent();
            // The binding has no explicit source, so it reads IsHotspotEnabled from the inherited
            // DataContext and writes changes back to it.
            Binding myBinding = new Binding("IsHotspotEnabled");
            myBinding.Mode = BindingMode.TwoWay;
            this.SetBinding(HSToggle.IsHotspotEnabledProperty, myBinding);
        }

        private void ToggleButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a subscriber the press does nothing; the sender passed on is the inner
            // button, not this control.
            if (Click != null)
            {
                this.Click(sender, EventArgs.Empty);
            }
        }
    }
}
