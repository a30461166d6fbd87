/*
 * Keeps the local extension's call history in ListOfCallHistoryRecords and in a local SQL table.
 * New records are fetched from the group's server on a background worker started by a timer.
 * Server records arrive as JSON and are stored raw, keyed by uniqueid. ToCallHistoryRecord turns
 * them into display records both when they are loaded from the table and when they are synced, so
 * LoadCallHistory has to run first for the sync's duplicate check to see calls already stored.
 * ShowCallHistory rebuilds every row after each search keystroke, filter change, tab switch or
 * successful sync. Outlook contacts are read on another worker and merged into namesCollection
 * without duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsteriskClient.Properties;
using Newtonsoft.Json;
using OutlookApi;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The other party is the destination of an outgoing call, named as in the group where it
        /// is monitored, and the caller of an incoming one, named by its caller ID ("Name" &lt;number&gt;).
        /// </summary>
        static CallHistoryRecord ToCallHistoryRecord(ExtCallHistoryResults result, int localExtension)
        {
            CallHistoryRecord record = new CallHistoryRecord();
            // A call counts as outgoing only when its source equals the local extension exactly as
            // text. Any other source, including an empty one, makes it incoming.
            record.CallDirection = result.src == localExtension.ToString() ? "outgoing" : "incoming";
            // Takes the name before the "<" with or without quotes: "\"Front Desk\" <202>" gives
            // Front Desk, and "Front Desk <202>" gives "Front Desk " before the Trim below. A clid
            // with no "<" fails to match, and a null clid is matched as empty.
            Match callerId = Regex.Match(result.clid ?? "", "^\"?([^\"<]*)\"?\\s*<");
            record.CallerIDNumber = record.CallDirection == "outgoing" ? result.dst : result.src;
            // Outgoing calls, and incoming ones whose caller ID has no name part, are named by the
            // first listed extension with that number, or by the number itself when none matches.
            record.CallerIDName = record.CallDirection == "incoming" && callerId.Success ? callerId.Groups[1].Value.Trim()
                : ListOfExtBuilders.Where(b => b.Extension.extNumber.ToString() == record.CallerIDNumber).Select(b => b.Extension.extName).FirstOrDefault() ?? record.CallerIDNumber;
            record.CallerIDDestination = result.dst;
            // An unparseable calldate throws here, which makes LoadCallHistory or SyncCallHistory
            // throw too.
            record.CallStartTime = DateTime.Parse(result.calldate, CultureInfo.InvariantCulture);
            record.CallDuration = TimeSpan.FromSeconds(result.duration);
            record.CallHasRecording = result.recording;
            record.CallUID = result.uniqueid;
            record.CallResult = result.result;
            // The path depends only on uniqueid, so playing the same call again downloads over the
            // same temp file.
            record.CallRecoringFileName = Path.Combine(Path.GetTempPath(), string.Format("recording-{0}.wav", result.uniqueid));
            return record;
        }

        static int LocalExtension()
        {
            // Gives 0 when no group exists. Records loaded before any group is set therefore all
            // count as incoming unless their source is "0".
            return ListOfExtensionGroups.Count > 0 ? ListOfExtensionGroups[SelectedExtensionGroup].LocalExtension : 0;
        }

        public static void LoadCallHistory()
        {
            // Replaces the whole in-memory list. Each row's first column holds the JSON that
            // SyncCallHistory stored, and direction and names are worked out again from the
            // current local extension and extension list.
            ListOfCallHistoryRecords = QuerySql(connStringCallHistory, "SELECT record FROM callhistory")
                .Select(row => ToCallHistoryRecord(JsonConvert.DeserializeObject<ExtCallHistoryResults>((string)row[0]), LocalExtension())).ToList();
        }

        /// <summary>
        /// Asks the server for the local extension's call history and keeps the records it did not
        /// hold yet; returns how many were added.
        /// </summary>
        public static int SyncCallHistory()
        {
            // Indexes the group list without a check, so it throws when no group exists. The timer
            // starts the worker only when one does.
            ExtensionGroups group = ListOfExtensionGroups[SelectedExtensionGroup];
            string action = JsonConvert.SerializeObject(new Dictionary<string, string> { { "process", "callhistory" }, { "extn", group.LocalExtension.ToString() }, { "token", group.GroupsServer.Token } });
            // This flag drives the status bar's upload icon. The finally clears it even when the
            // SOAP call throws, and that exception then passes on to the caller.
            SendRecieveSendingData = true;
            ExtCallHistoryResult result;
            try
            {
                result = JsonConvert.DeserializeObject<ExtCallHistoryResult>(CreateSoapClient(group.GroupsServer).ProcessClientAction(action));
            }
            finally
            {
                SendRecieveSendingData = false;
            }
            // Status "1" means success. Any other status logs the server's error list and adds
            // nothing.
            if (result.header.Status != "1")
            {
                InsertErrorLog(string.Format("Web Error CALLHISTORY : {0}", string.Join(", ", result.header.error ?? new List<string>())));
                return 0;
            }
            int added = 0;
            // Records whose uniqueid is already in memory are skipped, so a reply holding the full
            // history adds only the new calls. Each new record is saved to the table before it is
            // added to the list.
            foreach (ExtCallHistoryResults record in result.responce.Where(r => !ListOfCallHistoryRecords.Exists(c => c.CallUID == r.uniqueid)))
            {
                QuerySql(connStringCallHistory, "INSERT OR REPLACE INTO callhistory (uniqueid, record) VALUES (@p0, @p1)", record.uniqueid, JsonConvert.SerializeObject(record));
                ListOfCallHistoryRecords.Add(ToCallHistoryRecord(record, group.LocalExtension));
                added++;
            }
            return added;
        }

        private void timerSyncCallHistory_Tick(object sender, EventArgs e)
        {
            // Skips a tick while the previous sync is still running, and does nothing until a
            // group exists.
            if (ListOfExtensionGroups.Count > 0 && !this.backgroundWorkerGetCallHistory.IsBusy)
            {
                this.backgroundWorkerGetCallHistory.RunWorkerAsync();
            }
        }

        private void backgroundWorkerGetCallHistory_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (SyncCallHistory() > 0)
                {
                    // The worker hands the redraw to the window's thread with BeginInvoke. It
                    // redraws only when records were added and the history tab is showing;
                    // otherwise the rows are built when the tab is next selected.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (this.tabControlMain.SelectedTab == this.tabPageCallHistory)
                        {
                            ShowCallHistory();
                        }
                    }));
                }
            }
            catch (Exception ee)
            {
                // Network, server and parsing failures all end up here; they are logged, and the
                // next tick tries again.
                InsertErrorLog(string.Format("Web Error CALLHISTORY : {0}", ee.Message));
            }
        }

        /// <summary>
        /// Sets a control's bounds and adds it to its parent, for the windows laid out in code.
        /// </summary>
        internal static Control Place(Control parent, Control control, int x, int y, int width, int height)
        {
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            // Returning the control lets a caller set one more property, such as Text, in the same
            // statement.
            return control;
        }

        /// <summary>
        /// One row per record, newest first, of those whose name or number holds the search text
        /// and, with "Show Recording Only", that have a recording.
        /// </summary>
        public void ShowCallHistory()
        {
            // Old rows are removed from both the panel and ListOfCallHistoryUIs before rebuilding.
            // The number of rows already in ListOfCallHistoryUIs sets each new row's top, so the
            // third row sits at y 72 (36 × 2).
            this.panelCallHistoryRecords.Controls.Clear();
            ListOfCallHistoryUIs.Clear();
            string search = this.textBoxCallHistoryLiveSearch.Text.Trim();
            // An empty search matches every record, since IndexOf and Contains both accept the
            // empty string. The name match ignores case; the number match does not.
            foreach (CallHistoryRecord record in ListOfCallHistoryRecords.OrderByDescending(r => r.CallStartTime)
                .Where(r => r.CallerIDName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || r.CallerIDNumber.Contains(search))
                .Where(r => r.CallHasRecording || !this.checkBoxCallHistoryFilterHasRecording.Checked))
            {
                CallListUI row = new CallListUI();
                Place(this.panelCallHistoryRecords, row.panelBackground, 0, 36 * ListOfCallHistoryUIs.Count, 400, 36);
                Place(row.panelBackground, row.panelMain, 2, 2, 396, 32).BackColor = Color.White;
                Place(row.panelMain, row.pictureBoxCallDirection, 4, 6, 20, 20);
                Place(row.panelMain, row.labelCallerName, 28, 2, 130, 15).Text = record.CallerIDName;
                Place(row.panelMain, row.labelCallerNumber, 28, 17, 130, 15).Text = record.CallerIDNumber;
                Place(row.panelMain, row.labelCallStartTime, 160, 9, 120, 15).Text = record.CallStartTime.ToString("g");
                Place(row.panelMain, row.labelCallDuration, 282, 9, 50, 15).Text = record.CallDuration.ToString();
                Place(row.panelMain, row.btnCallRecord, 336, 6, 20, 20);
                // Every row has a play button, but it is shown only when the record has a
                // recording.
                Place(row.panelMain, row.btnCallPlayRecording, 362, 6, 20, 20).Visible = record.CallHasRecording;
                row.pictureBoxCallDirection.Image = record.CallDirection == "outgoing" ? Resources.OutBoundIcon : Resources.Voice_Logo;
                row.btnCallRecord.Image = Resources.PlaceCall;
                row.btnCallPlayRecording.Image = Resources.Recording;
                foreach (PictureBox picture in new[] { row.pictureBoxCallDirection, row.btnCallRecord, row.btnCallPlayRecording })
                {
                    picture.SizeMode = PictureBoxSizeMode.Zoom;
                }
                // Each handler captures that pass's own record. The dial button dials the other
                // party's number whichever way the call went.
                row.btnCallRecord.Click += (sender, e) => PlaceCall(record.CallerIDNumber);
                row.btnCallPlayRecording.Click += (sender, e) => PlayRecording(record);
                ListOfCallHistoryUIs.Add(row);
            }
        }

        public static void PlayRecording(CallHistoryRecord record)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Uses the currently selected group's server and fetches over plain HTTP by
                    // uniqueid. Any failure in the download or in opening the file is logged, and
                    // nothing plays.
                    client.DownloadFile(string.Format("http://{0}/monitorapi/recording.php?uniqueid={1}", ListOfExtensionGroups[SelectedExtensionGroup].GroupsServer.ServerIP, record.CallUID), record.CallRecoringFileName);
                }
                OpenWithSystem(record.CallRecoringFileName);
            }
            catch (Exception ee)
            {
                InsertErrorLog(string.Format("Recording {0} : {1}", record.CallUID, ee.Message));
            }
        }

        private void textBoxCallHistoryLiveSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key release, including arrow keys, rebuilds the whole list.
            ShowCallHistory();
        }

        private void checkBoxCallHistoryFilterHasRecording_CheckedChanged(object sender, EventArgs e)
        {
            ShowCallHistory();
        }

        private void syncContactsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A second click while contacts are still being read is ignored.
            if (!this.backgroundWorkerReadContactsFromOutlook.IsBusy)
            {
                this.backgroundWorkerReadContactsFromOutlook.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Every number of every contact becomes one "Name &lt;number&gt;" entry of the dial box's
        /// list, added on the window's thread.
        /// </summary>
        private void backgroundWorkerReadContactsFromOutlook_DoWork(object sender, DoWorkEventArgs e)
        {
            // Entries are gathered off the window's thread. If any contact fails to read, the
            // error is logged and none of the gathered entries are added.
            List<string> entries = new List<string>();
            try
            {
                foreach (ContactItem contact in new OutlookApi.Application().ContactsFolder)
                {
                    // Business, mobile and home numbers are taken in that order, and null or empty
                    // ones are skipped. A contact with a mobile and a home number gives two
                    // entries.
                    entries.AddRange(new[] { contact.BusinessTelephoneNumber, contact.MobileTelephoneNumber, contact.HomeTelephoneNumber }
                        .Where(number => !string.IsNullOrEmpty(number)).Select(number => string.Format("{0} <{1}>", contact.FullName, number)));
                }
            }
            catch (Exception ee)
            {
                InsertErrorLog(string.Format("Sync Contacts : {0}", ee.Message));
                return;
            }
            // Invoke waits for the window's thread, so the worker ends only after the list is
            // updated. Because each entry is checked just before it is added, an entry repeated
            // within one sync, or already present from an earlier one, appears only once.
            this.Invoke(new Action(() =>
            {
                foreach (string entry in entries.Where(entry => !namesCollection.Contains(entry)))
                {
                    namesCollection.Add(entry);
                }
            }));
        }
    }
}
