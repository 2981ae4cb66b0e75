using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneRix
{
    /// <summary>
    /// This textbox only allows the digits 0-9.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Marking the input handled drops any character other than a digit before it reaches
            // the box.
            e.Handled = !(Accepted(e.Text));
            base.OnPreviewTextInput(e);
        }

        private bool Accepted(String text)
        {
            return text.Length == 1 && char.IsDigit(text[0]);
        }
    }
}
