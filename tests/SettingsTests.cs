/*
 * Covers settings persistence and the small menu features. Saved groups are loaded at start, and
 * picking another group in the combo box rebuilds the rows. Settings dialog edits survive a
 * restart while Cancel throws them away, and export and import must round-trip while a bad file is
 * rejected. The log viewer, the maintenance and info dialogs, tray hide/show and the Windows Run
 * registry value are also checked. Results are read from Form1's static lists, where the first row
 * follows the group's local extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AsteriskClient.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void StartLoadsTheSavedGroupsAndASwitchRebuildsTheRows()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                using (StandIn pbx = new StandIn())
                {
                    // Two groups are saved, one with extension 104 named "Back office" and one
                    // with 102 and 103, and the combo box must list them with "Desk" first.
                    ExtensionGroups second = Harness.SaveGroup(pbx, 104);
                    second.Name = "Back office";
                    Harness.SaveGroup(pbx, 102, 103);
                    Form1.ListOfExtensionGroups.Add(second);
                    Form1.SaveSettings();
                    // The in-memory list is cleared before Start, so the groups seen afterwards
                    // must have come from the saved settings.
                    Form1.ListOfExtensionGroups = new List<ExtensionGroups>();
                    Form1 form = Harness.Start();
                    Assert.Equal(new[] { 101, 102, 103 }, Form1.ListOfExtBuilders.Select(b => b.Extension.extNumber));
                    Assert.Equal("Ext102", Form1.ListOfExtBuilders[1].Extension.extName);
                    Assert.True(Form1.ListOfExtBuilders[1].Extension.CanSteal);
                    ComboBox groups = Harness.Get<ComboBox>(form, "comboBoxSelectGroup");
                    Assert.Equal(new object[] { "Desk", "Back office" }, groups.Items.Cast<object>());
                    groups.SelectedIndex = 1;
                    // Switching to the second group keeps the local extension row 101 first and
                    // replaces the other rows with 104.
                    Assert.Equal(new[] { 101, 104 }, Form1.ListOfExtBuilders.Select(b => b.Extension.extNumber));
                }
            });
        }

        [Fact]
        public void SettingsDialogChangesSurviveARestartAndCancelKeepsThem()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                Harness.WhenShown(window =>
                {
                    // groupFields[6] holds the local extension: after OK, 104 becomes the first
                    // row, and after restart it becomes LocalExtension.
                    Harness.Get<TextBox[]>(window, "groupFields")[6].Text = "104";
                    window.Controls.OfType<CheckBox>().First(c => (string)c.Tag == "ShowPopUpOnStatusChange").Checked = true;
                    window.Controls.OfType<Button>().First(b => b.Text == "Add extension").PerformClick();
                    // The added extension is row 1 of the grid. Its cells are name, number and a
                    // flag that becomes CanCall after restart, while CanListen stays false.
                    DataGridViewCellCollection added = Harness.Get<DataGridView>(window, "gridExtensions").Rows[1].Cells;
                    added[0].Value = "Reception";
                    added[1].Value = 103;
                    added[2].Value = true;
                    window.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                }, () => Harness.Menu(form, "settingsToolStripMenuItem_Click"));
                // The rows must be rebuilt right after OK: local extension 104 first, then the
                // existing 102 and the new 103.
                Assert.Equal(new[] { 104, 102, 103 }, Form1.ListOfExtBuilders.Select(b => b.Extension.extNumber));
                Harness.WhenShown(window =>
                {
                    // The 105 typed before Cancel must not reach the saved settings, which the
                    // LocalExtension check of 104 after restart confirms.
                    Harness.Get<TextBox[]>(window, "groupFields")[6].Text = "105";
                    window.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                }, () => Harness.Menu(form, "settingsToolStripMenuItem_Click"));
                // The form is disposed and started again so that the assertions read values loaded
                // anew from the saved settings.
                form.Dispose();
                new SettingsFile().Apply();
                Harness.Start();
                Assert.Equal(104, Form1.ListOfExtensionGroups[0].LocalExtension);
                extension reception = Form1.ListOfExtensionGroups[0].Extensions.Last();
                Assert.True(reception.extName == "Reception" && reception.extNumber == 103 && reception.CanCall && !reception.CanListen);
                Assert.True(Form1.ShowPopUpOnStatusChange);
            });
        }

        [Fact]
        public void ExportedSettingsImportAgainAndABadFileChangesNothing()
        {
            Harness.RunStarted(new[] { 102, 103 }, (pbx, form) =>
            {
                string file = Path.GetTempFileName();
                // The exported file is imported into an emptied group list, which must restore
                // extensions 102 and 103 and rebuild three rows counting the local extension row.
                Form1.ExportSettings(file);
                Form1.ListOfExtensionGroups = new List<ExtensionGroups>();
                Assert.True(form.ImportSettings(file));
                Assert.Equal(new[] { 102, 103 }, Form1.ListOfExtensionGroups[0].Extensions.Select(x => x.extNumber));
                Assert.Equal(3, Form1.ListOfExtBuilders.Count);

                // Content that is not settings must make ImportSettings return false, show exactly
                // one message box, log "Import Settings" and keep the "Desk" group it had.
                File.WriteAllText(file, "<not>settings");
                List<string> messages = Harness.CloseMessageBoxes(() => Assert.False(form.ImportSettings(file)));
                Assert.Single(messages);
                Assert.Equal("Desk", Form1.ListOfExtensionGroups[0].Name);
                Assert.True(Harness.Logged("Import Settings"));
            });
        }

        [Fact]
        public void ViewLogsListsTheErrorLogNewestFirst()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                Form1 form = Harness.Start();
                // The third column of the Logs window's list holds the message, and the later
                // entry must come first.
                Form1.InsertErrorLog("first");
                Form1.InsertErrorLog("second");
                Harness.Menu(form, "viewLogsToolStripMenuItem_Click");
                ListView list = Application.OpenForms.Cast<Form>().First(f => f.Text == "Logs").Controls.OfType<ListView>().Single();
                Assert.Equal(new[] { "second", "first" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
            });
        }

        [Fact]
        public void ShrinkDatabaseAboutAppStatsAndTheTray()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                Form1 form = Harness.Start();
                // Each dialog is closed through Harness.CloseMessageBoxes, which returns its text;
                // the shrink report must mention both appSettings.db and CallHistory.db.
                string shrink = Harness.CloseMessageBoxes(() => Harness.Menu(form, "shrinkDatabaseToolStripMenuItem_Click")).Single();
                Assert.Contains("After: appSettings.db", shrink);
                Assert.Contains("CallHistory.db", shrink);
                Assert.Contains("1.5.1.0", Harness.CloseMessageBoxes(() => Harness.Menu(form, "aboutToolStripMenuItem_Click")).Single());
                // "Groups: 0" holds because Reset runs before Start and no group is added.
                Assert.Contains("Groups: 0", Harness.CloseMessageBoxes(() => Harness.Menu(form, "appStatsToolStripMenuItem_Click")).Single());
                // Hide must make the form invisible, and a tray icon click must show it again.
                Harness.Menu(form, "hideToolStripMenuItem_Click");
                Assert.False(form.Visible);
                Harness.Menu(form, "notifyIcon1_Click");
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            Harness.Run(() =>
            {
                // Reads the value named Form1.AppName under the current user's Run key; enabling
                // must write the executable path there and disabling must remove it.
                Func<object> value = () => Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue(Form1.AppName);
                Form1.EnableOrDisableStartWithWindows(true);
                Assert.Equal(Application.ExecutablePath, value());
                Form1.EnableOrDisableStartWithWindows(false);
                Assert.Null(value());
            });
        }
    }
}
