/*
 * A Button subclass whose static constructor points its default style key at its own type, so a
 * theme style keyed on SmallRectangleButton defines its look.
 */
using System.Windows.Controls;

namespace NordaTra
{
    public class SmallRectangleButton : Button
    {
        static SmallRectangleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SmallRectangleButton),
                new System.Windows.FrameworkPropertyMetadata(typeof(SmallRectangleButton)));
        }
    }
}
