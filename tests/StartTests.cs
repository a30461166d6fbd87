/*
 * Checks that a fresh start after Harness.Reset titles the window "Phone Desk", gives the
 * place-call button a Bitmap image, and in time shows status text starting "No group".
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace AsteriskClient.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowOpensWithItsResources()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                Form1 form = Harness.Start();
                Assert.Equal("Phone Desk", form.Text);
                Assert.IsType<Bitmap>(Harness.Get<PictureBox>(form, "buttonPlaceCall").Image);
                Harness.Pump(() => Harness.Get<StatusStrip>(form, "statusStrip1").Items[0].Text.StartsWith("No group"));
            });
        }
    }
}
