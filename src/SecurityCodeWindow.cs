using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AlreTor
{
    /// <summary>
    /// 
    /// This class is a modal window which allows a user to enter a 4-character
    /// pass code, known only to the user and displayed on the client hardware.
    /// 
    /// </summary>
    public partial class SecurityCodeWindow : Form
    {
        //
        // Hive discovery security code
        //
        string hive_code;

        //
        // Indicate whether the code the user entered was correct
        //
        bool success;

        //
        // Constructor
        //
        public SecurityCodeWindow()
        {
             InitializeComponent();
        }

        // Dialog box entry/exit point
        // Based on the conditions of the caller, will return the
        // effective success/fail
        public bool prompt_dialog(string code)
        {
            hive_code = code;
            // Blocks until the form closes. success becomes true only through a matching submit,
            // so closing the window without one never sets it.
            ShowDialog();
            return success;
        }

        // Keypress handler for the pass code textbox
        // Allows only valid numbers/letters and backspace
        private void sec_textbox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as backspace pass through. The later match is an exact,
            // case-sensitive string comparison.
            if (!(char.IsControl(e.KeyChar) || (char.IsLetterOrDigit(e.KeyChar))))
            {
                e.Handled = true;
            }
        }

        // Submit button handler
        private void submit_Click(object sender, EventArgs e)
        {
            // Successful, close the dialog
            if (sec_code.Text == hive_code)
            {
                success = true;
                sec_code.BackColor = Color.Green;
                this.Close();
            }
            // Invalid code, shake the form back and forth to indicate an error
            else
            {
                Shake(this);
                sec_code.Focus();
                success = false;
            }
        }

        // Dialog box shake handler
        // If we get the wrong PIN, shake the dialog to indicate an error was made
        static void Shake(Form form)
        {
            var original = form.Location;
            // The fixed seed makes every shake follow the same offset sequence. Next(-10, 10)
            // yields -10 to 9.
            var random = new Random(1337);
            const int shake_amplitude = 10;
            const int shake_count = 10;
            const int shake_refresh_time = 10;

            for (int i = 0; i < shake_count; i++)
            {
                form.Location = new Point(original.X + random.Next(-shake_amplitude, shake_amplitude), original.Y);
                // Sleeping on the UI thread freezes input for about 10 × 10 = 100 ms per shake.
                Thread.Sleep(shake_refresh_time);
            }
            // Restore the exact start point so repeated shakes never drift the window.
            form.Location = original;
        }

        // Load handler
        private void SecurityCodeWindow_Load(object sender, EventArgs e)
        {
            // Also wired to Activated, so focus returns to the textbox each time the window is
            // activated.
            sec_code.Focus();
        }

        // <Enter> keypress handler for the textbox
        // If the user presses <enter>, make this the same as the submit button
        private void sec_code_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                submit_Click(sender, null);
            }
        }
    }
}
