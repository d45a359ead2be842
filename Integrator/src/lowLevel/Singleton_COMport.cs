/*
 * Wraps one shared SerialPort for Modbus-style exchange. Send appends a CRC-16 when IsAddCRC16 is
 * set, which it is by default, and keeps the framed request in buff. When bytes arrive,
 * DataReceiveHandler sleeps for the read timeout and uses buff to check that the whole expected
 * reply is there. It then reads the reply, runs the registered receiver on a separate thread and
 * waits for it, and raises OnReceiveEvent, which Parcel uses to pace its next request. Setting
 * reconfigures the port and opens it by name, and GetAvaiblePorts lists the port names.
 */
using Integrator.Interface;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Integrator.lowLevel
{
    class Singleton_COMport : ICOMport
    {
        /// <summary>
        /// Added to the register data length to give the full expected length of a read reply.
        /// </summary>
        private const int TOOLS_BYTES = 5;
        private const int MIN_LENGHT_ANSWER = 2;
        private receiver _hander = null;
        private SerialPort comport;
        static Singleton_COMport port;
        /// <summary>
        /// The last framed request. isCompleteAnswer reads the function code and register count
        /// from it; while it is null (before the first Send and after Setting), no reply is treated
        /// as complete.
        /// </summary>
        private byte[] buff;
        private byte[] data;
        public bool IsAddCRC16
        {
            get;
            set;
        }
        private Thread thread;
        public receiver handler
        {
            get
            {
                return _hander;
            }
        }

        private int _timeOutForRead = 200;

        public bool IsOpen
        {
            get
            {
                return comport.IsOpen;
            }
        }

        public int timeOutRead
        {
            get
            {
                return _timeOutForRead;
            }
            set
            {
                // Values outside 11–4999 ms are ignored, keeping the previous timeout.
                if (value > 10 && value < 5000)
                {
                    _timeOutForRead = value;
                }
            }
        }

        private Singleton_COMport()
        {
            comport = new SerialPort();
            comport.WriteTimeout = 50;
            comport.ErrorReceived += new SerialErrorReceivedEventHandler(comport_ErrorReceived);
            // DataReceived fires from the first byte; the handler then sleeps to let the rest of
            // the reply arrive.
            comport.ReceivedBytesThreshold = 1;
            comport.DataReceived += DataReceiveHandler;
        }

        public void Dispose()
        {
            this.RemoveHandler();
            comport.Dispose();
        }
        /// <summary>
        /// The instance is created on first use, with CRC appending switched on.
        /// </summary>
        public static Singleton_COMport GetInstance()
        {
            if (port == null)
            {
                port = new Singleton_COMport();
                port.IsAddCRC16 = true;
            }
            return port;
        }

        public void Setting(string name = "", int baudrate = 0, StopBits stopBits = StopBits.One, Parity parity = Parity.None)
        {

            var logs = Singleton_Logs.GetInstance();
            buff = null;

            lock (comport)
            {
                if (comport != null)
                {
                    comport.Close();
                    comport.Dispose();
                }
                // A baud rate of 0 keeps the current one. An empty name opens nothing and ends
                // with the "does not exist" log.
                if (baudrate != 0)
                    comport.BaudRate = baudrate;

                comport.StopBits = stopBits;
                comport.Parity = parity;
                if (name != "")
                {
                    // The name must match one of the system's port names exactly; otherwise the
                    // loop finishes and the "does not exist" message is logged.
                    string[] ports = SerialPort.GetPortNames();

                    foreach (string port in ports)
                        if (port == name)
                        {
                            comport.PortName = name;
                            logs.AddEvent("Выбран порт " + name);
                            try
                            {
                                comport.Open();

                                if (comport.IsOpen == false)
                                {
                                    logs.AddEvent("Порт занят");
                                }
                            }
                            catch
                            {
                                logs.AddEvent("Ошибка открытия порта");
                            }

                            // Returning here skips the final "does not exist" log, whether or not
                            // opening worked.
                            return;
                        }
                }
            }

            logs.AddEvent("Порт не существует");
        }

        public void Open()
        {
            if (!comport.IsOpen)
                comport.Open();
        }
        public void Close()
        {
            comport.Close();
        }

        public event SendEvent OnSendCommandEvent;
        public event SendEvent OnReceiveEvent;

        public void Send(byte[] data)
        {
            var _logs = Singleton_Logs.GetInstance();
            if (comport.IsOpen)
            {
                if (IsAddCRC16)
                {
                    // The CRC covers the whole frame and is appended in BitConverter byte order,
                    // which is low byte first on little-endian machines.
                    buff = new byte[data.Length + 2];
                    var crc = CRC16(data, 0, data.Length);

                    for (int i = 0; i < data.Length; i++)
                        buff[i] = data[i];

                    buff[buff.Length - 2] = crc[0];
                    buff[buff.Length - 1] = crc[1];
                }

                else
                    buff = data;

                if (OnSendCommandEvent != null)
                {
                    EventsConversation eventsConversation = new EventsConversation()
                    {
                        data = data
                    };
                    // For these read functions, listeners get ind = start register ×
                    // bytesBerRegister, the byte offset of the first requested register. All other
                    // functions get 0.
                    if (data[1] == (byte)e_type_func.READHOLD
                        || data[1] == (byte)e_type_func.READINPUT
                        || data[1] == 10
                        || data[1] == (byte)e_type_func.READFLAG)
                    {
                        eventsConversation.ind = ((data[2] << 8 | data[3]) * s_registr.bytesBerRegister);
                    }
                    else
                    {
                        eventsConversation.ind = 0;
                    }
                    OnSendCommandEvent(this.comport, eventsConversation);
                }
                else
                {
                    // With no OnSendCommandEvent subscriber an alarm is logged, but the frame is
                    // still written below.
                    _logs.AddAlarmEvent("Ошибка записи в порт, проверьте открыт ли порт");
                }
                comport.Write(buff, 0, buff.Length);
            }
            else
            {
                _logs.AddAlarmEvent("Ошибка записи в порт, проверьте открыт ли порт");
            }
        }

        private void comport_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            var logs = Singleton_Logs.GetInstance();
            logs.AddAlarmEvent("Ошибка порта: " + e.EventType.ToString());
        }

        public void SetHandler(receiver h)
        {
            _hander = h;
        }

        public void RemoveHandler()
        {
            _hander = null;
        }

        private void DataReceiveHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (comport.IsOpen)
            {
                try
                {
                    // Waits the read timeout first; Parcel adjusts it for each request so longer
                    // replies have time to arrive.
                    System.Threading.Thread.Sleep(_timeOutForRead);

                    byte[] newBuff = new byte[2000];

                    int len = comport.BytesToRead;
                    int normalAttemp = 0;
                    List<byte> stateBuff = new List<byte>();

                    // Polls up to 20 times at 30 ms, about 600 ms, while at most 2 bytes are
                    // waiting and the reply is not complete.
                    while ( len + stateBuff.Count <= MIN_LENGHT_ANSWER && normalAttemp < 20 && this.isCompleteAnswer() == false)
                    {
                        System.Threading.Thread.Sleep(30);
                        normalAttemp++;
                        len = comport.BytesToRead;
                    }

                    // An incomplete reply is not read. Its bytes stay in the driver's buffer for a
                    // later DataReceived event, and OnReceiveEvent is not raised.
                    if (this.isCompleteAnswer() == false)
                        return;

                    
                    // Reads up to 2000 bytes at once into a fresh array kept in data for handle.
                    len = comport.Read(newBuff, 0, 2000);
                    data = new byte[len];
                    Array.Copy(newBuff, 0, data, 0, len);
                    if (_hander != null)
                    {
                        // The receiver runs on its own thread but is joined at once, so this
                        // handler still blocks until it returns. Receiver exceptions are logged
                        // inside handle rather than reaching the catch here.
                        thread = new System.Threading.Thread(new ThreadStart(handle));
                        thread.Start();
                        thread.Join();
                    }

                    if(OnReceiveEvent!= null)
                    {
                        EventsConversation eventsConversation = new EventsConversation()
                        {
                            data = data
                        };
                        // Raised after the receiver has processed the reply, so Parcel's SendNext
                        // schedules the next request only afterwards.
                        OnReceiveEvent(this, eventsConversation);
                    }
                }
                catch (Exception ex)
                {
                    Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                }
            }
            else
            {
                Singleton_Logs _logs = Singleton_Logs.GetInstance();
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                _logs.AddAlarmEvent(textHandler.GetText("portIsBusy"));
            }
        }
        /// <summary>
        /// обработка принятых данных
        /// </summary>
        private void handle()
        {
            var Logs = Singleton_Logs.GetInstance();
            try
            {
                _hander(data);
            }
            catch (Exception ex)
            {
                Logs.AddEvent(ex.Message);
            }
        }


        /// <summary>
        /// Modbus CRC-16: starts at 0xFFFF, XORs each byte in, and does eight right shifts, XORing
        /// 0xA001 whenever a 1 bit falls out. cnt is used as an end index, which equals the count
        /// because Send passes start 0.
        /// </summary>
        private byte[] CRC16(byte[] buf, int start, int cnt)
        {
            int i, j;
            ushort chsum = 0xffff;
            for (i = start; i < cnt; i++)
            {
                chsum = (ushort)(chsum ^ buf[i]);
                for (j = 1; j <= 8; j++)
                {
                    ushort lowBit = (ushort)(chsum & 1);
                    chsum = (ushort)(chsum >> 1);
                    if (lowBit > 0)
                        chsum = (ushort)(chsum ^ 0xA001);
                }
            }
            return BitConverter.GetBytes(chsum);
        }

        public string[] GetAvaiblePorts(bool allPorts = false)
        {
            // By default each port is opened and closed as a test, so only ports that can be
            // opened now are returned. A port already held open, including by this class, fails
            // and is left out. The stack returns names in reverse order of enumeration.
            if (!allPorts)
            {
                string[] portNames = SerialPort.GetPortNames();
                Stack<string> properPorts = new Stack<string>();
                foreach (var item in portNames)
                {
                    SerialPort check = new SerialPort(item);
                    try
                    {
                        check.Open();
                        if (check.IsOpen)
                        {
                            properPorts.Push(item);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                    finally
                    {
                        check.Close();
                        check.Dispose();
                    }
                }
                return properPorts.ToArray();
            }
            else
            {
                return SerialPort.GetPortNames();
            }
        }

        private bool isCompleteAnswer()
        {
            bool isComplete = false;
            if (buff == null)
                return false;
            // For holding and input reads, the expected length is register count ×
            // bytesBerRegister + TOOLS_BYTES. For example, 10 registers at 2 bytes each need 25
            // bytes. Any other function counts as complete at once.
            if (buff[1] == (byte)e_type_func.READINPUT | buff[1] == (byte)e_type_func.READHOLD)
            {
                int lenght = (buff[4] << 8 | buff[5]) * s_registr.bytesBerRegister + TOOLS_BYTES;
                if (comport.IsOpen == false)
                {
                    isComplete = false;
                }
                if (lenght <= comport.BytesToRead)
                {
                    isComplete = true;
                }
            }
            else
            {
                return true;
            }

            return isComplete;
        }
    }
}
