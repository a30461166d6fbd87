// Stand-in for Outlook's contacts API (Outlook is a host program that cannot run here). Its contacts
// folder is read from a CSV file (FullName,BusinessTelephoneNumber,MobileTelephoneNumber,
// HomeTelephoneNumber) named by the PHONEDESK_CONTACTS environment variable.
using System;
using System.Collections.Generic;
using System.IO;

namespace OutlookApi
{
    public class ContactItem
    {
        public string FullName { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
    }

    public class Application
    {
        public List<ContactItem> ContactsFolder
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PHONEDESK_CONTACTS");
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException("No contacts file in PHONEDESK_CONTACTS", path);
                }
                List<ContactItem> contacts = new List<ContactItem>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] cells = (line + ",,,").Split(',');
                    if (cells[0].Trim().Length > 0 && cells[0] != "FullName")
                    {
                        contacts.Add(new ContactItem { FullName = cells[0].Trim(), BusinessTelephoneNumber = cells[1].Trim(), MobileTelephoneNumber = cells[2].Trim(), HomeTelephoneNumber = cells[3].Trim() });
                    }
                }
                return contacts;
            }
        }
    }
}
