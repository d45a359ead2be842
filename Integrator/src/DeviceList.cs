/*
 * Defines the argument types for device events, the log singleton and the list of found devices.
 * Singleton_Logs keeps two short in-memory histories, events and alarms, and passes new lines to
 * subscribers of newEvent or newAlarmEvent. Analyse turns each received frame into such entries.
 * DeviceList stores device objects and announces each addition through ev_DeviceFounded. The
 * announcement carries the device's address, class name and optional image, plus the file name for
 * simulated devices.
 */
using Integrator.lowLevel;
using System;
using System.Collections;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Integrator
{
    public class WrongCommandToDeviceArgs
    {
        public String caption;
        public byte errorCode;
    }
    public class NewEventArgs
    {
        public String info;
    }
    public class EventsDeviceFounded
    {
        public Devices point;
        public String path = "";
        public BitmapImage image;
        public string version;
        public Byte address;
        public string versId;
    }
    public class EventsConversation : EventArgs
    {
        public int ind;
        public Byte[] data;
    }
    class Singleton_Logs : IDisposable
    {
        public event NewEvent newAlarmEvent;
        public event NewEvent newEvent;
        /// <summary>
        /// When a list reaches 20 entries its oldest 10 are dropped before the next add, so once
        /// full each list holds between 11 and 20 entries.
        /// </summary>
        private const int MAXCAPACITY = 20;
        private ArrayList alarm = new ArrayList(MAXCAPACITY);
        private ArrayList _events = new ArrayList(MAXCAPACITY);
        /// <summary>
        /// When this is false, AddEvent discards everything, while alarms are still recorded.
        /// </summary>
        public bool isAllEventsWrite = true;

        private Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
        private static Singleton_Logs log;
        private string pathToTxt;
        private System.IO.StreamWriter file;
        private Singleton_Logs() { }
        public static Singleton_Logs GetInstance()
        {
            if (log == null) log = new Singleton_Logs();
            return log;
        }

        public void Analyse(Object source, EventsConversation e)
        {

            // The frame is logged as dash-separated hex, for example 01-03-02, with null data
            // logged as nothing; the second byte then selects a follow-up entry.
            Byte[] data = e.data;
            String time = string.Format("{0:HH:mm:ss}", DateTime.Now.ToLongTimeString());
            String rec = texts.GetText("Received");
            AddEvent(time + rec + BitConverter.ToString(data ?? new Byte[0]));
            // A null frame, or one of 2 bytes or fewer, is reported as an EmptyAnswer alarm.
            if (e.data != null && e.data.Length > 2)
            {
                if (data[1] == (byte)e_type_func.WRONGQUERY)
                {
                    String error = texts.GetText("WrongCommandForDev");
                    AddEvent(error);
                    return;
                }
                if (data[1] == (byte)e_type_func.DIOGNISE)
                {
                    return;
                }
                // Code 67 adds the PasswdEntered line and, having no return, continues to the
                // TESTING check.
                if (data[1] == 67)
                {
                    String paswdEnter = texts.GetText("PasswdEntered");
                    AddEvent(time + paswdEnter);
                }
                if (data[1] == (byte)e_type_func.TESTING)
                {
                    String diagDone = texts.GetText("DiognosticHaveDone"); //"Выполнена диагностика
                    AddEvent(time + diagDone);
                    return;
                }

            }
            else
            {
                String emptyPacketReceived = texts.GetText("EmptyAnswer");
                AddAlarmEvent(emptyPacketReceived);
            }
        }
        public void AddEvent(String _event)
        {
            if (isAllEventsWrite)
            {
                String _line = string.Format("{0:HH:mm:ss}", DateTime.Now.ToLongTimeString()) + " " + _event;
                if (_events.Count >= MAXCAPACITY) _events.RemoveRange(0, 10);
                _events.Add(_event);
                if (newEvent != null)
                {
                    NewEventArgs args = new NewEventArgs();
                    args.info = _line;
                    newEvent(this, args);
                }
                writeToFile(_line);
            }
        }

        private void writeToFile(string _line)
        {
        }

        public void AddAlarmEvent(String _alarm)
        {
            // Alarm lines get a time prefix and a trailing newline before they are stored and sent
            // to subscribers.
            String _line = string.Format("{0:HH:mm:ss}", DateTime.Now.ToLongTimeString()) + " " + _alarm + "\n";
            if (alarm.Count >= MAXCAPACITY) alarm.RemoveRange(0, 10);
            alarm.Add(_line);
            if (newAlarmEvent != null)
            {
                NewEventArgs args = new NewEventArgs();
                args.info = _line;
                newAlarmEvent(this, args);
            }
            writeToFile(_alarm);
        }
        public void ReceivedErrorFromDevice(Object source, WrongCommandToDeviceArgs e)
        {
            string errorMessage;
            // Error codes outside the listed cases give the UnknownError text, and the caption is
            // prepended with no separator.
            switch ((errorCodes)e.errorCode)
            {
                case errorCodes.BUSY: errorMessage = texts.GetText("DeviceBusy"); break;
                case errorCodes.CANTPROCEEDFUNC: errorMessage = texts.GetText("WrongFuncAtInquire"); break;
                case errorCodes.CANTTOPROCEED: errorMessage = texts.GetText("WrongFunctionCode"); break;
                case errorCodes.FATALERROR: errorMessage = texts.GetText("FatalErrorDevice"); break;
                case errorCodes.MUCHTIME: errorMessage = texts.GetText("MuchTimeDevice"); break;
                case errorCodes.PARITYERROR: errorMessage = texts.GetText("ParityError"); break;
                case errorCodes.TOOMUCH: errorMessage = texts.GetText("TooMuchDevice"); break;
                case errorCodes.WRONGADDRESS: errorMessage = texts.GetText("WrongAddress"); break;
                default: errorMessage = texts.GetText("UnknownError"); break;
            }
            AddAlarmEvent(e.caption + errorMessage);
        }

        public void Dispose()
        {
        }
    }

    class DeviceList : ArrayList
    {
        public static int activeDevice = new int();
        public event DeviceFounded ev_DeviceFounded;
        /// <summary>
        /// Returns the first device with the given address, or null. Every element must be a
        /// Devices, or the foreach cast throws.
        /// </summary>
        public Devices SearchByAddr(Byte address)
        {
            foreach (Devices dev in this)
            {
                if (dev.address == address) return dev;
            }
            return null;
        }

        /// <summary>
        /// Hides ArrayList.Add, so the event fires only when the call is made through a DeviceList
        /// reference. A handler must be attached to ev_DeviceFounded first, and value must be a
        /// Devices.
        /// </summary>
        public new void Add(Object value, BitmapImage image=null, string versId =null)
        {
            base.Add(value);
            EventsDeviceFounded args = new EventsDeviceFounded();
            args.image = image;
            // Because the test checks the exact type, subclasses of SimulatedDevice keep the
            // default empty path.
            if(value.GetType()== typeof(SimulatedDevice))
            {
                args.path = (value as SimulatedDevice).fileName;
            }
            args.version = (value as Devices).className;
            args.address = (value as Devices).address;
            args.point = value as Devices;
            args.versId = versId;
            ev_DeviceFounded(this, args);
        }

        /// <summary>
        /// Collects the items whose runtime type is exactly SimulatedDevice, in list order; when
        /// there are none the result is an empty array.
        /// </summary>
        public SimulatedDevice[] getSimDevices()
        {
            ArrayList simdevs = new ArrayList();
            foreach (var item in this)
            {
                if (item.GetType()== typeof(SimulatedDevice)) simdevs.Add(item);
            }
            return (SimulatedDevice[])simdevs.ToArray(typeof(SimulatedDevice));
        }
    }
}
