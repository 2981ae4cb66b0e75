/*
 * A PIN pad dialog: digit buttons and the top-row or numpad digit keys append to the txtPin
 * password box, up to 10 characters. Confirming with OK or Enter depends on the key passed to the
 * constructor. With a non-null key it is a check: a match closes with DialogResult true, and a
 * mismatch clears the box for another try. With a null key it is a capture: whatever was entered
 * is stored in Pin and the dialog closes with DialogResult true. Cancel closes without setting
 * DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaTra
{
    /// <summary>
    /// Interaction logic for Advanced.xaml
    /// </summary>
    public partial class Advanced : Window
    {
        /// <summary>
        /// Expected PIN; null switches OkEnter from checking an entry to capturing one.
        /// </summary>
        String key;  
        /// <summary>
        /// The Pin entered
        /// </summary>
        private string pin;
        /// <summary>
        /// Only assigned in capture mode (key null); after a check it stays null.
        /// </summary>
        public string Pin { get { return pin; }private set { pin = value; } }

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
        /// Shared by the OK button and the Enter key. Comparison is exact string equality, so an
        /// empty entry passes only if key is also empty.
        /// </summary>
        private void OkEnter()
        {
            if(key != null && txtPin.Password.Equals(key)) //if the password is correct
            {
                DialogResult = true;
                Close();
            }
            else if(key != null)
            {
                // A wrong entry just clears the box; there is no limit on attempts and the dialog
                // stays open.
                txtPin.Password = "";
            }
            else //there is no key
            {
                // Capture mode accepts any entry, including an empty one.
                Pin = txtPin.Password;
                DialogResult = true;
                Close();
            }
        }

        private void Colonbtn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Each call adds one character and every other write clears the box, so the entry never
        /// exceeds 10 characters; at 10, further digits are ignored.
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

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Top-row and numpad digits map to the same character; keys not listed here are ignored.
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
                case Key.Return:
                    OkEnter();
                    break;
                // Backspace clears the whole entry, not just the last digit.
                case Key.Back:
                    txtPin.Password = "";
                    break;
            }
        }
    }
}
