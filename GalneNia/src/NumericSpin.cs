/*
 * Pairs a text box with a NumericUpDown to form an integer entry field. Text changes are mirrored
 * in both directions between the two controls. The Up and Down keys step the value within
 * Minimum..Maximum. Non-digit keys are flagged in KeyDown and swallowed in the following KeyPress.
 * Validating clamps the value into range or clears it. Minimum and Maximum default to 0 and are
 * copied to the spin control only at Load.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GalneNia
{
    public partial class NumericSpin : UserControl
    {
        private int mMinimum;
        private int mMaximum;
        private bool mNonNumberEntered;

        public NumericSpin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The getter returns the parsed integer as text, so "007" reads as "7", and unparsable
        /// text reads as "". The setter stores the given string unchanged, but only if it parses;
        /// otherwise the box is left empty.
        /// </summary>
        public override string Text
        {
            get
            {
                try
                {
                    int n = Convert.ToInt32(txtNumber.Text);
                    return n.ToString();
                }
                catch
                {
                }
                return "";
            }

            set
            {
                txtNumber.Text = "";
                if(value!=null && value.Length>0)
                {
                    try
                    {
                        int n = Convert.ToInt32(value);
                        txtNumber.Text = value;
                    }
                    catch
                    {
                    }
                }
            }
        }

        public int Minimum
        {
            get
            {
                return mMinimum;
            }

            set
            {
                mMinimum = value;
            }
        }

        public int Maximum
        {
            get
            {
                return mMaximum;
            }

            set
            {
                mMaximum = value;
            }
        }

        /// <summary>
        /// KeyPress follows KeyDown, so the flag set there decides whether this character reaches
        /// the text box.
        /// </summary>
        private void txtNumber_KeyPress(object sender, KeyPressEventArgs e)
        {
            // suppress keypresses if event handled
            if (mNonNumberEntered)
                e.Handled = true;
        }

        private void txtNumber_KeyDown(object sender, KeyEventArgs e)
        {
            // Non-numeric text makes the parse throw, so the text stays as it was. At the limits
            // the value does not move: with Maximum 10, Up on "10" leaves "10".
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                int n=0;
                try
                {
                    n = Convert.ToInt32(txtNumber.Text);
                    if (e.KeyCode == Keys.Up)
                    {
                        if (n + 1 <= Maximum)
                            n++;
                    }
                    else
                    {
                        if (n - 1 >= Minimum)
                            n--;
                    }
                    txtNumber.Text = n.ToString();
                }
                catch
                {
                }
            }
            else
            {
                mNonNumberEntered = false;
                // Only the main-row digits, the keypad digits and Backspace pass; every other key
                // is flagged.
                if ((e.KeyCode < Keys.D0 || e.KeyCode > Keys.D9) && (e.KeyCode < Keys.NumPad0 || e.KeyCode > Keys.NumPad9))
                {
                    if (e.KeyCode != Keys.Back)
                        mNonNumberEntered = true;
                }
                // The flag is also set whenever Shift alone is held, since Shift with a digit key
                // types a symbol.
                if (Control.ModifierKeys == Keys.Shift)
                    mNonNumberEntered = true;
            }
        }

        private void spinControl_ValueChanged(object sender, EventArgs e)
        {
            // Comparing first keeps this handler and txtNumber_TextChanged from bouncing the same
            // update back and forth.
            if (spinControl.Value.ToString() != txtNumber.Text)
                txtNumber.Text = spinControl.Value.ToString();
        }

        private void txtNumber_TextChanged(object sender, EventArgs e)
        {
            if (spinControl.Text != txtNumber.Text)
                spinControl.Text = txtNumber.Text;
        }

        /// <summary>
        /// The spin control's designer maximum of 128 is replaced here by Maximum, which is 0 if
        /// never set.
        /// </summary>
        private void NumericSpin_Load(object sender, EventArgs e)
        {
            spinControl.Minimum = Minimum;
            spinControl.Maximum = Maximum;
        }

        private void txtNumber_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Out-of-range values are clamped, for example 500 becomes 128 when Maximum is 128, and
        /// unparsable text is cleared. e.Cancel is never set, so focus always moves on.
        /// </summary>
        private void txtNumber_Validating(object sender, CancelEventArgs e)
        {
            int n=0;
            try
            {
                n = Convert.ToInt32(txtNumber.Text);
                if (n > Maximum)
                    n = Maximum;
                else if (n < Minimum)
                    n = Minimum;
                txtNumber.Text = n.ToString();
            }
            catch
            {
                txtNumber.Text = "";
            }
        }
    }
    
}
