/*
 * Adds HART 7 status indicators to the device tab. addContentToTopPanel builds a top bar for
 * status0 and status1 and a bottom bar for the analog-channel flags, then lets subclasses append
 * their own device-specific indicators. statusButtonRelation ties each flag array, by reference,
 * to its buttons. When a READ_ADDIT_STATUS reply arrives, analyseStatuses unpacks its bytes into
 * those arrays and recolours the matching buttons on the UI thread. addContentToTopPanel has to
 * run before any status reply is analysed, because analyzeStatusByte looks each array up in
 * statusButtonRelation.
 */
using System;
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Integrator.Interface;
using System.Collections.Generic;
using System.Windows;

namespace Integrator.HART
{
    class Hart7 : HARTImplementation
    {
        /// <summary>
        /// Each array is both a state store and a dictionary key, so an array must not be replaced
        /// after it has been registered.
        /// </summary>
        private bool[] status0 = { false, false, false, false,
                                            false, false, false, false };

        private bool[] status1 = { false, false, false, false };

        private bool[] analogSaturedStatus = { false };

        private bool[] analogFixedStatus = { false, false, false, false };

        //By default no device specific statuses!
        protected bool[] devSpecStatus = new bool[] { };

        /// <summary>
        /// Keyed by array reference, since a Dictionary with bool[] keys compares by reference and
        /// not by contents.
        /// </summary>
        protected Dictionary<bool[], Button[]> statusButtonRelation = new Dictionary<bool[], Button[]>();

        public Hart7( byte[] in_address, IXMLDefiner inDefiner, 
            IParcel parcel, Grid tabgrid): 
            base(in_address, inDefiner, parcel, tabgrid) { }

        public override void addContentToTopPanel()
        {
            base.addContentToTopPanel();

            List<bool> statusArr = new List<bool>();
            statusArr.AddRange(status0);
            statusArr.AddRange(status1);

            // The top bar holds 8 + 4 = 12 indicators. status0 takes children 0 to 7 and status1
            // takes children 8 to 11, in the order the arrays were added.
            StackPanel topStatusBar = createStatusBars("topStatusBar", statusArr.ToArray());
            Grid.SetColumn(topStatusBar, 2);
            Grid.SetRow(topStatusBar, 2);
            tabGrid.Children.Add(topStatusBar);

            int btnTopCounter = MakeRelation(status0, topStatusBar.Children, 0, "status0");
            btnTopCounter = MakeRelation(status1, topStatusBar.Children, btnTopCounter, "status1");

            statusArr.Clear();
            statusArr.AddRange(analogSaturedStatus);
            statusArr.AddRange(analogFixedStatus);

            // The bottom bar starts with 1 + 4 = 5 analog indicators; AddDeviceSpecificStatuses
            // then appends its own buttons after them.
            StackPanel botStatusBar = createStatusBars("botStatusBar", statusArr.ToArray());
            Grid.SetColumn(botStatusBar, 2);
            Grid.SetColumnSpan(botStatusBar,2);
            Grid.SetRow(botStatusBar, 3);
            tabGrid.Children.Add(botStatusBar);

            btnTopCounter = MakeRelation(analogSaturedStatus, botStatusBar.Children, 0, "analogsatstatus");
            btnTopCounter = MakeRelation(analogFixedStatus, botStatusBar.Children, btnTopCounter, "analogfixedstatus");

            // Must come after the bottom bar is added to tabGrid, because it looks that bar up by
            // name.
            AddDeviceSpecificStatuses();
        }

        protected virtual void AddDeviceSpecificStatuses()
        {
            StackPanel botStatusBar = this.findViewElementByName<StackPanel>("botStatusBar");

            Button[] buttons = new Button[devSpecStatus.Length];
            for (int i = 0; i < devSpecStatus.Length; i++)
            {
                Button btn = CreateStatusIndicator(this.GetType().ToString(), i);
                buttons[i] = btn;
                botStatusBar.Children.Add(btn);
            }

            statusButtonRelation.Add(devSpecStatus, buttons);
        }

        /// <summary>
        /// Creates a relationship between the status array and buttons representing these statuses.
        /// </summary>
        /// <param name="statusArr">Array containing status info.</param>
        /// <param name="collection">Buttons collection.</param>
        /// <param name="indexFrom">Buttons collection iterating index start.</param>
        /// <param name="tagLangFile">Tag for a language file</param>
        /// <returns>Buttons collection current index. Indicates where the last operation has been stopped.</returns>
        private int MakeRelation(bool[] statusArr, UIElementCollection collection, int indexFrom, string tagLangFile)
        {
            Button[] buttons = new Button[statusArr.Length];
            Singleton_TextHandler sT = Singleton_TextHandler.GetInstance();

            // j walks the shared child collection from indexFrom, while i indexes the flag array.
            // The tooltip key is the tag followed by the bit index, for example "status1" with
            // index 2 becomes "status12".
            for (int j = indexFrom, i = 0; i < statusArr.Length; i++, j++)
            {
                buttons[i] = (Button)collection[j];

                buttons[i].ToolTip = sT.GetText(tagLangFile + Convert.ToString(i));
            }

            statusButtonRelation.Add(statusArr, buttons);

            // For example status0 starting at 0 returns 8, which becomes the start index for
            // status1.
            return indexFrom + statusArr.Length;
        }

        /// <summary>
        /// Only READ_ADDIT_STATUS replies are decoded. status0 is handled outside the try block.
        /// Inside it, the first missing node or short byte array throws, and every later group is
        /// skipped with the exception discarded.
        /// </summary>
        protected override void analyseStatuses(byte[] codeError, HARTCommandNode cmdNode)
        {
            base.analyseStatuses(codeError, cmdNode);

            if (cmdNode.cmd != e_hartCmd.READ_ADDIT_STATUS)
                return;

            //set color markers
            HARTNode st = cmdNode.findNodeByName("status0", false);
            analyzeStatusByte(status0, new byte[] { st.byteValue[0] });

            try
            {
                analyzeStatusByte(devSpecStatus, cmdNode.findNodeByName("devspecstatus", false).byteValue);

                analyzeStatusByte(status1, new byte[] { cmdNode.findNodeByName("status1", false).byteValue[0] });
                analyzeStatusByte(analogSaturedStatus, new byte[] { cmdNode.findNodeByName("analogchannelsat", false).byteValue[0] });
                analyzeStatusByte(analogFixedStatus, new byte[] { cmdNode.findNodeByName("analogchannelfixed", false).byteValue[0] });
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Bit k of byte j sets flag j*8+k, least significant bit first. For example status0 byte
        /// 0x05 sets flags 0 and 2 (red) and clears the rest (green). Bits past the end of the
        /// array are ignored. The flag array is updated at once, while the colour change is queued
        /// to the UI thread.
        /// </summary>
        protected void analyzeStatusByte(bool [] statusArr, byte[] bytes)
        {
            Button[] buttons = statusButtonRelation[statusArr];

            for (int j = 0; j < bytes.Length; j++)
            {
                byte status = bytes[j];

                for (int k = 0, i = j * 8; k < 8 && i < statusArr.Length; k++, i++)
                {
                    bool stat = ((status >> k) & 1) == 1;

                    // Show statuses on the screen
                    Wnd.Dispatcher.BeginInvoke(new Action<int, bool>((index, st) =>
                    {
                        Ellipse elly = buttons[index].Content as Ellipse;

                        elly.Fill = st ? (Brush)Application.Current.FindResource("ReceiveRed")
                                                                        : (Brush)Application.Current.FindResource("SendGreen");
                    }), i, stat);

                    statusArr[i] = stat;
                }
            }
        }

        /// <summary>
        /// Currently just the base implementation.
        /// </summary>
        protected override void generateCommandForSheet(int id)
        {
            base.generateCommandForSheet(id);
        }




    }
}
