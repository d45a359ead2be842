/*
 * Provides a HART tab with a port selector and a connect button, and runs the search for a device
 * on the chosen serial port. Clicking connect sets up the port through setPort and the isEnable
 * setter, makes connectedHandler the parcel's receiver, and queues one identification request for
 * each short address from 128 to 191. The first reply that has the expected marker bytes is parsed
 * into an address, a revision and identifier bytes. On the tab's dispatcher it then replaces the
 * tab content, builds a HARTImplementation for those values, and routes every later reply to that
 * implementation. getTopPanelContent must run before any reply arrives, because connectedHandler
 * needs _tabItem.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Integrator.HART;
using Integrator.Interface;
using Integrator.lowLevel;
namespace Integrator.Ext
{
    /// <summary>
    /// Tab that scans short addresses 128 to 191 on the chosen port, identifies the first device
    /// that answers and hands the session to a HARTImplementation built for it.
    /// </summary>
    class HartExtension : Integrator.lowLevel.IProtocolExtension, IDisposable
    {
        private bool _isActive = false;
        private TabItem _tabItem;
        /// <summary>
        /// Starts at 128. The scan loop overwrites it up to 191, and the parsed reply replaces it
        /// with the byte that follows the first 0x06.
        /// </summary>
        private byte _shortAddress=128;
        protected IParcel outParcel;
        protected HARTImplementation hartImplementation;
        /// <summary>
        /// Set by comPort_SelectionChanged and null until the user picks an item. setPort ignores a
        /// name that is not among the ports present now.
        /// </summary>
        private string portName;
        private bool _isEnable;
        /// <summary>
        /// Only stored here; connectBut_Click clears it when it tears down a session.
        /// </summary>
        public bool isActive 
        {
            get {
                return _isActive;
                   }
            set {

                _isActive = value;

  
                }
        }

        /// <summary>
        /// Acts only on changes. A false-to-true change configures the port and sets a 50 sleep
        /// interval, and turning it off stops playback if an implementation exists. The parcel's
        /// Enabled flag follows the value in both cases. If anything throws, the message is logged
        /// and _isEnable keeps its old value.
        /// </summary>
        public bool isEnable
        {
            get
            {
                return _isEnable;
            }
            set
            {
                try
                {
                    if (value && !_isEnable)
                    {
                        // The baud rate passed here has no effect, because setPort always uses
                        // 1200.
                        setPort(portName, 1200);
                        outParcel.IntervalOfSleep = 50;
                    }
                    else if (!value && hartImplementation != null)
                    {
                        hartImplementation.stopPlay();
                    }
                    outParcel.Enabled = value;
                    _isEnable = value;
                }
                catch (Exception ex)
                {
                    Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                }
            }
        }
        /// <summary>
        /// Disposes only the parcel. The HARTImplementation is disposed in connectBut_Click
        /// instead.
        /// </summary>
        public void Dispose()
        {
            if (outParcel != null)
                outParcel.Dispose();
        }




        public HartExtension(MainWindow window, IParcel in_parcel)
        {
            // The window is stored on the HARTImplementation type, so the most recently
            // constructed extension decides the window that every instance uses.
            HARTImplementation.Wnd = window;
            outParcel = in_parcel;
        }
        /// <summary>
        /// Builds a 4×4 grid of equal star-width columns and 35-pixel rows, with the port list in
        /// row 1 and the button in row 2, both in column 0. It is called again for each new
        /// session, so the implementation always receives a fresh grid.
        /// </summary>
        protected Grid CreateTabContent()
        {
 
            Grid gr = new Grid();
            ColumnDefinition columnDefinition = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            gr.ColumnDefinitions.Add(columnDefinition);
            columnDefinition = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            gr.ColumnDefinitions.Add(columnDefinition);
            columnDefinition = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            gr.ColumnDefinitions.Add(columnDefinition);
            columnDefinition = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            gr.ColumnDefinitions.Add(columnDefinition);
            for (int i = 0; i < 4; i++)
            {
                RowDefinition rowDefinition = new RowDefinition { Height = new GridLength(35, GridUnitType.Pixel) };
                gr.RowDefinitions.Add(rowDefinition);
            }
            // The list is a snapshot taken when the grid is built. A port plugged in later appears
            // only after the content is rebuilt.
            string[] portNames = SerialPort.GetPortNames();
            ComboBox comBox = new ComboBox();
            // A placeholder item comes first and is selected. Its text is not a port name, so the
            // button starts disabled.
            ComboBoxItem item = new ComboBoxItem();
            var textHandler = Singleton_TextHandler.GetInstance();
            item.Content = textHandler.GetText("SerialPort");
            comBox.Items.Add(item);
            comBox.SelectedItem = item;
            foreach (var comName in portNames)
            {
                ComboBoxItem comItem = new ComboBoxItem();
                comItem.Content = comName;
                comBox.Items.Add(comItem);
            }
            comBox.SelectionChanged += comPort_SelectionChanged;
            Button connectBut = new Button
            {
                Name = "connectBtn",
                Content = textHandler.GetText("Connect"),
                IsEnabled = false
            };
            connectBut.Click += connectBut_Click;
           
            // A second handler on the same event. It enables the button only when the selected
            // text matches a port that exists at the moment of the change.
            comBox.SelectionChanged += ((o, e) => {
                var selectedElement = (ComboBoxItem) e.AddedItems[0];
                string portName = selectedElement.Content.ToString();
                foreach (var port in SerialPort.GetPortNames())
                {
                    if (portName == port)
                    {
                        connectBut.IsEnabled = true;
                        return;
                    }
                    connectBut.IsEnabled = false;
                }
                    
            });
            Grid.SetColumn(comBox, 0);
            Grid.SetRow(comBox, 1);
            gr.Children.Add(comBox);
            Grid.SetRow(connectBut, 2);
            Grid.SetColumn(connectBut, 0);
            gr.Children.Add(connectBut);
          
            return gr;

        }
        /// <summary>
        /// Keeps the TabItem so that connectedHandler can swap its content and use its Dispatcher
        /// later.
        /// </summary>
        public TabItem getTopPanelContent()
        {
            var content = CreateTabContent();
            TabItem item = new TabItem { Header = getName(), Content = content };
            _tabItem = item;
            return item;
        }
        /// <summary>
        /// When a session is already running, it is torn down first. The setter stops playback, the
        /// implementation is disposed and both queues are emptied. Then isEnable goes from false to
        /// true again, which re-runs setPort before the new scan starts.
        /// </summary>
        void connectBut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (isEnable)
            {
                isEnable = false;
                hartImplementation?.Dispose();
                isActive = false;
                outParcel.ClearCommandsQueue();
                outParcel.ClearHighPriorityQueue();
            }
            isEnable = true;
            // The receiver is installed before the find commands are queued, so the earliest reply
            // reaches connectedHandler.
            outParcel.SetReceiver(connectedHandler);
            sendFindCommands();
        }

        /// <summary>
        /// Queues 64 commands, one for each address from 128 to 191. The byte loop ends when i
        /// reaches 192, so it does not wrap.
        /// </summary>
        private void sendFindCommands()
        {
            // Queues one READ_UNIQUE_ID per address from 128 to 191.
            for (var i = (byte)128; i <= 191; i++)
            {
                
                _shortAddress = i;
                byte[] cmd = HARTImplementation.generateCommand(e_hartCmd.READ_UNIQUE_ID, new byte[] { _shortAddress }, null);
                outParcel.TransparentSendCommand(cmd);

            }
        }

        /// <summary>
        /// Ignores null, which the port sends after its resends run out, and ignores replies
        /// without the marker bytes. In either case the scan goes on with the queued requests.
        /// </summary>
        private void connectedHandler(byte[] data)
        {

            if (data == null)
                return;
            int addressIndex = Array.IndexOf(data, (byte) 0x6) + 1;
            int startIndex = Array.IndexOf(data, (byte)0xFE);
            // For example, with 0xFE at index 3 the largest index read is 14, so the reply needs
            // at least 15 bytes. A reply with no 0x06 gives addressIndex 0 and is rejected.
            if (addressIndex <= 0 || addressIndex >= data.Length || startIndex < 0 || startIndex + 11 >= data.Length)
                return;
            // Empties the high-priority queue and disables the parcel before handing over, so no
            // further scan traffic interferes while the UI work is pending.
            outParcel.ClearHighPriorityQueue();
            outParcel.Enabled =false;
          _shortAddress = data[addressIndex];
            int hartRevision = data[startIndex + 4];
            // Clears bit 6 of the byte after 0xFE. For example, 0xC5 & 0xBF gives 0x85.
            var manId = (byte)(data[startIndex + 1] & 0xBF);
            var addressList = new List<byte>();
            addressList.Add(manId);
            addressList.Add(data[startIndex + 2]);
            // The identifier is five bytes in this order: the masked byte, the byte at
            // startIndex+2, and the bytes at startIndex+9 to startIndex+11.
            addressList.AddRange(new[] { data[startIndex + 9], data[startIndex + 10], data[startIndex + 11] });
            // Controls must be created on the tab's dispatcher thread, so the hand-over is queued
            // there asynchronously and this handler returns before it runs.
            _tabItem.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _tabItem.Content = CreateTabContent();
                hartImplementation = HARTImplementation.CreateInstance(addressList.ToArray(), hartRevision, outParcel, _tabItem.Content as Grid);
                // The identifying reply is parsed before the receiver switch, so its data also
                // reaches the new implementation.
                hartImplementation.parseIt(data);
                outParcel.ClearHighPriorityQueue();
                outParcel.SetReceiver(hartImplementation.parseIt);
                hartImplementation.startPlay();
            }));
            
        }
        /// <summary>
        /// Stores whatever text is selected, including the placeholder. setPort filters out names
        /// that are not real ports.
        /// </summary>
        private void comPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            portName = (((sender as ComboBox).SelectedItem) as ComboBoxItem).Content.ToString();
        }
        public string getName()
        {
            return Singleton_TextHandler.GetInstance().GetText("HartExtension");
        }

        /// <summary>
        /// Reuses the parcel's existing port, or creates a HARTComPort if there is none. It always
        /// applies 1200 baud, one stop bit and odd parity, whatever baudrate is passed. For an
        /// unknown name, the port is still assigned, with its previous settings or its defaults.
        /// </summary>
        public void setPort(string comPort, int baudrate = 1200)
        {
            ICOMport port = outParcel.Port ?? new HARTComPort();

            if (SerialPort.GetPortNames().Contains(comPort))
            {
                port.Setting(comPort, 1200, StopBits.One, Parity.Odd);
            }
            outParcel.Port = port;
        }
    }
}
