/*
 * Button subclass whose static constructor makes WPF look up a theme style keyed to CircularButton
 * instead of Button.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneRix
{
    public class CircularButton : Button
    {
        static CircularButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CircularButton),
                        new FrameworkPropertyMetadata(typeof(CircularButton)));
        }

    }
}
