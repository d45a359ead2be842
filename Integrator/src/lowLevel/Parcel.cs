/*
 * Queues request frames and sends them one at a time over an ICOMport, paced by a timer and by the
 * port's replies. Enabling subscribes SendNext to the port's receive event and starts the timer.
 * Each reply marks the parcel ready and restarts the countdown, and the next tick sends one frame.
 * Priority frames are sent first, oldest first, and removed once sent. The normal list is replayed
 * cyclically from commandIndex. If no reply comes, ticks are counted up to maxAttemptToSend before
 * the next frame goes anyway. allSended is raised at the end of each pass over the normal list, or
 * when the last priority frame leaves while the normal list is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using Integrator.Interface;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Класс контроллера порта. Отвечает за приоритетность comand-ов, таймауты порта
    /// </summary>
    public class Parcel : IDisposable, IParcel
    {
        /// <summary>
        /// The number of ticks without a reply after which the next frame is sent regardless.
        /// </summary>
        private const int MAXATTEMPTTOSEND = 80;
        /// <summary>
        /// Timer interval in milliseconds used after a frame classed as a spectrum read.
        /// </summary>
        private const int ALLOWABLLE_TIMEOUT_SPECTR = 50;

        /// <summary>
        /// максимальный номер регистра в запросе
        /// </summary>
        public int higestRegister;
        public event allCommandsSended allSended;
        
        /// <summary>
        /// The base interval in milliseconds. PLAY uses it for both the port read timeout and the
        /// timer, and WRITEMULTY uses five times it for the timer. Enabling sets the first tick to
        /// three times it, which is 900 ms with the default 300.
        /// </summary>
        private int intervalOfSleep = 300;
        public int IntervalOfSleep { get { return intervalOfSleep; } set { intervalOfSleep = value; } }
        public int maxAttemptToSend = MAXATTEMPTTOSEND;
        private int commandIndex;
        public int maxLenforInquire;
        /// <summary>
        /// The normal queue of byte[] frames. It is not emptied by sending; after the last frame,
        /// sending wraps back to index 0.
        /// </summary>
        private ArrayList allCommands = new ArrayList();
        /// <summary>
        /// The one-shot queue; each frame is removed right after it is sent.
        /// </summary>
        private ArrayList highPriorityCom = new ArrayList();
        private ICOMport _port;
        private bool ishighPriorityCom = false;
        /// <summary>
        /// Set by a received reply (SendNext) or by enabling. A tick sends only when this is true
        /// or when the attempt counter has reached its limit.
        /// </summary>
        private bool _isPreparedForNextCommand;
        private bool _hightPrioritySended;
        /// <summary>
        /// When false, SetTimerInterval changes neither the port read timeout nor the timer
        /// interval, so the last values stay in force for every frame.
        /// </summary>
        public bool isTimeOutChange = true;

        /// <summary>
        /// счетчик попыток отправить запрос
        /// </summary>
        private int attemptToSend;
        private System.Timers.Timer timerTimeoutForSend = new System.Timers.Timer();

        public ICOMport Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// количество команда в массиве запросов
        /// </summary>
        public int Count
        {
            get
            {
                return allCommands.Count + highPriorityCom.Count;
            }
        }

        /// <summary>
        /// номер текущей команды
        /// </summary>
        public int Current
        {
            get
            {
                return commandIndex;
            }
            set
            {
                commandIndex = value;
            }
        }

        /// <summary>
        /// было ли отправлена команда из приоритетной очереди
        /// </summary>
         public bool hightPrioritySended
        {
            get
            {
                return _hightPrioritySended;
            }
        }

        /// <summary>
        /// включен ли обмен с контроллером
        /// </summary>
        private bool _enabled;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                // These resets run even when the value does not change, so re-enabling an enabled
                // parcel also clears the attempt count and lets the next tick send at once.
                _isPreparedForNextCommand = value;
                timerTimeoutForSend.Enabled = value;
                attemptToSend = 0;
                if (_enabled == value)
                {
                    return;
                }
                else
                {
                    _enabled = value;
                    if (value)
                    {
                        timerTimeoutForSend.Interval = IntervalOfSleep * 3;
                        // The subscribe and unsubscribe happen only on a real change of state, so
                        // SendNext is attached to the port at most once.
                        _port.OnReceiveEvent += new SendEvent(SendNext);

                        if (!_port.IsOpen)
                        {
                            _port.Open();
                        }
                    }
                    else
                    {
                        _port.OnReceiveEvent -= SendNext;
                    }
                }
            }
        }

        public Parcel()
        {
            timerTimeoutForSend.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        }


        public Parcel(ICOMport port)
        {
            timerTimeoutForSend.Elapsed += new ElapsedEventHandler(timer_Elapsed);
           _port = port;
        }

        public void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // With no reply, each tick only adds one attempt. For example, with a 300 ms tick
                // and the default limit of 80, the next frame leaves after about 24 s.
                if (!_isPreparedForNextCommand && attemptToSend < maxAttemptToSend)
                {
                    attemptToSend++;
                    return;
                }
                else
                {
                    attemptToSend = 0;
                    // Readiness is cleared before sending, so the frame after this one waits for a
                    // reply or for the attempts to run out.
                    _isPreparedForNextCommand = false;
                    bool isAllComandSended = false;
                    if (ishighPriorityCom)
                    {
                        
                        SendCommand((byte[])highPriorityCom[0]);
                        _hightPrioritySended = true;
                        highPriorityCom.Remove(highPriorityCom[0]);
                        if (highPriorityCom.Count == 0)
                        {
                            ishighPriorityCom = false;
                            // Completion is reported here only when there is no normal list left
                            // to cycle through.
                            if (allCommands.Count == 0)
                            {
                                isAllComandSended = true;
                            }
                        }
                    }
                    else
                    {
                        if (allCommands.Count > 0)
                        {
                            // commandIndex can also be set through Current; it must stay below
                            // allCommands.Count, or the lookup throws and the catch below only
                            // logs the error.
                            SendCommand((byte[])allCommands[commandIndex]);
                            // For example, with 3 frames the ticks send indices 0, 1 and 2. After
                            // index 2 the index wraps to 0 and a full pass is reported.
                            if (commandIndex + 1 < allCommands.Count)
                            {
                                commandIndex++;
                            }
                            else
                            {
                                commandIndex = 0;
                                isAllComandSended = true;
                            }
                        }
                    }

                    if (isAllComandSended == true && allSended != null)
                    {
                        // After a normal pass the first value is 0, the wrapped index; the second
                        // is the size of the normal list.
                        allSended(this,
                            new KeyValuePair<int, int>(commandIndex, allCommands.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the port or from a bad frame are logged and the timer keeps running,
                // so the next tick tries again.
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
            }
        }

        protected void SendNext(object source, EventsConversation e)
        {
            // Stopping and starting restarts the countdown, so the next frame leaves one full
            // interval after the reply.
            timerTimeoutForSend.Stop();
            attemptToSend = 0;
            _isPreparedForNextCommand = true;

            if(timerTimeoutForSend != null)
            {//start timer that  monitoring timeOut to send
             timerTimeoutForSend.Start();   
            }
        }

        /// <summary>
        /// Добавление команды в очередь запросов. Есло запрос является запросом ModBus, то добавляется 
        ///  номер устройства в начало.       
        /// </summary>
        /// <param name="inputCom">запрос</param>
        /// <param name="isModbusCmd"> является ли запрос ModBus</param>
        public void AddCommand(byte[] inputCom, bool isModbusCmd = true)
        {
            if(!isModbusCmd)
            {
                allCommands.Add(inputCom);
                return;
            }
            // Prepends the active device address. For example, {0x03,0x00,0x10,0x00,0x02} with
            // address 5 becomes {0x05,0x03,0x00,0x10,0x00,0x02}. The CRC is appended later by the
            // port.
            byte[] com = new byte[inputCom.Length + 1];
            com[0] = Devices.active_addr;
            for (int i = 1; i < com.Length; i++)
            {
                com[i] = inputCom[i - 1];
            }
            allCommands.Add(com);
        }

        /// <summary>
        /// только для ModBus
        /// </summary>
        /// <param name="input_com"></param>
        public void AddCommand(string input_com)
        {
            // Parses pairs of hex digits into bytes after a reserved address slot, so the string
            // needs an even number of digits. For example, "0300100002" gives 6 bytes, with
            // active_addr first.
            byte[] command = new byte[input_com.Length / 2 + 1];
            int charIndex = 0, k = 1;
            while (charIndex < input_com.Length)
            {
                command[k] = byte.Parse(input_com[charIndex].ToString() + input_com[charIndex + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                charIndex += 2;
                k++;
            }
            command[0] = Devices.active_addr;
            allCommands.Add(command);
        }

        public void ClearCommandsQueue()
        {
            allCommands.Clear();
            // Resetting the index makes the next pass start at the first frame added after the
            // clear.
            commandIndex = 0;
            _isPreparedForNextCommand = false;
        }

        public void ClearHighPriorityQueue()
        {
            highPriorityCom.Clear(); ishighPriorityCom = false; _isPreparedForNextCommand = false;
        }

        private void SendCommand(byte[] com)
        {
            // Bytes 2–3 are read as the start register and bytes 4–5 as the register count, both
            // big-endian. A start above higestRegister is treated as a spectrum read. Frames of 5
            // bytes or fewer skip this check, but byte 1 is still read as the function code.
            if ((com.Length > 5) && (((com[2] << 8) | com[3]) > higestRegister))
            {
                int regsNum = (com[4] << 8) | com[5];
                SetTimerInterval(timermode.READSPECTR, regsNum);
            }
            else
                if (com[1] == (byte)e_type_func.WRITEMULTI)
                SetTimerInterval(timermode.WRITEMULTY);
            else
                SetTimerInterval(timermode.PLAY);

            _port.Send(com);
        }





        public void SendCommandToDevice(string input_com)
        {
            // No address byte is added, so the string must hold the whole frame. With an odd
            // number of digits the last digit is dropped; for example, "03001" gives two bytes,
            // 0x03 and 0x00.
            byte[] com = new byte[input_com.Length / 2];
            int charIndex = 0, k = 0;
            while (charIndex < input_com.Length - 1)
            {
                com[k] = byte.Parse(input_com[charIndex].ToString() + input_com[charIndex + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                charIndex += 2;
                k++;
            }
            highPriorityCom.Add(com);
            ishighPriorityCom = true;
        }

        /// <summary>
        /// Команда с приоритетом.
        /// Добавление команды в очередь запросов. Есло запрос является запросом ModBus, то добавляется 
        ///  номер устройства в начало.       
        /// </summary>
        /// <param name="inputCom">запрос</param>
        public void SendHighPriorityCommandToDevice(byte[] inputCom)
        {
            // Prefixes the frame the same way AddCommand does, but puts it in the priority queue,
            // so it is sent once, ahead of the normal list.
            byte[] com = new byte[inputCom.Length + 1];
            com[0] = Devices.active_addr;
            for(int i = 1; i < com.Length; i++)
            {
                com[i] = inputCom[i - 1];
            }
            highPriorityCom.Add(com);
            ishighPriorityCom = true;
        } 

        /// <summary>
        /// Команда с приоритетом.
        /// Добавление команды в очередь запросов. 
        /// </summary>
        /// <param name="com">запрос</param>
        public void TransparentSendCommand(byte[] com)
        {
            // The frame is queued exactly as given, with no address added.
            highPriorityCom.Add(com);
            ishighPriorityCom = true;
        }


        private void SetTimerInterval(timermode mode, int regsNum = -1)
        {
            // Singleton_COMport ignores read timeouts outside 11–4999 ms. So a spectrum read of
            // 8000 registers, which asks for 5600 ms, keeps the previous timeout.
            if(isTimeOutChange)
            switch (mode)
            {
                // SendCommand selects only READSPECTR, WRITEMULTY or PLAY.
                case timermode.WRITESINGLE:
                    _port.timeOutRead = IntervalOfSleep;
                    break;
                case timermode.READSPECTR:
                    if (regsNum > 0)
                    {
                        // The timeout scales at 0.7 ms per register; for example, 1000 registers
                        // give 700 ms.
                        _port.timeOutRead = (int)Math.Round(regsNum * 0.7);
                    }
                    else
                    {
                        // A register count of zero or less falls back to six times the base
                        // interval, which is 1800 ms by default.
                        _port.timeOutRead = IntervalOfSleep * 6;
                    }
                    // Short ticks mean that, with no reply, the next frame leaves after about 80 ×
                    // 50 ms = 4 s.
                    timerTimeoutForSend.Interval = ALLOWABLLE_TIMEOUT_SPECTR;
                    break;
                case timermode.PLAY:
                    _port.timeOutRead = IntervalOfSleep;
                    timerTimeoutForSend.Interval = IntervalOfSleep;
                    break;
                case timermode.WRITEMULTY:
                    _port.timeOutRead = IntervalOfSleep;
                    timerTimeoutForSend.Interval = IntervalOfSleep * 5;
                    // Starts the counter two short of the limit. With no reply, two ticks are
                    // counted and the third sends, about 4.5 s at the default 1500 ms interval. A
                    // reply resets the counter through SendNext.
                    attemptToSend = MAXATTEMPTTOSEND - 2;
                    break;
                default:
                    break;
            }
        }

        public void Dispose()
        {
            // Detaches the receiver from the port and frees the timer. SendNext stays subscribed
            // to the port unless Enabled was set to false first.
            Port.RemoveHandler();
            timerTimeoutForSend.Dispose();
        }


        public void SetReceiver(receiver h)
        {
            Port.SetHandler(h);
        }

        /// <summary>
        /// These pass straight through to the port's events, so handlers stay attached to the
        /// shared port until they are removed.
        /// </summary>
        public void AddOnSendHandler(SendEvent handler)
        {
            Port.OnSendCommandEvent += handler;
        }
        public void DeleteOnSendHandler(SendEvent handler)
        {
            Port.OnSendCommandEvent -= handler;
        }
        public void AddOnReceiveHandler(SendEvent handler)
        {
            Port.OnReceiveEvent += handler;
        }
        public void DeleteOnReceiveHandler(SendEvent handler)
        {
            Port.OnReceiveEvent -= handler;
        }
    }
}
