namespace NordaTra
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Extra Small Button
    /// </summary>
    public class ExtraSmallButton : Button
    {
        /// <summary>
        /// Initializes static members of the ExtraSmallButton class.
        /// </summary>
        static ExtraSmallButton()
        { 
            // Makes WPF look up the default style keyed by this type instead of the Button style,
            // so the control shows no custom look unless a theme resource supplies a style for
            // ExtraSmallButton. Static constructor runs once, before the first instance.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExtraSmallButton), new FrameworkPropertyMetadata(typeof(ExtraSmallButton)));
        } 
    }

    /// <summary>
    /// Button Types
    /// </summary>
    public enum ButtonType
    {
        /// <summary>
        /// Ok Button
        /// </summary>
        Ok = 0,
        
        /// <summary>
        /// More Button
        /// </summary>
        More = 1,
        
        /// <summary>
        /// Less Button
        /// </summary>
        Less = 2,
        
        /// <summary>
        /// Settings Button
        /// </summary>
        Settings = 3,
        
        /// <summary>
        /// Cancel Button
        /// </summary>
        Cancel = 4,
        
        /// <summary>
        /// Save Button
        /// </summary>
        Save = 5
    }
}
