/*
 * Shows a live log of serial port traffic and logger events. The constructor subscribes to the
 * shared port's send and receive events. Each handler moves to the UI thread, recolours the Send
 * and Receive indicators and appends a timestamped hex dump. Start and Stop attach and detach the
 * logger's newEvent handler. Typed commands go out through a Parcel created on first use, with
 * CRC16 appending off. Closing the window turns CRC16 back on and unsubscribes from the port.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Threading;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Окно лога
    /// </summary>
    public partial class Log : Window
    {
        /// <summary>
        /// stopped and playing read and write the same _stopped flag, one as the inverse of the
        /// other.
        /// </summary>
        public bool stopped
        {
            get { return this._stopped; }
            set { this._stopped = value; }
        }
        public bool playing
        {
            get { return !this._stopped; }
            set { this._stopped = !value; }
        }

        private bool _stopped;
        /// <summary>
        /// The port is a shared singleton, so handlers attached to it outlive this window unless
        /// they are removed.
        /// </summary>
        lowLevel.Singleton_COMport port = lowLevel.Singleton_COMport.GetInstance();
         /// <summary>
        /// Ссылка на класс логера
        /// </summary>
        Singleton_Logs log = Singleton_Logs.GetInstance();
        /// <summary>
        /// Created on the first Enter click and reused for later sends.
        /// </summary>
        lowLevel.Parcel parcel;
        /// <summary>
        /// Конструктор класса
        /// </summary>
        public Log()
        {
            InitializeComponent();
            // Window_Closing removes these handlers; otherwise the shared port would keep calling
            // into a closed window.
            port.OnSendCommandEvent += port_OnSendCommandEvent;
            port.OnReceiveEvent += port_OnReceiveEvent;
        }
        /// <summary>
        /// Установка параметров порта
        /// </summary>
        /// <param name="portName">Номер порта</param>
        /// <param name="baudRate">Скорость</param>
        public void setPortSettings(string portName, string baudRate, System.IO.Ports.StopBits stopBits = System.IO.Ports.StopBits.One, System.IO.Ports.Parity parity = System.IO.Ports.Parity.None)
        {
            // The port is configured only when the name contains "COM".
            if (portName.IndexOf("COM") >= 0)
                port.Setting(portName, int.Parse(baudRate), stopBits, parity);
        }

        
        /// <summary>
        /// Обработчик события "на отправлено"
        /// </summary>
        private void port_OnSendCommandEvent(object source, EventsConversation e)
        {
            // Port events may arrive off the UI thread, so the update is queued on the window's
            // dispatcher. For data {0x01, 0xA3}, BitConverter.ToString writes "01-A3".
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                   new Action(() =>
            {
                   // On a send, Receive goes grey and Send goes green.
                   this.Receive.Fill = new SolidColorBrush(Color.FromRgb(185, 185, 185));
                   this.Send.Fill = new SolidColorBrush(Color.FromRgb(72, 221, 48));
                   string say = " Отправлено: ";
                   this.v_Log.AppendText(DateTime.Now.ToLocalTime() + say + BitConverter.ToString(e.data) + "\n");
                
            }));
        }

        /// <summary>
        /// Обработчик события "на получено"
        /// </summary>
        private void port_OnReceiveEvent(object source, EventsConversation e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                   new Action(() =>
            {
                this.Send.Fill = new SolidColorBrush(Color.FromRgb(185, 185, 185)); 
                // On a receive, Send goes grey and Receive goes red.
                this.Receive.Fill = new SolidColorBrush(Color.FromRgb(255,0, 0));        
                string say = " Получено: "; 
                this.v_Log.AppendText(DateTime.Now.ToLocalTime() +  say + BitConverter.ToString(e.data) + "\n");       

            }));



        }


        /// <summary>
        /// Записывает событие в "Журнал событий" и лог
        /// </summary>
        public void newEvent(object source, NewEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                   new Action(() =>
            {
                this.v_Log.AppendText(e.info + "\n");
            }));
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes every block, so all earlier entries are gone.
            this.v_Log.Document.Blocks.Clear();
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            this.playing = false;
            // Each -= removes one attached copy of the handler, and each += in Start adds one.
            log.newEvent -= newEvent;
        }
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            this.playing = true;
            log.newEvent += newEvent; ;
        }
        /// <summary>
        /// Обработчик кнопки Enter
        /// </summary>
        private void but_send_Click(object sender, RoutedEventArgs e)
        {
            if (parcel == null)
            {
                this.parcel = new lowLevel.Parcel(port);
                this.parcel.IntervalOfSleep = 100;
            }
            // CRC16 is switched off so the bytes go out exactly as typed. Spaces are stripped, so
            // "01 03 00" becomes "010300".
            this.port.IsAddCRC16 = false;
            string command = this.txt_command.Text.Replace(" ", "");
            this.parcel.SendCommandToDevice(command);
            this.parcel.Enabled = true;
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The CRC, switched off for typed sends, is switched back on.
            this.port.IsAddCRC16 = true;
            port.OnSendCommandEvent -= port_OnSendCommandEvent;
            port.OnReceiveEvent -= port_OnReceiveEvent;
        }


    }
}
