/*
 * Implements a keypad dialog for entering a time of day. Digits and a colon come from on-screen
 * buttons or the keyboard and are appended to a text box capped at 10 characters. OK or Enter
 * passes the text to NormalizeToTimeSpan, which accepts "H:M", four digits "HHMM", or two digits
 * "HH". On success it stores the result in Time and the dialog closes with DialogResult true. On
 * failure the box is cleared and the dialog stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneRix
{
    /// <summary>
    /// Interaction logic for TimeKeypad.xaml
    /// </summary>
    public partial class TimeKeypad : Window
    {
        /// <summary>
        /// TimeSpan.Zero until a successful parse; Cancel leaves it unchanged.
        /// </summary>
        public TimeSpan Time { get; private set; }

        public TimeKeypad()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns false for any unparseable or out-of-range text instead of throwing. Examples:
        /// "7:05" gives 7h05m, "0930" gives 9h30m, "18" gives 18h00m, and "930" (three digits)
        /// gives false.
        /// </summary>
        private bool NormalizeToTimeSpan(String time)
        {
            if (time.Contains(":"))
            {
                // Splits on the first colon. "12:3:4" leaves "3:4" for minutes, which fails to
                // parse and returns false; a leading or trailing colon leaves an empty side, which
                // also fails.
                string h = time.Substring(0, time.IndexOf(":"));
                string m = time.Substring(time.IndexOf(":") + 1);

                try
                {
                    int hi = int.Parse(h), mi = int.Parse(m);
                    // Hours up to 24 inclusive pass, so "24:00" gives a TimeSpan of one full day
                    // rather than midnight; later times in hour 24 fail.
                    if ((hi < 24 || hi == 24 && mi == 0) && mi < 60)
                    {
                        Time = new TimeSpan(hi, mi, 0);
                        return true;
                    }
                    else
                        return false;
                }
                catch { return false; }    
            }
            else
            {
                try
                {
                    // Four digits without a colon are read as HHMM.
                    if (time.Length == 4)
                    {
                        string h = time.Substring(0, 2);
                        string m = time.Substring(2);
                        int hi = int.Parse(h), mi = int.Parse(m);

                        if ((hi < 24 || hi == 24 && mi == 0) && mi < 60)
                        {
                            Time = new TimeSpan(hi, mi, 0);
                            return true;
                        }
                        else
                            return false;
                    }
                    else if(time.Length == 2)
                    {
                        // Two digits are hours only, so "24" passes as a full day.
                        int hi = int.Parse(time);

                        if (hi <= 24)
                        {
                            Time = new TimeSpan(hi, 0, 0);
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                catch { return false; }
            }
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
        /// Clearing the box on failure discards the whole entry; Time keeps its previous value.
        /// </summary>
        private void OkEnter()
        {
            if (NormalizeToTimeSpan(txtPin.Text))
            {
                this.DialogResult = true;
                this.Close();
            }
            else
                txtPin.Text = "";
        }

        private void Colonbtn_Click(object sender, RoutedEventArgs e)
        {
            add_Letter(":");
        }

        /// <summary>
        /// One character per call, so the length never passes 10; longer input is ignored.
        /// </summary>
        private void add_Letter(String letter)
        {
            if (txtPin.Text.Length != 10)
                txtPin.Text = txtPin.Text + letter;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            OkEnter();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtPin.Text = "";
        }

        /// <summary>
        /// Closes without DialogResult, so ShowDialog reports false and Time is not updated.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Top-row and numeric-pad digits map to the same character; Backspace clears everything.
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
                case Key.Back:
                    txtPin.Text = "";
                    break;
                // Oem1 is the key that carries ";" and ":" on a US layout; it adds a colon whether
                // or not Shift is held.
                case Key.Oem1:
                    add_Letter(":");
                    break;
                default: break;
            }
            
        }
    }
}
