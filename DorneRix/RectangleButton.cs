/*
 * Defines a WPF button that carries a ButtonType value as a dependency property, so styles and
 * templates can read it and choose a look per type.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneRix
{
    public enum ButtonType { Ok, More, Less, Settings, Cancel, Save };
    public class RectangleButton : Button
    {
        private static DependencyProperty ButtonTypeProperty;

        static RectangleButton()
        {

            // No metadata is passed, so an unset ButtonType reads as Ok, the enum's first member.
            ButtonTypeProperty = DependencyProperty.Register("ButtonType", typeof(ButtonType), typeof(RectangleButton));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(RectangleButton), new FrameworkPropertyMetadata(typeof(RectangleButton)));
        }

        public ButtonType ButtonType
        {
            get { return (ButtonType)GetValue(ButtonTypeProperty); }
            set { SetValue(ButtonTypeProperty, value); }
        }
    }
}
