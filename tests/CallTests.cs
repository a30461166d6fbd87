/*
 * Tests that drive the started window through Harness against a PBX process started for each test.
 * They check dialing from the dial box, the listen and steal buttons, transfers, hanging up, the
 * incoming-channel list, answer-URL building and manager reconnection. Most tests save one group
 * with local extension 101 and wait, with Harness.Pump, for the extension rows' status values to
 * change as the window processes manager events.
 */
using System.Linq;
using System.Windows.Forms;
using AsterNET.Manager.Action;
using Xunit;

namespace AsteriskClient.Tests
{
    public class CallTests
    {
        static Button Button(Form1 form, string name)
        {
            return Harness.Get<Button>(form, name);
        }

        [Fact]
        public void EnterInTheDialBoxRingsAContactsNumberAndAnEmptyBoxSendsNothing()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                TextBox dialBox = Harness.Get<TextBox>(form, "textBoxCall");
                // Enter on an empty box must not start the place-call worker.
                Harness.Call(form, "textBoxCall_KeyDown", dialBox, new KeyEventArgs(Keys.Enter));
                Assert.False(Harness.Get<System.ComponentModel.BackgroundWorker>(form, "backgroundWorkerPlaceCall").IsBusy);
                dialBox.Text = "Alice Archer <102>";
                Harness.Call(form, "textBoxCall_KeyDown", dialBox, new KeyEventArgs(Keys.Enter));
                // Waits until both the called row and the local row reach the statuses that the
                // call produces.
                Harness.Pump(() => Harness.Row(102).extStatus == 8 && Harness.Row(101).extStatus == 1);
            }, "--ring 30");
        }

        [Fact]
        public void ListenAndStealReachThePbxWithSpynumAfterRedraws()
        {
            Harness.RunStarted(new[] { 102, 103 }, (pbx, form) =>
            {
                pbx.Call("102", "103");
                Harness.Pump(() => Harness.Row(103).extStatus == 1);
                // Two redraws must leave the row panel's control count unchanged, which shows that
                // initalizeScreen does not add duplicate controls.
                int controls = Form1.ListOfExtBuilders[1].SingleExtPanel2.Controls.Count;
                form.initalizeScreen();
                form.initalizeScreen();
                Assert.Equal(controls, Form1.ListOfExtBuilders[1].SingleExtPanel2.Controls.Count);
                Harness.Click(Form1.ListOfExtBuilders[1].myListenrButton2);
                Harness.Pump(() => Harness.Row(101).extStatus == 1);
                // The listen request must finish on the place-call worker before steal is clicked.
                Harness.Wait(form, "backgroundWorkerPlaceCall");
                Harness.Click(Form1.ListOfExtBuilders[1].mySteelButton2);
                Harness.Pump(() => Harness.Row(102).extStatus == 0 && Harness.Row(103).extStatus == 1 && Harness.Row(101).extStatus == 1);
            });
        }

        [Fact]
        public void TransferMovesTheOtherPartyToAnExtensionOrItsVoicemail()
        {
            Harness.RunStarted(new[] { 103 }, (pbx, form) =>
            {
                myBuilder row = Form1.ListOfExtBuilders[1];
                pbx.Call("trunk/5551234567", "101");
                // Channels that StandIn.Call creates get the "SIP/" prefix, so the outside party
                // appears as a "SIP/trunk-" channel.
                Harness.Pump(() => Harness.Row(101).OtherConnectedChannel.StartsWith("SIP/trunk-") && Button(form, "buttonTransfer").Visible);
                Button(form, "buttonTransfer").PerformClick();
                Assert.True(Harness.Get<Panel>(form, "panelInstructionsForTransfer").Visible && row.BtnTransferToExtension.Visible);
                row.BtnTransferToExtension.PerformClick();
                // Clicking a row's transfer button clears the transfer flag and hides that button
                // again.
                Assert.False(Form1.TransferButtonClicked || row.BtnTransferToExtension.Visible);
                Harness.Pump(() => Harness.Row(103).extStatus == 1 && Harness.Row(101).extStatus == 0);

                pbx.Call("trunk/5557654321", "101");
                Harness.Pump(() => Harness.Row(101).OtherConnectedChannel.StartsWith("SIP/trunk-") && Button(form, "buttonTransfer").Visible);
                Button(form, "buttonTransfer").PerformClick();
                row.BtnTransferToExtensionVM.PerformClick();
                Harness.Pump(() => Harness.Row(101).extStatus == 0);
                // Runs the gather worker's DoWork directly, with a null sender and arguments, so
                // the voicemail counts are refreshed before the assertion.
                Harness.Call(form, "backgroundWorkerGatherExtensionDetails_DoWork", null, null);
                Assert.Equal(1, Harness.Row(103).NumberOfNewVoiceMails);
            });
        }

        [Fact]
        public void EndHangsUpTheCallTheHeaderShows()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                pbx.Call("trunk/5551234567", "101");
                Harness.Pump(() => Harness.Row(101).Channel != "" && Button(form, "btnEndCall").Visible);
                Harness.Pump(() => Harness.Get<Label>(form, "labelCallerIDNumber").Text == "5551234567");
                Button(form, "btnEndCall").PerformClick();
                Harness.Pump(() => Harness.Row(101).extStatus == 0 && !Button(form, "btnEndCall").Visible);

                form.PlaceCall("102");
                Harness.Pump(() => Harness.Row(102).extStatus == 8 && Button(form, "btnEndCall").Visible);
                Button(form, "btnEndCall").PerformClick();
                Harness.Pump(() => Harness.Row(101).extStatus == 0 && Harness.Row(102).extStatus == 0);
            }, "--ring 30");
        }

        [Fact]
        public void AnOutsideCallerIsAnIncomingChannelUntilItHangsUp()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                pbx.Call("trunk/5559990000", "102");
                Harness.Pump(() => Form1.ListOfIncomingChannels.Any(c => c.CallerIdNum == "5559990000" && c.ChannelStateDesc == "Up"));
                // Hangs up from a separate manager connection, as another client of the PBX would.
                pbx.Send(new HangupAction { Channel = Form1.ListOfIncomingChannels.First(c => c.CallerIdNum == "5559990000").Channel });
                Harness.Pump(() => Form1.ListOfIncomingChannels.Count == 0);
            }, "--ring 30");
        }

        [Fact]
        public void TheAnswerUrlKeepsTheCountryCodeOnlyWhenAsked()
        {
            Form1.URLtoOpen = "http://crm/?n=";
            Form1.IncludeCountryCode = false;
            // With IncludeCountryCode false, the 11-digit number loses its leading 1, while the
            // 3-digit extension is used unchanged.
            Assert.Equal("http://crm/?n=5551234567", Form1.BuildAnswerUrl("15551234567"));
            Assert.Equal("http://crm/?n=102", Form1.BuildAnswerUrl("102"));
            Form1.IncludeCountryCode = true;
            Assert.Equal("http://crm/?n=15551234567", Form1.BuildAnswerUrl("15551234567"));
        }

        [Fact]
        public void AWrongSecretIsLoggedAndALostConnectionComesBack()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                using (StandIn pbx = new StandIn())
                {
                    ExtensionGroups group = Harness.SaveGroup(pbx, 102);
                    // The secret is changed after SaveGroup and saved again, so the program starts
                    // with the wrong value.
                    group.GroupsServer.AMISecret = "wrong";
                    Form1.SaveSettings();
                    Form1 form = Harness.Start();
                    Assert.True(Harness.Logged("AMI Login : Authentication failed"));
                    Harness.Pump(() => Harness.Get<StatusStrip>(form, "statusStrip1").Items[0].Text.StartsWith("Not connected"));

                    // The second half starts clean with the right secret, then stops and restarts
                    // the process to force a reconnect.
                    Harness.Reset();
                    Harness.SaveGroup(pbx, 102);
                    Harness.Start();
                    Assert.Equal("Connected to the PBX", Form1.ManagerConnectionState);
                    pbx.Stop();
                    Harness.Pump(() => Form1.ManagerConnectionState.StartsWith("Not connected"));
                    pbx.Start();
                    Harness.Pump(() => Form1.ManagerConnectionState == "Connected to the PBX");
                    // At least two reconnect attempts have been counted by the time the connection
                    // comes back.
                    Assert.True(Form1.reconnectCount > 1);
                }
            });
        }
    }
}
