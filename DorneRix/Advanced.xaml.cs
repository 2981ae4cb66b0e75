/*
 * Implements a PIN keypad dialog that either checks an entered PIN against a given key or captures
 * a new one. Digits come from the on-screen buttons or from the keyboard and are appended to a
 * password box, which holds at most 10 characters. OK or Enter runs OkEnter, which works in one of
 * two modes chosen by the constructor's key. With a non-null key, a match closes the dialog with
 * DialogResult true and a mismatch clears the entry for another try. With a null key, the typed
 * text is stored in Pin and the dialog closes with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneRix
{
    /// <summary>
    /// Interaction logic for Advanced.xaml
    /// </summary>
    public partial class Advanced : Window
    {
        /// <summary>
        /// Assigned only in capture mode (null key), so after a verify-mode dialog it stays null.
        /// </summary>
        public string Pin { get; private set; }
        /// <summary>
        /// Null selects capture mode; any other value is the PIN the entry must equal exactly.
        /// </summary>
        private string key;

        public Advanced(String key)
        {
            this.key = key;
            InitializeComponent();
        }

        private void btn1_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("1");
        }

        private void btn2_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("2");
        }

        private void btn3_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("3");
        }

        private void btn4_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("4");
        }

        private void btn5_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("5");
        }

        private void btn6_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("6");
        }

        private void btn7_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("7");
        }

        private void btn8_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("8");
        }

        private void btn9_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("9");
        }

        private void btn0_Click(object sender, RoutedEventArgs e)
        {
            add_Letter("0");
        }

        /// <summary>
        /// In verify mode a wrong PIN does not close the window; it only empties the box, so the
        /// user can retry without limit.
        /// </summary>
        private void OkEnter()
        {
            if (key != null)
            {
                // Ordinal string equality, so "0123" and "123" differ, and an empty entry matches
                // only an empty key.
                if (txtPin.Password.Equals(key))
                {
                    this.DialogResult = true;
                    this.Close();
                }
                else
                    txtPin.Password = "";
            }
            else
            {
                // Capture mode accepts whatever is typed, including an empty string.
                this.Pin = txtPin.Password;
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Colonbtn_Click(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Each call adds exactly one character, so checking for length 10 is enough to stop at 10:
        /// the eleventh and later presses are ignored.
        /// </summary>
        private void add_Letter(String letter)
        {
            if (txtPin.Password.Length != 10)
                txtPin.Password = txtPin.Password + letter;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            OkEnter();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtPin.Password = "";
        }

        /// <summary>
        /// DialogResult is left unset, so ShowDialog reports false and Pin stays unassigned.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Top-row and numeric-pad digits map to the same character; any other key is ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.D0:
                case Key.NumPad0:
                    add_Letter("0");
                    break;
                case Key.D1:
                case Key.NumPad1:
                    add_Letter("1");
                    break;
                case Key.D2:
                case Key.NumPad2:
                    add_Letter("2");
                    break;
                case Key.D3:
                case Key.NumPad3:
                    add_Letter("3");
                    break;
                case Key.D4:
                case Key.NumPad4:
                    add_Letter("4");
                    break;
                case Key.D5:
                case Key.NumPad5:
                    add_Letter("5");
                    break;
                case Key.D6:
                case Key.NumPad6:
                    add_Letter("6");
                    break;
                case Key.D7:
                case Key.NumPad7:
                    add_Letter("7");
                    break;
                case Key.D8:
                case Key.NumPad8:
                    add_Letter("8");
                    break;
                case Key.D9:
                case Key.NumPad9:
                    add_Letter("9");
                    break;
                case Key.Enter:
                    OkEnter();
                    break;
                // Backspace wipes the whole entry rather than the last digit, the same as the
                // Clear button.
                case Key.Back:
                    txtPin.Password = "";
                    break;
                default: break;
            }

        }
    }
}
