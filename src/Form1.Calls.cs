/*
 * Drives the selected group's PBX through one shared Asterisk Manager connection. It logs in,
 * tracks channels from NewState, Bridge and Hangup events, and sends Originate, Redirect, Hangup
 * and MailboxCount actions. The events fill ListOfIncomingChannels and set each listed extension's
 * Channel and OtherConnectedChannel. End Call and transfer then read those values from the local
 * extension's row, which is ListOfExtBuilders[0]. To place a call, the code sets PhoneNumberToCall
 * and MyPhoneCallVars before starting backgroundWorkerPlaceCall, whose DoWork reads both.
 * ConnectManager has to run first: SendManagerAction uses the static manager directly, and until
 * it is set every action fails and is logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsterNET.Manager;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Stays null while no group exists. A failed login leaves it set but not connected.
        /// </summary>
        public static ManagerConnection manager;

        /// <summary>
        /// Logs off any earlier connection and logs in to the selected group's server.
        /// </summary>
        public static void ConnectManager()
        {
            // Only a live connection is logged off. The old object, with its handlers, is dropped
            // either way.
            if (manager != null && manager.IsConnected())
            {
                manager.Logoff();
            }
            manager = null;
            if (ListOfExtensionGroups.Count == 0)
            {
                return;
            }
            GroupServer server = ListOfExtensionGroups[SelectedExtensionGroup].GroupsServer;
            // The AMI host is ServerIP with any port removed, since the same ServerIP is used for
            // the web URLs: "pbx:8080" connects to pbx on AMIPort.
            manager = new ManagerConnection(server.ServerIP.Split(':')[0], server.AMIPort, server.AMIUser, server.AMISecret);
            // Handlers are attached before login, so events that arrive right after login are not
            // missed.
            manager.NewState += new EventHandler<NewStateEvent>(manager_NewState);
            manager.Bridge += new EventHandler<BridgeEvent>(manager_Bridge);
            manager.Hangup += new EventHandler<HangupEvent>(manager_Hangup);
            LoginManager();
        }

        static void LoginManager()
        {
            string state;
            try
            {
                // The resulting state text appears in the status bar on the next status tick.
                manager.Login();
                state = "Connected to the PBX";
            }
            catch (Exception ee)
            {
                state = string.Format("Not connected to the PBX: {0}", ee.Message);
                // A login that keeps failing is logged once, not at every retry.
                if (state != ManagerConnectionState)
                {
                    InsertErrorLog(string.Format("AMI Login : {0}", ee.Message));
                }
            }
            ManagerConnectionState = state;
        }

        /// <summary>
        /// Returns the server's response whether or not it succeeded, or null when sending threw,
        /// for example with no connection. Both kinds of failure are logged under the action's
        /// name. The sending flag lights the upload icon and is cleared in the finally.
        /// </summary>
        public static ManagerResponse SendManagerAction(ManagerAction action)
        {
            SendRecieveSendingData = true;
            try
            {
                ManagerResponse response = manager.SendAction(action);
                if (!response.IsSuccess())
                {
                    InsertErrorLog(string.Format("AMI {0} : {1}", action.Action, response.Message));
                }
                return response;
            }
            catch (Exception ee)
            {
                InsertErrorLog(string.Format("AMI {0} : {1}", action.Action, ee.Message));
                return null;
            }
            finally
            {
                SendRecieveSendingData = false;
            }
        }

        static void manager_NewState(object sender, NewStateEvent e)
        {
            // The lock guards the channel list, which Hangup also changes. Repeated states of one
            // channel update its single entry instead of adding another.
            lock (ListOfIncomingChannels)
            {
                IncommingChannel channel = ListOfIncomingChannels.Find(c => c.Channel == e.Channel);
                if (channel == null)
                {
                    channel = new IncommingChannel();
                    channel.Channel = e.Channel;
                    ListOfIncomingChannels.Add(channel);
                }
                channel.ChannelState = e.ChannelState;
                channel.ChannelStateDesc = e.ChannelStateDesc;
                channel.CallerIdNum = e.CallerIdNum;
                channel.CallerIdName = e.CallerIdName;
            }
            // A listed extension's channel is known from its first state, so End reaches a ringing call.
            myBuilder builder = FindBuilder(e.Channel);
            if (builder != null)
            {
                builder.Extension.Channel = e.Channel;
            }
        }

        /// <summary>
        /// "SIP/101-0000000a" belongs to extension 101.
        /// </summary>
        static myBuilder FindBuilder(string channel)
        {
            // The "-" after the number stops extension 10 from claiming "SIP/101-…". Channels that
            // do not start with "SIP/" match no row.
            return ListOfExtBuilders.FirstOrDefault(b => channel.StartsWith(string.Format("SIP/{0}-", b.Extension.extNumber)));
        }

        static void manager_Bridge(object sender, BridgeEvent e)
        {
            // Both sides are checked, so a call between two listed extensions updates both rows,
            // each pointing at the other's channel.
            string[] channels = { e.Channel1, e.Channel2 };
            string[] numbers = { e.CallerId1, e.CallerId2 };
            for (int side = 0; side < 2; side++)
            {
                myBuilder builder = FindBuilder(channels[side]);
                if (builder == null)
                {
                    continue;
                }
                builder.Extension.Channel = channels[side];
                builder.Extension.OtherConnectedChannel = channels[1 - side];
                // The first channel of a bridge is the one that called.
                bool incoming = side == 1;
                // Only the local extension's row opens the URL. Its side picks the setting: as
                // Channel2 the call is incoming and OpenURLOnAnswer applies, and the URL gets
                // CallerId1, the other side's number.
                if (builder == ListOfExtBuilders[0] && !string.IsNullOrEmpty(URLtoOpen) && (incoming ? OpenURLOnAnswer : OpenURLOnAnswerOut))
                {
                    try
                    {
                        OpenWithSystem(BuildAnswerUrl(numbers[1 - side]));
                    }
                    catch (Exception ee)
                    {
                        // A failure to open is only logged, so the loop still handles the other
                        // side.
                        InsertErrorLog(string.Format("Open URL : {0}", ee.Message));
                    }
                }
            }
        }

        static void manager_Hangup(object sender, HangupEvent e)
        {
            lock (ListOfIncomingChannels)
            {
                // A hung-up channel is removed from the list, and every row on either end of it is
                // cleared, so End Call and transfer stop acting on it.
                ListOfIncomingChannels.RemoveAll(c => c.Channel == e.Channel);
            }
            foreach (myBuilder builder in ListOfExtBuilders.Where(b => b.Extension.Channel == e.Channel || b.Extension.OtherConnectedChannel == e.Channel))
            {
                builder.Extension.Channel = "";
                builder.Extension.OtherConnectedChannel = "";
            }
        }

        /// <summary>
        /// URLtoOpen followed by the other party's number; the country code 1 of an 11-digit number
        /// is kept only with IncludeCountryCode.
        /// </summary>
        public static string BuildAnswerUrl(string number)
        {
            // "15550001234" becomes "5550001234" unless IncludeCountryCode is set. Numbers of any
            // other length, or starting with another digit, pass through unchanged.
            if (number.Length == 11 && number.StartsWith("1") && !IncludeCountryCode)
            {
                number = number.Substring(1);
            }
            return URLtoOpen + number;
        }

        /// <summary>
        /// Opens a URL or a file with the system's opener, which on Unix is xdg-open.
        /// </summary>
        public static void OpenWithSystem(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The target is quoted so a path with spaces reaches xdg-open as one argument. On
                // other platforms, Process.Start opens it with the shell's default program.
                Process.Start("xdg-open", "\"" + target + "\"");
            }
            else
            {
                Process.Start(target);
            }
        }

        /// <summary>
        /// A contact picked from the list reads "Name &lt;number&gt;", and only its number is
        /// dialled. An empty number places no call.
        /// </summary>
        public void PlaceCall(string number)
        {
            // Takes the text between the first "<" and the next ">": "Front Desk <202>" dials 202.
            // Text without angle brackets is dialled as typed, trimmed.
            Match contact = Regex.Match(number, "<([^>]*)>");
            number = (contact.Success ? contact.Groups[1].Value : number).Trim();
            // A call still being placed makes this one return quietly, because RunWorkerAsync
            // throws if the worker is busy.
            if (number.Length == 0 || this.backgroundWorkerPlaceCall.IsBusy)
            {
                return;
            }
            // Clearing the variables drops any SPYNUM left over from a supervise click.
            this.MyPhoneCallVars.Clear();
            this.PhoneNumberToCall = number;
            this.backgroundWorkerPlaceCall.RunWorkerAsync();
        }

        private void textBoxCall_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the text box from also handling Enter.
                e.SuppressKeyPress = true;
                PlaceCall(this.textBoxCall.Text);
            }
        }

        private void textBoxCall_MouseEnter(object sender, EventArgs e)
        {
            this.textBoxCall.Focus();
        }

        private void buttonPlaceCall_Click(object sender, EventArgs e)
        {
            PlaceCall(this.textBoxCall.Text);
        }

        private void myCallButton_Click(object sender, EventArgs e)
        {
            // Call buttons carry the text to dial in their Tag, and it goes through the same
            // parsing as typed text.
            PlaceCall(((PictureBox)sender).Tag.ToString());
        }

        private void myBardgeButton_Click(object sender, EventArgs e)
        {
            SuperviseCall((PictureBox)sender, "5557");
        }

        /// <summary>
        /// Dials a feature number with SPYNUM set to the extension of the clicked row.
        /// </summary>
        void SuperviseCall(PictureBox button, string featureNumber)
        {
            this.MyPhoneCallVars.Clear();
            // SPYNUM is sent as a channel variable of the originate. It comes from the clicked
            // button's Tag.
            this.MyPhoneCallVars.Add("SPYNUM", button.Tag.ToString());
            this.PhoneNumberToCall = featureNumber;
            this.backgroundWorkerPlaceCall.RunWorkerAsync();
        }

        private void backgroundWorkerPlaceCall_DoWork(object sender, DoWorkEventArgs e)
        {
            ExtensionGroups group = ListOfExtensionGroups[SelectedExtensionGroup];
            // The PBX first rings the local extension's SIP channel; when that answers, it dials
            // PhoneNumberToCall at priority 1 of the group's context. Async makes the server reply
            // without waiting for the answer. The variables are copied into a new dictionary, so
            // later edits to MyPhoneCallVars do not reach this action.
            OriginateAction action = new OriginateAction();
            action.Channel = string.Format("SIP/{0}", group.LocalExtension);
            action.Context = group.GroupsServer.Context;
            action.Exten = this.PhoneNumberToCall;
            action.Priority = "1";
            action.Async = "true";
            action.Variable = new Dictionary<string, string>(this.MyPhoneCallVars);
            SendManagerAction(action);
        }

        private void buttonTransfer_Click(object sender, EventArgs e)
        {
            SetTransferMode(!TransferButtonClicked);
        }

        void SetTransferMode(bool transferring)
        {
            TransferButtonClicked = transferring;
            this.panelInstructionsForTransfer.Visible = transferring;
            // Row 0, the local extension, is skipped so it is never offered as a transfer target.
            // BringToFront keeps the transfer buttons above the row's other controls.
            foreach (myBuilder builder in ListOfExtBuilders.Skip(1))
            {
                builder.BtnTransferToExtension.Visible = transferring;
                builder.BtnTransferToExtensionVM.Visible = transferring;
                builder.BtnTransferToExtension.BringToFront();
                builder.BtnTransferToExtensionVM.BringToFront();
            }
        }

        /// <summary>
        /// Moves the local extension's other party to exten and leaves transfer mode.
        /// </summary>
        void TransferCall(string exten)
        {
            RedirectAction action = new RedirectAction();
            // The far end's channel is redirected, not the local one, so the other party moves to
            // exten in the group's context and the local phone is released.
            action.Channel = ListOfExtBuilders[0].Extension.OtherConnectedChannel;
            action.Context = ListOfExtensionGroups[SelectedExtensionGroup].GroupsServer.Context;
            action.Exten = exten;
            action.Priority = "1";
            SendManagerAction(action);
            SetTransferMode(false);
        }

        private void btnEndCall_Click(object sender, EventArgs e)
        {
            HangupAction action = new HangupAction();
            // Ends the local extension's own channel, which the event handlers set as soon as it
            // has a state.
            action.Channel = ListOfExtBuilders[0].Extension.Channel;
            SendManagerAction(action);
        }

        static void GetVoicemailCount(extension ext)
        {
            MailboxCountAction action = new MailboxCountAction();
            action.Mailbox = ext.extNumber.ToString();
            // The cast gives null for any other response type. Counts and LastChecked change only
            // on success, so a failed query keeps the previous values.
            MailboxCountResponse response = SendManagerAction(action) as MailboxCountResponse;
            if (response != null && response.IsSuccess())
            {
                ext.NumberOfNewVoiceMails = response.NewMessages;
                ext.NumberOfOldVoiceMails = response.OldMessages;
                ext.LastChecked = DateTime.Now;
            }
        }

        void GatherVoicemailCounts()
        {
            // Needs a manager object. The worker then queries every row, one action after another.
            if (manager != null && !this.backgroundWorkerGatherExtensionDetails.IsBusy)
            {
                this.backgroundWorkerGatherExtensionDetails.RunWorkerAsync();
            }
        }

        private void backgroundWorkerGatherExtensionDetails_DoWork(object sender, DoWorkEventArgs e)
        {
            // ToList copies the rows, so the worker walks a fixed list even if the window's thread
            // changes the original.
            foreach (myBuilder builder in ListOfExtBuilders.ToList())
            {
                GetVoicemailCount(builder.Extension);
            }
        }

        private void tabControlMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Opening the voicemail tab queries only the local extension. Its labels are set when
            // the worker completes, which runs on the window's thread.
            if (this.tabControlMain.SelectedTab == this.tabPageVoiceMail && manager != null && !this.backgroundWorkerGatherSpecificExtensionDetails.IsBusy)
            {
                ExtensionToGetInformaionFor = ListOfExtBuilders[0].Extension.extNumber;
                this.backgroundWorkerGatherSpecificExtensionDetails.RunWorkerAsync();
            }
            if (this.tabControlMain.SelectedTab == this.tabPageCallHistory)
            {
                ShowCallHistory();
            }
        }

        private void backgroundWorkerGatherSpecificExtensionDetails_DoWork(object sender, DoWorkEventArgs e)
        {
            // ExtensionToGetInformaionFor is set just before the worker starts and read here.
            GetVoicemailCount(ListOfExtBuilders.First(b => b.Extension.extNumber == ExtensionToGetInformaionFor).Extension);
        }

        private void backgroundWorkerGatherSpecificExtensionDetails_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The labels show whatever counts the local row holds, so after a failed query they
            // keep the last known values.
            extension local = ListOfExtBuilders[0].Extension;
            this.labelVoicemailNew.Text = string.Format("New Messages: {0}", local.NumberOfNewVoiceMails);
            this.labelVoicemailOld.Text = string.Format("Old Messages: {0}", local.NumberOfOldVoiceMails);
        }

        private void dialerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each click opens a new Dialer owned by this window.
            new Dialer(this).Show(this);
        }
    }
}
