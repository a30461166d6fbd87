/*
 * A dialog that edits a SettingsFile in place. The left side lists the groups; seven text fields
 * and an extension grid show the selected group; the URL and option checkboxes sit at the bottom.
 * Only one group is shown at a time. SaveGroup writes its text fields back to that ExtensionGroups
 * object before another group is shown, when the list is rebuilt, and when OK is clicked. The grid
 * edits the group's Extensions list directly through a BindingList. Cancel only closes the dialog
 * and does not undo changes already written to the object.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AsteriskClient
{
    /// <summary>
    /// Edits the groups (server, local extension, monitored extensions and their permissions) and
    /// the options of a copy of the settings; OK hands the copy back as Settings.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// The array holds flattened pairs: each even index is a bool property name of
        /// SettingsFile, and the odd index after it is that option's label. The constructor casts
        /// these properties to bool and SaveFields sets them by name, so each name must match such
        /// a property.
        /// </summary>
        static readonly string[] OptionLabels =
        {
            "OpenURLOnAnswer", "Open the URL when an incoming call is answered",
            "OpenURLOnAnswerOut", "Open the URL when an outgoing call is answered",
            "IncludeCountryCode", "Keep the country code 1 in the URL",
            "StartProgramWithWindows", "Start the program with Windows",
            "ShowPopUpOnStatusChange", "Pop up when a status changes",
            "SyncContactsFromOutlook", "Sync contacts from Outlook at start",
            "HideOnStartup", "Hide at start"
        };

        private ListBox listBoxGroups = new ListBox();
        private DataGridView gridExtensions = new DataGridView();
        private TextBox textBoxURL = new TextBox();
        /// <summary>
        /// The field indexes follow fieldLabels, ShowGroup's values array and SaveGroup's order: 0
        /// name, 1 server, 2 AMI port, 3 AMI user, 4 AMI secret, 5 context, 6 local extension.
        /// Reordering one means reordering all three.
        /// </summary>
        private TextBox[] groupFields = new TextBox[7];
        /// <summary>
        /// This is the group whose fields are on screen. It is null when nothing is selected; then
        /// the fields are disabled and SaveGroup does nothing.
        /// </summary>
        private ExtensionGroups shownGroup;

        public SettingsFile Settings { get; private set; }

        public SettingsForm(SettingsFile settings)
        {
            this.Settings = settings;
            this.Text = "Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(640, 560);

            Form1.Place(this, this.listBoxGroups, 10, 10, 150, 200);
            this.listBoxGroups.SelectedIndexChanged += (sender, e) => ShowGroup();
            Form1.Place(this, new Button { Text = "Add" }, 10, 215, 70, 25).Click += (sender, e) =>
            {
                // The new group is appended and then selected as the last item; FillGroups saves
                // the previously shown group first.
                this.Settings.Groups.Add(new ExtensionGroups { Name = "New group" });
                FillGroups(this.Settings.Groups.Count - 1);
            };
            Form1.Place(this, new Button { Text = "Remove" }, 90, 215, 70, 25).Click += (sender, e) =>
            {
                if (this.shownGroup != null)
                {
                    // The group is removed by reference. shownGroup is cleared first so FillGroups
                    // does not save fields into the removed group, and the selection then returns
                    // to the first group.
                    this.Settings.Groups.Remove(this.shownGroup);
                    this.shownGroup = null;
                    FillGroups(0);
                }
            };

            string[] fieldLabels = { "Group name", "Server (host:port)", "AMI port", "AMI user", "AMI secret", "Context", "Local extension" };
            for (int i = 0; i < fieldLabels.Length; i++)
            {
                Form1.Place(this, new Label { Text = fieldLabels[i] }, 175, 12 + 28 * i, 120, 20);
                this.groupFields[i] = (TextBox)Form1.Place(this, new TextBox(), 300, 10 + 28 * i, 330, 22);
            }

            this.gridExtensions.AutoGenerateColumns = false;
            foreach (string property in new[] { "extName", "extNumber" })
            {
                // Columns bind by DataPropertyName to members of extension, so these strings must
                // match that class's member names.
                this.gridExtensions.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = property == "extName" ? "Name" : "Number" });
            }
            foreach (string property in new[] { "CanCall", "CanListen", "CanWhisper", "CanBarge", "CanSteal" })
            {
                // The header drops the first three letters, so "CanSteal" becomes "Steal".
                this.gridExtensions.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = property, HeaderText = property.Substring(3), Width = 60 });
            }
            // Mono's DataGridView fails on its own new row, so a button adds the row to edit in place.
            this.gridExtensions.AllowUserToAddRows = false;
            Form1.Place(this, this.gridExtensions, 10, 250, 620, 150);
            Form1.Place(this, new Button { Text = "Add extension" }, 530, 215, 100, 25).Click += (sender, e) =>
            {
                // With no shown group, the grid is bound to the list of a throwaway blank group
                // and is disabled, so nothing is added.
                if (this.shownGroup != null)
                {
                    ((BindingList<extension>)this.gridExtensions.DataSource).Add(new extension());
                }
            };

            Form1.Place(this, new Label { Text = "URL to open" }, 10, 412, 80, 20);
            // Place returns the control it is given, which lets the URL box's text be set in the
            // same statement.
            Form1.Place(this, this.textBoxURL, 95, 410, 535, 22).Text = settings.URLtoOpen;
            for (int i = 0; i < OptionLabels.Length / 2; i++)
            {
                // The seven options sit in two columns 315 px apart and rows 22 px apart. For
                // example, i = 5 goes to x 325, y 484. Tag keeps the property name so SaveFields
                // can set it back.
                CheckBox option = (CheckBox)Form1.Place(this, new CheckBox { Text = OptionLabels[2 * i + 1], Tag = OptionLabels[2 * i] }, 10 + 315 * (i % 2), 440 + 22 * (i / 2), 310, 20);
                option.Checked = (bool)typeof(SettingsFile).GetProperty(OptionLabels[2 * i]).GetValue(settings);
            }

            // The OK button's Click handler (SaveFields) runs before the dialog returns OK.
            // Because it is also the AcceptButton, pressing Enter takes the same path.
            Button ok = (Button)Form1.Place(this, new Button { Text = "OK", DialogResult = DialogResult.OK }, 470, 525, 75, 25);
            Button cancel = (Button)Form1.Place(this, new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }, 555, 525, 75, 25);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            ok.Click += (sender, e) => SaveFields();
            // This shows the first group, or leaves every group field disabled when there are no
            // groups.
            FillGroups(0);
        }

        void FillGroups(int selected)
        {
            // Save before clearing the list, because changing the selection below raises
            // SelectedIndexChanged, which calls ShowGroup.
            SaveGroup();
            // Cleared so that the SaveGroup calls in the ShowGroup runs that follow do not write
            // the on-screen fields again.
            this.shownGroup = null;
            this.listBoxGroups.Items.Clear();
            this.listBoxGroups.Items.AddRange(this.Settings.Groups.Select(g => (object)g.Name).ToArray());
            // Clamps the index to the last group. With 3 groups and selected 5 this gives 2; with
            // no groups it gives -1, meaning no selection.
            this.listBoxGroups.SelectedIndex = Math.Min(selected, this.Settings.Groups.Count - 1);
            // Called explicitly because setting SelectedIndex to its current value, such as -1
            // with no groups, raises no event.
            ShowGroup();
        }

        void ShowGroup()
        {
            SaveGroup();
            this.shownGroup = this.listBoxGroups.SelectedIndex < 0 ? null : this.Settings.Groups[this.listBoxGroups.SelectedIndex];
            // With nothing selected, a fresh ExtensionGroups fills the fields with blank defaults
            // (AMI port 5038, context "default"); it is never stored.
            ExtensionGroups group = this.shownGroup ?? new ExtensionGroups();
            GroupServer server = group.GroupsServer;
            string[] values = { group.Name, server.ServerIP, server.AMIPort.ToString(), server.AMIUser, server.AMISecret, server.Context, group.LocalExtension.ToString() };
            for (int i = 0; i < values.Length; i++)
            {
                this.groupFields[i].Text = values[i];
                this.groupFields[i].Enabled = this.shownGroup != null;
            }
            // The BindingList wraps group.Extensions without copying it, so grid edits and Add
            // extension change the group's own list.
            this.gridExtensions.DataSource = new BindingList<extension>(group.Extensions);
            this.gridExtensions.Enabled = this.shownGroup != null;
        }

        void SaveGroup()
        {
            if (this.shownGroup == null)
            {
                return;
            }
            // Commits a grid cell that is still being edited to its bound extension before the
            // group is switched or the dialog closes.
            this.gridExtensions.EndEdit();
            int number;
            this.shownGroup.Name = this.groupFields[0].Text;
            // The server and context are trimmed; the name, user and secret are stored exactly as
            // typed.
            this.shownGroup.GroupsServer.ServerIP = this.groupFields[1].Text.Trim();
            // Text that is not a number keeps the previous value: typing "abc" for the AMI port
            // leaves, for example, 5038. The local extension field works the same way.
            this.shownGroup.GroupsServer.AMIPort = int.TryParse(this.groupFields[2].Text, out number) ? number : this.shownGroup.GroupsServer.AMIPort;
            this.shownGroup.GroupsServer.AMIUser = this.groupFields[3].Text;
            this.shownGroup.GroupsServer.AMISecret = this.groupFields[4].Text;
            this.shownGroup.GroupsServer.Context = this.groupFields[5].Text.Trim();
            this.shownGroup.LocalExtension = int.TryParse(this.groupFields[6].Text, out number) ? number : this.shownGroup.LocalExtension;
        }

        void SaveFields()
        {
            SaveGroup();
            this.Settings.URLtoOpen = this.textBoxURL.Text;
            foreach (CheckBox option in this.Controls.OfType<CheckBox>())
            {
                // This relies on every CheckBox directly in Controls carrying a SettingsFile
                // property name in its Tag, as the option boxes do.
                typeof(SettingsFile).GetProperty((string)option.Tag).SetValue(this.Settings, option.Checked);
            }
        }
    }
}
