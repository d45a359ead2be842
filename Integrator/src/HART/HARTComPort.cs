/*
 * Serial port for HART frames, with a single receiver callback. On DataReceived it waits
 * timeOutRead milliseconds, reads up to 200 bytes, and trims them to start at the first 0xFF. It
 * logs the result and passes it to the handler and then to OnReceiveEvent. An exception during
 * reception makes it resend the last frame. Once the limit is passed, the handler gets null.
 * Setting closes an open port and does not reopen it, so Open must follow.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Integrator.Interface;
using Integrator.lowLevel;

namespace Integrator.HART
{
    public class HARTComPort : SerialPort, ICOMport
    {
        public event SendEvent OnSendCommandEvent;
        public event SendEvent OnReceiveEvent;
        private receiver handler;
        /// <summary>
        /// The frame that is resent after a read exception.
        /// </summary>
        private byte[] lastSentCmd;
        private const int MAX_RESEND_COUNT = 2;
        /// <summary>
        /// Reset after a successful read and after giving up, so each new exchange gets the full
        /// number of retries.
        /// </summary>
        private int resendCount;
        public int timeOutRead
        {
            get { return _timeOutRead; }
            set { _timeOutRead = value; }
        }
        private int _timeOutRead = 800;

        public HARTComPort()
        {
            this.DataReceived += DataReceiveHandler;
            // DataReceived fires once at least 10 bytes are buffered.
            this.ReceivedBytesThreshold = 10;
        }
        public void RemoveHandler()
        {
            handler = null;
        }
        /// <summary>
        /// When the port is closed it returns without raising the event, so lastSentCmd keeps the
        /// previous frame. Otherwise the event runs before the write.
        /// </summary>
        public void Send(byte[] com)
        {
            if (!IsOpen)
                return;
            if (OnSendCommandEvent != null)
            {
                var arg = new EventsConversation()
                {
                    data = com
                };
                OnSendCommandEvent.Invoke(this, arg);
            }
            this.Write(com, 0, com.Length);
            lastSentCmd = com;
            Singleton_Logs.GetInstance().AddEvent(DateTime.Now+" Отправлено: " + BitConverter.ToString(com));
        }



        void DataReceiveHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The wait lets the rest of the frame arrive, so that a single Read returns all of
                // it. It also blocks the receive thread for that time.
                Thread.Sleep(_timeOutRead);
                byte[] bytes = new byte[200];
                if (IsOpen)
                {
                    int countBytes = this.Read(bytes, 0, 200);
                    // Reads shorter than 7 bytes are dropped and their bytes are lost.
                    if (countBytes < 7)
                        return;

                    int startHartIndex = Array.IndexOf(bytes, (byte)0xFF);
                    // For example, if 25 bytes are read and the first 0xFF is at index 2, the
                    // copied frame holds bytes 2 to 24, which is 23 bytes.
                    byte[] realHartCmd = new byte[countBytes - startHartIndex];

                    Array.Copy(bytes, startHartIndex, realHartCmd, 0, countBytes - startHartIndex);
                    Singleton_Logs.GetInstance().AddEvent(DateTime.Now + " Получено: " + BitConverter.ToString(realHartCmd));
                    if (handler != null)
                        handler(realHartCmd);

                    resendCount = 0;
                    if (OnReceiveEvent != null)
                    {
                        var arg = new EventsConversation()
                        {
                            data = realHartCmd
                        };
                        OnReceiveEvent.Invoke(this, arg);
                    }
                        

                }

            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                //ошибка при чтении в порт
                if (resendCount <= MAX_RESEND_COUNT)
                {
                    this.Send(lastSentCmd);
                    resendCount++;
                    return;
                }
                resendCount = 0;
                if (handler != null)
                    handler(null);
            }

        }

        public void SetHandler(receiver h)
        {
            // A null argument is ignored. RemoveHandler is the only way to clear the handler.
            if (h != null) handler = h;
        }

        /// <summary>
        /// SerialPort does not allow PortName to change while the port is open, so the port is
        /// closed first.
        /// </summary>
        public void Setting(string name="",int baudrate=0, StopBits stopBits = StopBits.One, Parity parity = Parity.None)
        {
            if (this.IsOpen)
                this.Close();
            this.PortName = name;
            this.BaudRate = baudrate;
            this.StopBits = stopBits;
            this.Parity = parity;

        }

        private void InitializeComponent()
        {
            
        }
        bool ICOMport.IsOpen => IsOpen;

        void ICOMport.Open()
        {
            Open();
        }

        void ICOMport.Close()
        {
            Close();
        }
    }
}
