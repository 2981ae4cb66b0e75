/*
 * Makes a Button subclass that takes its default style from a style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;


namespace DorneRix
{
    public class ExtraSmallButton : Button
    {
        static ExtraSmallButton()
        {
            // Without this override the control would keep using Button's default theme style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExtraSmallButton), new FrameworkPropertyMetadata(typeof(ExtraSmallButton)));
        }
    }
}
