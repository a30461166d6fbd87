/*
 * Holds the program's shared state as public static fields on Form1, and defines plain data
 * classes for the rest of the program. The static fields cover settings flags, paths to two SQLite
 * files under the user's roaming application data folder, a queue of pending database writes, and
 * lists of UI builders and call history records. The JSON-shaped classes mirror replies for
 * extension status, auth tokens and call history, with a header object beside a list or object
 * named responce. CallListUI and myBuilder create WinForms controls in their constructors, while
 * extension, CallHistoryRecord and IncommingChannel carry per-call and per-extension values.
 */
using System;
using System.ServiceModel;
using System.Windows.Forms;
using System.Drawing;
using AsterNET.Manager;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Linq;
using System.Data.SQLite;
using OutlookApi;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// These public static fields are shared by every Form1 instance and by any code in the
        /// program, and they hold the defaults shown until assigned.
        /// </summary>
        public static bool IsDataBaseEncrypted = true;

        public static int WrongPasswordCount = 0;
        public static String HintFormText = "";

        public static Point MainWindowLocation = new Point();

        public static int ExtensionToGetInformaionFor = 0;

        public static List<ExtensionGroups> ListOfExtensionGroups = new List<ExtensionGroups>();
        public static int SelectedExtensionGroup = 0;

        /// <summary>
        /// Static initializers run in textual order, so litePath must stay above the two connection
        /// strings. If it moved below them, they would be built while it is still null, and
        /// String.Format would render the null as an empty string. The strings are built once, so a
        /// later change to litePath does not change them.
        /// </summary>
        public static string litePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static string connString = String.Format("data source= {0}\\Northwind Telephony\\appSettings.db", litePath);
        static string connStringCallHistory = String.Format("data source= {0}\\Northwind Telephony\\CallHistory.db", litePath);
        public static string AppName = "Phone Assist";

        /// <summary>
        /// The version is a literal here and is not read from the assembly, so it must be edited by
        /// hand to change.
        /// </summary>
        public static string AppVersion = "1.5.1.0";
        public static string UDID = "";

        public static string URLtoOpen = null;
        public static bool OpenURLOnAnswer = false; //incomming call has been answered, so we can open the url for the extension.
        public static bool OpenURLOnAnswerOut = false; //outgoing call has been answered, so we can open the url for the extension.
        public static bool IncludeCountryCode = false; //when reverse number lookup is called
        public static bool StartProgramWithWindows = false; 
        public static bool ShowPopUpOnStatusChange = false; //selected extension status changes

        public static bool SyncContactsFromOutlook = false;
        
        public static string LoadingStatusText = "";
        public static string ManagerConnectionState = "";

        /// <summary>
        /// Each myBuilder pairs an extension object with the controls created for it.
        /// </summary>
        public static List<myBuilder> ListOfExtBuilders = new List<myBuilder>();

        public static int reconnectCount = 0;

        public static bool HideOnStartup = false;

        /// <summary>
        /// An AutoCompleteStringCollection can be assigned to a TextBox's AutoCompleteCustomSource
        /// to offer these names as suggestions.
        /// </summary>
        public static AutoCompleteStringCollection namesCollection = new AutoCompleteStringCollection();

        /// <summary>
        /// The Loading form is constructed during Form1's static initialization, before any Form1
        /// instance exists.
        /// </summary>
        public static Loading myLoadingScreen = new Loading();
      
        public static List<IncommingChannel> ListOfIncomingChannels = new List<IncommingChannel>();
            
        public static bool TransferButtonClicked = false;

        public static bool SendRecieveSendingData = false;
        public static bool SendRecieveRecievingData = false;

        /// <summary>
        /// ConcurrentQueue lets different threads enqueue, peek and dequeue in first-in, first-out
        /// order without an extra lock. The flag and counters beside it are ordinary fields.
        /// </summary>
        public static ConcurrentQueue<int> DBWriteQueue = new ConcurrentQueue<int>();
        public static bool DBWriteInProgress = false;
        public static int DBWriteQueueStep = 0;
        public static int peeked = 0;


        /// <summary>
        /// Two parallel lists: controls for displayed call history rows, and the records behind
        /// them.
        /// </summary>
        public static List<CallListUI> ListOfCallHistoryUIs = new List<CallListUI>();
        public static List<CallHistoryRecord> ListOfCallHistoryRecords = new List<CallHistoryRecord>();
    }


    /// <summary>
    /// Groups the controls for one call history row. The constructor only creates each control and
    /// sets no size, position, image or parent, so the caller must lay them out and add them to a
    /// container.
    /// </summary>
    public class CallListUI
    {
        public Panel panelBackground { get; set; }
        public Panel panelMain { get; set; }
        public Label labelCallerName { get; set; }
        public Label labelCallerNumber { get; set; }
        public PictureBox pictureBoxCallDirection { get; set; }
        public Label labelCallStartTime { get; set; }
        public Label labelCallDuration { get; set; }
        public PictureBox btnCallRecord { get; set; }
        public PictureBox btnCallPlayRecording { get; set; }

        public CallListUI()
        {
            panelBackground = new Panel();
            panelMain = new Panel();
            labelCallerName = new Label();
            labelCallerNumber = new Label();
            pictureBoxCallDirection = new PictureBox();
            labelCallStartTime = new Label();
            labelCallDuration = new Label();
            btnCallRecord = new PictureBox();
            btnCallPlayRecording = new PictureBox();
        }
    }


    /// <summary>
    /// Mirrors a status reply with a header and a list of per-extension entries. Property names,
    /// including the spelling responce, must match the JSON keys for Json.NET to fill them.
    /// </summary>
    public class FullExtStatusResults
    {
        public ExtStatusHead header { get; set; }
        public List<ExtStatusResults> responce { get; set; }

        /// <summary>
        /// Code outside the class cannot use new here, but Json.NET falls back to a non-public
        /// parameterless constructor by default. The list starts empty, so a reply without that key
        /// leaves an empty list rather than null.
        /// </summary>
        private FullExtStatusResults()
        {
            responce = new List<ExtStatusResults>();
        }
    }

    /// <summary>
    /// Every field is a string, including count and time, so numeric values arrive as text and must
    /// be parsed by the caller.
    /// </summary>
    public class ExtStatusHead
    {
        public string count { get; set; }
        public string status { get; set; }
        public string process { get; set; }
        public string time { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// One extension's entry in the status reply, with all values kept as strings.
    /// </summary>
    public class ExtStatusResults
    {
        public string extn { get; set; }
        public string status { get; set; }
        public string duration { get; set; }
        public string callerid { get; set; }
        public string from { get; set; }
        public string to { get; set; }
        public string time { get; set; }
        public string direction { get; set; }
    }

    /// <summary>
    /// Reply to a token request; the token itself is nested under responce.
    /// </summary>
    public class AuthGetTokenResult
    {
        public AuthGetTokenHeader header { get; set; }
        public AuthGetTokenResponce responce { get; set; }
    }

    /// <summary>
    /// Here count is a string and error is a list, while ExtCallHistoryRequestData uses an int
    /// count.
    /// </summary>
    public class AuthGetTokenHeader
    {
        public string status { get; set; }   
        public string count { get; set; }
        public List<string> error { get; set; }
    }

    public class AuthGetTokenResponce
    {
        public string token { get; set; }
    }

    /// <summary>
    /// Call history reply with one entry per call in responce.
    /// </summary>
    public class ExtCallHistoryResult
    {
        public ExtCallHistoryRequestData header { get; set; }
        public List <ExtCallHistoryResults> responce { get; set; }
    }

    /// <summary>
    /// Status is capitalized, unlike the other keys; Json.NET's default name matching ignores case,
    /// so a lowercase key still maps.
    /// </summary>
    public class ExtCallHistoryRequestData
    {
        public string extn { get; set; }
        public string Status { get; set; }
        public List<string> error { get; set; }
        public int count { get; set; }
        public string process { get; set; }
    }

    /// <summary>
    /// Unlike the status classes, duration is an int and recording a Boolean, so the JSON values
    /// must convert to those types.
    /// </summary>
    public class ExtCallHistoryResults
    {
        public string calldate { get; set; }
        public string clid { get; set; }
        public string src { get; set; }
        public string dst { get; set; }
        public int duration { get; set; }
        public string result { get; set; }
        public string action { get; set; }
        public Boolean recording { get; set; }
        public string uniqueid { get; set; }
    }

    /// <summary>
    /// Program-side call history entry built with typed time values rather than strings.
    /// </summary>
    public class CallHistoryRecord
    {
        public string CallerIDName { get; set; }
        public string CallerIDNumber { get; set; }
        public string CallerIDDestination { get; set; }
        public DateTime CallStartTime { get; set; }
        public TimeSpan CallDuration { get; set; }
        public Boolean CallHasRecording { get; set; }
        public string CallUID { get; set; }
        public string CallRecoringFileName { get; set; }
        public string CallDirection { get; set; } //direction="incoming"/direction="outgoing"
        public string CallResult { get; set; }

        /// <summary>
        /// Strings start as empty so they can be compared or concatenated without null checks,
        /// except CallResult, which stays null. CallStartTime starts at DateTime.MinValue and
        /// CallDuration at TimeSpan.Zero.
        /// </summary>
        public CallHistoryRecord()
        {
            CallerIDName = "";
            CallerIDNumber = "";
            CallerIDDestination = "";
            CallStartTime = new DateTime();
            CallDuration = new TimeSpan();
            CallHasRecording = false;
            CallUID = "";
            CallRecoringFileName = "";
            CallDirection = "";
        }
    }


    /// <summary>
    /// No constructor, so every property is null until assigned.
    /// </summary>
    public class IncommingChannel
    {
        public string ChannelState { get; set; }
        public string ChannelStateDesc { get; set; }
        public string CallerIdNum { get; set; }
        public string CallerIdName { get; set; }
        public string Channel { get; set; }
        
    }
    /// <summary>
    /// State for one monitored extension: name and number, current and previous status codes,
    /// listen, whisper, barge and steal permissions, voicemail counts and the active channel.
    /// </summary>
    public class extension
     {
        public string extName { get; set; }
        public int extNumber { get; set; }
        public int extStatus { get; set; }
        public int PreviousExtStatus { get; set; }

        public System.DateTime LastChecked { get; set; }

        public Boolean CanCall { get; set; }
        public Boolean CanListen { get; set; }
        public Boolean CanWhisper { get; set; }
        public Boolean CanBarge { get; set; }
        public Boolean CanSteal { get; set; }

        public int NumberOfNewVoiceMails { get; set; }
        public int NumberOfOldVoiceMails { get; set; }

        public string Channel { get; set; }
        public string OtherConnectedChannel { get; set; }
        public string AnsweredCID { get; set; }
        public string AnsweredCIDName { get; set; }

        public System.DateTime CallStartTime { get; set; }

        /// <summary>
        /// Every string starts empty and every permission false. LastChecked and CallStartTime
        /// start at DateTime.MinValue, so a caller can tell an unset time by comparing with that
        /// value.
        /// </summary>
        public extension()
        {
            extName = "";
            extNumber = 0;
            extStatus = 0;
            PreviousExtStatus = 0;
            LastChecked = new DateTime();
            CanCall = false;
            CanListen = false;
            CanWhisper = false;
            CanBarge = false;
            CanSteal = false;
            NumberOfNewVoiceMails = 0;
            NumberOfOldVoiceMails = 0;
            Channel = "";
            OtherConnectedChannel = "";
            AnsweredCID = "";
            AnsweredCIDName = "";
            CallStartTime = new DateTime();
        }
    }

    /// <summary>
    /// Holds two parallel sets of controls for one extension, the plain-named set and the set
    /// ending in 2, together with the extension data they show.
    /// </summary>
    public class myBuilder
    {
        public PictureBox myCallButton { get; set; }
        public PictureBox myCallButton2 { get; set; }
        public PictureBox myListenrButton { get; set; }
        public PictureBox myListenrButton2 { get; set; }
        public PictureBox myWisperButton { get; set; }
        public PictureBox myWisperButton2 { get; set; }
        public PictureBox myBardgeButton { get; set; }
        public PictureBox myBardgeButton2 { get; set; }
        public PictureBox mySteelButton { get; set; }
        public PictureBox mySteelButton2 { get; set; }
        public extension Extension { get; set; }
        public PictureBox picBox { get; set; }
        public Label LbextName { get; set; }
        public Label LbStatus { get; set; }
        public PictureBox picBox2 { get; set; }
        public Label LbextName2 { get; set; }
        public Label LbStatus2 { get; set; }
        public Panel SingleExtPanel { get; set; }
        public Panel SingleExtPanel2 { get; set; }
        public Button BtnTransferToExtension { get; set; }
        public Button BtnTransferToExtensionVM { get; set; }
        public System.DateTime EventTime { get; set; }
        public string InformationString { get; set; }
        public string CIDstring { get; set; }
        public Label LabelInformation { get; set; }
        public Label LabelInformation2 { get; set; }
        public Label LabelTimeCounter { get; set; }
        public Label LabelTimeCounter2 { get; set; }
       
        /// <summary>
        /// CIDstring starts empty, but InformationString and EventTime keep their defaults of null
        /// and DateTime.MinValue.
        /// </summary>
        public myBuilder()
        {
            CIDstring = "";

            myCallButton = new PictureBox();
            myListenrButton = new PictureBox();
            mySteelButton = new PictureBox();
            myBardgeButton = new PictureBox();
            myWisperButton = new PictureBox();

            SingleExtPanel = new Panel();
            // Only the first panel gets a white background; SingleExtPanel2 keeps the default
            // color.
            SingleExtPanel.BackColor = Color.White;
              
            SingleExtPanel.Width = 205;
            SingleExtPanel.Height = 90;

            Extension = new extension();

            picBox = new PictureBox();
            picBox.SizeMode = PictureBoxSizeMode.Zoom;
            LabelInformation = new Label();
            LbStatus = new Label();
            LbextName = new Label();
            LabelTimeCounter = new Label();

            // Layout inside the 205 by 90 panel: the 60 by 60 picture spans x 5 to 65, and the
            // name label starts at x 65 and ends at 185. The status label at (25, 45) sits over
            // the lower part of the picture. None of these controls are added to the panel here.
            picBox.Width = 60;
            picBox.Height = 60;
            picBox.Location = new Point(5, 0);

            LbextName.Location = new Point(65, 5);
            LbextName.Width = 120;
            LbextName.Height = 25;
            // Each label gets its own Font object, so every myBuilder creates several Font
            // instances.
            LbextName.Font = new Font("Arial", 15, FontStyle.Bold);
            LbextName.TextAlign = ContentAlignment.TopCenter;
            LbextName.BackColor = Color.Transparent;

            LbStatus.Location = new Point(25, 45);
            LbStatus.Width = 24;
            LbStatus.Height = 8;
            LbStatus.Font = new Font("Arial", 6, FontStyle.Regular);
            LbStatus.TextAlign = ContentAlignment.TopCenter;

            // The second set is used with SingleExtPanel2, which is 200 by 93 rather than 205 by
            // 90.
            myCallButton2 = new PictureBox();
            myListenrButton2 = new PictureBox();
            mySteelButton2 = new PictureBox();
            myBardgeButton2 = new PictureBox();
            myWisperButton2 = new PictureBox();

            SingleExtPanel2 = new Panel();
            SingleExtPanel2.Height = 93;
            SingleExtPanel2.Width = 200;

            // The transfer and voicemail buttons get size and text only; position and click
            // handling are left to the caller.
            BtnTransferToExtension = new Button();
            BtnTransferToExtension.Height = 25;
            BtnTransferToExtension.Width = 60;
            BtnTransferToExtension.Text = "Transfer";

            BtnTransferToExtensionVM = new Button();
            BtnTransferToExtensionVM.Height = 25;
            BtnTransferToExtensionVM.Width = 70;
            BtnTransferToExtensionVM.Text = "Voicemail";

            picBox2 = new PictureBox();
            LabelInformation2 = new Label();
            LbStatus2 = new Label();
            LbextName2 = new Label();
            LabelTimeCounter2 = new Label();

            picBox2.Width = 60;
            picBox2.Height = 60;
            picBox2.Location = new Point(5, 0);
            picBox2.SizeMode = PictureBoxSizeMode.Zoom;
            picBox2.BringToFront();


            // Same coordinates as the first set, so the layout looks the same in both panels.
            LbextName2.Location = new Point(65, 5);
            LbextName2.Width = 120;
            LbextName2.Height = 25;
            LbextName2.Font = new Font("Arial", 15, FontStyle.Bold);
            LbextName2.TextAlign = ContentAlignment.TopCenter;
            LbextName2.BackColor = Color.Transparent;

            LbStatus2.Location = new Point(25, 45);
            LbStatus2.Width = 24;
            LbStatus2.Height = 8;
            LbStatus2.Font = new Font("Arial", 6, FontStyle.Regular);
            LbStatus2.TextAlign = ContentAlignment.TopCenter;
        }
    }
}
