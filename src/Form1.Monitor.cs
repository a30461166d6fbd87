/*
 * Keeps the monitor window current from the extensions' statuses and the group servers' SOAP
 * service. A status timer starts refreshStatus on a background worker and fills each row's call or
 * voicemail text from its extStatus, plus the local call panel. When the worker reports a change,
 * AnnounceStatusChanges and initalizeScreen run on the window's thread. CheckTokens renews each
 * group's saved web token, which SyncCallHistory sends with its requests. Status changes can raise
 * a small topmost popup that a second timer hides. Hovering an action button or a status shows its
 * name in a floating panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using AsteriskClient.Properties;
using AsteriskClient.ServiceReference1;
using Newtonsoft.Json;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// A code not listed here is shown by StatusName as its number: 9 gives "9".
        /// </summary>
        static readonly Dictionary<int, string> StatusNames = new Dictionary<int, string>
        {
            { -1, "Not Found" }, { 0, "Idle" }, { 1, "In Use" }, { 2, "Busy" }, { 4, "Unavailable" }, { 8, "Ringing" }, { 16, "On Hold" }
        };

        /// <summary>
        /// Keyed by the single letter shown as an action button's Text.
        /// </summary>
        static readonly Dictionary<string, string> ActionNames = new Dictionary<string, string>
        {
            { "C", "Call" }, { "L", "Listen" }, { "W", "Whisper" }, { "B", "Barge" }, { "S", "Steal" }
        };

        /// <summary>
        /// The last refresh error message, kept so a repeating error is logged once. It is null
        /// after a refresh that succeeds.
        /// </summary>
        string lastRefreshError;
        /// <summary>
        /// Built on first use, then hidden and shown again, never closed.
        /// </summary>
        Form popupWindow;
        Label popupLabel;

        public static string StatusName(int status)
        {
            string name;
            return StatusNames.TryGetValue(status, out name) ? name : status.ToString();
        }

        /// <summary>
        /// Statuses 1, 2, 8 and 16 are a call: in use, busy, ringing or on hold.
        /// </summary>
        static bool IsInCall(int status)
        {
            return status == 1 || status == 2 || status == 8 || status == 16;
        }

        static string CallTime(DateTime start)
        {
            // Minutes are not wrapped into hours: 75 minutes 5 seconds shows as 75:05.
            TimeSpan time = DateTime.Now - start;
            return string.Format("{0}:{1:00}", (int)time.TotalMinutes, time.Seconds);
        }

        public static integration_ioSoapClient CreateSoapClient(GroupServer server)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // Raised to the largest value so large replies, such as a full call history, are not
            // rejected by the binding's default limit.
            binding.MaxReceivedMessageSize = int.MaxValue;
            // Any port in ServerIP becomes part of the service URL.
            return new integration_ioSoapClient(binding, new EndpointAddress(string.Format("http://{0}/integration_io.asmx", server.ServerIP)));
        }

        /// <summary>
        /// Each group's saved token is checked with the server; one it no longer knows is replaced
        /// by a new one, and the tokens are saved.
        /// </summary>
        public static void CheckTokens()
        {
            // Each group is tried separately, so an unreachable server is logged and the others
            // are still checked. SaveSettings runs once at the end, even if every check failed.
            foreach (ExtensionGroups group in ListOfExtensionGroups)
            {
                SendRecieveSendingData = true;
                try
                {
                    integration_ioSoapClient client = CreateSoapClient(group.GroupsServer);
                    if (!client.ExternalAuthentication(new SWSToken { Token = group.GroupsServer.Token }))
                    {
                        // A new token is requested only when the saved one is refused. A status
                        // other than "1" leaves the old token in place.
                        AuthGetTokenResult result = JsonConvert.DeserializeObject<AuthGetTokenResult>(client.GetToken());
                        if (result.header.status == "1")
                        {
                            group.GroupsServer.Token = result.responce.token;
                        }
                        else
                        {
                            InsertErrorLog(string.Format("Web Error GETTOKEN : {0}", string.Join(", ", result.header.error ?? new List<string>())));
                        }
                    }
                }
                catch (Exception ee)
                {
                    InsertErrorLog(string.Format("Web Error TOKEN {0} : {1}", group.GroupsServer.ServerIP, ee.Message));
                }
                finally
                {
                    SendRecieveSendingData = false;
                }
            }
            SaveSettings();
        }

        private void timerCheckExtStatus_Tick(object sender, EventArgs e)
        {
            checkIfConnected();
            // The refresh is skipped while the previous one is still running, so a slow server
            // never stacks refreshes. The text below uses the statuses from the last finished
            // refresh.
            if (!this.backgroundWorkerRefreshStatus.IsBusy)
            {
                this.backgroundWorkerRefreshStatus.RunWorkerAsync();
            }
            this.toolStripStatusLabel1.Text = ListOfExtensionGroups.Count == 0 ? "No group yet: add one in Tools > Settings" : ManagerConnectionState;
            List<myBuilder> builders = ListOfExtBuilders;
            // Row 0 is the local extension and appears in the caller panel below instead. Other
            // rows show caller ID and call time while in a call, the new voicemail count when idle
            // (status 0), and nothing otherwise, so status 4 leaves both blank.
            for (int i = 1; i < builders.Count; i++)
            {
                extension ext = builders[i].Extension;
                builders[i].LabelInformation2.Text = IsInCall(ext.extStatus) ? builders[i].CIDstring
                    : ext.extStatus == 0 ? string.Format("New Messages: {0}", ext.NumberOfNewVoiceMails) : "";
                builders[i].LabelTimeCounter2.Text = IsInCall(ext.extStatus) ? CallTime(ext.CallStartTime) : "";
            }
            // With no rows, the caller panel is cleared and the transfer and end buttons are
            // hidden.
            bool inCall = builders.Count > 0 && IsInCall(builders[0].Extension.extStatus);
            this.labelCallerIDName.Text = inCall ? builders[0].Extension.AnsweredCIDName : "";
            this.labelCallerIDNumber.Text = inCall ? builders[0].Extension.AnsweredCID : "";
            this.labelCallerCallTime.Text = inCall ? CallTime(builders[0].Extension.CallStartTime) : "";
            this.buttonTransfer.Visible = inCall;
            this.btnEndCall.Visible = inCall;
        }

        private void backgroundWorkerRefreshStatus_DoWork(object sender, DoWorkEventArgs e)
        {
            refreshStatus();
        }

        private void backgroundWorkerRefreshStatus_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A server that stays down is logged once, not every second.
            string error = e.Error == null ? null : e.Error.Message;
            if (error != null && error != this.lastRefreshError)
            {
                InsertErrorLog(string.Format("REFRESHSTATUS : {0}", error));
            }
            this.lastRefreshError = error;
            // The flag is cleared before announcing, so each reported change is announced and
            // redrawn once.
            if (this.extStatusHasChanged)
            {
                this.extStatusHasChanged = false;
                AnnounceStatusChanges();
                initalizeScreen();
            }
        }

        void AnnounceStatusChanges()
        {
            List<string> changes = new List<string>();
            // Row 0 is never announced. PreviousExtStatus is updated whether or not popups are
            // enabled, so turning them on later does not replay old changes. A line reads like
            // "Reception (201): Ringing".
            foreach (myBuilder builder in ListOfExtBuilders.Skip(1).Where(b => b.Extension.extStatus != b.Extension.PreviousExtStatus))
            {
                changes.Add(string.Format("{0} ({1}): {2}", builder.Extension.extName, builder.Extension.extNumber, StatusName(builder.Extension.extStatus)));
                builder.Extension.PreviousExtStatus = builder.Extension.extStatus;
            }
            if (ShowPopUpOnStatusChange && changes.Count > 0)
            {
                ShowPopup(string.Join(Environment.NewLine, changes));
            }
        }

        void ShowPopup(string text)
        {
            HintFormText = text;
            if (this.popupWindow == null)
            {
                this.popupWindow = new Form();
                this.popupWindow.FormBorderStyle = FormBorderStyle.None;
                this.popupWindow.ShowInTaskbar = false;
                this.popupWindow.TopMost = true;
                this.popupWindow.BackColor = Color.White;
                this.popupWindow.StartPosition = FormStartPosition.Manual;
                this.popupWindow.Size = new Size(280, 80);
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                this.popupWindow.Location = new Point(screen.Right - 290, screen.Bottom - 90);
                this.myHeaderClosePopup.Image = Resources.Close;
                this.myHeaderClosePopup.SizeMode = PictureBoxSizeMode.Zoom;
                this.myHeaderClosePopup.SetBounds(258, 4, 18, 18);
                // Both the close picture and the label hide the popup through the timer's tick
                // handler.
                this.myHeaderClosePopup.Click += new EventHandler(timerClosePopWindow_Tick);
                this.popupLabel = new Label();
                this.popupLabel.SetBounds(8, 8, 246, 64);
                this.popupLabel.Click += new EventHandler(timerClosePopWindow_Tick);
                this.popupWindow.Controls.Add(this.myHeaderClosePopup);
                this.popupWindow.Controls.Add(this.popupLabel);
            }
            this.popupLabel.Text = HintFormText;
            this.popupWindow.Show();
            // Stopping and starting the timer restarts the countdown, so a new change keeps the
            // popup up for a full interval.
            this.timerClosePopWindow.Stop();
            this.timerClosePopWindow.Start();
        }

        private void timerClosePopWindow_Tick(object sender, EventArgs e)
        {
            this.timerClosePopWindow.Stop();
            this.popupWindow.Hide();
        }

        /// <summary>
        /// An action button names its action by the letter in its Text; a status picture or label
        /// names its row's status.
        /// </summary>
        public static string HoverText(Control control)
        {
            string action;
            // An action button whose Text is "B" gives "Barge". A control that is neither an
            // action button nor a row's status gives an empty string.
            if (ActionNames.TryGetValue(control.Text, out action))
            {
                return action;
            }
            myBuilder row = ListOfExtBuilders.FirstOrDefault(b => b.picBox2 == control || b.LbStatus2 == control);
            return row == null ? "" : StatusName(row.Extension.extStatus);
        }

        private void myActionButton2_MouseEnter(object sender, EventArgs e)
        {
            Control control = (Control)sender;
            this.LabelMouseOverButton2.Text = HoverText(control);
            // The panel goes to the hovered control's top-right corner, converted from screen
            // coordinates to the window's coordinates.
            this.PanelMouseOverButton2.Location = this.PointToClient(control.PointToScreen(new Point(control.Width, 0)));
            this.PanelMouseOverButton2.Visible = true;
            this.PanelMouseOverButton2.BringToFront();
        }

        private void myActionButton2_MouseLeave(object sender, EventArgs e)
        {
            this.PanelMouseOverButton2.Visible = false;
        }

        private void timerSendRecieveStatusUpdater_Tick(object sender, EventArgs e)
        {
            // The two flags make a code: 1 for sending, 2 for receiving, 3 for both, 0 for
            // neither. Tag holds the last code, so the image is replaced only when the code
            // changes.
            int state = (SendRecieveSendingData ? 1 : 0) + (SendRecieveRecievingData ? 2 : 0);
            if (!object.Equals(this.toolStripStatusLabel1.Tag, state))
            {
                this.toolStripStatusLabel1.Tag = state;
                this.toolStripStatusLabel1.Image = state == 3 ? Resources.SendRecieve_UpAndDown : state == 1 ? Resources.SendRecieve_Upload : state == 2 ? Resources.SendRecieve_Download : null;
            }
        }
    }
}
