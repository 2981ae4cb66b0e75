using System;
using System.Windows;
using System.Windows.Controls;

namespace DorneRix
{
    public partial class HSToggle : UserControl
    {
        protected static DependencyProperty IsHotspotEnabledProperty =
         DependencyProperty.Register("IsHotspotEnabled", typeof(Boolean), typeof(HSToggle),
         new PropertyMetadata(false, IsHotspotEnabledChanged));

        public bool IsHotspotEnabled
        {
            get { return ((bool)GetValue(IsHotspotEnabledProperty)); }
            set { SetValue(IsHotspotEnabledProperty, value); }
        }

        private static void IsHotspotEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HSToggle toggle = (HSToggle)d;
            // The button text and the two images are always set together, whether the value comes
            // from the setter or the binding. True shows On with "Disable"; false shows Off with "Enable".
            if((bool)e.NewValue == true)
            {
                toggle.ToggleButton.Content = "Disable";
                toggle.On.Visibility = Visibility.Visible;
                toggle.Off.Visibility = Visibility.Hidden;
            }
            else
            {
                toggle.ToggleButton.Content = "Enable";
                toggle.On.Visibility = Visibility.Hidden;
                toggle.Off.Visibility = Visibility.Visible;
            }
        }

        public HSToggle()
        {
            InitializeComponent();
            System.Windows.Data.Binding binding = new System.Windows.Data.Binding("IsHotspotEnabled");
            binding.Mode = System.Windows.Data.BindingMode.TwoWay;
            // The binding reads "IsHotspotEnabled" from this control's DataContext, and two-way
            // mode sends changes back to it. Updates from the binding reach the visuals through
            // the property's change callback.
            this.SetBinding(IsHotspotEnabledProperty, binding);
        }

        public event EventHandler Click;

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the inner button, not this control. When nothing is subscribed, the
            // click is ignored.
            if (Click != null) Click(sender, EventArgs.Empty);
        }
    }
}
