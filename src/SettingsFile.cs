/*
 * Holds the program's settings and moves them between Form1's static fields and XML text. FromForm
 * reads each option by reflection from the Form1 public static field of the same name and takes
 * Form1's group list. Apply writes them back the same way. ToXml and Parse convert the whole
 * object, groups included, through one shared XmlSerializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace AsteriskClient
{
    /// <summary>
    /// The groups and options as Export Settings writes them. Each option carries the name of the
    /// static field of Form1 that holds it, so they are copied by name.
    /// </summary>
    public class SettingsFile
    {
        public string URLtoOpen { get; set; }
        public bool OpenURLOnAnswer { get; set; }
        public bool OpenURLOnAnswerOut { get; set; }
        public bool IncludeCountryCode { get; set; }
        public bool StartProgramWithWindows { get; set; }
        public bool ShowPopUpOnStatusChange { get; set; }
        public bool SyncContactsFromOutlook { get; set; }
        public bool HideOnStartup { get; set; }
        public List<ExtensionGroups> Groups { get; set; }

        /// <summary>
        /// Options holds every public property except Groups. Any property added here therefore
        /// needs a public static Form1 field with the same name and type; otherwise GetField
        /// returns null and FromForm and Apply throw NullReferenceException.
        /// </summary>
        public static readonly PropertyInfo[] Options = typeof(SettingsFile).GetProperties().Where(p => p.Name != "Groups").ToArray();
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(SettingsFile));

        public SettingsFile()
        {
            Groups = new List<ExtensionGroups>();
        }

        public static SettingsFile FromForm()
        {
            SettingsFile settings = new SettingsFile();
            foreach (PropertyInfo option in Options)
            {
                option.SetValue(settings, typeof(Form1).GetField(option.Name).GetValue(null));
            }
            // This assigns the very list object Form1 holds, not a copy, so changing
            // settings.Groups also changes Form1's groups.
            settings.Groups = Form1.ListOfExtensionGroups;
            return settings;
        }

        public void Apply()
        {
            foreach (PropertyInfo option in Options)
            {
                typeof(Form1).GetField(option.Name).SetValue(null, option.GetValue(this));
            }
            // Form1 now shares this object's list, so later edits to Groups show up in Form1
            // directly.
            Form1.ListOfExtensionGroups = Groups;
        }

        public string ToXml()
        {
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, this);
            return writer.ToString();
        }

        public static SettingsFile Parse(string xml)
        {
            // Malformed XML makes Deserialize throw InvalidOperationException. Elements missing
            // from the XML keep their constructor values: strings stay null, flags stay false and
            // Groups stays an empty list.
            return (SettingsFile)serializer.Deserialize(new StringReader(xml));
        }
    }
}
