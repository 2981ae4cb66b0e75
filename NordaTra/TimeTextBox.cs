/*
 * A TextBox that rejects typed input other than a single digit or a colon by marking the preview
 * event handled. Text assigned in code does not pass through this filter.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaTra
{
    /// <summary>
    /// This textbox only allows certain characters. The digits 0-9 and the colon (:)
    /// </summary>
    public class TimeTextBox : TextBox
    {
        static TimeTextBox()
        {
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !(Accepted(e.Text));
            base.OnPreviewTextInput(e);
        }

        private bool Accepted(String text)
        {
            // Compares the whole composition string, so input arriving as several characters at
            // once, such as "12", is rejected.
            return text == "0" | text == "1" | text == "2" | text == "3" |
            text == "4" | text == "5" | text == "6" | text == "7" | text == "8"
            | text == "9" | text == ":";
        }
    }
}
