/*
 * A small fixed-size tool window with a number box and a 14-button keypad. Digits, * and # are
 * appended to the box, < removes the last character, and Call passes the box's text unchanged
 * (even when empty) to the owner's PlaceCall.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AsteriskClient
{
    /// <summary>
    /// A small keypad; Call places the number through the dial box's path.
    /// </summary>
    public class Dialer : Form
    {
        private TextBox textBoxNumber = new TextBox();

        public Dialer(Form1 owner)
        {
            this.Text = "Dialer";
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ClientSize = new Size(180, 250);
            this.textBoxNumber.Font = new Font(FontFamily.GenericSansSerif, 14f);
            this.textBoxNumber.SetBounds(10, 10, 160, 30);
            this.Controls.Add(this.textBoxNumber);
            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#", "<", "Call" };
            for (int i = 0; i < keys.Length; i++)
            {
                Button key = new Button();
                key.Text = keys[i];
                // The keys form three columns 55 px apart and rows 40 px apart, starting at y 45.
                // For example, "<" (index 12) lands at x 10, y 205, and "Call" (index 13) at x 65,
                // y 205; Call's 105 px width makes it span two columns and end at x 170, level
                // with the number box.
                key.SetBounds(10 + 55 * (i % 3), 45 + 40 * (i / 3), i == 13 ? 105 : 50, 35);
                key.Click += (sender, e) =>
                {
                    // Each key is told apart by its caption, so changing a caption in keys changes
                    // what that button does.
                    string pressed = ((Button)sender).Text;
                    if (pressed == "Call")
                    {
                        owner.PlaceCall(this.textBoxNumber.Text);
                    }
                    else if (pressed == "<")
                    {
                        // Math.Max keeps the Substring length at 0, so pressing < on an empty box
                        // leaves it empty instead of throwing.
                        this.textBoxNumber.Text = this.textBoxNumber.Text.Substring(0, Math.Max(this.textBoxNumber.Text.Length - 1, 0));
                    }
                    else
                    {
                        this.textBoxNumber.AppendText(pressed);
                    }
                };
                this.Controls.Add(key);
            }
        }
    }
}
