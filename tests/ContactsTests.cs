/*
 * Checks contact sync: the file named by the PHONEDESK_CONTACTS environment variable fills
 * Form1.namesCollection with one "Name <number>" entry per name and number pair. A repeated sync
 * must give the same list, and a sync from a file that does not exist must leave the list alone
 * and write a log entry.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AsteriskClient.Tests
{
    public class ContactsTests
    {
        [Fact]
        public void SyncAddsEachNumberedContactOnceAndLogsAMissingFile()
        {
            Harness.Run(() =>
            {
                Harness.Reset();
                Form1 form = Harness.Start();
                Environment.SetEnvironmentVariable("PHONEDESK_CONTACTS", Path.Combine(Harness.Root, "stubs", "contacts.csv"));
                // Two syncs that each end with the same four entries show that a repeat adds no
                // duplicates; Carol Cooper appears twice because each of her numbers gets its own
                // entry.
                for (int sync = 0; sync < 2; sync++)
                {
                    Harness.Menu(form, "syncContactsToolStripMenuItem_Click");
                    Harness.Wait(form, "backgroundWorkerReadContactsFromOutlook");
                    Assert.Equal(new[] { "Alice Archer <102>", "Bob Baker <5551234567>", "Carol Cooper <103>", "Carol Cooper <5559876543>" }, Form1.namesCollection.Cast<string>());
                }
                // The count staying at 4 shows that a failed sync does not clear the entries from
                // the earlier successful one.
                Environment.SetEnvironmentVariable("PHONEDESK_CONTACTS", Path.Combine(Harness.Root, "missing.csv"));
                Harness.Menu(form, "syncContactsToolStripMenuItem_Click");
                Harness.Wait(form, "backgroundWorkerReadContactsFromOutlook");
                Assert.Equal(4, Form1.namesCollection.Count);
                Assert.True(Harness.Logged("Sync Contacts"));
            });
        }
    }
}
