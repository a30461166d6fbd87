/*
 * Two xUnit tests of the call history, driven through the Harness helpers against a started Form1
 * and the pbx object. Each test places two calls, 101 to 102 and a trunk number to 101, and hangs
 * both up. It then runs the sync timer's tick handler and waits for the history worker. The first
 * test checks that records are kept once and reloaded by a freshly started form. The second checks
 * live search, the recording filter, playback through a substituted xdg-open, and the row's call
 * button.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AsterNET.Manager.Action;
using Xunit;

namespace AsteriskClient.Tests
{
    public class CallHistoryTests
    {
        /// <summary>
        /// Ends a call from 101 to 102, which is recorded, and one from outside to 101.
        /// </summary>
        static void TwoEndedCalls(StandIn pbx, Form1 form)
        {
            // Each pair is caller then callee. The second caller is a trunk channel, so the far
            // end is an outside number.
            foreach (string[] call in new[] { new[] { "101", "102" }, new[] { "trunk/5551112222", "101" } })
            {
                pbx.Call(call[0], call[1]);
                // Waits until 101's row shows another connected channel, hangs up 101's channel,
                // then waits until that row's channel is empty. Both calls involve 101, so its row
                // tracks each one.
                Harness.Pump(() => Harness.Row(101).OtherConnectedChannel != "");
                pbx.Send(new HangupAction { Channel = Harness.Row(101).Channel });
                Harness.Pump(() => Harness.Row(101).Channel == "");
            }
        }

        static void Sync(Form1 form)
        {
            // Runs the sync timer's tick handler, then waits for the background worker that
            // fetches the call history.
            Harness.Menu(form, "timerSyncCallHistory_Tick");
            Harness.Wait(form, "backgroundWorkerGetCallHistory");
        }

        [Fact]
        public void EndedCallsAreKeptOnceAndLoadedAgainAtStart()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                TwoEndedCalls(pbx, form);
                Sync(form);
                // Syncing a second time checks that records already kept are not added again; the
                // assert expects exactly two.
                Sync(form);
                Assert.Equal(new[] { "outgoing", "incoming" }, Form1.ListOfCallHistoryRecords.Select(r => r.CallDirection));
                form.Dispose();
                Form1.ListOfCallHistoryRecords.Clear();
                // The form is disposed and the static list cleared before Start, so the next
                // asserts see only what the new form loads.
                Harness.Start();
                // The names are sorted so load order does not matter. The internal call shows
                // "Ext102"; the outside call shows the digits without the trunk prefix.
                Assert.Equal(new[] { "5551112222", "Ext102" }, Form1.ListOfCallHistoryRecords.Select(r => r.CallerIDName).OrderBy(n => n));
                // Only the 101 to 102 call is expected to carry a recording, as the summary above
                // TwoEndedCalls states.
                Assert.Equal(1, Form1.ListOfCallHistoryRecords.Count(r => r.CallHasRecording));
            }, "--record 102");
        }

        [Fact]
        public void TheListIsSearchedAndFilteredCallsBackAndPlaysTheRecording()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                TwoEndedCalls(pbx, form);
                Sync(form);
                TabControl tabs = Harness.Get<TabControl>(form, "tabControlMain");
                tabs.SelectedTab = Harness.Get<TabPage>(form, "tabPageCallHistory");
                Assert.Equal(2, Form1.ListOfCallHistoryUIs.Count);
                TextBox search = Harness.Get<TextBox>(form, "textBoxCallHistoryLiveSearch");
                CheckBox recorded = Harness.Get<CheckBox>(form, "checkBoxCallHistoryFilterHasRecording");
                System.Func<string[]> shown = () => Form1.ListOfCallHistoryUIs.Select(r => r.labelCallerName.Text).ToArray();
                // "ext1" finds "Ext102", so the search ignores case. The KeyUp handler is called
                // directly because setting Text does not raise KeyUp.
                search.Text = "ext1";
                Harness.Call(form, "textBoxCallHistoryLiveSearch_KeyUp", search, new KeyEventArgs(Keys.D1));
                Assert.Equal(new[] { "Ext102" }, shown());
                search.Text = "1112";
                Harness.Call(form, "textBoxCallHistoryLiveSearch_KeyUp", search, new KeyEventArgs(Keys.D2));
                Assert.Equal(new[] { "5551112222" }, shown());
                recorded.Checked = true;
                // Ticking the filter updates the list without a key press. Combined with "1112",
                // nothing is left, because the outside call has no recording.
                Assert.Empty(shown());
                search.Text = "";
                Harness.Call(form, "textBoxCallHistoryLiveSearch_KeyUp", search, new KeyEventArgs(Keys.Back));
                Assert.Equal(new[] { "Ext102" }, shown());

                CallListUI row = Form1.ListOfCallHistoryUIs.Single();
                Assert.True(row.btnCallPlayRecording.Visible);
                string opener = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "phonedesk-opener-" + System.Guid.NewGuid().ToString("N"))).FullName;
                string opened = Path.Combine(opener, "opened");
                // A fresh temp folder gets an xdg-open script that writes its first argument to a
                // file. The folder is put first on PATH so the play button reaches this script and
                // the test can read what it was asked to open. PATH is restored in finally.
                File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
                Process.Start("chmod", "+x \"" + Path.Combine(opener, "xdg-open") + "\"").WaitForExit();
                string path = System.Environment.GetEnvironmentVariable("PATH");
                System.Environment.SetEnvironmentVariable("PATH", opener + Path.PathSeparator + path);
                try
                {
                    Harness.Click(row.btnCallPlayRecording);
                    Harness.Pump(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
                }
                finally
                {
                    System.Environment.SetEnvironmentVariable("PATH", path);
                }
                string file = Form1.ListOfCallHistoryRecords.Single(r => r.CallHasRecording).CallRecoringFileName;
                // The opened argument must be the recorded call's file path, and that file must
                // start with a RIFF header.
                Assert.Equal(file, File.ReadAllText(opened).Trim());
                byte[] wav = File.ReadAllBytes(file);
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
                Harness.Click(row.btnCallRecord);
                // After the row's btnCallRecord button is clicked, the test waits until extensions
                // 102 and 101 both report extStatus 1.
                Harness.Pump(() => Harness.Row(102).extStatus == 1 && Harness.Row(101).extStatus == 1);
            }, "--record 102");
        }
    }
}
