using System.Windows;

namespace NordaTra
{
    /// <summary>
    /// Button that uses its own default style.
    /// </summary>
    public class CircularButton : System.Windows.Controls.Button
    {
        static CircularButton()
        {
            // Without this override the control would keep the base Button style and ignore the
            // style keyed to CircularButton.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CircularButton), new FrameworkPropertyMetadata(typeof(CircularButton)));
        }
    }
}
