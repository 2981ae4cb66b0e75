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

        private event EventHandler _event;
        public event EventHandler Click
        {
            add
            {
                EventHandler handler = _event;
                EventHandler prevHandler;
                // This is a lock-free add. If another thread replaced _event between the read and
                // the swap, the loop retries with the newer list, so no concurrent subscription is
                // lost.
                do
                {
                    prevHandler = handler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _event, newHandler, prevHandler);
                } while (handler != prevHandler);
            }

            remove
            {
                EventHandler handler = _event;
                EventHandler prevHandler;
                // This is the same retry loop as add. Removing a handler that is not subscribed
                // leaves the list unchanged.
                do
                {
                    prevHandler = handler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _event, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the inner button, not this control. When nothing is subscribed, the
            // click is ignored.
            if (_event != null) _event(sender, EventArgs.Empty);
        }
    }
}
