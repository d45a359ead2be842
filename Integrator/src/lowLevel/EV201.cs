/*
 * Drives an EV-201 card on top of Card. The constructor sizes the register areas and registers
 * handlers keyed 4 (baud-rate get/set), 109 (spectrum graph), and 125 and 127 (hex display).
 * Outside simulation, InitCard queues reads of two 32-bit input values: the diagnostic word at 300
 * and the access word at 328. It also attaches initReceive, which runs once after the first
 * update, refreshes the right panel and raises the LetsPlay event. The right panel holds a
 * "passwd" label and a grid of three diagnostic lamps. updateAccessPanel and
 * updateDiognizeIndicators later rewrite them on the UI dispatcher. enabledSending swaps the COM
 * port's send-event subscription between _answer and this card's forwarding handler.
 */
using Spectr;
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using Integrator.HighLevel;
namespace Integrator.lowLevel
{
    class EV201 : Card
    {
        private const string PATH_XML = "EV-201.xml";
        private const int NUMBEROFHOLDREGISTERS = 2000;
        private const int NUMBEROFINPUTREGISTERS = 2000;
        /// <summary>
        /// Copied into _outparcel.higestRegister in InitCard before the read commands are
        /// generated.
        /// </summary>
        private const int HIGESTSTARTREG = 3000;
        private const int TIMEOUT = 100;
        private const int MAXINQUIRE = 124;
        /// <summary>
        /// Read as one INT32 (two registers) whose bits 0, 2 and 8 light the three lamps.
        /// </summary>
        private const int DIAG_START_REG = 300;
        private const int ACCESS_START_REG = 328; //пароли,конфет,читать мастерский, конфигурировать, оператор, наладчик, все права
        

        /// <summary>
        /// One flag per bit of the 32-bit diagnostic value, rewritten on each
        /// updateDiognizeIndicators call; only indices 0, 2 and 8 reach the screen.
        /// </summary>
        bool[] diogniseRegValue = new bool[32];

        /// <summary>
        /// Конструктор класса EV201, здесь производится вся необходимая инициализация
        /// </summary>
        public EV201()
        {
            this.pathXML = PATH_XML;
            this.numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            this.numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            this.timeOutPort = TIMEOUT;
            this.maxLengthOfInquire = MAXINQUIRE;
            // Get and set for key 4 work as a pair: the display side sees an index 0..7, while the
            // device register holds the baud rate itself.
            UpdateHandler.Add(4, getBaudRate);
            SetHandler.Add(4, setBaudRate);
            UpdateHandler.Add(109, getGraph);

            UpdateHandler.Add(125, GetAsHex);
            UpdateHandler.Add(127, GetAsHex);
        }

        private object GetAsHex(s_registr[] regs)
        {
            // Only regs[0] is used: four raw bytes (two registers) are taken from the input area,
            // starting at that register's byte offset.
            byte[] valBytes = _answer.getRawBytes(regs[0].i_start * s_registr.bytesBerRegister, 4, e_type_func.READINPUT);
            byte[] firstWord = new byte[2] { valBytes[0], valBytes[1] };
            // The two 16-bit words are swapped but the byte order inside each word is kept, so
            // bytes 12 34 56 78 become 56 78 12 34 and the result reads "0x56781234".
            valBytes[0] = valBytes[2];
            valBytes[1] = valBytes[3];

            valBytes[2] = firstWord[0];
            valBytes[3] = firstWord[1];

            string res = BitConverter.ToString(valBytes).Replace("-", string.Empty);
            res = "0x" + res;
            return res;
        }

        /// <summary>
        /// Метод инициализации карт. Заполняет регистры для отправки запросов о параметрах карт
        /// </summary>
        /// <param name="devXml">XML-файл (ветка) с конфигурацией карты</param>
        public override void InitCard(XmlNode devXml)
        {
            // The base initialisation runs first, and only then is the simulation flag checked and
            // _outparcel filled.
            base.InitCard(devXml);

            if (!isSim)
            {
                Singleton_COMport com = Singleton_COMport.GetInstance();
                _outparcel.higestRegister = HIGESTSTARTREG;
                s_registr[] regs = new s_registr[] 
                { 
                    new s_registr { i_quantity = 2, i_start = DIAG_START_REG, type = e_type_func.READINPUT, type_val = e_type_val.INT32 }, //диагностика (sc-5,Ha2-9,Hi10-12,UF20-23,UK24-31 )
                    new s_registr 
                    {
                        i_quantity = 2,
                        i_start = ACCESS_START_REG, 
                        type = e_type_func.READINPUT, 
                        type_val = e_type_val.INT32 
                    } 
                };

                // Turns the two INT32 read requests into commands in _outparcel; initReceive reads
                // the same two start registers back through getDefaultRegisterValue.
                Card.GenerateReadCommands(regs, _outparcel);
                // initReceive removes itself on its first call, so this subscription serves only
                // the first answer after initialisation.
                AddHandlerUpdate(new System.EventHandler(initReceive));
                // Goes through the override below, which moves the COM send-event subscription
                // onto this card's forwarding handler.
                enabledSending = true;
            }
        }
        /// <summary>
        /// Метод создания индикаторов диагностики. Без привязки к каким-либо параметрам
        /// </summary>
        public override StackPanel CreateRightPanelContent()
        {
            Label passwd = new Label()
            {
                FontSize = 18, 
                Name = "passwd"
                
            };
            Singleton_TextHandler lh = Singleton_TextHandler.GetInstance();
            passwd.Content = lh.GetText("Password") + GetAccessLevel().ToString();

            passwd.HorizontalAlignment= HorizontalAlignment.Center;
            RightPanel.Children.Add(passwd);
            addDiogniseIndicatorsInRightPanel();
            return RightPanel;
        }

        void addDiogniseIndicatorsInRightPanel()
        {
            Grid diogniseIndicators = new Grid();
            diogniseIndicators.HorizontalAlignment = HorizontalAlignment.Center;
            diogniseIndicators.RowDefinitions.Add(new RowDefinition());
            // Buttons are made only for bits 0, 2 and 8, and the loop stops as soon as i passes 8,
            // so the grid gets exactly three columns.
            for(int i=0;i<diogniseRegValue.Length;i++)
            {
                if (i == 0 | i == 2 | i == 8)
                {
                    diogniseIndicators.ColumnDefinitions.Add(new ColumnDefinition());

                    Button but = new Button();
                    but.Background = null;
                    but.BorderBrush = null;
                    but.BorderThickness = new Thickness(0);
                    but.MinWidth = 20;
                    but.MinHeight = 20;
                    // The bit index kept in Tag picks the tooltip and info text keys in
                    // diogBut_Click.
                    but.Tag = i;
                    but.Click += diogBut_Click;

                    Singleton_TextHandler lh = Singleton_TextHandler.GetInstance();
                    but.ToolTip = lh.GetText("diogniseToolTipEV201" + i.ToString());

                    Ellipse lamp = new Ellipse()
                    {
                        Fill = (SolidColorBrush)Application.Current.FindResource("IndicatorGrey"),
                        Width = 10,
                        Height = 10
                    };

                    but.Content = lamp;

                    // Each button goes into the column just added, so the grid children follow bit
                    // order 0, 2, 8; updateDiognizeIndicators relies on that order.
                    Grid.SetColumn(but, diogniseIndicators.ColumnDefinitions.Count - 1);
                    Grid.SetRow(but, diogniseIndicators.RowDefinitions.Count - 1);

                    diogniseIndicators.Children.Add(but);

                }
                else { if (i > 8) break; }
            }
            RightPanel.Children.Add(diogniseIndicators);
            return;
        }

        /// <summary>
        /// Finds the clicked button among the grid children and opens an info window with the
        /// texts of the bit kept in its Tag.
        /// </summary>
        private void diogBut_Click(object sender, RoutedEventArgs e)
        {
            Grid parent = (Grid)(sender as Button).Parent;
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (sender.Equals(parent.Children[i]))
                {
                    Singleton_TextHandler lh = Singleton_TextHandler.GetInstance();
                    TextBlock informBlock = new TextBlock()
                    {
                        TextWrapping = TextWrapping.WrapWithOverflow,
                        Text = lh.GetText("diogniseTipContentEV201" + (sender as Button).Tag),
                        Background = Brushes.White,
                        Margin = new Thickness(10),
                        Padding = new Thickness(5)
                    };
                    // The window title uses the same text key as the button tooltip, so the two
                    // match.
                    string winTitle = lh.GetText("diogniseToolTipEV201" + (sender as Button).Tag);
                    new InformationWnd(winTitle, informBlock, InformationWndType.INFO)
                    {
                        Title = winTitle,
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    }.Show();
                } //if (sender.Equals(parent.Children[i]))
            } // for(int i=0;i<parent.Children.Count;i++)
        }//diogBut_Click

        public void initReceive(object sender, EventArgs e)
        {
            // Lamps are set before this one-shot handler is detached, and the access label is
            // refreshed before LetsPlay is raised.
            updateDiognizeIndicators( sender,  e);
            // Works with a new delegate instance because C# delegates compare equal when target
            // and method match.
            DeleteHandlerUpdate(new System.EventHandler(initReceive));
            updateAccessPanel();
            RaiseLetsPlayEvent();
        }

        public void updateAccessPanel()
        {
            // The INT32 is reinterpreted as unsigned, so a raw -1 is shown as 4294967295.
            uint access = (uint)(int)this.getDefaultRegisterValue(
                  new s_registr
                  {
                      i_start = ACCESS_START_REG,
                      type = e_type_func.READINPUT,
                      type_val = e_type_val.INT32
                  });
            // The label is a WPF element and can only be changed on its dispatcher thread, so the
            // update is queued there.
            RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            () =>
            {
                for (int i = 0; i < RightPanel.Children.Count - 1; i++)
                {
                    if (RightPanel.Children[i].GetType() == typeof(Label) &&
                        (RightPanel.Children[i] as Label).Name == "passwd")
                    {
                        Singleton_TextHandler lh = Singleton_TextHandler.GetInstance();
                        (RightPanel.Children[i] as Label).Content = lh.GetText("Password") + access.ToString();
                    } //if (RightPanel.Children[i].GetType() == typeof(Label) && (RightPanel.Children[i] as Label).Name == "passwd")
                } //for (int i = 0; i < RightPanel.Children.Count - 1; i++)
            }));

        }

        public void updateDiognizeIndicators(object sender, EventArgs e)
        {
            // Same reinterpretation as in updateAccessPanel; the bits are then split out one by
            // one.
            uint diognizeValue = (uint)(int)this.getDefaultRegisterValue(
                new s_registr 
                { 
                    i_start = DIAG_START_REG, 
                    type = e_type_func.READINPUT, 
                    type_val = e_type_val.INT32 
                });

            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // Example: a value of 0x104 gives bit 0 = 0, bit 2 = 1 and bit 8 = 1, so the first
                // lamp turns green and the other two red.
                uint bit = (diognizeValue >> i) & 1;
                diogniseRegValue[i] = bit == 1 ? true : false;
            }
            
            // The flags are computed on the calling thread, and only the brush changes are queued
            // to the dispatcher.
            RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                for (int i = 0; i < RightPanel.Children.Count; i++)
                {
                    if (RightPanel.Children[i] is Grid)
                    {
                        Grid grd = (RightPanel.Children[i] as Grid);
                        // gcount steps through the grid's buttons in creation order, so the k-th
                        // shown bit lights the k-th button.
                        for (int k = 0, gcount = 0; k < diogniseRegValue.Length; k++)
                        {
                            if (k == 0 | k == 2 | k == 8)
                            {
                                Brush lampColor;
                                // A set bit shows red and a clear bit shows green.
                                if (diogniseRegValue[k])
                                {
                                    lampColor = (SolidColorBrush)Application.Current.FindResource("ReceiveRed");
                                }
                                else
                                {
                                    lampColor = (SolidColorBrush)Application.Current.FindResource("SendGreen");
                                }
                                ((grd.Children[gcount] as Button).Content as Ellipse).Fill = lampColor;
                                gcount++;
                            }
                        }//for (int k = 0, gcount = 0; k < diogniseRegValue.Length; k++)
                    }//(RightPanel.Children[i] is Grid)
                }//for (int i = 0; i < RightPanel.Children.Count; i++)
            }));//RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
        }//updateDiognizeIndicators

        public override bool enabledSending    
        {
            get{
                return base.enabledSending;
            }
            set
            {
                // In simulation the setter does nothing, so neither the base flag nor the
                // subscriptions change.
                if (isSim)
                    return;
                // Enabling again while _outparcel is already enabled returns early, which keeps
                // the handler from being added twice.
                if (this._outparcel.Enabled)
                    if (value)
                        return;
                Singleton_COMport com = Singleton_COMport.GetInstance();
                base.enabledSending = value;
                if (value)
                {
                    // Removing _answer's own handler before adding the wrapper leaves the event
                    // with one route into _answer instead of two.
                    com.OnSendCommandEvent -= _answer.SetIndexForParceHandler;
                    com.OnSendCommandEvent += SetIndexForParceHandler;
                }
                else
                {
                    // On disable the outgoing parcel is switched off and the wrapper is
                    // unsubscribed.
                    _outparcel.Enabled = false;
                    com.OnSendCommandEvent -= SetIndexForParceHandler;
                }
            }
        }

        protected System.Windows.Point[] getGraph(s_registr[] regs)
        {
            object Fmax;
            // Fmax comes from the value under key 105 and is unboxed as double, so it must be
            // stored as a boxed double or the cast throws.
            getDependValue(105, out Fmax);
            return getGraph(regs, (double)Fmax);
        }

        protected System.Windows.Point[] getGraph(s_registr[] regs, double Fmax)
        {
            // All given registers become one read block that starts at the first register, with a
            // length equal to the sum of their quantities.
            s_registr graph_reg = regs[0].Copy();
            graph_reg.i_quantity = default(int);
            foreach (s_registr el in regs)
                graph_reg.i_quantity += el.i_quantity;

            int[] arrGraph = _answer.getSpectr(new s_registr[] { graph_reg });

            int numberOfPoint = graph_reg.i_quantity;


            // If the answer holds fewer values than requested, a single (0,0) point is returned
            // instead of a partial curve.
            if (arrGraph.Length < numberOfPoint)
                return new System.Windows.Point[] { new System.Windows.Point(0, 0) };

            // Example: Fmax 1000 with 500 points gives a step of 2, so x runs 0, 2, …, 998 and the
            // last point stays below Fmax.
            double stepX = Fmax / numberOfPoint;

            System.Windows.Point[] points = new System.Windows.Point[numberOfPoint];
            for (int i = 0; i < numberOfPoint; i++)
                points[i] = new System.Windows.Point(stepX * i, arrGraph[i]);

            return points;
        }

        /// <summary>
        /// This instance method is what enabledSending adds and removes, so the -= there matches
        /// the earlier +=.
        /// </summary>
        private void SetIndexForParceHandler(object sender, EventsConversation e)
        {
            _answer.SetIndexForParceHandler(sender,e);
        }

        public object getBaudRate(s_registr[] regs)
        {
            int baudRateVal = (int)this.getDefaultRegisterValue(regs[0]);
            int baudRateIndex = 0;
            // Any rate outside the eight listed falls through with index 0, so it looks the same
            // as 1200.
            switch (baudRateVal)
            {
                case 1200: baudRateIndex = 0; break;
                case 2400: baudRateIndex = 1; break;
                case 4800: baudRateIndex = 2; break;
                case 9600: baudRateIndex = 3; break;
                case 19200: baudRateIndex = 4; break;
                case 38400: baudRateIndex = 5; break;
                case 57600: baudRateIndex = 6; break;
                case 115200: baudRateIndex = 7; break;
            }
            return baudRateIndex;
        }


        public void setBaudRate(s_registr[] regs, object value)
        {
            int baudRateVal = 0;
            // The value must be a boxed double; for example, 3.0 selects 9600. An index outside
            // 0..7 leaves baudRateVal at 0, and 0 is what gets written.
            double baudRateInd = (double)value;
            switch (baudRateInd)
            {
                case 0: baudRateVal = 1200; break;
                case 1: baudRateVal = 2400; break;
                case 2: baudRateVal = 4800; break;
                case 3: baudRateVal = 9600; break;
                case 4: baudRateVal = 19200; break;
                case 5: baudRateVal = 38400; break;
                case 6: baudRateVal = 57600; break;
                case 7: baudRateVal = 115200; break;
            }
            this.setValueForSingleRegister(regs, baudRateVal);
        }

        public override object getDefaultRegisterValue(s_registr[] regs)
        {
            // Only the first register of the array is read.
            return getDefaultRegisterValue(regs[0]);
        }
    }
}
