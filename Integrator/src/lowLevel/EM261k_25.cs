/*
 * Adds SD-card archive download to the EM261k_23 device view and maps a set of registers to single
 * bytes of four-byte values. Writing register 496 or 497 opens a window prefilled with the device
 * date and time. On submit, the start and optional end moments are written to registers 580–586
 * and one command bit to register 578. From then on every reply goes to parseArchiveData, which
 * polls the status at 74, reads the line count at 76, then copies each 110-register block at 2000
 * into a CSV file until an end status, an error status or the counter running out.
 * endReadProcedure restores the normal receiver.
 */
using System.Collections.Generic;
using Integrator.HighLevel.deviceSpecific;
using System.Linq;
using System;
using System.Collections;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Версия отображения прибора ЭМ261k от 25 декабря 2015
    /// Может отображать карту версии с модбас картой версии 18
    /// </summary>
    class EM261k_25 : EM261k_23
    {
        /// <summary>
        /// Типы архивов
        /// </summary>
        protected enum ArchivesType
        {
            measure,
            summators
        }

        /// <summary>
        /// Периодичность архивов
        /// </summary>
        protected enum ArchivePeriods
        {
            dayly,
            hour,
            minute
        }

        /// <summary>
        /// Archive window of the current run; ReadArchives creates a new one each time, and
        /// endReadProcedure closes it through its dispatcher.
        /// </summary>
        private ReadArchivesEM261 archWnd;
        protected string fileArchPath;
        protected ArchivesType currentArchiveType;
        protected ArchivePeriods archPeriod;
        /// <summary>
        /// Start register of the last request sent, set by saveRegInquireNumber; parseArchiveData
        /// compares it with 74, 76 and 2000 to decide what a reply holds.
        /// </summary>
        private int inquiredRegisterNum;
        /// <summary>
        /// Display label for each period. It is filled in the constructor, shown as the window's
        /// choices and searched by label in ReadArchSubmit_Click, so the labels must stay distinct.
        /// </summary>
        protected Dictionary<ArchivePeriods, string> items = new Dictionary<ArchivePeriods, string>();
        /// <summary>
        /// Two input registers from 74, read as one UINT32 status word: bits 0–4 and 11 are errors,
        /// bits 5–10 are progress messages, bit 8 means a line is ready and bit 9 means the group
        /// read is done.
        /// </summary>
        private s_registr archStatusReg = new s_registr() { i_start = 74, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READINPUT };
        /// <summary>
        /// CSV output; created when the first line arrives, then closed and set to null in
        /// endReadProcedure.
        /// </summary>
        private FileStream fileStream;
        /// <summary>
        /// Lines still to read. It is set from register 76 and decremented after each written line,
        /// and the run ends when it wraps below zero; it also drives the progress bar.
        /// </summary>
        private uint stringNumInPreparedArchive;
        /// <summary>
        /// Set once the line count has been read, so that a later "ready" status with the counter
        /// at zero reads the next line instead of the line count again.
        /// </summary>
        private bool isReadyForReadArchives;
        /// <summary>
        /// Registers the archive launchers, period labels, byte accessors and time handlers, then
        /// swaps in the version-25 register mapper and a port timeout of 120.
        /// </summary>
        public EM261k_25() : base()
        {
            // Writing either register only opens the read dialog; the written value is ignored.
            SetHandler.Add(496, ReadMeasureArchives);
            SetHandler.Add(497, ReadSummatorArchives);

            items.Add(ArchivePeriods.dayly, "Суточные архивы");
            items.Add(ArchivePeriods.hour, "Часовые архивы");
            items.Add(ArchivePeriods.minute, "Минутные архивы");

            // Each group of four registers exposes bytes 0 to 3 of one value, with a matching
            // setter registered below.
            UpdateHandler.Add(484, regs => GetByteValue(regs, 0)); //dayly
            UpdateHandler.Add(485, regs => GetByteValue(regs, 1));//dayly
            UpdateHandler.Add(486, regs => GetByteValue(regs, 2));//dayly
            UpdateHandler.Add(487, regs => GetByteValue(regs, 3));//dayly

            UpdateHandler.Add(492, regs => GetByteValue(regs, 0));//hour
            UpdateHandler.Add(493, regs => GetByteValue(regs, 1));//hour
            UpdateHandler.Add(494, regs => GetByteValue(regs, 2));//hour
            UpdateHandler.Add(495, regs => GetByteValue(regs, 3));//hour

            UpdateHandler.Add(488, regs => GetByteValue(regs, 0));//minute
            UpdateHandler.Add(489, regs => GetByteValue(regs, 1));//minute
            UpdateHandler.Add(490, regs => GetByteValue(regs, 2));//minute
            UpdateHandler.Add(491, regs => GetByteValue(regs, 3));//minute

            // The daily delta group runs in reverse: 481 reads byte 0 and 478 reads byte 3.
            UpdateHandler.Add(481, regs => GetByteValue(regs, 0));//dayly Delta
            UpdateHandler.Add(480, regs => GetByteValue(regs, 1));//dayly Delta
            UpdateHandler.Add(479, regs => GetByteValue(regs, 2));//dayly Delta
            UpdateHandler.Add(478, regs => GetByteValue(regs, 3));//dayly Delta

            UpdateHandler.Add(474, regs => GetByteValue(regs, 0));//hour Delta
            UpdateHandler.Add(475, regs => GetByteValue(regs, 1));//hour Delta
            UpdateHandler.Add(476, regs => GetByteValue(regs, 2));//hour Delta
            UpdateHandler.Add(477, regs => GetByteValue(regs, 3));//hour Delta

            UpdateHandler.Add(470, regs => GetByteValue(regs, 0));//minute Delta
            UpdateHandler.Add(471, regs => GetByteValue(regs, 1));//minute Delta
            UpdateHandler.Add(472, regs => GetByteValue(regs, 2));//minute Delta
            UpdateHandler.Add(473, regs => GetByteValue(regs, 3));//minute Delta

            // Registers 482 and 483 are both shown and written as a time.
            UpdateHandler.Add(483, getTime);
            SetHandler.Add(483, setTime);
            UpdateHandler.Add(482, getTime);
            SetHandler.Add(482, setTime);

            // Setters expect the value boxed as a double; it is unboxed as double, then truncated
            // to a byte.
            SetHandler.Add(484, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//dayly
            SetHandler.Add(485, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//dayly
            SetHandler.Add(486, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//dayly
            SetHandler.Add(487, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//dayly

            SetHandler.Add(492, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//hour
            SetHandler.Add(493, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//hour
            SetHandler.Add(494, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//hour
            SetHandler.Add(495, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//hour

            SetHandler.Add(488, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//minute
            SetHandler.Add(489, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//minute
            SetHandler.Add(490, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//minute
            SetHandler.Add(491, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//minute

            SetHandler.Add(481, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//dayly Delta
            SetHandler.Add(480, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//dayly Delta
            SetHandler.Add(479, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//dayly Delta
            SetHandler.Add(478, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//dayly Delta

            SetHandler.Add(474, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//hour Delta
            SetHandler.Add(475, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//hour Delta
            SetHandler.Add(476, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//hour Delta
            SetHandler.Add(477, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//hour Delta

            SetHandler.Add(470, (regs, value) => SetByteValue(regs, 0, (byte)(double)value));//minute Delta
            SetHandler.Add(471, (regs, value) => SetByteValue(regs, 1, (byte)(double)value));//minute Delta
            SetHandler.Add(472, (regs, value) => SetByteValue(regs, 2, (byte)(double)value));//minute Delta
            SetHandler.Add(473, (regs, value) => SetByteValue(regs, 3, (byte)(double)value));//minute Delta

            registrMapper = new EM_261_25_Mapper();
            timeOutPort = 120;
        }

        private void ReadSummatorArchives(s_registr[] regs, object value)
        {
            ReadArchives(ArchivesType.summators);
        }

        private void ReadMeasureArchives(s_registr[] regs, object value)
        {
            ReadArchives(ArchivesType.measure);
        }

        /// <summary>
        /// Stops regular polling, builds the window for the given archive type and queues a read of
        /// the device date (580) and time (582). SetDatesToArchWindow opens the window once those
        /// values arrive, so the read is queued before continuePlay resumes the exchange.
        /// </summary>
        private void ReadArchives(ArchivesType archType)
        {
            _outparcel.ClearCommandsQueue();
            stopPlay();
            archWnd = new ReadArchivesEM261();
            archWnd.Owner = Application.Current.MainWindow;
            archWnd.Title = archType == ArchivesType.measure ? "Чтение архивов измеряемых величин ЭМ-260" : "Чтение архивов счетчиков ЭМ-260";
            archWnd.vType.ItemsSource = items.Values.ToList();
            archWnd.vSubmit.Click += ReadArchSubmit_Click;
            // Read by StartReadArchivesProcedure to choose between the measure and summator
            // command bits.
            currentArchiveType = archType;
            s_registr date = new s_registr { i_start = 580, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            s_registr time = new s_registr { i_start = 582, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            Card.GenerateReadCommands(new s_registr[] { date, time }, _outparcel);
            // One-shot: the handler removes itself after its first run.
            AddHandlerUpdate(SetDatesToArchWindow);
            continuePlay();
        }

        /// <summary>
        /// Runs on the first update after the date/time read. It formats both registers with
        /// GetDate and getTime, joins them into one string for DateTime.Parse and, on the window's
        /// dispatcher, sets the start field and opens the window modally. BeginInvoke returns at
        /// once, so the handler unsubscribes without waiting for the dialog to close.
        /// </summary>
        private void SetDatesToArchWindow(object sender, EventArgs e)
        {
            s_registr date = new s_registr { i_start = 580, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            s_registr time = new s_registr { i_start = 582, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            String d = GetDate(new s_registr[] { date }).ToString();
            String t = getTime(new s_registr[] { time }).ToString();
            archWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                archWnd.vFrom.Value = DateTime.Parse(d + " " + t);
                archWnd.ShowDialog();
            }));

            DeleteHandlerUpdate(SetDatesToArchWindow);
        }

        /// <summary>
        /// Checks the range, asks for a file and starts the download. With the range box checked,
        /// the end must fall in the same month and year as the start, or the click is refused
        /// before anything is sent. Cancelling the save dialog also sends nothing and leaves
        /// polling stopped.
        /// </summary>
        private void ReadArchSubmit_Click(object sender, RoutedEventArgs e)
        {
            stopPlay();
            DateTime fromDate = DateTime.Parse(archWnd.vFrom.Text);
            DateTime? toDate = null;
           
            string fileName;
            if (archWnd.vRange.IsChecked == true)
            {
                toDate = DateTime.Parse(archWnd.vTo.Text);
                if (toDate.Value.Year != fromDate.Year || toDate.Value.Month != fromDate.Month)
                {
                    MessageBox.Show("Месяц и год должны совпадать!");
                    return;
                }
            }
             // Default file name: period label, device number and start date.
             fileName = archWnd.vType.SelectedItem.ToString() + "ЭМ-260 No-" 
                + number.ToString() + " " + fromDate.ToShortDateString();
            SaveFileDialog saveFileDialog = new SaveFileDialog { FileName = fileName + ".csv", DefaultExt = ".csv" };
            if (saveFileDialog.ShowDialog() == true)
            {
                fileArchPath = saveFileDialog.FileName;
                // The period is found again from the chosen label; Single throws if no label, or
                // more than one, matches.
                archPeriod = items.Single(pair => pair.Value == archWnd.vType.SelectedItem.ToString()).Key;
                archWnd.vstatus.Text = "";
                archWnd.vstatus.Visibility = Visibility.Visible;
                StartReadArchivesProcedure(fileArchPath, archPeriod, fromDate, toDate);
                // The disabled button cannot start a second run while this one is active.
                archWnd.vSubmit.IsEnabled = false;
            }
        }


        /// <summary>
        /// Reconfigures the exchange for the archive session and sends the request. Sending is
        /// paused while both queues are emptied, parseArchiveData becomes the receiver and
        /// saveRegInquireNumber is hooked to every send, so the first reply already reaches the
        /// archive parser. Then the start date/time (580/582), the optional end date/time (584/586)
        /// and the command bit in 578 are written, and a status read is queued.
        /// </summary>
        private void StartReadArchivesProcedure(String fileArchPath, ArchivePeriods archPeriod, DateTime fromDate, DateTime? toDate = null )
        {
            _outparcel.ClearCommandsQueue();
            _outparcel.ClearHighPriorityQueue();
            enabledSending = false;
            _outparcel.SetReceiver(parseArchiveData);
            _outparcel.AddOnSendHandler(saveRegInquireNumber); 

            s_registr dateToRead = new s_registr { i_start = 580, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            SetDate(new s_registr[] { dateToRead }, fromDate.ToShortDateString());
            s_registr timeToRead = new s_registr { i_start = 582, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
            setTime(new s_registr[]{timeToRead}, fromDate.ToShortTimeString());
            if (toDate != null)
            {
                s_registr dateToRead2 = new s_registr { i_start = 584, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
                SetDate(new s_registr[] { dateToRead2 }, toDate.Value.ToShortDateString());
                s_registr timeToRead2 = new s_registr { i_start = 586, i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READHOLD };
                setTime(new s_registr[] { timeToRead2 }, toDate.Value.ToShortTimeString());
            }
            // Example: hourly summators with an end date give 11 − 1 = 10.
            int bit = SwitchBitNumberToSetForArchiveReading(archPeriod, currentArchiveType,
                isToDate: toDate != null);

            // The value written to 578 is built by SetBit from 0 and the chosen bit number.
            setValueForSingleRegister(new s_registr() { i_start = 578, type_val = e_type_val.UINT32, type = e_type_func.READHOLD }, SetBit(0, true, bit));

            // First status poll; every later status read is queued from parseArchiveData after
            // each line.
            Card.GenerateReadCommands(new s_registr[] { archStatusReg }, _outparcel);

            enabledSending = true;
        }

        /// <summary>
        /// Records the start register of each outgoing request: the byte offset in the event
        /// divided by bytesBerRegister, the reverse of the i_start * bytesBerRegister offset used
        /// when decoding.
        /// </summary>
        private void saveRegInquireNumber(object source, EventsConversation e)
        {
            inquiredRegisterNum = e.ind / s_registr.bytesBerRegister;
        }

        /// <summary>
        /// Ends a run, whether it succeeded or not. It closes the window, resets the line counter
        /// and the ready flag for the next run, shows the message, unhooks saveRegInquireNumber,
        /// hands replies back to _answer.parceIt and closes the file if one was opened.
        /// </summary>
        private void endReadProcedure(string message)
        {
            archWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                archWnd.Close();
            }));
            continuePlay();
            stringNumInPreparedArchive = 0;
            isReadyForReadArchives = false;
            MessageBox.Show(message);
            stopPlay();
            _outparcel.DeleteOnSendHandler(saveRegInquireNumber);
            _outparcel.SetReceiver(_answer.parceIt);
            if (fileStream != null)
            {
                fileStream.Close();
            }
            fileStream = null;
        }

        /// <summary>
        /// Maps archive type and period to the command bit in register 578. Measure uses 19, 23 and
        /// 27 and summators use 7, 11 and 15 for daily, hourly and minute; with an end date the bit
        /// one lower is used. An unmatched combination leaves -1, or -2 with an end date.
        /// </summary>
        private int SwitchBitNumberToSetForArchiveReading(ArchivePeriods archPeriod, ArchivesType arhType, bool isToDate)
        {
            int bit=-1;
            if (arhType == ArchivesType.measure)
            {
                switch (archPeriod)
                {
                    case ArchivePeriods.dayly:
                        {
                            bit = 19;
                            break;
                        }
                    case ArchivePeriods.hour:
                        {
                            bit = 23;
                            break;
                        }
                    case ArchivePeriods.minute:
                        {
                            bit = 27;
                            break;
                        }
                }
            }
            else if (arhType == ArchivesType.summators)
            {
                switch (archPeriod)
                {
                    case ArchivePeriods.dayly:
                        {
                            bit = 7;
                            break;
                        }
                    case ArchivePeriods.hour:
                        {
                            bit = 11;
                            break;
                        }
                    case ArchivePeriods.minute:
                        {
                            bit = 15;
                            break;
                        }
                }
            }
            if (isToDate)
            {
                bit--;
            }
            return bit;
        }

        /// <summary>
        /// Receiver for every reply during a run; replies shorter than five bytes are dropped. The
        /// function code in byte 1 and inquiredRegisterNum decide whether a reply is the status at
        /// 74, the line count at 76 or a line at 2000. A branch that continues the run clears the
        /// queue and queues one next request.
        /// </summary>
        private void parseArchiveData(byte[] data)
        {
            if (data.Length < 5)
            {
                return;
            }
            s_registr[] stringNumToRead = new s_registr[]{ new s_registr() { i_start = 76,
                i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READINPUT }};
            // Status reply: it is first parsed into the normal register store so
            // getDefaultRegisterValue can decode it. Errors end the run; otherwise the progress
            // text is posted to the window.
            if (data[1] == (byte)e_type_func.READINPUT && inquiredRegisterNum == archStatusReg.i_start)
            {
                _answer.parceIt(data);
                s_registr[] statusReg = new s_registr[] { new s_registr() { i_start = inquiredRegisterNum,
                    i_quantity = 2, type_val = e_type_val.UINT32, type = e_type_func.READINPUT } };
                uint status = (uint)getDefaultRegisterValue(statusReg);
                // BitConverter yields the bytes in machine order, so on a little-endian machine
                // statusesArr[n] is bit n of the status value.
                BitArray statusesArr = new BitArray(BitConverter.GetBytes(status));
                string errors = analyzeStatusForErrors(statusesArr);
                if (errors != null)
                {
                    endReadProcedure(errors);
                    return;
                }
                string message = analyzeStatusForNotify(statusesArr);
                archWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    archWnd.vstatus.Text = message;
                }));
                // Bit 8, line ready. On the first ready after the start (flag false, counter 0)
                // the line count at 76 is read first; after that, each ready fetches the next line
                // block. If neither bit 8 nor bit 9 is set, nothing new is queued here.
                if (statusesArr[8])
                {
                    if (isReadyForReadArchives == false && stringNumInPreparedArchive == 0)
                    {
                        _outparcel.ClearCommandsQueue();
                        Card.GenerateReadCommands(stringNumToRead, _outparcel);
                        return;
                    }
                    _outparcel.ClearCommandsQueue();
                    isReadyForReadArchives = true;
                    s_registr stringData = new s_registr() { i_start = 2000, i_quantity = 110, 
                        type_val = e_type_val.UINT32, type = e_type_func.READINPUT };
                    Card.GenerateReadCommands(new s_registr[] { stringData }, _outparcel);
                }
                else if (statusesArr[9])
                {
                    // Bit 9 without bit 8: the device reports the group read as finished.
                    endReadProcedure("Чтение архива окончено!");
                    return;
                }
            }
            else if (data[1] == (byte)e_type_func.READINPUT && inquiredRegisterNum == stringNumToRead[0].i_start)
            {
                // Line count reply: it becomes the counter and the progress maximum, then the
                // first line at 2000 is requested.
                _answer.parceIt(data);
                stringNumInPreparedArchive = (uint)getDefaultRegisterValue(stringNumToRead);
                isReadyForReadArchives = true;
                _outparcel.ClearCommandsQueue();
                s_registr stringData = new s_registr() { i_start = 2000, i_quantity = 110, 
                    type_val = e_type_val.UINT32, type = e_type_func.READINPUT };
                Card.GenerateReadCommands(new s_registr[] { stringData }, _outparcel);
                archWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    archWnd.vBar.Maximum = stringNumInPreparedArchive;
                }));
            }
            else if (data[1] == (byte)e_type_func.READINPUT && inquiredRegisterNum == 2000)
            {
                // Line reply: the file is created, replacing any existing one, when none is open;
                // the progress bar shows the lines done as maximum minus remaining.
                _outparcel.ClearCommandsQueue();
                if ((fileStream == null || !fileStream.CanWrite))
                {
                    fileStream = File.Create(fileArchPath);
                }
                archWnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    archWnd.vstatus.Text = "Чтение архива";
                    archWnd.vBar.Value = archWnd.vBar.Maximum - stringNumInPreparedArchive;
                }));
                // Copies the payload from byte 3 up to the two trailing bytes. A 0 followed by 10
                // marks the line end, which is written as a single 10, and stops the copy. For
                // example, a payload of a;b then 0, 10 is written as a;b plus one line feed.
                for (int i = 3; i < data.Length - 2; i++)
                {
                    if (data[i] == 0 && data[i + 1] == 10)
                    {
                        fileStream.WriteByte(10); break;
                    }
                    fileStream.WriteByte(data[i]);
                }
                // The counter is unsigned, so reading while it is 0 wraps it to UInt32.MaxValue,
                // which ends the run. With a count of 2, blocks are written at counter values 2, 1
                // and 0.
                stringNumInPreparedArchive--;
                if (stringNumInPreparedArchive == UInt32.MaxValue)
                {
                    endReadProcedure("Чтение архива окончено!");
                    return;
                }
                // Otherwise the status is polled again, and its ready bit requests the next line.
                Card.GenerateReadCommands(new s_registr[]{archStatusReg}, _outparcel);
            }
        }

        /// <summary>
        /// Joins one line for each set progress bit from 5 to 10 and trims the final line break;
        /// returns null when none of these bits is set.
        /// </summary>
        private String analyzeStatusForNotify(BitArray statusesArr)
        {
            string message = null;
            if (statusesArr[5])
            {
                message += "Идет процесс подсчета записей на SD карте \r\n";
            }
            if (statusesArr[6])
            {
                message += "Подсчет окончен успешно  \r\n";
            }
            if (statusesArr[7])
            {
                message += "Подготовка нужной строки для чтения по Modbus \r\n";
            }
            if (statusesArr[8])
            {
                message += "Cтрока готова к чтению \r\n";
            }
            if (statusesArr[9])
            {
                message += "Групповое чтение закончено \r\n";
            }
            if (statusesArr[10])
            {
                message += "Карта памяти занята, повторите запрос позже \r\n";
            }
            if (message != null)
            {
                message = message.TrimEnd();
            }
            return message;
        }

        /// <summary>
        /// Collects messages for error bits 0–4 and 11; a non-null result makes parseArchiveData
        /// end the run with that text. Unlike the progress text, the trailing break is not trimmed.
        /// </summary>
        private String analyzeStatusForErrors(BitArray statusesArr)
        {
            string message = null;
            if (statusesArr[0])
            {
                message += "Месяц и год в начальной и конечной дате запроса не совпадают \r\n";
            }
            if (statusesArr[1])
            {
                message += "Нет записей на SD карте с такими датами \r\n";
            }
            if (statusesArr[2])
            {
                message += "Нет записей на SD карте с такими датами \r\n";
            }
            if (statusesArr[3])
            {
                message += "SD карта не подключена \r\n";
            }
            if (statusesArr[4])
            {
                message += "Номер запрашиваемой записи превышает количества записей или равен 0 \r\n";
            }
            if (statusesArr[11])
            {
                message += "Дата в архиве изменена в обратную сторону, измените тип запроса или дату  \r\n";
            }
            return message;
        }

        /// <summary>
        /// Outside simulation, sends a fixed high-priority command with CheckCardVersion as both
        /// receiver and update handler. It also adds a handler that stays for every update: element
        /// 439 is shown at access level 2 or above and sheet 648 at level 3 or above, and both are
        /// hidden otherwise.
        /// </summary>
        protected override void AdditionInit()
        {
            if (!isSim)
            {
                byte[] readCardVersion = { 0x03, 0x22, 0xB7, 0x00, 0x02 };
                _outparcel.SendHighPriorityCommandToDevice(readCardVersion);
                _outparcel.SetReceiver(CheckCardVersion);
                AddHandlerUpdate(CheckCardVersion);

                AddHandlerUpdate(delegate
                {
                    if (GetAccessLevel() >= 2)
                    {
                        (getElementById(439) as SimpleElement<s_registr>).isHidden = false;
                    }
                    else
                    {
                        (getElementById(439) as SimpleElement<s_registr>).isHidden = true;
                    }
                    if (GetAccessLevel() >= 3)
                    {
                        (getElementById(648) as Sheet).isHidden = false;
                    }
                    else
                    {
                        (getElementById(648) as Sheet).isHidden = true;
                    }
                });
            }
        }
    }
}
