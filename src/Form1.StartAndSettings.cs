/*
 * Starts the main window and keeps its settings in SQLite. The constructor shows a loading screen
 * and runs a background worker. The worker loads the settings, checks tokens, builds the extension
 * rows for the selected group, connects to the manager and loads the call history; the completion
 * handler then fills the group list and the screen on the window thread. Each public option of
 * SettingsFile is stored as a name/value row and read back into the static Form1 field of the same
 * name, and the groups are stored as one XML row. Group selection, the settings dialog and
 * settings import all end in ReloadGroups, which repeats the build, connect and draw sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using AsteriskClient.Properties;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        public Dictionary<string, string> MyPhoneCallVars = new Dictionary<string, string>();
        public string PhoneNumberToCall = "";
        public Panel PanelMouseOverButton2 = new Panel();
        public Label LabelMouseOverButton2 = new Label();
        public PictureBox myHeaderClosePopup = new PictureBox();
        public bool extStatusHasChanged = false;
        /// <summary>
        /// Stays empty until the first Resize records a size, so that first resize only sets the
        /// baseline and moves nothing.
        /// </summary>
        Size lastClientSize;

        /// <summary>
        /// Built once and shared by SaveSettings and LoadSettings, so groups are written and read
        /// with the same XML shape.
        /// </summary>
        static readonly XmlSerializer groupsSerializer = new XmlSerializer(typeof(List<ExtensionGroups>));

        public Form1()
        {
            InitializeComponent();
            // Dial-box suggestions come from namesCollection, so anything added to that collection
            // is offered while typing.
            this.textBoxCall.AutoCompleteCustomSource = namesCollection;
            this.textBoxCall.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // Shown before the worker starts; only the worker's completion handler hides it again.
            myLoadingScreen.Show();
            this.backgroundWorkerInitalize.RunWorkerAsync();
        }

        /// <summary>
        /// The database paths are written with Windows separators; elsewhere they become this
        /// system's own, so each database is one file in its folder.
        /// </summary>
        static string DatabaseFile(string connectionString)
        {
            // Takes everything after the first '=' and trims it. For example, "data
            // source=data\\x.db" gives "data\\x.db" on Windows and "data/x.db" elsewhere. Without
            // an '=', IndexOf returns -1, so the whole string is used.
            return connectionString.Substring(connectionString.IndexOf('=') + 1).Trim().Replace('\\', Path.DirectorySeparatorChar);
        }

        static SQLiteConnection OpenDatabase(string connectionString)
        {
            string file = DatabaseFile(connectionString);
            // Creates the folder so that the first open on a new machine can create the database
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Only the file path of the given string is used; the connection string is rebuilt
            // from it.
            SQLiteConnection connection = new SQLiteConnection("data source=" + file);
            connection.Open();
            // Runs on every open, so any query works against a brand-new file. The call-history
            // string, matched by exact string equality, gets only the callhistory table; every
            // other string gets the settings and errorlog tables.
            new SQLiteCommand(connectionString == connStringCallHistory
                ? "CREATE TABLE IF NOT EXISTS callhistory (uniqueid TEXT PRIMARY KEY, record TEXT);"
                : "CREATE TABLE IF NOT EXISTS settings (name TEXT PRIMARY KEY, value TEXT);" +
                  "CREATE TABLE IF NOT EXISTS errorlog (id INTEGER PRIMARY KEY AUTOINCREMENT, message TEXT, timestamp INTEGER);", connection).ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Runs one statement with its values as the parameters @p0, @p1... and returns its rows.
        /// </summary>
        public static List<object[]> QuerySql(string connectionString, string sql, params object[] values)
        {
            // Every row is copied into its own object array before the connection is disposed.
            // Statements that return no rows, such as INSERT or VACUUM, give an empty list.
            List<object[]> rows = new List<object[]>();
            using (SQLiteConnection connection = OpenDatabase(connectionString))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Value i is bound as @pi, so values[0] fills @p0 and values[1] fills @p1.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static void InsertErrorLog(string message)
        {
            // The timestamp is stored as Unix seconds in UTC; the log viewer converts it back to
            // local time.
            QuerySql(connString, "INSERT INTO errorlog (message, timestamp) VALUES (@p0, @p1)", message, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        public static List<ErrorLogEntry> ReadErrorLog()
        {
            // Newest first by id. Convert.ToInt32 is used because SQLite hands back integer
            // columns as 64-bit values.
            return QuerySql(connString, "SELECT id, message, timestamp FROM errorlog ORDER BY id DESC")
                .Select(row => new ErrorLogEntry { Index = Convert.ToInt32(row[0]), ErrorMessage = row[1] as string, Timestamp = Convert.ToInt32(row[2]) }).ToList();
        }

        static void SaveSetting(string name, string value)
        {
            // INSERT OR REPLACE on the primary key means that saving a name again overwrites its
            // row instead of adding a second one.
            QuerySql(connString, "INSERT OR REPLACE INTO settings (name, value) VALUES (@p0, @p1)", name, value);
        }

        public static void SaveSettings()
        {
            // Takes a snapshot of the current static values; each option is stored as text with
            // Convert.ToString, and LoadSettings reverses this with Convert.ChangeType. For
            // example, a bool true is stored as "True" and read back as true.
            SettingsFile settings = SettingsFile.FromForm();
            foreach (PropertyInfo option in SettingsFile.Options)
            {
                SaveSetting(option.Name, Convert.ToString(option.GetValue(settings)));
            }
            StringWriter groups = new StringWriter();
            // The whole group list goes into one row named ExtensionGroups.
            groupsSerializer.Serialize(groups, ListOfExtensionGroups);
            SaveSetting("ExtensionGroups", groups.ToString());
        }

        public static void LoadSettings()
        {
            // Names are the table's primary key, so ToDictionary never meets a duplicate key.
            Dictionary<string, string> rows = QuerySql(connString, "SELECT name, value FROM settings").ToDictionary(row => (string)row[0], row => row[1] as string);
            // Only options that have a saved row are set. Fields with no row keep their current
            // values, which are the defaults on a fresh database.
            foreach (FieldInfo option in SettingsFile.Options.Select(p => typeof(Form1).GetField(p.Name)).Where(f => rows.ContainsKey(f.Name)))
            {
                // SetValue with a null target writes the static field of that name.
                option.SetValue(null, Convert.ChangeType(rows[option.Name], option.FieldType));
            }
            if (rows.ContainsKey("ExtensionGroups"))
            {
                // Replaces the whole group list; without this row, the list already in memory
                // stays.
                ListOfExtensionGroups = (List<ExtensionGroups>)groupsSerializer.Deserialize(new StringReader(rows["ExtensionGroups"]));
            }
            // TryGetValue writes straight into UDID. When no row exists, a value is computed and
            // saved, so later loads find it.
            if (!rows.TryGetValue("UDID", out UDID))
            {
                // Made once from this machine and user, then kept.
                byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                // The first 16 hash bytes become 32 hex characters once BitConverter's dashes are
                // removed. The same machine and user name always give the same UDID, even after
                // the database is deleted.
                UDID = BitConverter.ToString(hash, 0, 16).Replace("-", "");
                SaveSetting("UDID", UDID);
            }
        }

        /// <summary>
        /// Entry 0 is the local extension of the selected group, then one row per monitored
        /// extension with its name and permissions.
        /// </summary>
        public static void BuildExtensionList()
        {
            List<myBuilder> builders = new List<myBuilder>();
            // A selection beyond the list, for example after groups were removed, falls back to
            // the first group.
            if (SelectedExtensionGroup >= ListOfExtensionGroups.Count)
            {
                SelectedExtensionGroup = 0;
            }
            // With no groups the list stays empty, so code that reads entry 0 has to check Count
            // first.
            if (ListOfExtensionGroups.Count > 0)
            {
                ExtensionGroups group = ListOfExtensionGroups[SelectedExtensionGroup];
                builders.Add(new myBuilder());
                builders[0].Extension.extNumber = group.LocalExtension;
                foreach (extension monitored in group.Extensions)
                {
                    myBuilder builder = new myBuilder();
                    builder.Extension.extName = monitored.extName;
                    builder.Extension.extNumber = monitored.extNumber;
                    builder.Extension.CanCall = monitored.CanCall;
                    builder.Extension.CanListen = monitored.CanListen;
                    builder.Extension.CanWhisper = monitored.CanWhisper;
                    builder.Extension.CanBarge = monitored.CanBarge;
                    builder.Extension.CanSteal = monitored.CanSteal;
                    builders.Add(builder);
                }
            }
            // Assigned once at the end, so readers never see a half-built list.
            ListOfExtBuilders = builders;
        }

        private void backgroundWorkerInitalize_DoWork(object sender, DoWorkEventArgs e)
        {
            // LoadSettings goes first because the later steps read the groups, the selection and
            // the tokens that it fills in.
            LoadingStatusText = "Loading settings...";
            LoadSettings();
            LoadingStatusText = "Checking the server tokens...";
            CheckTokens();
            LoadingStatusText = "Connecting to the PBX...";
            BuildExtensionList();
            ConnectManager();
            LoadingStatusText = "Loading the call history...";
            LoadCallHistory();
        }

        private void backgroundWorkerInitalize_RunWorkerCompleted_1(object sender, RunWorkerCompletedEventArgs e)
        {
            myLoadingScreen.Hide();
            // An exception thrown in DoWork arrives here in e.Error. It is logged, and start-up
            // carries on with whatever had loaded.
            if (e.Error != null)
            {
                InsertErrorLog(string.Format("Start : {0}", e.Error.Message));
            }
            // Runs on the window thread, which is why the controls are filled here and not in
            // DoWork.
            FillGroupList();
            initalizeScreen();
            GatherVoicemailCounts();
            if (SyncContactsFromOutlook)
            {
                // Runs the menu item's own handler, as if the user had clicked it.
                syncContactsToolStripMenuItem_Click(this, EventArgs.Empty);
            }
            if (HideOnStartup)
            {
                // The window can be brought back from the tray icon's click handler.
                this.Hide();
            }
        }

        void FillGroupList()
        {
            this.comboBoxSelectGroup.Items.Clear();
            // Items are added in list order, so the combo box's SelectedIndex is also the index
            // into ListOfExtensionGroups.
            this.comboBoxSelectGroup.Items.AddRange(ListOfExtensionGroups.Select(g => (object)g.Name).ToArray());
            if (ListOfExtensionGroups.Count > 0)
            {
                // Setting this raises SelectedIndexChanged. That handler returns early because the
                // index already equals SelectedExtensionGroup, so filling the list never triggers
                // a reload.
                this.comboBoxSelectGroup.SelectedIndex = SelectedExtensionGroup;
            }
        }

        /// <summary>
        /// After the groups changed or another was selected: new rows, a new AMI connection and a
        /// new screen.
        /// </summary>
        public void ReloadGroups()
        {
            CheckTokens();
            BuildExtensionList();
            ConnectManager();
            FillGroupList();
            initalizeScreen();
            GatherVoicemailCounts();
        }

        private void comboBoxSelectGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index is -1 after Items.Clear, and equals SelectedExtensionGroup when
            // FillGroupList re-selects; neither case reloads.
            if (this.comboBoxSelectGroup.SelectedIndex < 0 || this.comboBoxSelectGroup.SelectedIndex == SelectedExtensionGroup)
            {
                return;
            }
            SelectedExtensionGroup = this.comboBoxSelectGroup.SelectedIndex;
            ReloadGroups();
        }

        public void ApplySettings(SettingsFile settings)
        {
            // Apply must come first, because SaveSettings reads the static fields through
            // SettingsFile.FromForm.
            settings.Apply();
            SaveSettings();
            EnableOrDisableStartWithWindows(StartProgramWithWindows);
            ReloadGroups();
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The dialog edits a copy, so Cancel leaves everything as it was.
            using (SettingsForm dialog = new SettingsForm(SettingsFile.Parse(SettingsFile.FromForm().ToXml())))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ApplySettings(dialog.Settings);
                }
            }
        }

        public static void ExportSettings(string fileName)
        {
            File.WriteAllText(fileName, SettingsFile.FromForm().ToXml());
        }

        public bool ImportSettings(string fileName)
        {
            SettingsFile settings;
            try
            {
                // A file that cannot be read or parsed is logged and reported, nothing is applied,
                // and false is returned.
                settings = SettingsFile.Parse(File.ReadAllText(fileName));
            }
            catch (Exception ee)
            {
                InsertErrorLog(string.Format("Import Settings : {0}", ee.Message));
                MessageBox.Show(this, "This file does not hold exported settings.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            ApplySettings(settings);
            return true;
        }

        private void importSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Settings (*.xml)|*.xml|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ImportSettings(dialog.FileName);
                }
            }
        }

        private void exportSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Settings (*.xml)|*.xml";
                dialog.FileName = "PhoneDeskSettings.xml";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ExportSettings(dialog.FileName);
                }
            }
        }

        static string DatabaseSizes()
        {
            // Gives the file name and byte size of each database, for example "x.db 12,288 bytes",
            // joined with commas.
            return string.Join(", ", new[] { connString, connStringCallHistory }.Select(c => string.Format("{0} {1:N0} bytes", Path.GetFileName(DatabaseFile(c)), new FileInfo(DatabaseFile(c)).Length)));
        }

        private void shrinkDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opening the call-history database creates its file if needed, so DatabaseSizes can
            // read its length.
            QuerySql(connStringCallHistory, "SELECT 1");
            string before = DatabaseSizes();
            // VACUUM rewrites each database file without its free pages, so the "After" sizes can
            // be smaller.
            QuerySql(connString, "VACUUM");
            QuerySql(connStringCallHistory, "VACUUM");
            MessageBox.Show(this, string.Format("Before: {0}\nAfter: {1}", before, DatabaseSizes()), "Shrink Database");
        }

        private void viewLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Form logs = new Form();
            logs.Text = "Logs";
            logs.Size = new Size(600, 400);
            ListView list = new ListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.Columns.Add("Index", 50);
            list.Columns.Add("Time", 140);
            list.Columns.Add("Message", 390);
            foreach (ErrorLogEntry entry in ReadErrorLog())
            {
                // Timestamps are Unix seconds; they are shown in local time in the short "g" date
                // and time format.
                list.Items.Add(new ListViewItem(new[] { entry.Index.ToString(), utcSecondsToDateTime(entry.Timestamp).ToLocalTime().ToString("g"), entry.ErrorMessage }));
            }
            logs.Controls.Add(list);
            logs.Show(this);
        }

        private void appStatsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The local extension in entry 0 is not counted; Math.Max keeps the count at 0 when
            // the list is empty.
            MessageBox.Show(this, string.Format("Groups: {0}\nExtensions in the group: {1}\nCall history records: {2}\nContacts: {3}\nReconnects: {4}\nAMI: {5}\nDatabases: {6}",
                ListOfExtensionGroups.Count, Math.Max(ListOfExtBuilders.Count - 1, 0), ListOfCallHistoryRecords.Count, namesCollection.Count,
                reconnectCount, ManagerConnectionState, DatabaseSizes()), "App Stats");
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show(this, string.Format("{0}\nVersion {1}", AppName, AppVersion), "About");
        }

        private void labelYourExtension_Click(object sender, EventArgs e)
        {
        }

        private void hideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Logs off only a live connection before exiting.
            if (manager != null && manager.IsConnected())
            {
                manager.Logoff();
            }
            // The tray icon is hidden first, so it goes away together with the window.
            this.notifyIcon1.Visible = false;
            Application.Exit();
        }

        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            notifyIcon1_Click(sender, e);
        }

        private void notifyIcon1_MouseMove(object sender, MouseEventArgs e)
        {
            // Rebuilt on each mouse move, so the tooltip shows the local extension's current
            // status. When there are no rows, it shows the window title instead.
            this.notifyIcon1.Text = ListOfExtBuilders.Count > 0
                ? string.Format("{0}: {1}", ListOfExtBuilders[0].Extension.extNumber, StatusName(ListOfExtBuilders[0].Extension.extStatus))
                : this.Text;
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            // Minimizing hides the window to the tray. Returning early keeps the minimized client
            // size out of lastClientSize, so restoring the window is not counted as a change.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                return;
            }
            // The window's growth since the last resize goes to the widths of the tab control and
            // panels and to the heights of the tab pages' panels; the dial box keeps to the bottom.
            if (this.IsHandleCreated && !this.lastClientSize.IsEmpty)
            {
                // For example, growing from 500x400 to 600x450 gives a change of 100x50: the
                // listed widths grow by 100, the listed heights by 50, the call button moves 100
                // right and the bottom panel moves 50 down.
                Size change = this.ClientSize - this.lastClientSize;
                foreach (Control control in new Control[] { this.panelMainBottom, this.textBoxCall, this.tabControlMain, this.panelActiveCallInfo, this.panelInstructionsForTransfer, this.panelMonitorBackgroundHighlight, this.panelExtViewer, this.panelCallHistoryRecords })
                {
                    control.Width += change.Width;
                }
                foreach (Control control in new Control[] { this.tabControlMain, this.panelMonitorBackgroundHighlight, this.panelExtViewer, this.panelCallHistoryRecords })
                {
                    control.Height += change.Height;
                }
                this.buttonPlaceCall.Left += change.Width;
                this.panelMainBottom.Top += change.Height;
            }
            this.lastClientSize = this.ClientSize;
        }

        private void Form1_ResizeBegin(object sender, EventArgs e)
        {
            // Layout stays suspended while the user drags the window; ResumeLayout applies it once
            // when the drag ends.
            this.SuspendLayout();
        }

        private void Form1_ResizeEnd(object sender, EventArgs e)
        {
            this.ResumeLayout();
            // The location is saved only when a move or resize ends.
            MainWindowLocation = this.Location;
        }
    }
}
