/*
 * A button that looks up its own default style by its type and carries a ButtonType value as a
 * dependency property, so styles, triggers and bindings can read the value and set it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace NordaTra
{
    /// <summary>
    /// Instance of an RectangleButton.
    /// </summary>
    public class RectangleButton : System.Windows.Controls.Button
    {
        /// <summary>
        /// The property is registered with no metadata, so it starts at the default of ButtonType
        /// and changes call no callback.
        /// </summary>
        private static DependencyProperty ButtonTypeProperty =
            DependencyProperty.Register(
        "ButtonType", typeof(ButtonType), typeof(RectangleButton));

        static RectangleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RectangleButton), new FrameworkPropertyMetadata(typeof(RectangleButton)));
        }

        /// <summary>
        /// Gets or sets ButtonType
        /// </summary>
        public ButtonType ButtonType
        {
            [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Dependency Property")]
            get { return (ButtonType)GetValue(ButtonTypeProperty); }
            set { SetValue(ButtonTypeProperty, value); }
        }
    }
}
