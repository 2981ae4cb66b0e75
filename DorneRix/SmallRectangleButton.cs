/*
 * Button subclass whose static constructor makes WPF look up a theme style keyed to
 * SmallRectangleButton instead of Button.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneRix
{
    public class SmallRectangleButton : Button
    {
        static SmallRectangleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SmallRectangleButton),
                        new FrameworkPropertyMetadata(typeof(SmallRectangleButton)));
        }
    }
}
