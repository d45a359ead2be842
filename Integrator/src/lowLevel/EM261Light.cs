/*
 * Specialises the EM261 device card for a variant whose 32-bit input registers are decoded through
 * a selectable byte-order function, and adds verification windows and an Excel protocol report.
 * The constructor replaces the base element handlers with ones for running averages, spectrum
 * graphs, packed bit fields, dates and the verification window. InitCard queues a read of the
 * byte-order register, and AdditInitRecieved applies it, together with the access level and device
 * number, once the answer arrives. The windows are driven by handlers added with AddHandlerUpdate:
 * the polling ones stay registered, and the one-shot ones remove themselves on the first answer.
 * Requests are issued by stopping polling, clearing the command queue, generating read commands
 * and resuming, with a handler registered to catch the answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Integrator;
using Integrator.HighLevel;

using Force.Crc32;

namespace Integrator.lowLevel
{
    public class EM261Light : EM261
    {
        /// <summary>
        /// Element ids found as "$nnn" markers in the report sheet. ProceedExcelSheet rebuilds this
        /// list, and InquireProtocolReceived passes it to inquireDataForElements.
        /// </summary>
        private ArrayList ids;
        
        /// <summary>
        /// Marker cells collected by ProceedExcelSheet. fillCells overwrites them with element
        /// values, and parcel_reportPrepared clears the list after the write.
        /// </summary>
        private List<Microsoft.Office.Interop.Excel.Range> cellsToWrite = new List<Microsoft.Office.Interop.Excel.Range>();
        /// <summary>
        /// Label/value pairs parsed from the first result block. InquireProtocolReceived fills them
        /// before the sheet scan, so that a "FstData" marker can be expanded into a table.
        /// </summary>
        private Dictionary<string, string> lastInquiredTestImitationFstVals = new Dictionary<string, string>();
        
        /// <summary>
        /// Same as the first-block dictionary, but for the second result block and the "ScndData"
        /// marker.
        /// </summary>
        private Dictionary<string, string> lastInquiredTestImitationScndVals = new Dictionary<string, string>();
        protected TestImitation_EM261 testImitaionWnd;
        protected TestImitation_EM261_scnd testScndWnd;

        /// <summary>
        /// Excel automation objects for the protocol report. They are created in
        /// InquireProtocolReceived and reused by fillCells when the requested data arrive.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application excelApp;
        private Microsoft.Office.Interop.Excel.Workbook excelBook;
        private Microsoft.Office.Interop.Excel.Worksheet excelSheet;
        
        protected String imitationCheckTemplate = "testimitation_EM261Light.em3r";
        private System.Windows.Controls.Button ImitationTestWndOpenBtn;

        /// <summary>
        /// Decoder that returns the four bytes of a 32-bit input register in the order BitConverter
        /// expects. It starts as ChangeByteOrder0 and is replaced by SetTransformBytesFunction.
        /// </summary>
        protected convertTo ChangeBytesOrder;
        /// <summary>
        /// Result blocks used by the protocol and report paths. They are set before reads are
        /// queued and parsed after the answer arrives.
        /// </summary>
        private s_registr scndReg;
        
        private s_registr first_reg;
        
        /// <summary>
        /// These constants only seed base-class fields in the constructor.
        /// </summary>
        private const int NUMBEROFHOLDREGISTERS=10000;
        private const int NUMBEROFINPUTREGISTERS = 10000;

        private const int HIGESTSTARTREG=9998;
        private const int TIMEOUT = 50;
        private const int MAXINQUIRE = 20;

        /// <summary>
        /// Start register of the diagnostic bit field that the window updaters unpack.
        /// </summary>
        private int diagStartReg;
        /// <summary>
        /// Holding register that holds the device's byte-order code, read in InitCard.
        /// </summary>
        private int startByteOrder;

        /// <summary>
        /// Access level seen on the previous diagnostic update. It is used to detect a change from
        /// level 2 to level 3.
        /// </summary>
        private int prevAccess;
        /// <summary>
        /// Running sums and counts for the averages. They persist between reads until reset through
        /// set handlers 100 and 97.
        /// </summary>
        private double UrmsSumm, UrmsCount;
        private double summ,readCount; 

        /// <summary>
        /// Set by the password dialog's Submit handler and read after ShowDialog returns. It is
        /// cleared again so that each run asks for the password.
        /// </summary>
        private bool isPasswordForImitationRight;
        /// <summary>
        /// Records that a verification was started from the test-run button. Only then may
        /// UpdateIndicatorScndWnd show the protocol button when the in-process bit clears.
        /// </summary>
        private bool isCalibStartedByTestRunBtn;
        

        public EM261Light() : base()
        {
            
            // Register counts, port timeout and maximum inquiry length are handed to the base
            // class before any reads are generated.
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;
            startByteOrder = 14;
            // This is the default decoder until the device's byte-order register has been read. It
            // is the same decoder as byte-order code 1.
            ChangeBytesOrder = ChangeByteOrder0;

            // Both handler maps are cleared, so the base card's registrations do not apply. Only
            // the ids added below get custom read or write behaviour.
            UpdateHandler.Clear();
            SetHandler.Clear();

            // A read handler is keyed by element id and returns the displayed value. A set handler
            // receives the element's registers and the new value.
            UpdateHandler.Add(59, getGraph);
            UpdateHandler.Add(96, calcAverage);
            UpdateHandler.Add(98, calcUrms);
            UpdateHandler.Add(99, calcUrmsAverage);
            SetHandler.Add(97, resetAverage);
            SetHandler.Add(100, resetUrmsAverage);

            // Element ids 602, 510 and 538 share the same date read/write pair.
            UpdateHandler.Add(602,GetDate);
            SetHandler.Add(602,SetDate);

            UpdateHandler.Add(510,GetDate);
            SetHandler.Add(510,SetDate);

            UpdateHandler.Add(538,GetDate);
            SetHandler.Add(538,SetDate);

            UpdateHandler.Add(601,getUnitFreqOutput);
            SetHandler.Add(601,setUnitFreqOutput);

            UpdateHandler.Add(451,GetSystemDisplay4string);
            UpdateHandler.Add(445,GetSystemDisplay4string);
            SetHandler.Add(451, SetSystemDisplay4string);
            SetHandler.Add(445, SetSystemDisplay4string);

            // Writing element 658 opens the verification window instead of writing to a register.
            SetHandler.Add(658, OpenImitationWnd);
            UpdateHandler.Add(683, GetSoftwareVer);
            SetHandler.Add(279, SetByteOrder);
            // Holding register holding the device number, read as UINT32 in AdditInitRecieved.
            numberReg = 188;
        }

        /// <summary>
        /// Writes the new byte-order code to the device, then switches the local decoder to match.
        /// The value arrives boxed as a double.
        /// </summary>
        private void SetByteOrder(s_registr[] regs, object value)
        {
            setValueForSingleRegister(regs, value);
            SetTransformBytesFunction((int)(double)value);
        }
        /// <summary>
        /// The display setting is kept in the low seven bits, and bit 7 of the same byte is
        /// preserved. For example, a stored byte of 0x85 written with value 3 becomes (0x85 &amp;
        /// 0x80) | 3 = 0x83.
        /// </summary>
        private void SetSystemDisplay4string(s_registr[] regs, object value)
        {
            int val = GetByte(regs) & 0x80 | ((int)value);
            SetByte(regs, val);
        }

        /// <summary>
        /// Masks off bit 7, so a stored 0x83 reads back as 3.
        /// </summary>
        private object GetSystemDisplay4string(s_registr[] regs)
        {
            return GetByte(regs) & 0x7F;
        }

        /// <summary>
        /// Builds a "high.low" string from two registers, for example 2 and 15 give "2.15".
        /// </summary>
        private object GetSoftwareVer(s_registr[] regs)
        {
            int high = (int)getDefaultRegisterValue(regs[0]);
            int low = (int)getDefaultRegisterValue(regs[1]);
            return high.ToString() + "." + low.ToString();
        }
        /// <summary>
        /// The unit code occupies bits 3 and above, and bits 0–2 of the current register value are
        /// kept. For example, current value 13 (low bits 5) written with unit 2 gives (2 &lt;&lt;
        /// 3) + 5 = 21.
        /// </summary>
        private void setUnitFreqOutput(s_registr[] regs, object value)
        {
            int unitBits = ((int)(double)value) << 3;
            int lowBits = ((int)getDefaultRegisterValue(regs)) & 7;
            int newVal = unitBits + lowBits;
            setValueForSingleRegister(regs, newVal);
        }

        /// <summary>
        /// Shifts out the three low bits, so 21 reads back as unit 2.
        /// </summary>
        private object getUnitFreqOutput(s_registr[] regs)
        {
            int val;
            val = (int)getDefaultRegisterValue(regs);
            return val >> 3;
        }

        /// <summary>
        /// Set handler for element 100. It restarts the running Urms average whatever value is
        /// written.
        /// </summary>
        private void resetUrmsAverage(s_registr[] regs, object value)
        {
            UrmsCount = 0;
            UrmsSumm = 0;
        }
        /// <summary>
        /// Divides the value of element 67 by the value of element 55. With a gain of 0, the double
        /// division yields infinity or NaN instead of throwing.
        /// </summary>
        private object calcUrms(s_registr[] regs)
        {
            object gainValue;
            getDependValue(55, out gainValue);
            double gain = (double)gainValue;

            object signal;
            getDependValue(67, out signal);
            double Urms = (double)signal / gain;
            return Urms;
        }

        /// <summary>расчет среднего Uрмс </summary>
        private object calcUrmsAverage(s_registr[] regs)
        {
            // Each read adds a new sample, so the result is the mean of all reads since the last
            // reset. For example, samples 2 and 4 give 6 / 2 = 3.
            UrmsSumm += (double)calcUrms(null);
            UrmsCount++;
            return UrmsSumm / UrmsCount;
        }

        /// <summary>
        /// Set handler for element 97. It zeroes the sum and count used by calcAverage.
        /// </summary>
        private void resetAverage(s_registr[] regs, object value)
        {
            summ = 0;
            readCount = 0;
        }

        /// <summary>
        /// Cumulative mean of this element's value over every read since resetAverage. For example,
        /// reads 10, 20 and 30 give 60 / 3 = 20.
        /// </summary>
        private object calcAverage(s_registr[] regs)
        {
            double val = ((double)getDefaultRegisterValue(regs));
            readCount++;
            summ += val;
            return summ / readCount;
        }

        /// <summary>
        /// Reads the maximum frequency as a float from input registers 106–107, then builds the
        /// spectrum plot with it.
        /// </summary>
        protected virtual Point[] getGraph(s_registr[] regs)
        {
            s_registr[] reg = { new s_registr() { i_quantity = 2, i_start = 106, level = 6, type = e_type_func.READINPUT, type_val = e_type_val.FLOAT } };
            double Fmax = (double)getDefaultRegisterValue(reg);
            return getGraph(regs, Fmax);
        }

        /// <summary>
        /// Spreads N spectrum samples evenly from 0 up to Fmax. For example, Fmax 1000 and N 100
        /// give dF 10 and x values 0, 10, …, 990. If fewer samples than N are available, a single
        /// (0,0) point is returned.
        /// </summary>
        protected virtual Point[] getGraph(s_registr[] regs, double Fmax)
        {
            int[] value = _answer.getSpectr(regs);

            int N = regs[0].i_quantity;
            if (value.Length < N)
                return new Point[]{ new Point(0,0) };

            double dF = Fmax / N;
            Point[] points = new Point[N];
            for (int i = 0; i < N; i++)
            {
                points[i] = new Point(dF * i, value[i]);
            }

            return points;
        }

        /// <summary>
        /// The timer and the byte-order read are skipped in simulation mode.
        /// </summary>
        public override void InitCard(XmlNode devXml)
        {
            base.InitCard(devXml);
            if (!isSim)
            {
                // One-shot start delay: the Elapsed handler disposes the timer before raising the
                // play event.
                System.Timers.Timer timerForPlayEvent = new System.Timers.Timer(1000);
                // Hook up the Elapsed event for the timer. 
                timerForPlayEvent.Elapsed += timerForPlayEvent_Elapsed; ;
                timerForPlayEvent.Enabled = true;

                s_registr regStartByteOrder = new s_registr() { i_quantity = 2, i_start = startByteOrder, type = e_type_func.READHOLD, type_val = e_type_val.INT32 };
                // Queues the byte-order register read. AdditInitRecieved applies the answer when
                // the next update arrives.
                Card.GenerateReadCommands(new s_registr[] { regStartByteOrder }, _outparcel);

                AddHandlerUpdate(AdditInitRecieved);
            }
        }

        private void timerForPlayEvent_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            (sender as System.Timers.Timer).Dispose();
            RaiseLetsPlayEvent();
        }

        /// <summary>
        /// Takes the password text from element 153's password box and ASCII-encodes it into a
        /// four-byte buffer; shorter passwords leave zero bytes. The two 16-bit halves are then
        /// swapped. For example, the bytes of "abcd" become c, d, a, b before they are packed into
        /// one UInt32 and written.
        /// </summary>
        public override void EnterPasswd(IDataIndexator[] regs, object val)
        {
            byte[] valToWrite = new byte[4];
            string passString = ((PasswordBox)(getElementById(153) as Passwd<s_registr>).visualComponent).Password;
            Encoding.ASCII.GetBytes(passString.ToString(), 0, passString.Length, valToWrite, 0);
            byte[] temp = { valToWrite[0], valToWrite[1] };
            valToWrite[0] = valToWrite[2];
            valToWrite[1] = valToWrite[3];
            valToWrite[2] = temp[0];
            valToWrite[3] = temp[1];
            setValueForSingleRegister(regs as s_registr[], BitConverter.ToUInt32(valToWrite, 0));
        }

        /// <summary>
        /// Polling handler for the verification window, called on each update.
        /// </summary>
        private void UpdateIndicatorScndWnd(object sender, EventArgs e)
        {
            s_registr reg_input = new s_registr() { i_start = diagStartReg, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            UInt32 valueForDiagnosticRegister = (UInt32)getDefaultRegisterValue(reg_input);
            // Runs on the window's dispatcher because updates arrive off the UI thread. The extra
            // button is shown only at access level 3. A change from level 2 to level 3 re-queues
            // the window's reads, so the level-3 counters are added.
            testScndWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate () 
            {
                if (GetAccessLevel() == 3)
                {
                    testScndWnd.additBtn.Visibility = Visibility.Visible;
                    if (prevAccess==2)
                    {
                        AddCommandsForImitationTestWnd();
                    }
                }
                else
                {
                    testScndWnd.additBtn.Visibility = Visibility.Collapsed;
                }
                prevAccess = GetAccessLevel();

            }));
            // Unpacks the diagnostic word so that diogniseRegValue[i] holds bit i.
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                UInt32 v = ((valueForDiagnosticRegister >> i) & 1);
                diogniseRegValue[i] = (v == 1) ? true : false;
            }
            // Bit 24 drives the in-process indicator.
            if (diogniseRegValue[24])
            {
                testScndWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
                    {
                        testScndWnd.isInProcess.Fill = (Brush)Application.Current.FindResource("ReceiveRed");
                    }));
            }
            else
            {
                testScndWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
                {
                    // A red indicator that turns grey means a running process has just finished.
                    // If the test-run button started it, the protocol button becomes available.
                    if (testScndWnd.isInProcess.Fill == (Brush)Application.Current.FindResource("ReceiveRed") && isCalibStartedByTestRunBtn)
                    {
                        testScndWnd.makeProtocolBtn.Visibility = Visibility.Visible;
                    }
                    testScndWnd.isInProcess.Fill =  Brushes.DarkGray;

                }));
            }

            // Bit 8 of holding register 28 drives the second-stage indicator.
            s_registr reg_status_scnd = new s_registr() { i_start = 28,i_quantity=2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            UInt32 valueForDiagnosticRegster_scnd = (UInt32)getDefaultRegisterValue(reg_status_scnd);
            bool statusScnd = GetBit(valueForDiagnosticRegster_scnd, 8);
            testScndWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
               {
                   testScndWnd.isInProcessScnd.Fill = (statusScnd) ? (Brush)Application.Current.FindResource("ReceiveRed") : Brushes.DarkGray;
               }));
            
        }


        /// <summary>
        /// Queues a read of the 60-register result block at input 7100; TestSeeFstBtn_Click does
        /// the same for 7000.
        /// </summary>
        private void TestSeeScndBtn_Click(object sender, RoutedEventArgs e)
        {
            s_registr scndReg = new s_registr() { i_start = 7100, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            InquireTestResultScndWnd(scndReg);
        }

        private void TestSeeFstBtn_Click(object sender, RoutedEventArgs e)
        {
            s_registr fstReg = new s_registr() { i_start = 7000, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            InquireTestResultScndWnd(fstReg);
        }

        /// <summary>
        /// Polling is paused and the queue is emptied, so this block read is the next one sent. The
        /// handler added here only removes itself.
        /// </summary>
        private void InquireTestResultScndWnd(s_registr reg)
        {
            s_registr[] regs = { reg };
            stopPlay();
            _outparcel.ClearCommandsQueue();
            scndReg = reg;
            Card.GenerateReadCommands(regs, _outparcel);
            AddHandlerUpdate(UpdateScndWnd);
            continuePlay();
        }

        private void UpdateScndWnd(object sender, EventArgs e)
        {
            DeleteHandlerUpdate(UpdateScndWnd);
        }

        /// <summary>
        /// For input registers of the listed types, the four bytes are taken through the current
        /// byte-order decoder and then converted by BitConverter. All other requests go to the base
        /// class.
        /// </summary>
        public override object getDefaultRegisterValue(s_registr reg)
        {
            e_type_val[] values = { e_type_val.FLOAT, e_type_val.INT32, e_type_val.UINT32, e_type_val.BIT, e_type_val.HEX };
            if ((reg.type == e_type_func.READINPUT) && Array.IndexOf(values, reg.type_val) >= 0)
            {
                // The register number is scaled by bytesBerRegister to give the byte offset in the
                // answer buffer.
                byte[] raw_bytes = (byte[])ChangeBytesOrder(reg.i_start * s_registr.bytesBerRegister, e_type_func.READINPUT);
                switch (reg.type_val)
                {
                    case e_type_val.FLOAT:
                        {
                            return (double)BitConverter.ToSingle(raw_bytes, 0);
                        }
                    case e_type_val.INT32:
                        {
                            return BitConverter.ToInt32(raw_bytes, 0);
                        }
                    case e_type_val.UINT32:
                        {
                            return BitConverter.ToUInt32(raw_bytes, 0);
                        }
                    case e_type_val.BIT:
                        {
                            return GetBit(raw_bytes, reg.index);
                        }
                    case e_type_val.HEX:
                        {
                            // The hex form prints the most significant byte first. For example,
                            // decoded bytes 78 56 34 12 are reversed and shown as "0x12345678".
                            Array.Reverse(raw_bytes);
                            string hexString = BitConverter.ToString(raw_bytes).Replace("-", string.Empty);
                            hexString = "0x" + hexString;
                            return hexString;
                        }
                }
            }

            // For holding INT32, the base returns an unsigned value that is reinterpreted as
            // signed, so 0xFFFFFFFF becomes -1.
            if (((reg.type == e_type_func.READHOLD)) && (reg.type_val == e_type_val.INT32))
            {
                UInt32 tmp_uint = (UInt32)base.getDefaultRegisterValue(reg);
                return (int)tmp_uint;
            }
                return base.getDefaultRegisterValue(reg);

        }
        private void TestRunBtn_Click(object sender, RoutedEventArgs e)
        {
            // Device numbers above 20000 are refused with an update message before any password is
            // asked.
            if (number > 20000)
            {
                MessageBox.Show("Вы используете старую версию BRIRORA-Интегратор, пожалуйста обновите ПО BRIRORA-Интегратор");
                return;
            }
            //* флаг Первчиная поверка (наченаная / в процессе)
            //0x00000001 - внешняя первичная поверка(запись 1 - внешняя поверка в процессе)              
            //0x00000002 - внутренняя первичная поверка
            // 0x00000004 - признак проведения первичной внешней поверки
            //0x00000008 - признак проведения первичной внутренней поверки
            //0x00010000 - прошло 25 дней со времени последней первичной поверки
            //0x00020000 - 155 дней со времени последней первичной поверки
            //0x00040000 - 160 дней со времени последней первичной поверки
            //0x00000100 - начать вторичную поверку(запись 1 - подача команды на начало)
            //0x00000200 - прервать вторичную поверку(запись 1 - подача команды на прерывание)
            // 0x00000400 - требуется вторичная поверка
            //0x00000800 - признак проведения вторичной поверки

            PasswordWnd passWnd = new PasswordWnd();
            passWnd.Owner = Application.Current.MainWindow;
            // The accepted password is the decimal CRC-32 of the four BitConverter bytes of the
            // device number. A wrong entry shows a message and keeps the dialog open.
            passWnd.Submit.Click += ((obj, args) =>
            {
                uint valueEnt;
                bool status = uint.TryParse(passWnd.password.Password, out valueEnt);
                
                _answer.GetRegisterByte(numberReg, 2, e_type_func.READHOLD);
                uint crc = Crc32Algorithm.Compute(BitConverter.GetBytes((uint)number));
                if (status && valueEnt == crc)
                {
                    isPasswordForImitationRight = true;
                    passWnd.Close();
                }
                else
                {
                    MessageBox.Show("Введен неверный пароль повторите попытку");
                    isPasswordForImitationRight = false;
                }
            });
            passWnd.ShowDialog();
            
            // On success, the device date from holding register 334 is checked against today. A
            // mismatch only warns, and the command is written anyway.
            if (isPasswordForImitationRight)
            {
                s_registr reg_deviceDate = new s_registr() { i_start = 334, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
                DateTime tmpTime;
                if (DateTime.TryParse((string)this.GetDate(new s_registr[] { reg_deviceDate }), out tmpTime))
                {
                    if (tmpTime != DateTime.Today)
                    {
                        MessageBox.Show(
                            "Дата компьютера и дата устройства различаются, пожалуйста установите верную дату и повторите попытку");
                    }
                    // Sets bit 8 in status register 28 and writes it back. The write happens only
                    // when the device date parsed.
                    s_registr reg_status = new s_registr() {i_start = 28, i_quantity = 1, type = e_type_func.READHOLD, type_val = e_type_val.INT};
                    int regVal = (int) getDefaultRegisterValue(reg_status);
                    int newVal = SetBit(regVal, true, 8);
                    setValueForSingleRegister(reg_status, newVal);
                }

                // The password flag is cleared after use, and the start is recorded for the
                // protocol button.
                isPasswordForImitationRight = false;
                isCalibStartedByTestRunBtn = true;
            }

        }

        /// <summary>
        /// Queues the registers the verification windows display: status registers 342 and 28,
        /// holding 482, input 0 and date 334. At access level 3 the two result counters at inputs
        /// 6998 and 7098 are added.
        /// </summary>
        private void AddCommandsForImitationTestWnd()
        {
            List<s_registr> regs = new List<s_registr>()
            {
                new s_registr() {i_start = 342, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32},
                new s_registr() {i_start = 28, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32},
                new s_registr() {i_start = 482, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32},
                new s_registr() {i_start = 0, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32},
                new s_registr()
                    {i_start = 334, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32},
            };
            if (GetAccessLevel() == 3)
            {
                regs.Add(new s_registr() { i_start = 6998, i_quantity = 2,type = e_type_func.READINPUT,type_val = e_type_val.UINT32 });
                regs.Add(new s_registr() { i_start = 7098, i_quantity = 2,type = e_type_func.READINPUT,type_val = e_type_val.UINT32 });
            }
            Card.GenerateReadCommands(regs.ToArray(), _outparcel);
        }

        /// <summary>
        /// Reads the two result counters from the last answer, then opens the detailed verification
        /// window modally.
        /// </summary>
        private void SimulationTestErrorBtn_Click(object sender, RoutedEventArgs e)
        {

            //Counter
            s_registr fstTestCount = new s_registr() {i_start = 6998, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32};
            s_registr scndTestCount = new s_registr() {i_start = 7098, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32};
            uint fst = (uint) this.getDefaultRegisterValue(fstTestCount);
            uint scnd = (uint) this.getDefaultRegisterValue(scndTestCount);

            testImitaionWnd = new TestImitation_EM261();
            testImitaionWnd.Owner = Application.Current.MainWindow;
            testImitaionWnd.fstCount.Text = fst.ToString();
            testImitaionWnd.scndCount.Text = scnd.ToString();
            // At access level 2, the first-stage query controls and counters are hidden, and the
            // query number is forced to 0.
            if (GetAccessLevel() == 2)
            {
                testImitaionWnd.inquireResultsFst.Visibility = Visibility.Collapsed;
                testImitaionWnd.fstCount.Visibility = Visibility.Collapsed;
                testImitaionWnd.scndCount.Visibility = Visibility.Collapsed;
                testImitaionWnd.numToInquireFst.Text = "0";
                testImitaionWnd.inquireResultsScnd.Content = "Запустить поверку";
            }

            testImitaionWnd.inquireResultsFst.Click += inquireResultsFst_Click;
            testImitaionWnd.inquireResultsScnd.Click += inquireResultsScnd_Click;
            testImitaionWnd.FstTestBtn.Click += FstTestBtn_Click;
            testImitaionWnd.ScndTestBtn.Click += ScndTestBtn_Click;

            // Polling resumes whenever the window closes.
            testImitaionWnd.Closing += ((obj,arg)=>{ this.continuePlay(); });


            // Registered for later updates and also called once now, so the window opens filled
            // from the values already received.
            AddHandlerUpdate(UpdateFstWnd);
            UpdateFstWnd(null,null);
            testImitaionWnd.ShowDialog();
        }

        /// <summary>
        /// Polling handler for the detailed window. It refreshes the in-process flag (diagnostic
        /// bit 24), bit 1 of register 342, bit 8 of register 28 and both counters, each on the
        /// window's dispatcher.
        /// </summary>
        private void UpdateFstWnd(object sender, EventArgs e)
        {
            s_registr reg_input = new s_registr() { i_start = diagStartReg, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            UInt32 valueForDiagnosticRegister = (UInt32)getDefaultRegisterValue(reg_input);

            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                UInt32 v = ((valueForDiagnosticRegister >> i) & 1);
                diogniseRegValue[i] = (v == 1) ? true : false;
            }
            if (diogniseRegValue[24])
            {
                testImitaionWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
                {
                    testImitaionWnd.isInProcess.Fill = (Brush)Application.Current.FindResource("ReceiveRed");
                }));
            }
            else
            {
                testImitaionWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
                {
                    testImitaionWnd.isInProcess.Fill = Brushes.DarkGray;
                }));
            }

            s_registr reg_status_fst = new s_registr() {i_start = 342, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            s_registr reg_status_scnd = new s_registr() {i_start = 28, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            uint valueFst = (uint) this.getDefaultRegisterValue(reg_status_fst);
            uint valueScnd = (uint) this.getDefaultRegisterValue(reg_status_scnd);
            bool statusFst = GetBit(valueFst, 1);
            bool statusScnd = GetBit(valueScnd, 8);
            testImitaionWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                testImitaionWnd.isInProcessFst.Fill = (statusFst) ? (Brush)Application.Current.FindResource("ReceiveRed") : Brushes.DarkGray;
                testImitaionWnd.isInProcessSnd.Fill = (statusScnd) ? (Brush)Application.Current.FindResource("ReceiveRed") : Brushes.DarkGray;
            }));

            s_registr fstTestCount2 = new s_registr() { i_start = 6998, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            s_registr scndTestCount2 = new s_registr() { i_start = 7098, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            uint countFst2 = (uint)this.getDefaultRegisterValue(fstTestCount2) ;
            uint countScnd2 = (uint)this.getDefaultRegisterValue(scndTestCount2);
            testImitaionWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                testImitaionWnd.fstCount.Text = countFst2.ToString();
                testImitaionWnd.scndCount.Text = countScnd2.ToString();
            }));
        }

        /// <summary>
        /// Starts the second stage through the same password and register-28 path as the test-run
        /// button.
        /// </summary>
        private void ScndTestBtn_Click(object sender, RoutedEventArgs e)
        {
            TestRunBtn_Click(sender,e);
        }

        /// <summary>
        /// Sets bit 1 of status register 342 to start the first stage. The date check only warns,
        /// and the register is written in every case.
        /// </summary>
        private void FstTestBtn_Click(object sender, RoutedEventArgs e)
        {
            s_registr reg_status = new s_registr() {i_start =342,i_quantity=2,type = e_type_func.READHOLD,type_val = e_type_val.UINT32 };
            UInt32 regVal = (UInt32)this.getDefaultRegisterValue(reg_status);
            UInt32 newVal =SetBit(regVal, true, 1);
            s_registr deviceDate = new s_registr() { i_start = 334, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            DateTime tmpTime;
            if (DateTime.TryParse((string)this.GetDate(new s_registr[] { deviceDate }), out tmpTime))
            {
                if (tmpTime !=DateTime.Today)
                {
                    MessageBox.Show("Дата компьютера и дата устройства различаются, пожалуйста установите верную дату и повторите попытку");
                }
            }
            setValueForSingleRegister(reg_status, newVal);
        }

        /// <summary>
        /// Queues both 60-register result blocks and remembers them in first_reg and scndReg, so
        /// InquireProtocolReceived can parse them after the answer.
        /// </summary>
        private void makeProtocol_Click(object sender, RoutedEventArgs e)
        {
            s_registr fstReg = new s_registr() { i_start = 7000, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            scndReg = new s_registr() { i_start = 7100, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            first_reg = fstReg;
            stopPlay();
            this._outparcel.ClearCommandsQueue();
            Card.GenerateReadCommands(new s_registr[] {fstReg, scndReg},_outparcel);
            continuePlay();

            AddHandlerUpdate(InquireProtocolReceived);
        }

        /// <summary>
        /// One-shot handler: polling stops while the report is built, and the handler removes
        /// itself so it runs once per request.
        /// </summary>
        private void InquireProtocolReceived(object sender, EventArgs e)
        {
            stopPlay();
            DeleteHandlerUpdate(InquireProtocolReceived);

            Assembly assembly = Assembly.GetEntryAssembly();
            string checkImitacionTemplateFileComplete = Path.Combine(Path.GetDirectoryName(assembly.Location), "diag", imitationCheckTemplate);
            // Both blocks are parsed before the template check, so the dictionaries are fresh for
            // the FstData and ScndData markers.
            lastInquiredTestImitationFstVals = ParseImitationTestResult(first_reg);
            lastInquiredTestImitationScndVals = ParseImitationTestResult(scndReg);
            if (File.Exists(checkImitacionTemplateFileComplete))
            {
                // The report path is the reports folder next to the executable. The file name
                // combines the device name, the device number and today's date, so a second report
                // on the same day overwrites the first.
                string copyTo = Path.Combine(Path.GetDirectoryName(assembly.Location), "reports",
                                @"Протокол поверки_"  + deviceName + @" No" + number + @" " +
                                DateTime.Now.ToString("dd-MM-yyyy") + ".xlsx");
                try
                {
                    File.Copy(checkImitacionTemplateFileComplete, copyTo, overwrite: true);
                }
                catch (Exception)
                {
                    // Copy failure, for example when the file is open, aborts the report and
                    // resumes polling.
                    MessageBox.Show("Файл занят другим процессом, пожалуйста закройте сформировавшийся протокол и повторите процедуру занова");
                    continuePlay();
                    return;
                }

                excelApp = new Microsoft.Office.Interop.Excel.Application();
                excelApp.Visible = false;
                excelBook = excelApp.Workbooks.Open(copyTo);

                // Only the first worksheet is processed.
                for (int i = 1; i < 2; i++)
                {
                    excelSheet = excelBook.Worksheets[i];
                    ids = ProceedExcelSheet(excelSheet);
                    // Marker ids found in the sheet are requested from the device.
                    // parcel_reportPrepared fills the cells once that answer arrives.
                    if (ids.Count > 0)
                    {
                        AddHandlerUpdate(parcel_reportPrepared);
                        _outparcel.ClearCommandsQueue();
                        _outparcel.ClearHighPriorityQueue();
                        inquireDataForElements(ids);
                        continuePlay();
                    }
                }
                excelApp.Visible = true;
            }
            continuePlay();
        }

        /// <summary>
        /// Puts the program version in cell A1. Then each marker cell's own "$nnn" text is parsed
        /// to find its element, and the cell is replaced with that element's displayed content. Any
        /// failure is logged as an alarm event instead of being thrown.
        /// </summary>
        private void fillCells()
        {
            try
            {
                excelSheet.Cells[1, 1].Value2 = MainWindow.Version;
                for (int i = 0; i < cellsToWrite.Count; i++)
                {
                    Microsoft.Office.Interop.Excel.Range range = cellsToWrite[i];
                    int elementId;
                    dynamic parseResult = this.parseReg(range.Value2, out elementId);
                    dynamic element = this.getElementById(elementId);
                    object value = (element as SimpleElement<s_registr>).getVisualComponentContent();
                    range.Value2 = value;
                }
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message + @": " + ex.Source + @" " + ex.StackTrace);
            }
        }

        /// <summary>
        /// One-shot handler: fills the cells, shows Excel, clears the marker list and resumes
        /// polling.
        /// </summary>
        private void parcel_reportPrepared(object sender, EventArgs e)
        {
            DeleteHandlerUpdate(parcel_reportPrepared);
            fillCells();
            excelApp.Visible = true;
            cellsToWrite.Clear();
            continuePlay();
        }

        /// <summary>
        /// Scans rows from row 1. Each row is read across columns until maxEmptyCount consecutive
        /// empty cells, and the scan ends after maxEmptyCount consecutive empty rows. Any non-empty
        /// cell resets both counters.
        /// </summary>
        private ArrayList ProceedExcelSheet(Microsoft.Office.Interop.Excel.Worksheet sh, int maxEmptyCount = 10)
        {
            int emptyCount = 0; // current count of empty cells
            int startRow = 1; // start row
            ids = new ArrayList();

            while (emptyCount < maxEmptyCount) // check this column while counter void cell != 10
            {
                bool isEmptyRow = true;
                int columnCounter = 1;
                int emptyCellCount = 0;


                while (emptyCellCount < maxEmptyCount)
                {

                    if ((sh.Cells[startRow, columnCounter].Value2 != null) && (sh.Cells[startRow, columnCounter].Value2.ToString().Length > 0))
                    {
                        emptyCount = 0;
                        emptyCellCount = 0;
                        isEmptyRow = false;
                        string strValue = sh.Cells[startRow, columnCounter].Value2.ToString();
                        // "$nnn" cells are queued for filling, and each id is requested only once.
                        if (strValue[0] == '$')
                        {
                            int regId;
                            if (parseReg(strValue, out regId))
                            {
                                cellsToWrite.Add(sh.Cells[startRow, columnCounter]);
                                if (!ids.Contains(regId))
                                {
                                    ids.Add(regId);
                                }
                            }
                        }
                        else if (strValue == "FstData")
                        {
                            // Expands the marker into a table downward from the marker cell:
                            // labels go in its column, and values go in the next column with a
                            // leading apostrophe so Excel keeps them as text. For example, a
                            // marker in B5 gives labels in B5:B34 and values in C5:C34 for the 30
                            // entries.
                            int i = 0;
                            foreach (var cell in lastInquiredTestImitationFstVals)
                            {
                                sh.Cells[startRow+i, columnCounter].Value2 = cell.Key;
                                sh.Cells[startRow+i, columnCounter+1].Value2 = "\'"+cell.Value;
                                i++;
                            }
                        }
                        else if (strValue == "ScndData")
                        {
                            int i = 0;
                            foreach (var cell in lastInquiredTestImitationScndVals)
                            {
                                sh.Cells[startRow + i, columnCounter].Value2 = cell.Key;
                                sh.Cells[startRow + i, columnCounter + 1].Value2 = "\'" + cell.Value;
                                i++;
                            }
                        }
                    }
                    else
                        emptyCellCount++;
                    columnCounter++;
                    
                }

                if (isEmptyRow)
                    emptyCount++;
                startRow++;
            }
            return ids;
        }


        /// <summary> parse integers from string with mask: $nnn</summary>
        /// <param name="valueOfString"></param>
        /// <param name="elId"></param>
        private bool parseReg(string valueOfString , out int elId)
        {
                // Skips the leading character and parses the rest. "$153" gives 153 and true,
                // while "$abc" gives false.
                return Int32.TryParse(valueOfString.Substring(1), out elId);
            
        }

        /// <summary>
        /// Writes the requested first-stage result number into register 482, then queues a read of
        /// the 7000 block for display.
        /// </summary>
        private void inquireResultsFst_Click(object sender, RoutedEventArgs e)
        {
            s_registr firstReg = new s_registr() { i_start = 7000, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            testImitaionWnd.report.AppendText("Данные первичной поверки");
            first_reg = firstReg;
            stopPlay();
            _outparcel.ClearCommandsQueue();
            int testNumber;
            if (Int32.TryParse(testImitaionWnd.numToInquireFst.Text, out testNumber))
            {
                // The two register bytes already held for 482 are reused, and only bytes 2 and 3
                // are replaced with the Int16 number. For example, number 5 puts 05 00 there.
                byte[] testNubmerBytes = _answer.GetRegisterByte(482 * s_registr.bytesBerRegister, 2, e_type_func.READHOLD);
                var bytesOfTestNumber = BitConverter.GetBytes((Int16)testNumber);
                testNubmerBytes[2] = bytesOfTestNumber[0];
                testNubmerBytes[3] = bytesOfTestNumber[1];
                s_registr[] writetestimitatioRegister = { new s_registr() { i_start = 482, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 } };

                setValueForSingleRegister(writetestimitatioRegister, BitConverter.ToInt32(testNubmerBytes, 0));
                stopPlay();
                InquireTestResult(firstReg);
                continuePlay();
                // The field is marked valid after a successful parse and invalid otherwise.
                MainWindow.WrongValueBox(testImitaionWnd.numToInquireFst, true);
            }
            else
            {
                MainWindow.WrongValueBox(testImitaionWnd.numToInquireFst, false);
                MessageBox.Show("Неверное значение для поля \" Номер первичной поверки \"");
            }
            
        }

        /// <summary>
        /// Queues the block read and registers the one-shot display handler.
        /// </summary>
        private void InquireTestResult(s_registr first_reg)
        {
            Card.GenerateReadCommands(new s_registr[] {first_reg}, _outparcel);
            AddHandlerUpdate(UpdateImitationTestWnd);
        }
        private void UpdateImitationTestWnd(object sender, EventArgs e)
        {
            // The block's first two registers are read as the raw date bytes.
            first_reg.i_quantity = 2;
            UpdateImitationTestWnd(first_reg,testImitaionWnd.report);
            DeleteHandlerUpdate(UpdateImitationTestWnd);
        }

        /// <summary>
        /// Decodes a result block into 30 labelled strings. A date comes first, from bytes 1–3 of
        /// its first registers (day, month, year as 2000 plus the byte); an invalid date gives an
        /// empty string. Then come values every two registers: 8 floats, 6 UINT32 and 15 floats.
        /// For a block at 7000, these start at 7002, 7018 and 7030, and the last float is at 7058.
        /// </summary>
        private Dictionary<string, string> ParseImitationTestResult(s_registr reg)
        {
            string fstDateStr="";
            Dictionary<string, string> lastInquiredTestImitationFstVals = new Dictionary<string, string>();
            List<string> values = new List<string>()
            {
                
            };
            byte[] day_month_year = _answer.getRawBytes(reg.i_start * s_registr.bytesBerRegister, reg.i_quantity * s_registr.bytesBerRegister, reg.type);
            try
            {
                DateTime tmpDateFst = new DateTime(2000+day_month_year[3], day_month_year[2], day_month_year[1]);
                fstDateStr = tmpDateFst.ToShortDateString();
            }
            catch (Exception)
            {
                fstDateStr = "";
            }

            values.Add(fstDateStr);

            reg.type_val = e_type_val.FLOAT;

            for (int i = 0; i < 8; i++)
            {
                reg.i_start += 2;
                values.Add(this.getDefaultRegisterValue(reg).ToString());
            }
            reg.type_val = e_type_val.UINT32;
            for (int i = 0; i < 6; i++)
            {
                reg.i_start += 2;
                values.Add(this.getDefaultRegisterValue(reg).ToString());
            }
            reg.type_val = e_type_val.FLOAT;
            for (int i = 0; i < 15; i++)
            {
                reg.i_start += 2;
                values.Add(this.getDefaultRegisterValue(reg).ToString());
            }
            lastInquiredTestImitationFstVals.Add("Дата: ", values[0]);
            lastInquiredTestImitationFstVals.Add("Резонансная частота: ", values[1]);
            lastInquiredTestImitationFstVals.Add("Амплитуда первого сенсора: ", values[2]);
            lastInquiredTestImitationFstVals.Add("Амплитуда второго сенсора: ", values[3]);
            lastInquiredTestImitationFstVals.Add("Амплитуда катушки возбуждения: ", values[4]);
            lastInquiredTestImitationFstVals.Add("Температура: ", values[5]);
            lastInquiredTestImitationFstVals.Add("Температура ЦПУ: ", values[6]);
            lastInquiredTestImitationFstVals.Add("Фазовая разница : ", values[7]);
            lastInquiredTestImitationFstVals.Add("Системная частота: ", values[8]);
            lastInquiredTestImitationFstVals.Add("Регистр статусов: ", values[9]);
            lastInquiredTestImitationFstVals.Add("Контрольная сумма ПО: ", values[10]);
            lastInquiredTestImitationFstVals.Add("Контрольная сумма данных: ", values[11]);
            lastInquiredTestImitationFstVals.Add("ДУ: ", values[12]);
            lastInquiredTestImitationFstVals.Add("Кол-во точек БПФ: ", values[13]);
            lastInquiredTestImitationFstVals.Add("Серийный номер: ", values[14]);
            lastInquiredTestImitationFstVals.Add("Ручная поправка нулевой точки: ", values[15]);
            lastInquiredTestImitationFstVals.Add("Коэффициент преобразования расхода: ", values[16]);
            lastInquiredTestImitationFstVals.Add("Коэффициент преобразования температуры: ", values[17]);
            lastInquiredTestImitationFstVals.Add("Базовая температура: ", values[18]);
            lastInquiredTestImitationFstVals.Add("Период в калибровочной точке №1: ", values[19]);
            lastInquiredTestImitationFstVals.Add("Плотность в калибровочной точке №1: ", values[20]);
            lastInquiredTestImitationFstVals.Add("Период в калибровочной точке №2: ", values[21]);
            lastInquiredTestImitationFstVals.Add("Плотность в калибровочной точке №2: ", values[22]);
            lastInquiredTestImitationFstVals.Add("Мультипликативная поправка датчика температуры: ", values[23]);
            lastInquiredTestImitationFstVals.Add("Аддитивная поправка датчика температуры: ", values[24]);
            lastInquiredTestImitationFstVals.Add("Сдвиг нуля ЦАП токового выхода №1: ", values[25]);
            lastInquiredTestImitationFstVals.Add("Коррекция диапазона ЦАП токового выхода №1: ", values[26]);
            lastInquiredTestImitationFstVals.Add("Сдвиг нуля ЦАП токового выхода №2: ", values[27]);
            lastInquiredTestImitationFstVals.Add("Коррекция диапазона ЦАП токового выхода №2: ", values[28]);
            lastInquiredTestImitationFstVals.Add("Базовое значение нулевой точки: ", values[29]);
            return lastInquiredTestImitationFstVals;
        }
        /// <summary>
        /// Fills the report box on its dispatcher with one "label value" line per entry. Then
        /// polling resumes and the window's regular reads are queued again.
        /// </summary>
        private void UpdateImitationTestWnd(s_registr firstReg, RichTextBox richTextBox)
        {
            Dictionary<string, string> values = ParseImitationTestResult(firstReg);
            richTextBox.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
            {
                richTextBox.Document.Blocks.Clear();
                foreach (KeyValuePair<string, string> p in values)
                {
                    
                    richTextBox.AppendText(" \r\n" + p.Key + p.Value);
                }
            }));
            continuePlay();
            _outparcel.ClearCommandsQueue();
            AddCommandsForImitationTestWnd();
        }

        /// <summary>
        /// Second-stage variant: the Int16 number goes into bytes 0 and 1, high byte first (5 gives
        /// 00 05). It is written as raw bytes, and the 7100 block is queued.
        /// </summary>
        private void inquireResultsScnd_Click(object sender, RoutedEventArgs e)
        {
            s_registr firstReg = new s_registr() { i_start = 7100, i_quantity = 60, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            testImitaionWnd.report.AppendText("Данные вторичной поверки");

            stopPlay();
            _outparcel.ClearCommandsQueue();
            int testNumber;
            if (Int32.TryParse(testImitaionWnd.numToInquireScnd.Text, out testNumber))
            {
                byte[] testNubmerBytes = _answer.GetRegisterByte(482 * s_registr.bytesBerRegister, 2, e_type_func.READHOLD);
                var bytesOfTestNumber = BitConverter.GetBytes((Int16)testNumber);
                testNubmerBytes[0] = bytesOfTestNumber[1];
                testNubmerBytes[1] = bytesOfTestNumber[0];
                s_registr[] writetestimitatioRegister = { new s_registr() { i_start = 482, i_quantity = 2, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 } };

                setByteValueForRegister(writetestimitatioRegister, testNubmerBytes);
                InquireTestResult(firstReg);
                continuePlay();
                MainWindow.WrongValueBox(testImitaionWnd.numToInquireScnd, true);
            }
            else
            {
                MainWindow.WrongValueBox(testImitaionWnd.numToInquireScnd, false);
                MessageBox.Show("Неверное значение для поля \" Номер первичной поверки \"");
            }

            // first_reg is set after the read is queued, but the display handler reads it only
            // when the answer arrives.
            first_reg = firstReg;
            
        }

        /// <summary>
        /// Set handler for element 658. It builds the verification window, starts its polling
        /// handler and queues its reads before the modal ShowDialog.
        /// </summary>
        private void OpenImitationWnd(s_registr[] regs, object value)
        {
            testScndWnd = new TestImitation_EM261_scnd();
            testScndWnd.testRunBtn.Click += TestRunBtn_Click;
            AddHandlerUpdate(UpdateIndicatorScndWnd);
            testScndWnd.additBtn.Click += SimulationTestErrorBtn_Click;
            testScndWnd.makeProtocolBtn.Click += makeProtocol_Click;
            if (GetAccessLevel() != 3)
            {
                testScndWnd.additBtn.Visibility = Visibility.Collapsed;
            }
            AddCommandsForImitationTestWnd();
            testScndWnd.ShowDialog();
        }

        /// <summary>
        /// One-shot handler for the InitCard read. It applies the byte-order code, then reads the
        /// access level from passStartReg and the device number from numberReg. A number above
        /// int.MaxValue wraps negative in the cast. The right panel is refreshed last.
        /// </summary>
        protected void AdditInitRecieved(object sender, EventArgs e)
        {
            int byteOrder = (int)this.getDefaultRegisterValue(this.findRegister(startByteOrder, e_type_func.READHOLD));
            SetTransformBytesFunction(byteOrder);
            DeleteHandlerUpdate(AdditInitRecieved);
            s_registr passReg = new s_registr() { i_quantity = 2, i_start = passStartReg, type = e_type_func.READINPUT, type_val = e_type_val.INT };
            access = (int)getDefaultRegisterValue(passReg);


            s_registr numberReg = new s_registr() { i_quantity = 2, i_start = this.numberReg, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            number = (int)(UInt32)getDefaultRegisterValue(numberReg);

            UpdateRightPanelContent();
        }

        /// <summary>
        /// Swaps the two 16-bit words: bytes b0 b1 b2 b3 become b2 b3 b0 b1.
        /// </summary>
        public object ChangeByteOrder1(int start, e_type_func reg)
        {
            byte[] temp_bytes = _answer.getRawBytes(start, 4, reg);
            byte[] temp = new byte[2];
            temp[0] = temp_bytes[3];
            temp[1] = temp_bytes[2];
            temp_bytes[3] = temp_bytes[1];
            temp_bytes[2] = temp_bytes[0];
            temp_bytes[1] = temp[0];
            temp_bytes[0] = temp[1];
            
            return temp_bytes;
        }
       
        /// <summary>
        /// Swaps the bytes inside each 16-bit word: b0 b1 b2 b3 become b1 b0 b3 b2.
        /// </summary>
        public object ChangeByteOrder0(int start, e_type_func reg)
        {
            byte[] temp_bytes = _answer.getRawBytes(start, 4, reg);
           
            byte[] temp = new byte[2];
            temp[0] = temp_bytes[0];
            temp[1] = temp_bytes[2];
            
            temp_bytes[0] = temp_bytes[1];
            temp_bytes[1] = temp[0];
            
            temp_bytes[2] = temp_bytes[3];
            temp_bytes[3] = temp[1];
            return temp_bytes;
        }

        /// <summary>
        /// Reverses all four bytes: b0 b1 b2 b3 become b3 b2 b1 b0.
        /// </summary>
        public object ChangeByteOrder3(int start, e_type_func reg)
        {
            byte[] temp_bytes = _answer.getRawBytes(start, 4, reg);
            byte[] temp = new byte[2];
            temp[0] = temp_bytes[0];
            temp[1] = temp_bytes[1];
            temp_bytes[0] = temp_bytes[3];
            temp_bytes[1] = temp_bytes[2];
            temp_bytes[2] = temp[1];
            temp_bytes[3] = temp[0];
            
            return temp_bytes; 
        }

        /// <summary>
        /// Leaves the bytes in their received order.
        /// </summary>
        public object ChangeByteOrder2(int start, e_type_func reg)
        {
            byte[] temp_bytes = _answer.getRawBytes(start, 4, reg);
            return temp_bytes;
        }

        /// <summary>
        /// Maps the device's byte-order code to a decoder: 0 reverses all bytes, 1 swaps bytes
        /// within words, 2 swaps words, and 3 or any other code keeps the bytes as received.
        /// </summary>
        protected virtual void SetTransformBytesFunction(int val)
        {
            switch (val)
            {
                case 0: ChangeBytesOrder = ChangeByteOrder3; break;
                case 1: ChangeBytesOrder = ChangeByteOrder0; break;
                case 2: ChangeBytesOrder = ChangeByteOrder1; break;
                case 3: ChangeBytesOrder = ChangeByteOrder2; break;
                default: ChangeBytesOrder = ChangeByteOrder2; break;
            }
        }

    }
}
