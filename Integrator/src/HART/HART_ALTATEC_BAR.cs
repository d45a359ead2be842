/*
 * Adapts the HART 7 device view to one device type. The constructor rewires the inherited
 * updateHandler and setHandler tables so element ids point at this class's readers and writers,
 * and Init drops several elements the base builds. Writers change fields of the shared
 * commandNodes templates, build a frame with generateCommand and queue it through outParcel, while
 * readers pull values back out of those same nodes. Calibration actions, some behind a password
 * derived from the transducer serial number, stop polling and clear the send queues, then hand
 * over to a calibration window whose Closed event restarts polling. Closing the main window is
 * intercepted so the device is commanded to a fixed current and mode 0 before the application
 * shuts down.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Integrator.Interface;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;
using Force.Crc32;
using Integrator.HART.CalibrationALTATEC_BAR;
using System.ComponentModel;

namespace Integrator.HART
{
    class HART_ALTATEC_BAR : Hart7
    {
        /// <summary>
        /// Guards Wnd_Closing so that only the first close request is cancelled; the later close
        /// caused by Application.Current.Shutdown then goes through.
        /// </summary>
        bool isClosing = false;

        public HART_ALTATEC_BAR(byte[] in_address, IXMLDefiner inDefiner, IParcel parcel, Grid tabgrid) :
            base(in_address, inDefiner, parcel, tabgrid)
        {
            // Thirty-two device-specific flags, which analyzeStatusByte fills from four status
            // bytes (8 bits each); AddDeviceSpecificStatuses creates one indicator per flag.
            devSpecStatus = new bool[32];

            setHandler.Add(51, CalibrateCurrent);
            setHandler.Add(52, ZeroConfigCalibrate);
            setHandler.Add(53, CalubrateTemperature2);
            setHandler.Add(54, TempCurrentOut);
            setHandler.Add(56, ReadErrors);
            setHandler.Add(55, SetCalibrationDateDAC);
            setHandler.Add(109, SetCalibrationDateADC);

            // These ids need no special handling and share the generic justSetHartNode writer.
            setHandler.Add(59, justSetHartNode);
            setHandler.Add(57, justSetHartNode);
            setHandler.Add(58, justSetHartNode);
            setHandler.Add(60, justSetHartNode);
            setHandler.Add(64, justSetHartNode);
            setHandler.Add(97, modeOutCurrentChange);
            updateHandler.Add(97, modeOutCurrentGet);
            setHandler.Add(63, changeAddressBtn);

            updateHandler.Add(100, GetModeCurrent);

            updateHandler.Add(105, GetPrimValueSetCaption);

            updateHandler.Add(107, GetCalibrationTime);
            setHandler.Add(107, SetCalibrationTime);
            updateHandler.Add(108, GetCalibrationTime);
            setHandler.Add(108, SetCalibrationTime);
            setHandler.Add(110, PressureCalibrationOpen);
            setHandler.Add(155, ResetCalibration);

            // Ids 26 and 2 are assigned through the indexer rather than Add, so these lambdas and
            // methods take the place of entries the base already holds under those keys; 27 and 28
            // are dropped so they have no writer.
            updateHandler[26] = GetDampValue;
            updateHandler[2] = regs => GetPrimValueSetCaption(regs, 2);
            setHandler[26] = SetDampValue;
            setHandler.Remove(28);
            setHandler.Remove(27);

            updateHandler.Add(104, regs =>
            {
                // A positive value gets a leading '+', for example 2.5 is shown as "+2.5"; zero or
                // below gets '-' put in front of its own text.
                return Convert.ToDouble(regs[0].value) > 0 ? "+" + regs[0].value.ToString() : "-" + regs[0].value.ToString();
            });

            _hiddenIDs.Add(21);          // right
            _hiddenIDs.Add(22);          // left
            _hiddenIDs.Add(3);           // analog

            // The handler cancels the first close and finishes shutdown only after the queued
            // safe-state commands have gone out.
            Wnd.Closing += Wnd_Closing;
        }

        /// <summary>
        /// The incoming value is a list index boxed as a double, not the damping value itself; it
        /// must be a whole number from 0 to 8 or the array lookup throws. Example: 3.0 selects 2.5,
        /// which goes into regs[1] before the command is built.
        /// </summary>
        private void SetDampValue(HARTNode[] regs, object value)
        {
            double[] dampArr = { 0.1, 0.5, 1.0, 2.5, 5.0, 10.0, 20.0, 50.0, 100.0 };

            regs[1].value = dampArr[(int)((double)value)];

            HARTCommandNode cmdNode = commandNodes[regs[1].cmd];
            outParcel.TransparentSendCommand(generateCommand(cmdNode.cmd, address, cmdNode.generateDataToSend()));
        }

        /// <summary>
        /// Reverse of SetDampValue: it turns the device's damping value back into its list index,
        /// for example 2.5 gives 3.
        /// </summary>
        private object GetDampValue(HARTNode[] regs)
        {
            // The float from the device is rounded so that 0.1 matches its case below.
            double dampValue = Math.Round((float)regs[0].value, 1);

            switch (dampValue)
            {
                case 0.1: return 0;
                case 0.5: return 1;
                case 1: return 2;
                case 2.5: return 3;
                case 5: return 4;
                case 10: return 5;
                case 20: return 6;
                case 50: return 7;
                case 100: return 8;
                default: return 100; // hide element;
            }
        }


        /// <summary>
        /// Lets the base build every element first, then discards the ones this device does not
        /// use.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            elements.Remove(7);   // режим работы устройства не активный элемент!?
            elements.Remove(8);
            elements.Remove(9);
            elements.Remove(3);  //кнопка сброса предварительных настроек активный элемент ?
            elements.Remove(32);
        }

        /// <summary>
        /// Blocks on a modal password dialog, and only after a correct password sends the mode
        /// change that resets the calibration coefficients. The password is the CRC32 of the
        /// transducer serial number, converted to int and taken as its four BitConverter bytes,
        /// typed in as an unsigned decimal number.
        /// </summary>
        private void ResetCalibration(HARTNode[] regs, object value)
        {
            bool isPasswordForImitationRight = false;
            PasswordWnd passWnd = new PasswordWnd();
            passWnd.Owner = Application.Current.MainWindow;
            // A wrong password only shows a message and leaves the dialog open; the flag becomes
            // true only when Close is called on a match.
            passWnd.Submit.Click += (object obj, RoutedEventArgs args) =>
            {
                UInt32 tmp;

                bool parsed = UInt32.TryParse(passWnd.password.Password, out tmp);

                byte[] trsSerNumArr = commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("transSerialNumber", throwExcept: false).byteValue;
                UInt32 crc = Crc32Algorithm.Compute(BitConverter.GetBytes((int)commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("transSerialNumber", throwExcept: false).value));

                if (parsed && tmp == crc)
                {
                    isPasswordForImitationRight = true;
                    passWnd.Close();
                    return;
                }

                MessageBox.Show("Введен неверный пароль повторите попытку");
                isPasswordForImitationRight = false;
                return;
            };

            passWnd.ShowDialog();

            // Closing the dialog without a match leaves the flag false, so nothing is sent.
            if (!isPasswordForImitationRight)
                return;
            // switch to pwd mode
            HARTCommandNode rstCalibNode = commandNodes[e_hartCmd.CHANGE_OPER_MODE];
            // The shared CHANGE_OPER_MODE template is changed in place; each generateCommand call
            // is made straight after its mode byte is set, so the frame for mode 3 is built before
            // the byte is overwritten with 0.
            rstCalibNode.findNodeByName("mode", false).byteValue = new byte[] { 3 };
            byte[] cmd = generateCommand(rstCalibNode.cmd, address, rstCalibNode.generateDataToSend());
            outParcel.TransparentSendCommand(cmd);

            // restore modes
            rstCalibNode.findNodeByName("mode", false).byteValue = new byte[] { 0x0 };
            cmd = generateCommand(rstCalibNode.cmd, address, rstCalibNode.generateDataToSend());
            outParcel.TransparentSendCommand(cmd);

            Singleton_Logs.GetInstance().AddAlarmEvent("Reset calibration coefficients completed");
        }

        /// <summary>
        /// Uses the same serial-number CRC32 password gate as ResetCalibration, then opens the
        /// two-point pressure calibration window through OpenCalibration.
        /// </summary>
        private void PressureCalibrationOpen(HARTNode[] regs, object value)
        {
            bool isPasswordForImitationRight = false;
            PasswordWnd passWnd = new PasswordWnd();
            passWnd.Owner = Application.Current.MainWindow;

            passWnd.Submit.Click += (object obj, RoutedEventArgs args) =>
            {
                UInt32 tmp;

                bool parsed = UInt32.TryParse(passWnd.password.Password, out tmp);

                byte[] trsSerNumArr = commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("transSerialNumber", throwExcept: false).byteValue;
                UInt32 crc = Crc32Algorithm.Compute(BitConverter.GetBytes((int)commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("transSerialNumber", throwExcept: false).value));

                if (parsed && tmp == crc)
                {
                    isPasswordForImitationRight = true;
                    passWnd.Close();
                    return;
                }

                MessageBox.Show("Введен неверный пароль повторите попытку");
                isPasswordForImitationRight = false;
                return;
            };

            passWnd.ShowDialog();

            if (!isPasswordForImitationRight)
                return;

            // fast calibration that require fast response from sign converter
            outParcel.ClearCommandsQueue();
            outParcel.ClearHighPriorityQueue();

            // add coefficients reading to high prior queue
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_PRIM_VAR_TRANSDUCER));

            Pressure2PointCalibration cx = new Pressure2PointCalibration(Wnd, outParcel, commandNodes, address);
            OpenCalibration(cx);
        }

        /// <summary>
        /// Shared by ids 107 and 108: puts the text of the command's "time" node in front of the
        /// text of the register passed in, with a space between them.
        /// </summary>
        private object GetCalibrationTime(HARTNode[] regs)
        {
            HARTNode nd = regs[0];

            return commandNodes[nd.cmd].findNodeByName("time", false).ToString() + " " + nd.ToString();
        }

        /// <summary>
        /// The text is parsed with DateTime.TryParse under the current culture. Time goes out as
        /// seconds, minutes, hours; date goes out as day, month, and year minus 1900, so only years
        /// 1900 to 2155 fit the byte. The "mode" node is not set here, so it keeps whatever
        /// SetCalibrationDateDAC or SetCalibrationDateADC last wrote into the shared template.
        /// </summary>
        private void SetCalibrationTime(HARTNode[] regs, object value)
        {
            DateTime time;
            if (DateTime.TryParse((string)value, out time))
            {
                HARTCommandNode calibrationTime = commandNodes[e_hartCmd.SET_CALIBRATION_TIME];

                calibrationTime.findNodeByName("time", false).byteValue = new byte[] { (byte)time.Second, (byte)time.Minute, (byte)time.Hour };
                calibrationTime.findNodeByName("date", false).byteValue = new byte[] { (byte)time.Day, (byte)time.Month, (byte)(time.Year - 1900) };

                byte[] cmd = generateCommand(calibrationTime.cmd, address, calibrationTime.generateDataToSend());

                outParcel.TransparentSendCommand(cmd);
            }
            else
                Singleton_Logs.GetInstance().AddAlarmEvent("Неверное значение для поля");
        }

        /// <summary>
        /// Ignores regs: it labels element elemId with its caption plus the primary-variable units
        /// from the cached READ_DYN_VARS response, and returns the primary variable from that same
        /// response.
        /// </summary>
        private object GetPrimValueSetCaption(HARTNode[] regs, int elemId)
        {
            string dimUnit = commandNodes[e_hartCmd.READ_DYN_VARS].findNodeByName("primunits", false).ToString();

            SimpleElement<HARTNode> elem = elements[elemId] as SimpleElement<HARTNode>;

            if (elem.CaptionElement != null)
                elem.CaptionElement.Content = elem.ps_caption + ", " + dimUnit;

            return commandNodes[e_hartCmd.READ_DYN_VARS].findNodeByName("primvar", false).value;
        }

        // Нижний предел измерений
        private object GetPrimValueSetCaption(HARTNode[] regs)
        {
            // Same caption-and-value behaviour, bound to element 105.
            return GetPrimValueSetCaption(regs, 105);
        }

        /// <summary>
        /// The first close request stops polling and queues two commands, fixed current 0.0 and
        /// then operating mode 0. It then cancels the close and shuts the application down on Wnd's
        /// dispatcher once allSentAndReceived fires.
        /// </summary>
        private void Wnd_Closing(object sender, CancelEventArgs e)
        {
            if (!isClosing)
            {
                isClosing = true;
                base.stopPlay();

                MessageBox.Show("Software is closing, please wait...");

                // Перевод в режим безопасного тока...
                HARTCommandNode fix = commandNodes[e_hartCmd.FIXED_CURR];
                // The fixed-current command is queued before the mode change, so the output is
                // held at zero before the mode is switched.
                fix.findNodeByName("fixedcurrent", false).value = 0.0D;
                outParcel.TransparentSendCommand(generateCommand(e_hartCmd.FIXED_CURR, address, fix.generateDataToSend()));
                // ...и отключение
                HARTCommandNode cmd = commandNodes[e_hartCmd.CHANGE_OPER_MODE];
                cmd.findNodeByName("mode", false).byteValue = new byte[1]; // 0x0;
                outParcel.TransparentSendCommand(generateCommand(cmd.cmd, address, cmd.generateDataToSend()));

                // Without cancelling, the window would close before the queued commands are sent.
                e.Cancel = true; //отменяем закрытие окна при щелчке по кнопке Х

                allSentAndReceived += (o, ea) =>
                {
                    Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Application.Current.Shutdown();
                    }));
                };

            }
        }

        /// <summary>
        /// Returns the cached fixed-current value rather than anything in regs.
        /// </summary>
        private object GetModeCurrent(HARTNode[] regs)
        {
            return commandNodes[e_hartCmd.FIXED_CURR].findNodeByName("fixedcurrent", false).value;
        }

        /// <summary>
        /// Both queues are cleared so no queued frame goes out after the poll-address change. The
        /// serial bytes are read from the template before SendComplexCommand runs.
        /// </summary>
        private void changeAddressBtn(HARTNode[] regs, object value)
        {
            outParcel.ClearCommandsQueue();
            outParcel.ClearHighPriorityQueue();

            byte[] serialNum = commandNodes[e_hartCmd.CHANGE_POLL_ADDRESS].findNodeByName("serial", false).byteValue;

            SendComplexCommand(regs);

            // копирование адреса в поле 
            if (serialNum != null)
            {
                // The serial fills the tail of the address. For a 5-byte address and a 3-byte
                // serial, bytes 2 to 4 are overwritten, and later commands use the new address. A
                // serial longer than the address makes Array.Copy throw.
                Array.Copy(serialNum, 0,               // Source Array, Starting Index.
                                        address, address.Length - serialNum.Length,  // Destination Array, Starting Index. 
                                        serialNum.Length);              // Length.

                Sheet sh = elements[50] as Sheet;

                // Selecting sheet 50 again reissues its reads, now using the updated address.
                treeItemReading_Selected(sh.visualComponent, null);
            }
        }

        /// <summary>
        /// Modes 0 and 1 disable element 98, and any other mode enables it; the mode is returned
        /// unchanged for display.
        /// </summary>
        private object modeOutCurrentGet(HARTNode[] regs)
        {
            double value = Convert.ToDouble(regs[0].value);

            if (value == 0 | value == 1)
            {
                elements[98].visualComponent.IsEnabled = false;
            }
            else
            {
                elements[98].visualComponent.IsEnabled = true;
            }

            return value;
        }

        /// <summary>
        /// The value must be a boxed double. Element 98 is enabled or disabled with the same rule
        /// as modeOutCurrentGet, for example 2.0 enables it. Element 97's dependency bytes are then
        /// applied, and the command for regs[1] is built from the node values that result.
        /// </summary>
        private void modeOutCurrentChange(HARTNode[] regs, object value)
        {
            int mode = (int)((double)value);

            if (mode == 0 | mode == 1)
            {
                elements[98].visualComponent.IsEnabled = false;
            }
            else
            {
                elements[98].visualComponent.IsEnabled = true;
            }

            (elements[97] as IHARTElement).setRequestValue();

            // regs[1] is the node that gets sent; regs[0] is an optional mirror kept equal to it
            // so reads show the new mode.
            regs[1].value = value;
            if (regs[0] != null)
                regs[0].value = value;

            byte[] cmd = generateCommand(regs[1].cmd, address, commandNodes[regs[1].cmd].generateDataToSend());
            outParcel.TransparentSendCommand(cmd);
        }

        private void ReadErrors(HARTNode[] regs, object value)
        {
            ReadArchiveErrors calibration = new ReadArchiveErrors(Wnd, outParcel, commandNodes, address);
            OpenCalibration(calibration);
        }

        /// <summary>
        /// Stamps the calibration time with the current clock using mode 1. SetCalibrationDateADC
        /// is identical apart from mode 2.
        /// </summary>
        private void SetCalibrationDateDAC(HARTNode[] regs, object value)
        {
            HARTCommandNode time = commandNodes[e_hartCmd.SET_CALIBRATION_TIME];

            time.findNodeByName("mode", false).byteValue = new byte[] { 1 };

            time.findNodeByName("time", false).byteValue = new byte[] { (byte)DateTime.Now.Second, (byte)DateTime.Now.Minute,
                                                                        (byte)DateTime.Now.Hour };
            time.findNodeByName("date", false).byteValue = new byte[] { (byte)DateTime.Now.Day, (byte)DateTime.Now.Month,
                                                                        (byte)(DateTime.Now.Year - 1900) };


            byte[] cmd = generateCommand(time.cmd, address, time.generateDataToSend());

            outParcel.TransparentSendCommand(cmd);
        }

        private void SetCalibrationDateADC(HARTNode[] regs, object value)
        {
            HARTCommandNode time = commandNodes[e_hartCmd.SET_CALIBRATION_TIME];
            time.findNodeByName("mode", false).byteValue = new byte[] { 2 };

            time.findNodeByName("time", false).byteValue = new byte[] { (byte)DateTime.Now.Second, (byte)DateTime.Now.Minute,
                                                                        (byte)DateTime.Now.Hour };
            time.findNodeByName("date", false).byteValue = new byte[] { (byte)DateTime.Now.Day, (byte)DateTime.Now.Month,
                                                                        (byte)(DateTime.Now.Year - 1900) };

            byte[] cmd = generateCommand(time.cmd, address, time.generateDataToSend());

            outParcel.TransparentSendCommand(cmd);
        }

        private void TempCurrentOut(HARTNode[] regs, object value)
        {
            TemperatureCurrentOutput calibration = new TemperatureCurrentOutput(Wnd, outParcel, commandNodes, address);
            OpenCalibration(calibration);
        }

        private void CalubrateTemperature2(HARTNode[] regs, object value)
        {
            TemperatureSecondCalibration calibration = new TemperatureSecondCalibration(Wnd, outParcel, commandNodes, address);
            OpenCalibration(calibration);
        }

        /// <summary>
        /// The queues are cleared and then the status and transducer readings are queued, so they
        /// are the next frames sent before the zero calibration window opens.
        /// </summary>
        private void ZeroConfigCalibrate(HARTNode[] regs, object value)
        {
            // fast calibration that require fast response from sign converter
            outParcel.ClearCommandsQueue();
            outParcel.ClearHighPriorityQueue();

            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_STATUS));
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_PRIM_VAR_TRANSDUCER));

            ZeroConfigCalibration calibration = new ZeroConfigCalibration(Wnd, outParcel, commandNodes, address);
            OpenCalibration(calibration);
        }

        /// <summary>
        /// Overrides the base so each indicator is created with the class's short type name and not
        /// its full name. The devSpecStatus-to-buttons entry is what lets analyzeStatusByte colour
        /// these 32 indicators.
        /// </summary>
        protected override void AddDeviceSpecificStatuses()
        {
            StackPanel botStatusBar = this.findViewElementByName<StackPanel>("botStatusBar");

            Button[] buttons = new Button[devSpecStatus.Length];
            int statusIndex = 0;

            for (int i = 0; i < devSpecStatus.Length; i++)
            {
                Button btn = CreateStatusIndicator(this.GetType().Name, statusIndex++);
                buttons[i] = btn;
                botStatusBar.Children.Add(btn);
            }

            statusButtonRelation.Add(devSpecStatus, buttons);
        }

        private void CalibrateCurrent(HARTNode[] regs, object value)
        {
            CurrentCalibration calibration = new CurrentCalibration(Wnd, outParcel, commandNodes, address);
            OpenCalibration(calibration);
        }

        /// <summary>
        /// Blocks the calling thread for one second, then stops polling and empties both queues
        /// before the window opens. Closed and allSentAndReceived are then hooked so that the
        /// calibration receives completion notifications while it is open.
        /// </summary>
        private void OpenCalibration(AbstractCalibration calibration)
        {
            Thread.Sleep(1000);

            base.stopPlay();

            outParcel.ClearCommandsQueue();
            outParcel.ClearHighPriorityQueue();

            calibration.OpenCalibration();

            calibration.Closed += Calibration_Closed;

            allSentAndReceived += calibration.AllSentReceivedHandler;
        }

        /// <summary>
        /// Undoes OpenCalibration in reverse: it unhooks the calibration's handler, destroys the
        /// calibrator and restarts polling.
        /// </summary>
        private void Calibration_Closed(object sender, EventArgs e)
        {
            allSentAndReceived -= (sender as AbstractCalibration).AllSentReceivedHandler;

            Integrator.HighLevel.Calibrator.DestroyCalibrator();

            base.startPlay();
        }
    }
}
