/*
 * A keypad dialog for entering a time as text in txtPin: digit and colon buttons or keys append
 * characters, up to 10. OK or Enter runs NormalizeToTimeSpan. On success it stores the value in
 * Time and closes with DialogResult true; otherwise it clears the text for another try. Accepted
 * forms are hours and minutes around a colon, four digits read as HHMM, or two digits read as
 * hours alone. Cancel closes without setting DialogResult and leaves Time at its default of zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaTra
{
    /// <summary>
    /// Interaction logic for TimeKeypad.xaml
    /// </summary>
    public partial class TimeKeypad : Window
    {
        /// <summary>
        /// Time set
        /// </summary>
        private TimeSpan timeSet;
        /// <summary>
        /// Holds TimeSpan.Zero until a parse succeeds, so it is meaningful only after the dialog
        /// returns true.
        /// </summary>
        public TimeSpan Time { get { return timeSet; } private set { timeSet = value; } }
        
        public TimeKeypad()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true and sets Time on success. On failure Time is left unchanged, and parse
        /// exceptions are swallowed into false.
        /// </summary>
        private bool NormalizeToTimeSpan(string time)
        {
            //check which style
            if (time.Contains(":"))
            {
                //it has a colon that we need to get rid of
                string hour = time.Substring(0, time.IndexOf(":"));
                string min = time.Substring(time.IndexOf(":") + 1);
                try
                {
                    int h = int.Parse(hour);
                    int m = int.Parse(min);
                    // An hour of 24 is let through only as "24:00", a TimeSpan of one day; "24:30"
                    // is not a time within a single day and fails.
                    if ((h < 24 || h == 24 && m == 0) && m < 60)
                    {
                        Time = new TimeSpan(h, m, 0);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch //couldn't parse
                {
                    return false;
                }
            }
            else
            {
                //don't have a colon but still need to complete time
                try
                {
                    // "0930" gives 9h30m and "2400" gives one day, while "2460" fails on the
                    // minute range.
                    if(time.Length == 4)
                    {
                        //complete like HHMM
                        string hour = time.Substring(0, 2);
                        string min = time.Substring(2);
                        int h = int.Parse(hour);
                        int m = int.Parse(min);
                        if ((h < 24 || h == 24 && m == 0) && m < 60)
                        {
                            Time = new TimeSpan(h, m, 0);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (time.Length == 2)
                    {
                        //They are allowed to put in just the hours
                        int h = int.Parse(time);
                        if (h <= 24)
                        {
                            Time = new TimeSpan(int.Parse(time), 0, 0);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else //can't be completed
                    {
                        // Any length other than 2 or 4 without a colon fails, including an empty
                        // entry and three digits such as "930".
                        return false;
                    }
                }
                catch
                {
                    //Wasn't able to make a Timespan from what was given
                    return false;
                }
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
        /// Shared by the OK button and the Enter key.
        /// </summary>
        private void OkEnter()
        {
            if (NormalizeToTimeSpan(txtPin.Text)) //if can get good TimeSpan
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // A rejected time clears the whole entry rather than leaving it for correction.
                txtPin.Text = "";
            }
        }

        private void Colonbtn_Click(object sender, RoutedEventArgs e)
        {
            add_Letter(":");
        }

        /// <summary>
        /// The cap works as in the PIN pad: characters are added one at a time and other writes
        /// clear the text, so it never exceeds 10 characters.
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

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Top-row and numpad digits map to the same character; other keys are ignored.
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
                // Backspace clears the whole entry, not just the last character.
                case Key.Back:
                    txtPin.Text = "";
                    break;
                // Oem1 is the semicolon/colon key on a US layout; Shift is not checked, so the
                // unshifted key also adds a colon.
                case Key.Oem1:
                    add_Letter(":");
                    break;
            }
        }

    }
}
