/*
 * Two xUnit tests drive the client's WinForms UI through Harness. The first opens the dialer from
 * the menu and clicks its buttons. It checks that Call with no digits starts no call, then that a
 * keyed number changes the row for extension 102. The second places calls on a StandIn and saves
 * group 102 before starting the form. It then waits for the message counts on an extension row and
 * on the voicemail tab.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AsteriskClient.Tests
{
    public class VoicemailDialerTests
    {
        [Fact]
        public void TheDialerKeysAndCallRingTheNumberAndAnEmptyNumberSendsNothing()
        {
            Harness.RunStarted(new[] { 102 }, (pbx, form) =>
            {
                Harness.Menu(form, "dialerToolStripMenuItem_Click");
                Dialer dialer = Application.OpenForms.OfType<Dialer>().Single();
                // press clicks the first button whose Text equals the key, so each key label must
                // match exactly one dialer button.
                System.Action<string> press = key => dialer.Controls.OfType<Button>().First(b => b.Text == key).PerformClick();
                press("Call");
                // Call is pressed before any digit, so the place-call worker must stay idle.
                Assert.False(Harness.Get<System.ComponentModel.BackgroundWorker>(form, "backgroundWorkerPlaceCall").IsBusy);
                foreach (string key in new[] { "1", "0", "3", "<", "2", "Call" })
                {
                    press(key);
                }
                // The awaited row is 102, the same extension passed to RunStarted.
                Harness.Pump(() => Harness.Row(102).extStatus == 8);
            }, "--ring 30");
        }

        [Fact]
        public void TheVoicemailTabAndTheRowsShowTheNewMessages()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                // The using block disposes the StandIn after the form checks, even if an assertion
                // throws.
                using (StandIn pbx = new StandIn())
                {
                    pbx.Call("102", "*101");
                    pbx.Call("101", "*102");
                    pbx.Call("103", "*102");
                    // The calls are placed before Start, so the form sees them when it first
                    // loads.
                    Harness.SaveGroup(pbx, 102);
                    Form1 form = Harness.Start();
                    // The extension row at index 1 and the voicemail tab's label expect different
                    // counts.
                    Harness.Pump(() => Form1.ListOfExtBuilders[1].LabelInformation2.Text == "New Messages: 2");
                    TabControl tabs = Harness.Get<TabControl>(form, "tabControlMain");
                    tabs.SelectedTab = Harness.Get<TabPage>(form, "tabPageVoiceMail");
                    Harness.Pump(() => Harness.Get<Label>(form, "labelVoicemailNew").Text == "New Messages: 1");
                    Assert.Equal("Old Messages: 0", Harness.Get<Label>(form, "labelVoicemailOld").Text);
                }
            });
        }
    }
}
