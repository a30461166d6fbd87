/*
 * Runs the extension monitor against the pbx object that Harness.RunStarted passes in, and reads
 * row state from Form1.ListOfExtBuilders. Index 0 there is the local extension row, so the first
 * listed extension sits at index 1. The tests cover keeping the token on reload, hover texts for a
 * row that was not found, a call that sets two rows to In Use with a popup and then back to Idle,
 * and logging when the server token is wrong.
 */
using System.Linq;
using System.Windows.Forms;
using AsterNET.Manager.Action;
using Xunit;

namespace AsteriskClient.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void ATokenReplacesTheWrongOneAndTheRowsShowTheirStatus()
        {
            Harness.RunStarted(new[] { 102, 109 }, (pbx, form) =>
            {
                // The token in use must not be "old", and LoadSettings must keep that same token
                // rather than bring back another value.
                string token = Form1.ListOfExtensionGroups[0].GroupsServer.Token;
                Assert.NotEqual("old", token);
                Form1.LoadSettings();
                Assert.Equal(token, Form1.ListOfExtensionGroups[0].GroupsServer.Token);
                // Row 109 reaching extStatus -1 is what makes its picture box hover as "Not Found"
                // below.
                Harness.Pump(() => Harness.Row(109).extStatus == -1);
                Assert.Equal("Not Found", Form1.HoverText(Form1.ListOfExtBuilders[2].picBox2));
                Assert.Equal("Idle", Form1.HoverText(Form1.ListOfExtBuilders[1].LbStatus2));
                Assert.Equal("Listen", Form1.HoverText(Form1.ListOfExtBuilders[1].myListenrButton2));
                Assert.Equal("Steal", Form1.HoverText(Form1.ListOfExtBuilders[1].mySteelButton2));
            });
        }

        [Fact]
        public void ACallTurnsTwoRowsInUseWithAPopupAndBackToIdle()
        {
            Harness.RunStarted(new[] { 102, 103 }, (pbx, form) =>
            {
                // The flag is set before the call so that the status change opens popupWindow.
                Form1.ShowPopUpOnStatusChange = true;
                pbx.Call("102", "103");
                // The check waits for the 102 row's Channel as well as both statuses, because the
                // hangup below needs that channel.
                Harness.Pump(() => Harness.Row(102).extStatus == 1 && Harness.Row(103).extStatus == 1 && Harness.Row(102).Channel != "");
                Harness.Pump(() => Form1.ListOfExtBuilders[1].LabelInformation2.Text == "Dialed | 103");
                // The timer label must read like "0:05", which means fewer than ten seconds have
                // passed since the call began.
                Assert.Matches("^0:0[0-9]$", Form1.ListOfExtBuilders[1].LabelTimeCounter2.Text);
                Harness.Pump(() => Form1.HintFormText.Contains("Ext103 (103): In Use"));
                Assert.True(Harness.Get<Form>(form, "popupWindow").Visible);
                Harness.Click(form.myHeaderClosePopup);
                Assert.False(Harness.Get<Form>(form, "popupWindow").Visible);

                // Hanging up the caller's channel must return both rows to 0, and the 102 row's
                // label must go back from "Dialed | 103" to the message count.
                pbx.Send(new HangupAction { Channel = Harness.Row(102).Channel });
                Harness.Pump(() => Harness.Row(102).extStatus == 0 && Harness.Row(103).extStatus == 0);
                Harness.Pump(() => Form1.ListOfExtBuilders[1].LabelInformation2.Text == "New Messages: 0");
                Harness.Pump(() => Form1.HintFormText.Contains("Ext102 (102): Idle"));
            });
        }

        [Fact]
        public void AWrongTokenIsLoggedByTheStatusRefreshAndTheCallHistorySync()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                // Nothing is triggered before the wait, so the REFRESHSTATUS error has to come
                // from the status refresh running by itself with the changed token.
                Form1.ListOfExtensionGroups[0].GroupsServer.Token = "wrong";
                Harness.Pump(() => Harness.Logged("Web Error REFRESHSTATUS"));
                // Call history sync is started by calling the tick handler directly, then the test
                // waits for its background worker before checking the CALLHISTORY log entry.
                Harness.Menu(form, "timerSyncCallHistory_Tick");
                Harness.Wait(form, "backgroundWorkerGetCallHistory");
                Assert.True(Harness.Logged("Web Error CALLHISTORY : Invalid token"));
            });
        }
    }
}
