/*
 * Builds and refreshes a WinForms monitor of phone extensions, in which entry 0 of
 * ListOfExtBuilders is the local extension shown in the call panel and every later entry gets a
 * row of status picture, labels and action buttons in panelExtViewer. refreshStatus fetches
 * statuses from an HTTP endpoint on the selected group's server and writes them, with caller ID
 * and call start time, into the shared builder entries. initalizeScreen then reads those entries
 * to pick each row's image and which actions are visible. The row buttons' click handlers turn a
 * button's Tag into a call: a transfer, a supervise request, or a fixed number dialled by
 * backgroundWorkerPlaceCall with the target extension passed in MyPhoneCallVars. checkIfConnected
 * logs the manager connection back in when it has dropped.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using AsteriskClient.Properties;
using AsterNET.Manager;
using AsterNET.Manager.Event;
using System.ServiceModel.Security;

namespace AsteriskClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Tag here is the raw extNumber that initalizeScreen puts on myListenrButton2, so SPYNUM
        /// holds the bare number, for example "201". The variables are cleared first so none from
        /// an earlier call reach this one, and the worker dials the fixed number 5555.
        /// RunWorkerAsync needs the worker to be idle and throws InvalidOperationException while a
        /// previous placement is still running.
        /// </summary>
        private void myListenrButton_Click(object sender, EventArgs e)
        {
            labelYourExtension.Focus();
            myHeaderClosePopup.Focus();
            PictureBox pb = (PictureBox)sender;
            this.MyPhoneCallVars.Clear();
            this.MyPhoneCallVars.Add("SPYNUM", pb.Tag.ToString());
            this.PhoneNumberToCall = "5555";
            this.backgroundWorkerPlaceCall.RunWorkerAsync();
        }

        /// <summary>
        /// Same flow as the listen handler; only the dialled number differs (5556), so SPYNUM again
        /// carries the target extension taken from the button's Tag.
        /// </summary>
        private void myWisperButton_Click(object sender, EventArgs e)
        {
            labelYourExtension.Focus();
            myHeaderClosePopup.Focus();
            PictureBox pb = (PictureBox)sender;
            this.MyPhoneCallVars.Clear();
            this.MyPhoneCallVars.Add("SPYNUM", pb.Tag.ToString());
            this.PhoneNumberToCall = "5556";
            this.backgroundWorkerPlaceCall.RunWorkerAsync();
        }

        private void picBox2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds both panels from ListOfExtBuilders and can be called again and again: row
        /// panels keep their children between calls, so row controls are only re-added,
        /// repositioned and restyled, while handlers and separators are created once per row.
        /// </summary>
        public void initalizeScreen()
        {
            //Reset Screen
            for (int i = 0; i < panelActiveCallInfo.Controls.Count; i++)
            {
                // Only PictureBox children are taken out of the call panel; its other controls
                // stay where they are.
                if (panelActiveCallInfo.Controls[i].GetType() == typeof(PictureBox))
                {
                    panelActiveCallInfo.Controls.RemoveAt(i);
                }
            }
            // Clearing the viewer detaches the row panels but leaves each row's own children in
            // place, which is why the Controls.Count check further down can tell a row that was
            // never built from one that was.
            panelExtViewer.Controls.Clear();
            // The hover popup is an 80 by 30 white panel with one label sized to match it, so the
            // centred 18pt text fills the whole panel; it starts hidden.
            this.PanelMouseOverButton2.Height = 30;
            this.PanelMouseOverButton2.Width = 80;
            this.PanelMouseOverButton2.Controls.Clear();
            this.LabelMouseOverButton2.Text = "";
            this.LabelMouseOverButton2.Width = this.PanelMouseOverButton2.Width;
            this.LabelMouseOverButton2.Height = this.PanelMouseOverButton2.Height;
            this.LabelMouseOverButton2.TextAlign = ContentAlignment.MiddleCenter;
            this.LabelMouseOverButton2.Font = new Font(FontFamily.GenericSerif, 18f);
            this.PanelMouseOverButton2.BackColor = Color.White;
            this.PanelMouseOverButton2.Controls.Add(this.LabelMouseOverButton2);
            this.PanelMouseOverButton2.Visible = false;
            this.Controls.Add(this.PanelMouseOverButton2);
            
            //Set Up Data
            if (ListOfExtBuilders.Count > 0)
            {

                // The local extension's picBox2 is added to the call panel only when it holds
                // exactly seven controls; at any other count nothing is added here.
                if (panelActiveCallInfo.Controls.Count == 7)
                {
                    panelActiveCallInfo.Controls.Add(ListOfExtBuilders[0].picBox2);
                }
                // Indexes ListOfExtensionGroups with SelectedExtensionGroup, so the selected index
                // must be in range whenever there is at least one builder.
                LableExtNumber.Text = ListOfExtensionGroups[SelectedExtensionGroup].LocalExtension.ToString();

                // Pinned 95 pixels in from the right edge: for a panel 300 wide the picture sits
                // at x 205, y 5.
                ListOfExtBuilders[0].picBox2.Location = new Point(panelActiveCallInfo.Width - 95, 5);
            }
            // Starts at 1 because entry 0 is the local extension, already placed in the call panel
            // above; each row's top is its height times (i - 1), so row 1 sits at y 0, row 2 one
            // row height below, and so on.
            for (int i = 1; i < ListOfExtBuilders.Count; i++)
            {
                // Handlers are subscribed, and the separator below added, while the row is still
                // empty, that is once, so one click runs one handler however often the screen is
                // redrawn.
                bool newRow = ListOfExtBuilders[i].SingleExtPanel2.Controls.Count == 0;
                if (newRow)
                {
                    ListOfExtBuilders[i].LbStatus2.MouseEnter +=  new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].LbStatus2.MouseLeave +=  new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].picBox2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].picBox2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].BtnTransferToExtension.Click+=new EventHandler(BtnTransferToExtension_Click);
                    ListOfExtBuilders[i].BtnTransferToExtensionVM.Click += new EventHandler(BtnTransferToExtensionVM_Click);
                    ListOfExtBuilders[i].myCallButton2.Click += new EventHandler(myCallButton_Click);
                    ListOfExtBuilders[i].myCallButton2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].myCallButton2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].myListenrButton2.Click += new EventHandler(myListenrButton_Click);
                    ListOfExtBuilders[i].myListenrButton2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].myListenrButton2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].myWisperButton2.Click += new EventHandler(myWisperButton_Click);
                    ListOfExtBuilders[i].myWisperButton2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].myWisperButton2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].myBardgeButton2.Click += new EventHandler(myBardgeButton_Click);
                    ListOfExtBuilders[i].myBardgeButton2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].myBardgeButton2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                    ListOfExtBuilders[i].mySteelButton2.Click += new EventHandler(myStealButton_Click);
                    ListOfExtBuilders[i].mySteelButton2.MouseEnter +=new EventHandler(myActionButton2_MouseEnter);
                    ListOfExtBuilders[i].mySteelButton2.MouseLeave +=new EventHandler(myActionButton2_MouseLeave);
                }

                // Adding these on every pass keeps a row complete whether it is new or was built
                // by an earlier call.
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].LbextName2);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].picBox2);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].LbStatus2);

                //Bring to front the text
                ListOfExtBuilders[i].LbStatus2.BringToFront();


                //Set Events
                ListOfExtBuilders[i].picBox2.Tag = string.Format(" {0}", ListOfExtBuilders[i].Extension.extNumber);


                //Set Location
                ListOfExtBuilders[i].SingleExtPanel2.Location = new Point(10, (ListOfExtBuilders[i].SingleExtPanel2.Height * (i - 1)));

                // Both transfer buttons show only while TransferButtonClicked is set. Their Tag
                // carries a leading space, as in " 201", which the transfer click handlers remove
                // with Trim.
                ListOfExtBuilders[i].BtnTransferToExtension.Location = new Point(65, 30);
                ListOfExtBuilders[i].BtnTransferToExtension.Visible = TransferButtonClicked;
                ListOfExtBuilders[i].BtnTransferToExtension.Tag = string.Format(" {0}", ListOfExtBuilders[i].Extension.extNumber);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].BtnTransferToExtension);

                ListOfExtBuilders[i].BtnTransferToExtensionVM.Location = new Point(125, 30);
                ListOfExtBuilders[i].BtnTransferToExtensionVM.Visible = TransferButtonClicked;
                ListOfExtBuilders[i].BtnTransferToExtensionVM.Tag = string.Format(" {0}", ListOfExtBuilders[i].Extension.extNumber);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].BtnTransferToExtensionVM);




                // All five action icons are 25 by 25 and sit at y 30 from x 75 to 175 in steps of
                // 25, so they line up edge to edge.
                int ButtonWidtHeigth = 25;

                ListOfExtBuilders[i].myCallButton2.Image = Resources.PlaceCall;
                ListOfExtBuilders[i].myCallButton2.SizeMode = PictureBoxSizeMode.StretchImage;
                // Unlike picBox2 and the transfer buttons, the action buttons carry the bare
                // extNumber, which the listen and whisper handlers pass on as SPYNUM.
                ListOfExtBuilders[i].myCallButton2.Tag = ListOfExtBuilders[i].Extension.extNumber;
                ListOfExtBuilders[i].myCallButton2.Text = "C";
                ListOfExtBuilders[i].myCallButton2.TabStop = false;
                ListOfExtBuilders[i].myCallButton2.Height = ButtonWidtHeigth;
                ListOfExtBuilders[i].myCallButton2.Width = ButtonWidtHeigth;
                ListOfExtBuilders[i].myCallButton2.BringToFront();
                ListOfExtBuilders[i].myCallButton2.Location = new Point(75, 30);
                // This first visibility comes from the permission alone; the status switch below
                // may hide the button again or set it from the permission once more.
                ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;


                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].myCallButton2);

                ListOfExtBuilders[i].myListenrButton2.Image = Resources.ListenToCall;
                ListOfExtBuilders[i].myListenrButton2.SizeMode = PictureBoxSizeMode.StretchImage;
                ListOfExtBuilders[i].myListenrButton2.Tag = ListOfExtBuilders[i].Extension.extNumber;
                ListOfExtBuilders[i].myListenrButton2.Text = "L";
                ListOfExtBuilders[i].myListenrButton2.TabStop = false;
                ListOfExtBuilders[i].myListenrButton2.Height = ButtonWidtHeigth;
                ListOfExtBuilders[i].myListenrButton2.Width = ButtonWidtHeigth;
                ListOfExtBuilders[i].myListenrButton2.BringToFront();
                ListOfExtBuilders[i].myListenrButton2.Location = new Point(100, 30);
                ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;

                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].myListenrButton2);

                ListOfExtBuilders[i].myWisperButton2.Image = Resources.Whisper;
                ListOfExtBuilders[i].myWisperButton2.SizeMode = PictureBoxSizeMode.StretchImage;
                ListOfExtBuilders[i].myWisperButton2.Tag = ListOfExtBuilders[i].Extension.extNumber;
                ListOfExtBuilders[i].myWisperButton2.Text = "W";
                ListOfExtBuilders[i].myWisperButton2.TabStop = false;
                ListOfExtBuilders[i].myWisperButton2.Height = ButtonWidtHeigth;
                ListOfExtBuilders[i].myWisperButton2.Width = ButtonWidtHeigth;
                ListOfExtBuilders[i].myWisperButton2.BringToFront();
                ListOfExtBuilders[i].myWisperButton2.Location = new Point(125, 30);
                ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].myWisperButton2);

                ListOfExtBuilders[i].myBardgeButton2.Image = Resources.JoinCall;
                ListOfExtBuilders[i].myBardgeButton2.SizeMode = PictureBoxSizeMode.StretchImage;
                ListOfExtBuilders[i].myBardgeButton2.Tag = ListOfExtBuilders[i].Extension.extNumber;
                ListOfExtBuilders[i].myBardgeButton2.Text = "B";
                ListOfExtBuilders[i].myBardgeButton2.TabStop = false;
                ListOfExtBuilders[i].myBardgeButton2.Height = ButtonWidtHeigth;
                ListOfExtBuilders[i].myBardgeButton2.Width = ButtonWidtHeigth;
                ListOfExtBuilders[i].myBardgeButton2.BringToFront();
                ListOfExtBuilders[i].myBardgeButton2.Location = new Point(150, 30);
                ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].myBardgeButton2);

                ListOfExtBuilders[i].mySteelButton2.Image = Resources.TakeCall;
                ListOfExtBuilders[i].mySteelButton2.SizeMode = PictureBoxSizeMode.StretchImage;
                ListOfExtBuilders[i].mySteelButton2.Tag = ListOfExtBuilders[i].Extension.extNumber;
                ListOfExtBuilders[i].mySteelButton2.Text = "S";
                ListOfExtBuilders[i].mySteelButton2.TabStop = false;
                ListOfExtBuilders[i].mySteelButton2.Height = ButtonWidtHeigth;
                ListOfExtBuilders[i].mySteelButton2.Width = ButtonWidtHeigth;
                ListOfExtBuilders[i].mySteelButton2.BringToFront();
                ListOfExtBuilders[i].mySteelButton2.Location = new Point(175, 30);
                ListOfExtBuilders[i].mySteelButton2.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].mySteelButton2);

                //Set Information
                ListOfExtBuilders[i].LabelInformation2.Width = ListOfExtBuilders[i].SingleExtPanel2.Width;
                // Information and timer labels are each 14 high and stack at y 57 and y 71, so
                // together they end at 85, just above the separator drawn at y 86.
                ListOfExtBuilders[i].LabelInformation2.Height = 14;
                ListOfExtBuilders[i].LabelInformation2.BringToFront();
                ListOfExtBuilders[i].LabelInformation2.BackColor = Color.Transparent;
                ListOfExtBuilders[i].LabelInformation2.TextAlign = ContentAlignment.MiddleCenter;
                ListOfExtBuilders[i].LabelInformation2.Location = new Point(5, 57);
                ListOfExtBuilders[i].LabelInformation2.Font = new Font(FontFamily.GenericSansSerif, 8f);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].LabelInformation2);

                ListOfExtBuilders[i].LabelTimeCounter2.Width = ListOfExtBuilders[i].SingleExtPanel2.Width;
                ListOfExtBuilders[i].LabelTimeCounter2.Height = 14;
                ListOfExtBuilders[i].LabelTimeCounter2.BringToFront();
                ListOfExtBuilders[i].LabelTimeCounter2.BackColor = Color.Transparent;
                ListOfExtBuilders[i].LabelTimeCounter2.TextAlign = ContentAlignment.MiddleCenter;
                ListOfExtBuilders[i].LabelTimeCounter2.Location = new Point(5, 71);
                ListOfExtBuilders[i].LabelTimeCounter2.Font = new Font(FontFamily.GenericSansSerif, 8f);
                ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(ListOfExtBuilders[i].LabelTimeCounter2);

                //Decorations
                if (newRow)
                {
                    // A 2 pixel black line running from x 5 to x 195 under the timer label; it is
                    // created only for a new row, so redraws add no extra lines.
                    PictureBox SeperatingLineBox = new PictureBox();
                    SeperatingLineBox.Height = 2;
                    SeperatingLineBox.Width = 190;
                    SeperatingLineBox.BackColor = Color.Black;
                    SeperatingLineBox.Location = new Point(5, 86);
                    SeperatingLineBox.BringToFront();
                    ListOfExtBuilders[i].SingleExtPanel2.Controls.Add(SeperatingLineBox);
                }

                //Finalizing
                panelExtViewer.Controls.Add(ListOfExtBuilders[i].SingleExtPanel2);

           



                //Set Status
                switch (ListOfExtBuilders[i].Extension.extStatus)
                {
                    // Status -1 and 4 hide all five actions in both button sets and show a
                    // not-found or unavailable image. Statuses 3, 5, 6, 7, 99 and any value with
                    // no case leave the image and visibility from the previous pass or from the
                    // permission settings above. Every handled case updates picBox with picBox2
                    // and each button with its "2" copy, so the two sets stay in step.
                    case -1:
                        ListOfExtBuilders[i].picBox.Image = Resources._1_NotFound;
                        ListOfExtBuilders[i].picBox2.Image = Resources._1_NotFound;

                        ListOfExtBuilders[i].myCallButton.Visible = false;
                        ListOfExtBuilders[i].myCallButton2.Visible = false;

                        ListOfExtBuilders[i].myListenrButton.Visible = false;
                        ListOfExtBuilders[i].myListenrButton2.Visible = false;

                        ListOfExtBuilders[i].myWisperButton.Visible = false;
                        ListOfExtBuilders[i].myWisperButton2.Visible = false;

                        ListOfExtBuilders[i].myBardgeButton.Visible = false;    
                        ListOfExtBuilders[i].myBardgeButton2.Visible = false;

                        ListOfExtBuilders[i].mySteelButton.Visible = false;
                        ListOfExtBuilders[i].mySteelButton2.Visible = false;
                        break;

                    // Idle shows call, listen, whisper and barge per permission, but steal stays
                    // hidden here even when CanSteal is set.
                    case 0:
                        ListOfExtBuilders[i].picBox.Image = Resources._0_Idel;
                        ListOfExtBuilders[i].picBox2.Image = Resources._0_Idel;

                        ListOfExtBuilders[i].myCallButton.Visible = ListOfExtBuilders[i].Extension.CanCall;
                        ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;

                        ListOfExtBuilders[i].myListenrButton.Visible = ListOfExtBuilders[i].Extension.CanListen;
                        ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;


                        ListOfExtBuilders[i].myWisperButton.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                        ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;


                        ListOfExtBuilders[i].myBardgeButton.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;

                        ListOfExtBuilders[i].mySteelButton.Visible = false;
                        ListOfExtBuilders[i].mySteelButton2.Visible = false;
                        break;

                    // Statuses 1 and 2 are handled the same way: in-use image, all five actions
                    // gated by permission.
                    case 1:
                        ListOfExtBuilders[i].picBox.Image = Resources._1_InUse;
                        ListOfExtBuilders[i].picBox2.Image = Resources._1_InUse;

                        ListOfExtBuilders[i].myCallButton.Visible = ListOfExtBuilders[i].Extension.CanCall;
                        ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;

                        ListOfExtBuilders[i].myListenrButton.Visible = ListOfExtBuilders[i].Extension.CanListen;
                        ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;

                        ListOfExtBuilders[i].myWisperButton.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                        ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;

                        ListOfExtBuilders[i].myBardgeButton.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;

                        ListOfExtBuilders[i].mySteelButton.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        ListOfExtBuilders[i].mySteelButton2.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        break;

                    case 2:
                        ListOfExtBuilders[i].picBox.Image = Resources._1_InUse;
                        ListOfExtBuilders[i].picBox2.Image = Resources._1_InUse;

                        ListOfExtBuilders[i].myCallButton.Visible = ListOfExtBuilders[i].Extension.CanCall;
                        ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;

                        ListOfExtBuilders[i].myListenrButton.Visible = ListOfExtBuilders[i].Extension.CanListen;
                        ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;

                        ListOfExtBuilders[i].myWisperButton.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                        ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;

                        ListOfExtBuilders[i].myBardgeButton.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;

                        ListOfExtBuilders[i].mySteelButton.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        ListOfExtBuilders[i].mySteelButton2.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        break;
                    case 4:
                        ListOfExtBuilders[i].picBox.Image = Resources._4_Unavailable;
                        ListOfExtBuilders[i].picBox2.Image = Resources._4_Unavailable;

                        ListOfExtBuilders[i].myCallButton.Visible = false;
                        ListOfExtBuilders[i].myCallButton2.Visible = false;

                        ListOfExtBuilders[i].myListenrButton.Visible = false;
                        ListOfExtBuilders[i].myListenrButton2.Visible = false;

                        ListOfExtBuilders[i].myWisperButton.Visible = false;
                        ListOfExtBuilders[i].myWisperButton2.Visible = false;

                        ListOfExtBuilders[i].myBardgeButton.Visible = false;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = false;

                        ListOfExtBuilders[i].mySteelButton.Visible = false;
                        ListOfExtBuilders[i].mySteelButton2.Visible = false;
                        break;
                    // Ringing and on-hold differ from in-use only in their image; the buttons
                    // follow the same permission rules.
                    case 8:
                        ListOfExtBuilders[i].picBox.Image = Resources._8_Ringing;
                        ListOfExtBuilders[i].picBox2.Image = Resources._8_Ringing;

                        ListOfExtBuilders[i].myCallButton.Visible = ListOfExtBuilders[i].Extension.CanCall;
                        ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;

                        ListOfExtBuilders[i].myListenrButton.Visible = ListOfExtBuilders[i].Extension.CanListen;
                        ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;

                        ListOfExtBuilders[i].myWisperButton.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                        ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;

                        ListOfExtBuilders[i].myBardgeButton.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;

                        ListOfExtBuilders[i].mySteelButton.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        ListOfExtBuilders[i].mySteelButton2.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        break;
                    case 16:
                        ListOfExtBuilders[i].picBox.Image = Resources._16_OnHold;
                        ListOfExtBuilders[i].picBox2.Image = Resources._16_OnHold;

                        ListOfExtBuilders[i].myCallButton.Visible = ListOfExtBuilders[i].Extension.CanCall;
                        ListOfExtBuilders[i].myCallButton2.Visible = ListOfExtBuilders[i].Extension.CanCall;

                        ListOfExtBuilders[i].myListenrButton.Visible = ListOfExtBuilders[i].Extension.CanListen;
                        ListOfExtBuilders[i].myListenrButton2.Visible = ListOfExtBuilders[i].Extension.CanListen;

                        ListOfExtBuilders[i].myWisperButton.Visible = ListOfExtBuilders[i].Extension.CanWhisper;
                        ListOfExtBuilders[i].myWisperButton2.Visible = ListOfExtBuilders[i].Extension.CanWhisper;

                        ListOfExtBuilders[i].myBardgeButton.Visible = ListOfExtBuilders[i].Extension.CanBarge;
                        ListOfExtBuilders[i].myBardgeButton2.Visible = ListOfExtBuilders[i].Extension.CanBarge;

                        ListOfExtBuilders[i].mySteelButton.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        ListOfExtBuilders[i].mySteelButton2.Visible = ListOfExtBuilders[i].Extension.CanSteal;
                        break;
                    // These statuses change nothing, so the row keeps what it showed before.
                    case 3:
                        break;
                   

                    case 5:                     
                        break;
                    case 6:                   
                        break;
                    case 7:                       
                        break;
            
                    case 99:
                        break;
                }

                //Set Data

                ListOfExtBuilders[i].LbextName2.Text = ListOfExtBuilders[i].Extension.extName;
                // The status label shows the extension number with the same leading space used on
                // the Tag values.
                ListOfExtBuilders[i].LbStatus2.Text = string.Format(" {0}", ListOfExtBuilders[i].Extension.extNumber);
                
              
            }

        }

        /// <summary>
        /// Prefixes "*" to the trimmed number, so Tag " 201" transfers to "*201", while the plain
        /// transfer below sends "201".
        /// </summary>
        private void BtnTransferToExtensionVM_Click(object sender, EventArgs e)
        {
            TransferCall("*" + ((Button)sender).Tag.ToString().Trim());
        }

        private void BtnTransferToExtension_Click(object sender, EventArgs e)
        {
            TransferCall(((Button)sender).Tag.ToString().Trim());
        }

        /// <summary>
        /// Steal goes through SuperviseCall with number 5558 instead of starting the worker
        /// directly as listen and whisper do.
        /// </summary>
        private void myStealButton_Click(object sender, EventArgs e)
        {
            SuperviseCall((PictureBox)sender, "5558");
        }
        /// <summary>
        /// Adds or removes a value named AppName in the current user's Run key, holding the
        /// executable path when enabling.
        /// </summary>
        public static void EnableOrDisableStartWithWindows(bool Enabeled)
        {
            if (Enabeled)
            {
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                Microsoft.Win32.RegistryKey key;
                // CreateSubKey opens the key for writing and creates it where it is missing, as on
                // a fresh registry, so key is never null.
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey);
                key.SetValue(Form1.AppName, Application.ExecutablePath);
                key.Close();
            }
            else
            {
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey);
                // Passing false makes DeleteValue return quietly when the value is absent, so
                // disabling twice does not throw.
                key.DeleteValue(Form1.AppName, false);
                key.Close();
            }
        }

        /// <summary>
        /// Does nothing when no group is loaded. While the request and parsing run,
        /// SendRecieveRecievingData is true; it is set back to false on the success path, after a
        /// non-success reply and in the catch before the error is rethrown.
        /// </summary>
        public void refreshStatus()
        {
            if (ListOfExtensionGroups.Count > 0)
            {
                Form1.SendRecieveRecievingData = true;

                WebClient client = new WebClient();

                /*Set DATA to SERVER*/
                client.Headers.Add(HttpRequestHeader.UserAgent, string.Format("{0}:{1}:{2}",
                                                                              Form1.ListOfExtensionGroups[
                                                                                  Form1.SelectedExtensionGroup].
                                                                                  GroupsServer.Token, Form1.UDID,
                                                                              Form1.AppVersion));


                // Joins every builder's number with commas, including entry 0, so numbers 100, 201
                // and 202 give "100,201,202".
                string ExtnString = "";
                for (int i = 0; i < ListOfExtBuilders.Count; i++)
                {
                    ExtnString += ((i > 0) ? "," : "") + ListOfExtBuilders[i].Extension.extNumber;
                }



                // Synchronous: the call blocks until the whole reply is read, and a network
                // failure throws here, before the try below.
                string res =
                    client.DownloadString(string.Format("http://{0}/monitorapi/status.php?extn={1}",
                                                        ListOfExtensionGroups[SelectedExtensionGroup].GroupsServer.ServerIP, ExtnString));
                client.Dispose();

                try
                {
                    var outObject = Newtonsoft.Json.JsonConvert.DeserializeObject<FullExtStatusResults>(res);

                    // The reply's header status is compared as the string "1"; any other value
                    // logs the header's error text and leaves all statuses untouched.
                    if (outObject.header.status == "1")
                    {
                        for (int i = 0; i < outObject.responce.Count; i++)
                        {
                            // FindIndex gives -1 when the reply names an extension not in the
                            // list, and that entry is skipped.
                            var builderIndex = ListOfExtBuilders.FindIndex(match => match.Extension.extNumber.ToString() == outObject.responce[i].extn);
                            if (builderIndex < 0)
                                continue;
                            // The old status is kept so a change can be detected after the new
                            // value is written.
                            int oldStatus = ListOfExtBuilders[builderIndex].Extension.extStatus;
                            // int.Parse throws on a non-numeric status, which lands in the catch
                            // and stops the loop.
                            ListOfExtBuilders[builderIndex].Extension.extStatus = int.Parse(outObject.responce[i].status);

                            // Caller ID and start time are only rewritten for statuses IsInCall
                            // accepts; for others the previous values stay on the extension.
                            if (IsInCall(ListOfExtBuilders[builderIndex].Extension.extStatus))
                            {
                                // localZoneOffset is local minus UTC, and serverClockSkew is the
                                // server's reported time minus the client's UTC now. The call
                                // start is moved onto the client clock by subtracting the skew,
                                // then shifted to local time. Example: with the server 30 seconds
                                // ahead and the client at UTC+2, a start the server reports as
                                // 10:00:30 UTC becomes 10:00:00 UTC, shown as 12:00:00.
                                TimeSpan localZoneOffset = DateTime.Now - DateTime.UtcNow;
                                TimeSpan serverClockSkew = utcSecondsToDateTime(long.Parse(outObject.header.time)) - DateTime.UtcNow;
                                DateTime callStartUtc = utcSecondsToDateTime(long.Parse(outObject.responce[i].time)).Subtract(serverClockSkew);

                                //Deside for direction and find cid name and number
                                if (outObject.responce[i].direction == "out")
                                {
                                    // Outgoing calls show "Dialed" with the number called;
                                    // incoming ones show the caller ID name and the calling
                                    // number.
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCIDName = "Dialed";
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCID = outObject.responce[i].to;
                                }
                                else
                                {
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCIDName = outObject.responce[i].callerid;
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCID = outObject.responce[i].from;
                                }

                                
                                ListOfExtBuilders[builderIndex].Extension.CallStartTime =
                                    callStartUtc.AddSeconds(localZoneOffset.TotalSeconds);



                                // Gives text such as "Dialed | 201", the name and number separated
                                // by " | ".
                                ListOfExtBuilders[builderIndex].CIDstring = string.Format("{0} | {1}",
                                                                                  ListOfExtBuilders[builderIndex].Extension
                                                                                      .AnsweredCIDName,
                                                                                  ListOfExtBuilders[builderIndex].Extension.
                                                                                      AnsweredCID);


                                // While ringing (raw status "8"), if both name and number are
                                // shorter than two characters, for example both empty, the text
                                // becomes just "Ringing" instead of " | ".
                                if (outObject.responce[i].status == "8" &&
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCIDName.Length < 2 &&
                                    ListOfExtBuilders[builderIndex].Extension.AnsweredCID.Length < 2)
                                {
                                    ListOfExtBuilders[builderIndex].CIDstring = "Ringing";
                                }
                            }

                            // Only rows after entry 0 raise extStatusHasChanged; the local
                            // extension's own changes do not. This method only sets the flag and
                            // never clears it.
                            if (ListOfExtBuilders[builderIndex].Extension.extStatus != oldStatus)
                                if (builderIndex > 0)
                                    extStatusHasChanged = true;
                        }
                    }
                    else
                    {
                        InsertErrorLog(string.Format("Web Error REFRESHSTATUS : {0}", outObject.header.error));

                    }
                }
                catch (Exception)
                {
                    // A bad reply leaves statuses as they were after the last processed entry. The
                    // error goes on to the worker's completed handler, which logs it.
                    Form1.SendRecieveRecievingData = false;
                    throw;
                }
                // Reached after a success reply and after a logged non-success reply alike.
                Form1.SendRecieveRecievingData = false;
            }
        }


        /// <summary>
        /// Counts the seconds forward from the Unix epoch in UTC: 0 gives the epoch itself and
        /// 86400 gives exactly one day later.
        /// </summary>
        public static DateTime utcSecondsToDateTime(long incomingSeconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) + TimeSpan.FromSeconds(incomingSeconds);
        }


        /// <summary>
        /// Only an existing manager that reports itself disconnected triggers a new login, and each
        /// attempt adds one to reconnectCount; with a null manager nothing happens.
        /// </summary>
        public void checkIfConnected()
        {
            if (manager != null && !manager.IsConnected())
            {
                reconnectCount++;
                LoginManager();
            }
        }
    }
}
