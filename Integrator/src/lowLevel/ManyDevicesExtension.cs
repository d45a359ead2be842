/*
 * Polls several devices on one serial port from a single tab, one device at a time.
 * getTopPanelContent builds the port, baud and start controls. The first start click loads an XML
 * list of devices, makes a Card for each, shows one address box per device and rewires the button
 * to StartTransfer. StartTransfer configures the port, assigns each typed address, draws each
 * card's parameters into the main window and lets only the enumerator's current card play. Each
 * update from that card stops it, queues a refresh of its controls and re-enables the no-response
 * timer. Each tick of that timer calls NextCard, which moves round-robin to the next device and
 * switches the shared Devices.active_addr.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.IO.Ports;
using System.Windows.Media;
using Integrator.Interface;
using Integrator.lowLevel;
using System.Xml;
using Microsoft.Win32;



namespace Integrator.lowLevel
{
    internal class ManyDevicesExtension : IProtocolExtension
    {
        #region Attribute

        /// <summary>
        /// Main window whose grid_Content receives the device captions and parameter rows.
        /// </summary>
        private readonly MainWindow _wnd;
        /// <summary>
        /// Filled by RenderXmlConfig; the order in which its keys are enumerated is the polling
        /// order.
        /// </summary>
        private Dictionary<Devices, Card> devices;
        /// <summary>
        /// Stored as an interface, so the dictionary's struct enumerator is boxed once and MoveNext
        /// advances the same instance across NextCard calls; its Current is the one device being
        /// polled.
        /// </summary>
        private IEnumerator<Devices> enumerator;
        private Dictionary<Devices, TextBox> mapAddressDevices;
        private Timer timerDeviceNotRespond;
        /// <summary>
        /// Interval in ms of timerDeviceNotRespond, which sets how often polling moves on to the
        /// next device.
        /// </summary>
        private int timeOutBetweenDevices = 5000;

        /// <summary>
        /// Counts the devices that received a valid address; its parity picks the left or right
        /// column in CreateVisualElements.
        /// </summary>
        private int currentIndexOfProccessCard;

        /*********************Визуальные компоненты дополнения*/
        private TabItem _tabItem;
        private Grid _tabGrid;
        #endregion
        private bool _isActive = false;

        #region Construct
        public ManyDevicesExtension(MainWindow wnd, IParcel parcel)
        {
            _wnd = wnd;
        }
        #endregion

        #region Extension methods

        public bool isActive
        {
           set
           {
               // Acts only on a real change. Turning off expects devices to be loaded: it closes
               // and disposes the shared port, then detaches and stops every card. Turning on
               // reruns StartTransfer with a null sender, so no button is disabled.
               if(_isActive != value)
               {
                   if (!value)
                   {
                       // The no-response timer of this transfer is let go, so it no longer moves
                       // polling on; the next StartTransfer makes a new one.
                       if (timerDeviceNotRespond != null) timerDeviceNotRespond.Dispose();
                       Singleton_COMport.GetInstance().Close();
                       Singleton_COMport.GetInstance().Dispose();
                       foreach (var device_card in devices)
                       {
                           device_card.Value.DeleteHandlerUpdate(UpdateCardContent);
                           device_card.Value.stopPlay();
                       }

                   }else{
                       StartTransfer(null, new System.Windows.RoutedEventArgs());
                   }
                   _isActive = value;
                    //делаем элементы управления вкладки доступными\недоступными для пользователя
                   _tabGrid.IsEnabled = value;
               }
           }
            get
            {
                return _isActive;
            }
        }

        public bool isEnable { get; set; }

        /// <summary>
        /// Configures the shared port with one stop bit and no parity.
        /// </summary>
        public void setPort(string portName, int baudrate)
        {
            Singleton_COMport.GetInstance().Setting(portName, baudrate, StopBits.One, Parity.None);
        }

        public TabItem getTopPanelContent()
        {
         // Five equal columns and five rows: column 0 holds the port, baud and start controls, and
         // StartBut_Click places the address boxes in the rest.
         var grid = new Grid();
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         grid.RowDefinitions.Add(new RowDefinition());
         grid.RowDefinitions.Add(new RowDefinition());
         grid.RowDefinitions.Add(new RowDefinition());
         grid.RowDefinitions.Add(new RowDefinition());
         grid.RowDefinitions.Add(new RowDefinition());

         // Its Name is what StartTransfer looks up later; the Text only shows a prompt until an
         // item is chosen.
         var comboBox = new ComboBox { IsEditable = true, IsReadOnly = true, 
             Text = Singleton_TextHandler.GetInstance().GetText("SerialPort"),Name = "comPort" };

         foreach (var port in Singleton_COMport.GetInstance().GetAvaiblePorts(false))
         {
             comboBox.Items.Add(new ComboBoxItem { Content = port });
         }

         Grid.SetColumn(comboBox, 0);
         Grid.SetRow(comboBox, 0);
         grid.Children.Add(comboBox);

         var baudRateComboBox = new ComboBox {IsEditable = true, IsReadOnly = true,  
             Name = "bd", Text = Singleton_TextHandler.GetInstance().GetText("BaudRate") };
         // The items hold ints, which StartTransfer unboxes as int.
         baudRateComboBox.Items.Add(new ComboBoxItem { Content = 4800 });
         baudRateComboBox.Items.Add(new ComboBoxItem { Content = 9600 });
         baudRateComboBox.Items.Add(new ComboBoxItem { Content = 19200 });
         baudRateComboBox.Items.Add(new ComboBoxItem { Content = 38400 });
         baudRateComboBox.Items.Add(new ComboBoxItem { Content = 115200 });
         Grid.SetColumn(baudRateComboBox, 0);
         Grid.SetRow(baudRateComboBox, 1);
         grid.Children.Add(baudRateComboBox);

         var startBut = new Button {Content = Singleton_TextHandler.GetInstance().GetText("start")};
         // The first click loads the configuration, and StartBut_Click then swaps this handler for
         // StartTransfer.
         startBut.Click += StartBut_Click;
         Grid.SetColumn(startBut, 0);
         Grid.SetRow(startBut, 2);
         grid.Children.Add(startBut);

            //------Создание вкладки инициализации устройств

         _tabItem = new TabItem { Header = getName(), Content = grid };
         // Kept for findViewElementByName and isActive, which rely on this method having run
         // first.
         _tabGrid = grid;

         return _tabItem;
        }
        #endregion
        private void StartBut_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.FileName = "Document";
            dialog.DefaultExt = ".xml";
            dialog.Filter = "XML documents (.xml)|*.xml";
            bool? dialogResult = dialog.ShowDialog();
            // A cancelled dialog does nothing, and the button keeps this handler.
            if(dialogResult == true)
            {
                RenderXmlConfig(dialog.FileName);
                var currentDeviceIterator = devices.Keys.GetEnumerator();
                Grid grid = (Grid)_tabItem.Content;
                int row = 0;
                int column = 1;
                // Address boxes are keyed by the same Devices objects as devices, so StartTransfer
                // can read each device's text.
                mapAddressDevices = new Dictionary<Devices, TextBox>();
                while (currentDeviceIterator.MoveNext())
                {
                    var sp = new StackPanel() { Orientation = Orientation.Horizontal };

                    var textBlockAddr = new TextBlock { Text = Singleton_TextHandler.GetInstance().GetText("Address") 
                        + devices[currentDeviceIterator.Current].version,
                        Foreground = Brushes.Black, Margin = new Thickness(2) };
                    var textBox = new TextBox { Width = 100 };
                    sp.Children.Add(textBlockAddr);
                    sp.Children.Add(textBox);
                    Grid.SetColumn(sp, column);
                    Grid.SetRow(sp, row);
                    grid.Children.Add(sp);
                    
                    mapAddressDevices.Add( currentDeviceIterator.Current, textBox );
                    
                    // Fills columns left to right starting at 1 and wraps to column 0 of the next
                    // row after the last one; e.g. devices 1–4 land in row 0, columns 1–4, and the
                    // fifth in row 1, column 0.
                    if (column == (grid.ColumnDefinitions.Count - 1))
                    {
                        column = 0;
                        row++;
                    }else{
                        column++;
                    }
                }
                (sender as Button).Background = Brushes.LightGreen;
                (sender as Button).Click -= StartBut_Click;
                (sender as Button).Click += StartTransfer;
            }
        }
        #region Start protocol
        /// <summary>
        /// Searches only the direct children of the tab grid, matching both type and Name, and
        /// returns null when nothing matches.
        /// </summary>
        protected TElemType findViewElementByName<TElemType>(string name) where TElemType : FrameworkElement
        {
            foreach (FrameworkElement x in _tabGrid.Children)
            {
                if (x is TElemType && x.Name == name)
                {
                    return (TElemType)x;
                }
            }
            return null;
        }

        private void StartTransfer(object sender, RoutedEventArgs e)
        {
            // The sender is null when this is called from isActive.
            if (sender != null) (sender as Button).IsEnabled = false;

            // A port and a baud rate must already be chosen; the baud item's Content is unboxed as
            // int.
            var portItem = (ComboBoxItem)findViewElementByName<ComboBox>("comPort").SelectedValue;
            var baudRateItem = (ComboBoxItem)findViewElementByName<ComboBox>("bd").SelectedValue;
            setPort( (string)(portItem).Content, (int)(baudRateItem).Content);

            var wasEntered = true;
            var deviceCount = 0;

            // A new timer is made on each call; with the default AutoReset it keeps firing every
            // timeOutBetweenDevices ms, and each tick calls NextCard.
            timerDeviceNotRespond = new Timer(timeOutBetweenDevices);
            timerDeviceNotRespond.Elapsed += TimerDeviceNotRespond_Elapsed;
            timerDeviceNotRespond.Enabled = true;

            foreach (var e_device_card in devices)
            {
                byte addr;
                
                // Only text that parses as a byte, 0 to 255, is accepted; any other device is
                // flagged and gets no visual elements and no update handler.
                if (Byte.TryParse(mapAddressDevices[e_device_card.Key].Text, out addr))
                {
                    //отрисовка слоя визуальных элементов
                    e_device_card.Key.setAddress(addr);
                    // active_addr is set before CreateVisualElements because that method writes it
                    // into the device caption.
                    Devices.active_addr = e_device_card.Key.address;

                    e_device_card.Value.version = e_device_card.Key.className;
                    MainWindow.WrongValueBox(mapAddressDevices[e_device_card.Key], true);

                    CreateVisualElements( e_device_card.Value, null);
                    // Incremented after drawing, so the first device goes to column 1, the second
                    // to column 3, and so on alternately.
                    currentIndexOfProccessCard++; //Увеличиваем счетчик для размещения карточки слева или справа
                    e_device_card.Value.AddHandlerUpdate(UpdateCardContent);

                    deviceCount++;
                }
                else
                {
                    MainWindow.WrongValueBox(mapAddressDevices[e_device_card.Key], false);
                    wasEntered = false;
                }
            }
            // Starts polling with the enumerator's current device, whether or not that device
            // received a valid address; as in NextCard, its address becomes the active one first.
            Devices.active_addr = enumerator.Current.address;
            devices[enumerator.Current].continuePlay();
            
        }

        private void NextCard()
        {
            // The current card is stopped before moving on, so only one card is polled at a time.
            devices[enumerator.Current].stopPlay();
            enumerator.MoveNext();

            // Past the last key the dictionary enumerator's Current is the default value, null
            // here, so it wraps to the first; e.g. with A, B and C, polling goes from C back to A.
            if (enumerator.Current == null)
            {
                enumerator.Reset();
                enumerator.MoveNext();
            }
            Devices.active_addr = enumerator.Current.address;
            devices[enumerator.Current].continuePlay();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so NextCard is called off the UI thread.
        /// </summary>
        void TimerDeviceNotRespond_Elapsed(object sender, ElapsedEventArgs e)
        {
            NextCard();
        }

        /// <summary>
        /// Called directly by StartTransfer and also subscribed to each card's letsPlayCard; the
        /// sender must be a Card.
        /// </summary>
        private void CreateVisualElements(object sender, EventArgs e)
        {
            Sheet start = (sender as Card).getStartSheet();
            Element[] el_array = (sender as Card).GetChildrenForContainerId(start.pi_id);

            // New rows are appended below the existing ones; when the grid has fewer than four
            // columns, two are added and drawing starts at row 0.
            int row = _wnd.grid_Content.RowDefinitions.Count - 1;

            if (_wnd.grid_Content.ColumnDefinitions.Count < 4)
            {
                _wnd.grid_Content.ColumnDefinitions.Add(new ColumnDefinition());
                _wnd.grid_Content.ColumnDefinitions.Add(new ColumnDefinition());//Две колонки для имени и Control
                row = 0;
            }
            
            // Odd counts use column 3 and even counts use column 1.
            int col = currentIndexOfProccessCard % 2 > 0 ? 3 : 1;

            //Имя устройства карты.
            Label devcaption = new Label
                {
                    Content = (sender as Card).version + " - " + Devices.active_addr.ToString(),
                    FontWeight = FontWeights.Bold,
                    Style = (Style)Application.Current.Resources["DeviceLabel"]
                };
         _wnd.grid_Content.RowDefinitions.Add(new RowDefinition());
         Grid.SetColumn(devcaption, col);
         Grid.SetRow(devcaption, row++);
         _wnd.grid_Content.Children.Add(devcaption);

            //строка интерфейса 
            foreach (var element in el_array)
            {
                if (element == null) continue;
                // Each element gets its own row. Its pi_row and col are set before CreateLabel and
                // createVisualComponent are called, and every non-null child must be a
                // SimpleElement<s_registr>.
                _wnd.grid_Content.RowDefinitions.Add(new RowDefinition());
                // Имя параметра
                (element as SimpleElement<s_registr>).pi_row = row++;
                (element as SimpleElement<s_registr>).col = col;

                var label = (element as SimpleElement<s_registr>).CreateLabel();
                if (label != null)
                {
                    _wnd.grid_Content.Children.Add(label);
                }

                //Интерфейс параметра

                var control = (element as SimpleElement<s_registr>).createVisualComponent();
                // Controls here are for display only.
                control.IsEnabled = false;
                _wnd.grid_Content.Children.Add(control);
            }
            (sender as Card).GenerateComandsForSheet(start, null);
            (sender as Card).stopPlay();
        }

        /// <summary>
        /// Uses the enumerator's current card rather than the sender, so it relies on only one card
        /// playing at a time; it stops that card and re-enables the timer after queuing the
        /// refresh.
        /// </summary>
        private void UpdateCardContent(object sender, EventArgs e)
        {
            Card workCard = devices[enumerator.Current];
            workCard.stopPlay();

            SimpleElement<s_registr>[] arrElements = workCard.getSimpleElemets();
            for (int i = 0; i < arrElements.Length; i++)
            {
                var el = arrElements[i];
                // el is declared inside the loop, so each queued action refreshes its own element;
                // the refresh runs on the tab's dispatcher thread.
                _tabItem.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    el.updateVisualComponent();
                }));
            }
            timerDeviceNotRespond.Start();
        }

        private void RenderXmlConfig(string fileName)
        {
            XmlDocument document = new XmlDocument();
            // No external resources such as DTDs are resolved while loading.
            document.XmlResolver = null;
            try
            {
                document.Load(fileName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            XmlElement xmlroot = document.DocumentElement;
            // Each load replaces the whole device set.
            devices = new Dictionary<Devices, Card>();
            foreach (XmlNode devNode in xmlroot.ChildNodes)
            {
                // Comments and other non-element nodes between the devices are skipped.
                if (devNode.NodeType != XmlNodeType.Element) continue;
                // Each device node must have className and caption attributes, or this throws a
                // NullReferenceException.
                Card card = Card.CardFactory(devNode.Attributes["className"].Value, devNode, false);
                // The device starts with address 0; StartTransfer sets the real one.
                Devices device = new Devices(devNode.Attributes["caption"].Value, 0, null);

                // The card's play event draws its elements.
                card.letsPlayCard += new EventHandler(CreateVisualElements);
                
                devices.Add(device, card);
            }

            // The enumerator is placed on the first device, so StartTransfer and NextCard can read
            // Current straight away.
            enumerator = devices.Keys.GetEnumerator();
            enumerator.MoveNext();
        }

        /// <summary>
        /// Text used as the tab header.
        /// </summary>
        public string getName()
        {
            return "Параллельное подключение";
        }
        #endregion
    }

}
