/*
 * A startup status window with no control box, centered on screen. A timer copies the static
 * Form1.LoadingStatusText into a centered label every 100 ms, so code elsewhere only has to set
 * that field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AsteriskClient
{
    /// <summary>
    /// The loading screen shown while the program starts; it shows Form1.LoadingStatusText.
    /// </summary>
    public class Loading : Form
    {
        private Label labelStatus = new Label();
        private Timer timerStatus = new Timer();

        public Loading()
        {
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(320, 70);
            this.Text = Form1.AppName;
            this.labelStatus.Dock = DockStyle.Fill;
            this.labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(this.labelStatus);
            this.timerStatus.Interval = 100;
            // Because the label is polled, it can lag the field by up to one 100 ms tick.
            this.timerStatus.Tick += (sender, e) => this.labelStatus.Text = Form1.LoadingStatusText;
            this.timerStatus.Start();
        }
    }
}
