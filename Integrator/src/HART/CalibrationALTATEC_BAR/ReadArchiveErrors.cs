/*
 * Walks the user through reading the device's error archive and shows the decoded errors in a
 * table. The first view's Next asks the device how many records it holds. The second view takes a
 * one-based from/to range. Its Next sends the first per-record request, and AllSentReceivedHandler
 * then chains one request per reply, decoding each reply into rows until the last index is
 * reached. recordIndex and to carry the read's progress between those replies. The collected rows
 * are then shown in a DataGrid on the window's dispatcher, with a button that resets the state and
 * starts over.
 */
using Integrator.HighLevel;
using Integrator.Interface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    class ReadArchiveErrors : AbstractCalibration
    {
        /// <summary>
        /// Grid from the most recent result view; a new one is built each time the results are
        /// shown.
        /// </summary>
        DataGrid dataGrid = null;

        /// <summary>
        /// Rows gathered across every record of one read; only the re-request button clears it, and
        /// the grid shows a copy taken when it is built.
        /// </summary>
        List<DeviceError> errors = new List<DeviceError>();

        /// <summary>
        /// recordIndex is the zero-based index of the record last requested and to the last index wanted;
        /// negative values mean no range has been chosen yet.
        /// </summary>
        int recordIndex = -1;
        /// <summary>
        /// Starts at -2 and the re-request button sets it to -1; the handler only needs it to be
        /// negative to treat the read as not started.
        /// </summary>
        int to = -2;

        public ReadArchiveErrors(MainWindow wnd, Integrator.Interface.IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {

            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();

            // Welcome view whose Next sends the record-count request.
            CalibratorViewGrid view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
            view.AddTextBlock(handler.GetText("readErrorsBARWelcome"), 0, 0);
            view.next += View1_next;
            this.calibratorViews.Add(view);

            // Six rows: the count, a hint, and the from and to boxes at rows 2 and 4, whose names
            // View2_next looks up.
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 6, 1);
            view1.AddTextBlock(handler.GetText("errorNum"), 0, 0, "errorNum");
            view1.AddTextBlock(handler.GetText("errorTooltip"), 1, 0, "errorTooltip");
            view1.AddTextBox("from", handler.GetText("errorFromNum"), 2, 0);
            view1.AddTextBox("to", handler.GetText("errorToNum"), 4, 0);
            view1.next += View2_next;
            this.calibratorViews.Add(view1);

        }

        /// <summary>
        /// Turns the ERR_PART2 reply currently held in the command node into one DeviceError per
        /// set status bit, all stamped with the record's time and date and its one-based number.
        /// </summary>
        void analyzeErrors()
        {
            HARTCommandNode node = commandNodes[e_hartCmd.ERR_PART2];
            var time = node.findNodeByName("time", false).value;
            var date = node.findNodeByName("date", false).value;
            byte[] errorBytes = node.findNodeByName("errors", false).byteValue;
            List<string> descriptions = new List<string>();

            // With no error bytes the user only sees a message box, and no rows are added for this
            // record.
            if (errorBytes == null)
            {
                MessageBox.Show("Error");
                return;
            }

            // The three status bytes give 24 possible flags; the byte's position is passed so each
            // bit maps to its own text key.
            descriptions.AddRange(generateErrorsDesc(errorBytes[0], 0));
            descriptions.AddRange(generateErrorsDesc(errorBytes[1], 1));
            descriptions.AddRange(generateErrorsDesc(errorBytes[2], 2));

            foreach(string str in descriptions)
            {
                // recordIndex + 1 turns the zero-based record index back into the one-based number the
                // user typed, so every row from one record shares that number and timestamp.
                DeviceError error = new DeviceError(recordIndex + 1, str, (string)time + " " + (string)date);
                errors.Add(error);
            }

            // The bytes are cleared after decoding, so a later call that finds no new bytes hits
            // the null check above rather than decoding the same bytes again.
            node.findNodeByName("errors", false).byteValue = null;
        }

        public override void AllSentReceivedHandler(object sender, EventArgs e)
        {
            // A count of zero at step 1 replaces the wizard with a single-button view, and no
            // range is asked for.
            if(currentStep == 1 && (int)commandNodes[e_hartCmd.ERR_PART1].findNodeByName("num", false).value == 0)
            {
                CalibratorViewGrid view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL }, 1, 1);
                view.AddTextBlock("Device didn't register any error yet", 0, 0);
                Calibrator.GetInstance().SetContent(view);
            }
            else
            {
                // While records remain, the reply just received is decoded and the next index is
                // requested; this handler fires again on each reply until recordIndex reaches to.
                if(recordIndex >= 0 && recordIndex < to)
                {
                    analyzeErrors();

                    HARTCommandNode node = commandNodes[e_hartCmd.ERR_PART2];
                    // Example: from 2 to 4 gives recordIndex 1 and to 3; replies at 1 and 2 are
                    // decoded and indices 2 and 3 requested, and the reply at 3 takes the branch
                    // below, so records 2, 3 and 4 are shown.
                    recordIndex++;
                    node.findNodeByName("num", true).value = (double)recordIndex;
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
                }
                else
                {
                    // to >= 0 keeps the initial and reset states (negative recordIndex and to) from
                    // being taken as a finished read.
                    if (recordIndex >= 0 && to >= 0 && recordIndex >= to)
                    {
                        analyzeErrors();

                        // BeginInvoke queues the view building onto the window's dispatcher, the
                        // thread that owns WPF controls.
                        Wnd.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() => {

                                Button[] buttons = new Button[]
                                {
                                      new Button() { Content = "Запросить занова", Height = 30}

                                };

                                // Re-request: both bounds go negative and the list is emptied, so
                                // the recursive handler call at step 1 either shows the no-errors
                                // view or falls through to the base handler.
                                buttons[0].Click += (ev, o) =>
                                {
                                    currentStep = 1;
                                    recordIndex = -1;
                                    to = -1;
                                    errors.Clear();
                                    AllSentReceivedHandler(null, null);
                                };

                                CalibratorViewGrid newview = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.FINISH }, 3, 1, buttons);
                                // The grid binds to a fresh collection, so later changes to errors
                                // do not reach a grid already on screen.
                                ObservableCollection<DeviceError> newlist = new ObservableCollection<DeviceError>(errors);
                                dataGrid = new DataGrid() { Height = 250 };
                                dataGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                                dataGrid.AutoGeneratingColumn += (o, eve) =>
                                {
                                    string header = eve.Column.Header.ToString();
                                    string caption = "";
                                    switch (header)
                                    {
                                        case "Num":
                                            caption = "№";
                                            break;
                                        case "Description":
                                            caption = "Описание";
                                            break;
                                        case "DatetimeStr":
                                            caption = "Дата";
                                            break;
                                    }
                                    if (caption != "") eve.Column.Header = caption;

                                };
                                dataGrid.ItemsSource = newlist;
                                Grid.SetColumn(dataGrid, 0);
                                Grid.SetRow(dataGrid, 0);

                                newview.Children.Add(dataGrid);
                                // Finishing closes the whole calibrator.
                                newview.finish += (o, ea) =>
                                {
                                    Calibrator.DestroyCalibrator();
                                };
                                Calibrator.GetInstance().SetContent(newview);
                            })
                        );

                    }
                    else
                    {
                        // Reached when no range is in progress, such as the count reply with a
                        // nonzero count; the base class handles it.
                        base.AllSentReceivedHandler(sender, e);
                    }
                }
            }

        }

        /// <summary>
        /// Maps each set bit i of the byte at position index to the text key suffixed with i + 8 *
        /// index. Example: byte 1 with value 0x09 has bits 0 and 3 set, giving suffixes 8 and 11. A
        /// zero byte yields an empty array.
        /// </summary>
        string[] generateErrorsDesc(byte statusByte, int index)
        {
            List<string> errDesc = new List<string>();
            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();

            for (int i = 0; i < 8; ++i)
                if (((statusByte >> i) & 1) == 1)
                {
                    errDesc.Add(handler.GetText("hartStatusHART_ALTATEC_BAR" + (i + 8 * index).ToString()));
                }

            return errDesc.ToArray();
        }

        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            // all is the record count plus one, so the check _to < all below allows a last record
            // equal to the count.
            int all = (int)commandNodes[e_hartCmd.ERR_PART1].findNodeByName("num", false).value;
            all++;

            int _from;
            int _to;
    
            // Accepted ranges have 1 <= from <= to <= count. With a count of 5, "2" to "4" passes,
            // while "0" to "3", "4" to "2" and "1" to "6" are rejected.
            if (int.TryParse((e.getElementByName("from") as System.Windows.Controls.TextBox).Text, out _from) &&
                int.TryParse((e.getElementByName("to") as System.Windows.Controls.TextBox).Text, out _to) &&
                _from > 0 && _from <= _to && _to < all
                )
            {
                // The user's one-based numbers become zero-based indices; analyzeErrors adds one
                // back when it labels rows.
                recordIndex = _from - 1;
                to = _to - 1;
                commandNodes[e_hartCmd.ERR_PART2].findNodeByName("num", true).value = (double)recordIndex;
                // Only the first record is requested here; each later request is sent from
                // AllSentReceivedHandler when the previous reply arrives.
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.ERR_PART2, Address, commandNodes[e_hartCmd.ERR_PART2].generateDataToSend()));
            }
            else
            {
                // On a bad range both boxes are marked, currentStep is stepped back and the
                // handler is re-entered with null arguments.
                currentStep--;
                MainWindow.WrongValueBox(e.getElementByName("from") as System.Windows.Controls.TextBox, false);
                MainWindow.WrongValueBox(e.getElementByName("to") as TextBox, false);
                AllSentReceivedHandler(null, null);
            }
        }

        /// <summary>
        /// Asks for the record count with no payload, and binds the second view's text blocks to
        /// the reply.
        /// </summary>
        void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.ERR_PART1, Address, null));

            inquiredValue.Add(currentStep, new Dictionary<string, HARTNode>());
            inquiredValue[currentStep].Add("errorNum", commandNodes[e_hartCmd.ERR_PART1].findNodeByName("num", false));
            // Both names are bound to the same num node of ERR_PART1.
            inquiredValue[currentStep].Add("errorTooltip", commandNodes[e_hartCmd.ERR_PART1].findNodeByName("num", false));
        }
    }
}
