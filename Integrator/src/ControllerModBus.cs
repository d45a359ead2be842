/*
 * Coordinates one device window: it loads XML card descriptions into a static prototype table,
 * scans the serial bus for devices, connects a chosen real device or recording through its Card,
 * and draws the card's sheets and tables into the view's tree and grid. The _mode field decides
 * what every entry point does. One Timer field and its Elapsed handler serve both the bus scan, at
 * one probe per tick, and the replay of recorded states. Live data reaches the view through
 * handlers added with card.AddHandlerUpdate, which queue their view work with
 * Dispatcher.BeginInvoke so it runs on the UI thread. Recording, calibration, reports and graph
 * export all use the card set by connectDevice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Integrator.lowLevel;
using System.Xml.Serialization;
using System.Xml;
using Integrator.HighLevel;
using System.ComponentModel;
using System.Windows.Media;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using System.Timers;
using System.Windows.Controls;
using System.Windows;
using Integrator;
using System.Windows.Input;


namespace Integrator
{
    /// <summary>
    ///  Контроллер, управляющий моделью и отображением
    /// </summary>
    public class ControllerModBus
    {
        private const string MAXY_DEPEND = "maxy";
        private const string MAXX_DEPEND = "maxx";
        /// <summary>
        /// Starting replay period, in milliseconds, for a simulated device. The TimeInterval setter
        /// later replaces it with ten times the value the user enters.
        /// </summary>
        private const int SIMULATION_INTERVAL = 1000; //мсек
        public static int MAXCAPACITYOFSIMULATION = 500;
        /// <summary>
        /// Element id of the card's root. Tree building starts from it, its direct children get
        /// bold captions, and the walk up from the start sheet in createVisualElements stops when
        /// it reaches it.
        /// </summary>
        public const int DEVICEID = 0;
        
        /// <summary>
        /// Card of the connected or simulated device, as returned by Devices.connect. Most public
        /// members dereference it without a check, so they need an earlier connectDevice to have
        /// set it.
        /// </summary>
        private Card card;
        private MainWindow view;
        /// <summary>
        /// Shared by the bus scan and by simulation replay. SearchDevices and a simulated connect
        /// each create a new instance, disconnectDevice disposes the replay one, and EndSearch sets
        /// the field to null.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Gate for the grid refresh in UpdateValues: while it is false, only recording runs. It is
        /// set to true on connect and whenever a sheet or table is drawn.
        /// </summary>
        public bool isActive = false;
        
        // record
        private SimulatedDevice _recDev;
        public string ActiveModbusId { get { return card.ModbusId; } }

        /// <summary>
        /// True from startRec until stopRec or clearRec. While it is set, UpdateValues saves every
        /// card state into _recDev.
        /// </summary>
        private bool _rec = false;

        public int numSignAfterPoint
        {
            get { return _numSignAfterPoint; } 
            set
            {
                // Only 2 to 11 are accepted. An accepted value is also written to SimpleElement's
                // static digit count, so all elements format with it. For example, 12 or 1 is not
                // stored and logs an alarm instead.
                if (value < 12 && value > 1)
                {
                    _numSignAfterPoint = value;
                    Integrator.lowLevel.SimpleElement<s_registr>._numSignAfterPoint = value;
                }
                else
                {
                    Singleton_TextHandler th = Singleton_TextHandler.GetInstance();
                    log.AddAlarmEvent(th.GetText("TooLargeValue"));
                }

            }
        }
        #region Discription
        /// <summary>
        /// Prototype table keyed by each card file's MB_ID and by every alias in that file. The
        /// static constructor fills it once, and search, simulation and the class-name lookups read
        /// it.
        /// </summary>
        public static readonly Dictionary<string, Devices> proto_avaibleDiscription = new Dictionary<string, Devices>();

        /// <summary>
        /// Runs once, before the type is first used. It reads every *.xml file in the Devices_card
        /// folder next to the entry assembly. Files whose root has no MB_ID attribute are ignored.
        /// A file whose MB_ID is already in the table is logged and skipped, aliases included,
        /// because the continue comes before alias handling.
        /// </summary>
        static ControllerModBus()
        {
            //загружаем XML с известными картами
            foreach (string file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(
                Assembly.GetEntryAssembly().Location), "Devices_card"), "*.xml"))
            {
                XmlDocument docXml = new XmlDocument();
                docXml.Load(file);
                XmlNode card_node = docXml.DocumentElement;
                if (card_node.Attributes["MB_ID"] != null)
                {
                    // The prototype is built before the duplicate test, so a duplicate file must
                    // still carry all the attributes CreateProtoDevice reads.
                    Devices proto_dev = CreateProtoDevice(card_node, file); 
                    if (proto_avaibleDiscription.ContainsKey(card_node.Attributes["MB_ID"].Value))
                    {
                        Singleton_Logs.GetInstance().AddAlarmEvent("Карта для устройства" + 
                            card_node.Attributes["MB_ID"].Value+ " уже добавлена");
                        continue;
                    }
                    proto_avaibleDiscription.Add(card_node.Attributes["MB_ID"].Value, proto_dev);
                    // The alias attribute is a semicolon-separated list. Each entry becomes its
                    // own key and its own prototype, whose class name is the alias and whose MB_ID
                    // is the file's. For example, alias "A;B" adds keys A and B beside the MB_ID
                    // key.
                    if (card_node.Attributes["alias"] != null)
                    {
                        //если есть альтернативные имена для свойства
                        foreach (string alt_name in card_node.Attributes["alias"].Value.Split(';'))
                        {
                            Devices proto_dev2 = CreateProtoDevice(card_node, file, alt_name);
                            proto_avaibleDiscription.Add(alt_name, proto_dev2);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a prototype from the root attributes className (or the given override), MB_ID,
        /// caption and typeDev. Each attribute is read through .Value, so a missing one fails on
        /// null. The address byte is zero, from new byte().
        /// </summary>
        private static Devices CreateProtoDevice(XmlNode root_node, string o_file, string className = null)
        {
            string class_name = className == null ? root_node.Attributes["className"].Value : className;
            string mb_id = root_node.Attributes["MB_ID"].Value;
            string caption = root_node.Attributes["caption"].Value;
            string typeDev = root_node.Attributes["typeDev"].Value;
            return new Devices(class_name, new byte(), o_file) { typeDev = typeDev, devName = caption, modBusId = mb_id };
        }
        /// <summary>
        /// Linear scan that returns the first prototype with a matching className, or null. Alias
        /// entries carry the alias as their class name, so an alias name also matches here.
        /// </summary>
        public static Devices getProtoDeviceByClassName(string classname)
        {
            foreach (KeyValuePair<string, Devices> kvp in proto_avaibleDiscription)
            {
                Devices dev = kvp.Value;
                if (dev.className == classname)
                {
                    return dev;
                }
            }
            return null;
        }
        /// <summary>
        /// Linear scan by modBusId that returns the first match or null. A file's MB_ID entry and
        /// its alias entries share one modBusId, so which of them is returned depends on the order
        /// in which the dictionary enumerates.
        /// </summary>
        public static Devices GetProtoDeviceByModbusId(string modbusId)
        {
            foreach (KeyValuePair<string, Devices> kvp in proto_avaibleDiscription)
            {
                Devices dev = kvp.Value;
                if (dev.modBusId == modbusId)
                {
                    return dev;
                }
            }
            return null;
        }
        #endregion
        

        public Devices getDeviceByAddr(byte addr)
        {
            // Looks up a found or added device by its bus address. startRec reads members of the
            // result without a null check.
            return this.arr_devices.SearchByAddr(addr);
        }
        /// <summary>
        /// Raised when the data asked for by inquireDataForRegs has arrived. In simulation it is
        /// raised at once.
        /// </summary>
        public event EventHandler excelReportPrepared;
                
        public ControllerModBus(MainWindow window)
        {
            // arr_devices and log are field initialisers, so they already exist here, before the
            // constructor body runs.
            this.view = window; 
            #region events
            arr_devices.ev_DeviceFounded += 
                new DeviceFounded(view.hand_DeviceFounded);
            
            // Reads the property, whose backing field was copied from SimpleElement's static value
            // at field init, so the box shows the current shared digit count.
            view.numOfSign.Text = numSignAfterPoint.ToString();
            #region Logs
            // These handlers go on the port singleton and are not removed in this class, so they
            // stay attached as long as the port object lives.
            Singleton_COMport port = Singleton_COMport.GetInstance();
            port.OnSendCommandEvent += new SendEvent(
                (source, e) =>
                {
                    // Sent frames are logged as dash-separated hex pairs through BitConverter. For
                    // example, bytes {0x01, 0x11} appear as "01-11".
                    log.AddEvent(DateTime.Now.ToShortTimeString() + " Отправленно: "
                        + BitConverter.ToString(e.data));
                }
            );
            port.OnReceiveEvent += new SendEvent(log.Analyse);
            #endregion
            #endregion
        }
        
        public void AddUpdateHandler(EventHandler handler)
        {
            this.card.AddHandlerUpdate(handler);
        }
        public void DeleteUpdateHandler(EventHandler handler)
        {
            this.card.DeleteHandlerUpdate(handler);
        }

        /// <summary>
        /// When it is 0 or more, every search probe goes to this one address and the search timer
        /// stops after the first probe. At -1, probes use the shared counter
        /// Devices.countForSearch.
        /// </summary>
        public int userAddress = -1;
        private DeviceList arr_devices = new DeviceList();
        private Singleton_Logs log = Singleton_Logs.GetInstance();

        /// <summary>
        /// Starts equal to SimpleElement's static value. The numSignAfterPoint setter keeps the two
        /// in step afterwards.
        /// </summary>
        private int _numSignAfterPoint = SimpleElement<s_registr>._numSignAfterPoint;
        /// <summary>
        /// Search tick period in milliseconds. TimeInterval also reads and writes it while the
        /// controller is neither connected nor simulating.
        /// </summary>
        private int timeIntervalToInquire = 250;

        /// <summary>
        /// Current controller state. connectDevice, disconnectDevice, the search code and the timer
        /// handler all branch on it. EnableControls moves CONNECTING to CONNECTED on the first card
        /// update.
        /// </summary>
        public ModelMode _mode = ModelMode.DISCONNECTED;


        public int lengthHoldRegs
        {
            get
            {
                return this.card.GetLengthHoldRegisters();
            }
        }
        public int access
        {
            get
            {
                return card.GetAccessLevel();
            }
        }
        public SimulatedDevice recDev
        {
            get {return _recDev; }
        }

        #region for controlling
        public void ResumePlay()
        {
            // Resumes whatever produces updates in the current mode: the card's polling for a live
            // device, or the replay timer for a recording. In search or disconnected modes it does
            // nothing. The non-short-circuit | only evaluates all three comparisons and gives the
            // same result as ||.
            if (_mode == ModelMode.CONNECTED | _mode == ModelMode.CONNECTING | _mode == ModelMode.CHECK_CONNECTION)
            {
                this.card.continuePlay();
            }
            else if (_mode == ModelMode.SIMULATION)
            {
                this.timer.Enabled = true;
            }
        }

        public void StopPlay()
        {
            // Mirror of ResumePlay: it pauses card polling or the replay timer and leaves the
            // search modes alone.
            if (_mode == ModelMode.CONNECTED | _mode == ModelMode.CONNECTING | _mode == ModelMode.CHECK_CONNECTION)
            {
                this.card.stopPlay();
            }
            else if (_mode == ModelMode.SIMULATION)
            {
                this.timer.Enabled = false;
            }
        }
        #region Recording 
        public bool rec { get { return _rec; } }

        public void startRec(string path)
        {
            // Records the device at the static Devices.active_addr, so a device with that address
            // must be in the list, because its modBusId and className are read below.
            Devices dev = getDeviceByAddr(Devices.active_addr);
                    
            this._rec = true;
            this._recDev = new SimulatedDevice(path, dev.modBusId, dev.className,Devices.active_addr);
            view.v_simPanel.prepare(this._recDev);
            // Order matters. The hold registers are requested first, then recPreparingDone is
            // added so that the next card update, which answers that request, draws the sheet to
            // record. The sim panel's UpdateValues shows recording progress.
            this.card.inquireHoldRegs();
            this.card.AddHandlerUpdate(new EventHandler(recPreparingDone));
            this.card.AddHandlerUpdate(new EventHandler(view.v_simPanel.UpdateValues));
        }

        /// <summary>
        /// One-shot handler: it removes itself on the first update, then on the UI thread picks the
        /// sheet to record. It takes the panel's chosen sheet, otherwise the sheet selected in the
        /// tree, otherwise the card's start sheet. It asks the card for that sheet's commands,
        /// locks the tree so the recorded sheet cannot change, and draws the sheet.
        /// </summary>
        private void recPreparingDone(object sender, EventArgs e)
        {
            // Removing with a new delegate works because delegates compare equal when method and
            // target match.
            card.DeleteHandlerUpdate(new EventHandler(recPreparingDone));
            view.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                    new Action(
                        () =>
                        {
                            Sheet prepareSheet = view.v_simPanel.recSheetActive;
                            if (prepareSheet == null)
                            {
                                // A selected tree item is cast to Sheet, so a table selected in
                                // the tree cannot be used here.
                                prepareSheet = view.MainTree.SelectedItem != null ? 
                                    (Sheet)card.getElementByVisualComponent(
                                    (Control)view.MainTree.SelectedItem) : 
                                    card.getStartSheet();
                            }
                            card.GenerateComandsForSheet(prepareSheet, new RoutedEventArgs());
                            view.MainTree.IsEnabled = false;
                            CreateElementsForSheetId(prepareSheet.visualComponent, new RoutedEventArgs());
                            view.IsEnabled = true;
                        })
                    );
        }
        public void stopRec()
        {
            // recPreparingDone has already removed itself. UpdateValues stays attached, but with
            // _rec false it no longer saves states, and the saved file holds all states gathered
            // so far.
            this._rec = false;
            this._recDev.SaveToFile();
            view.MainTree.IsEnabled = true;
            this.card.DeleteHandlerUpdate(new EventHandler(view.v_simPanel.UpdateValues));
        }
        public void clearRec()
        {
            // Drops the recording without writing it to a file and frees the tree's sim panel from
            // updates. The tree lock set in recPreparingDone is released only by stopRec.
            this._rec = false;
            this._recDev = null;
            this.card.DeleteHandlerUpdate(new EventHandler(view.v_simPanel.UpdateValues));
        }
        #endregion
        #region Cards
        #region device works
        /// <summary>
        /// Подключает устройтсво с номером i
        /// </summary>
        /// <param name="i"></param>
        public void connectDevice(int i)
        {
            // Any mode other than search or disconnected means a device is connected or simulated,
            // so it is torn down first. A running search, in either pass, is only stopped.
            if (! 
                (_mode == ModelMode.DEVICESEARCH | 
                _mode == ModelMode.DISCONNECTED |
                _mode == ModelMode.EM270_SEARCH))
            {
                disconnectDevice();
            }
            else if (_mode == ModelMode.DEVICESEARCH | _mode == ModelMode.EM270_SEARCH)
            {
                EndSearch();
            }
            // Devices.connect returns the card and takes createVisualElements as the callback that
            // draws the tree. clearHandlers later removes it from card.letsPlayCard. For a
            // recording, setHandlers also calls it directly.
            this.card = (this.arr_devices[i] as Devices).connect(
                new EventHandler(createVisualElements));
            #region Узнаем картинку устройтсва

            // A static field of Devices, so it is shared by every device object and names only the
            // most recently connected class.
            Devices.device_name = (this.arr_devices[i] as Devices).className;
            
            #endregion
           
            Type dev_type = this.arr_devices[i].GetType();
            // The mode follows the runtime type. Only an exact SimulatedDevice gives SIMULATION;
            // anything else starts in CONNECTING until the first card update arrives.
            this._mode = (dev_type == typeof(SimulatedDevice)) ? 
                ModelMode.SIMULATION : ModelMode.CONNECTING;
            // Static index into the device list. timer_Elapsed, changeSimulationState, Calibrate,
            // exportGraphValues and wnd_simulation_deleting all read the active device through it.
            DeviceList.activeDevice = i;
            // The view setup below runs only when connect returned a card.
            if (this.card != null)
            {
                view.v_searchBar.Value = 0;
                view.but_SearchDevices.Foreground = Brushes.White;
                if (this._mode == ModelMode.SIMULATION)
                {
                    //создаем вкладку для симулирования
                    view.v_simPanel.prepare(arr_devices[i] as SimulatedDevice);
                    // A fresh replay timer. Every SIMULATION_INTERVAL milliseconds timer_Elapsed
                    // loads the next recorded state. A System.Timers.Timer without a synchronizing
                    // object raises Elapsed on a thread-pool thread, not the UI thread.
                    timer = new Timer();
                    timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                    timer.Interval = SIMULATION_INTERVAL;
                    timer.Enabled = true;
                    view.v_simPanel.v_slider.IsEnabled = true;
                    view.Tex_TimeInterval.BorderBrush = Brushes.Black;
                    view.v_exportGraphBut.IsEnabled = true;
                }
                else if (_mode == ModelMode.CONNECTING)
                {
                    //вкладка для пользователя
                    #region записываемые таблицы
                    //первый раз комбо бокс с таблицами запишем данные
                    Sheet[] recSheets = card.getSheetsForRec();
                    view.v_simPanel.addSheetItems(recSheets);
                    #endregion
                    #region интервал опроса и отправки
                    
                    view.Tex_TimeInterval.Text = card.GetIntervalPort().ToString();

                    #endregion
                }
                view.v_RightPanel.Children.Add(card.CreateRightPanelContent());                
            }
            isActive = true;
            // Runs for every mode. It leaves all controls disabled until the first card update
            // turns them back on through EnableControls.
            setHandlers();
        }

        private void disconnectDevice()
        {
            // Nothing is connected in these modes, so there is nothing to tear down.
            if (_mode == ModelMode.DISCONNECTED | _mode == ModelMode.DEVICESEARCH)
            {
                return;
            }
            // The static active address goes back to zero, so startRec finds no device until a new
            // one is chosen.
            Devices.active_addr = 0;
            if (_mode == ModelMode.CONNECTED | _mode == ModelMode.CONNECTING | _mode == ModelMode.CHECK_CONNECTION)
            {
                view.v_but_loadConsts.IsEnabled = false;
                view.v_but_saveConsts.IsEnabled = false;
                view.b_calibrate.IsEnabled = false;
                this.view.v_simPanel.v_sheetToRec.Items.Clear();
            }
            else if (this._mode == ModelMode.SIMULATION)
            {
                // Disposing stops further Elapsed calls, so no replay tick reaches the card while
                // it is being disposed below.
                this.timer.Dispose();
                this.view.v_simPanel.v_slider.IsEnabled = false;                
                this.view.v_exportGraphBut.IsEnabled = false;
            }
            this.view.v_but_reportConsts.IsEnabled = false;

            // clearHandlers chooses what to detach by _mode, so the mode is set to DISCONNECTED
            // only after it has run. The card is disposed last, after every handler on it has been
            // removed.
            SwitchOffCard();
            clearHandlers();
            DisposeElements();
            card.Dispose();
            _mode = ModelMode.DISCONNECTED;
        }
        #endregion
        #region Controlling
        

        private void setHandlers()
        {
            // Only SIMULATION does anything inside this block. Connected and connecting cards draw
            // their tree through the callback given to Devices.connect.
            if (!(_mode == ModelMode.CONNECTING || _mode == ModelMode.CONNECTED))
            {
                if (_mode == ModelMode.SIMULATION)
                {
                    // A recording has no ready event, so the tree is drawn at once, the sim panel
                    // follows each update, and the panel's slider seeks through
                    // changeSimulationState.
                    createVisualElements(null, null);
                    this.card.AddHandlerUpdate(
                        new EventHandler(this.view.v_simPanel.UpdateValues));
                    this.view.v_simPanel.changeState += 
                        new changeState(changeSimulationState);
                }       
            }
            // Controls are disabled first, so the user cannot act on a card that has not answered
            // yet. EnableControls turns them on once on the first update.
            DisableControls();
            card.AddHandlerUpdate(new EventHandler(UpdateValues));
            card.AddHandlerUpdate(new EventHandler(EnableControls));
        }

        //карта сделала перевала на подключенный режим!
        private void EnableControls(object sender, EventArgs e)
        {
            // The work is queued to the UI thread because it changes WPF controls. It moves
            // CONNECTING to CONNECTED and enables calibrate and the constants buttons only when
            // the card reports those features. Pause is enabled and play disabled, since the card
            // is then running.
            view.grid_Content.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                () =>
                {
                    if (_mode == ModelMode.CONNECTING)
                    {
                        _mode = ModelMode.CONNECTED;
                    }
                    this.view.b_calibrate.IsEnabled = this.card.isCalibrate;
                    this.view.v_simPanel.but_Rec.IsEnabled = true;
                    this.view.v_but_saveConsts.IsEnabled = card.isConstAvaible;
                    this.view.v_but_loadConsts.IsEnabled = card.isConstAvaible;
                    this.view.v_but_reportConsts.IsEnabled = true;

                    
                    this.view.but_SearchDevices.IsEnabled = true;

                    this.view.b_pause.IsEnabled = true;
                    this.view.v_but_reportConsts.IsEnabled = true;
                    this.view.b_play.IsEnabled = false;
                    //from searchdevices
                    this.view.but_SearchDevices.IsEnabled = true;
                    this.view.list_FoundedDevices.IsEnabled = true;
                    this.view.but_verify.IsEnabled = true;
                })
                );
            // Removed right after the UI work is queued, so later updates do not enable the
            // controls again. The action already queued still runs.
            card.DeleteHandlerUpdate(new EventHandler(this.EnableControls));
        }
        /// <summary>
        /// Sets control properties directly, which WPF allows only on the UI thread, so its callers
        /// must be on that thread.
        /// </summary>
        private void DisableControls()
        {
            this.view.but_SearchDevices.IsEnabled = false;
            this.view.list_FoundedDevices.IsEnabled = false;
            this.view.b_calibrate.IsEnabled = false;
            this.view.but_SearchDevices.IsEnabled = false;
            this.view.v_simPanel.but_Rec.IsEnabled = false;
            this.view.v_but_saveConsts.IsEnabled = false;
            this.view.v_but_loadConsts.IsEnabled = false;
            this.view.b_calibrate.IsEnabled = false;
            this.view.v_but_reportConsts.IsEnabled = false;

            this.view.b_pause.IsEnabled = false;
            this.view.b_play.IsEnabled = false;
            this.view.but_verify.IsEnabled = false;

        }
        #region Handlers
        private void clearHandlers()
        {
            // Undoes the mode-specific wiring of connectDevice and setHandlers. Live cards drop
            // the tree callback and the port receiver. Recordings drop the timer tick and the sim
            // panel hooks. UpdateValues is removed in every mode.
            if (_mode == ModelMode.CONNECTING || _mode == ModelMode.CONNECTED)
            {
                Singleton_COMport port = Singleton_COMport.GetInstance();
                card.letsPlayCard -= new EventHandler(createVisualElements);
                port.RemoveHandler();
            }
            else if (this._mode == ModelMode.SIMULATION)
            {               
                timer.Elapsed -= this.timer_Elapsed;
                card.DeleteHandlerUpdate(
                    new EventHandler(this.view.v_simPanel.UpdateValues));
                this.view.v_simPanel.changeState -= 
                        new changeState(changeSimulationState);
            }
            card.DeleteHandlerUpdate(new EventHandler(this.UpdateValues));
        }

        #endregion
        #endregion
        /// <summary>
        /// Получение дочерних элементов контейнера
        /// </summary>
        /// <param name="id"></param>
        public Element[] GetChildForContainerIdFromCard(int id)
        {
            return (this.card.GetChildrenForContainerId(id));
        }

        #region Create visual
        /// <summary>
        /// Рекурсивный метод для формирования дерева
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="view_parent"></param>
        /// <returns></returns>
        private int CreateTreeElements(Element parent, ItemsControl view_parent = null)
        {
            // The default puts top-level items straight into the main tree.
            if (view_parent == null)
            {
                view_parent = this.view.MainTree;
            }
            Element[] childrens = this.card.GetChildrenForContainerId(parent.pi_id);
            foreach (Element child in childrens)
            {
                Element[] childchild = 
                    this.card.GetChildrenForContainerId(child.pi_id);
                // Hidden children are skipped, and so are sheets with no children of their own.
                // The non-short-circuit | evaluates both sides, so the child lookup above runs
                // either way.
                if (child.isHidden | (childchild.Length == 0 && 
                    child is Sheet))
                {
                    continue;
                }
                if (child is Sheet || child is Table<s_registr>)
                {
                    TreeViewItem view_item = new TreeViewItem();

                    view_item.IsExpanded = false;
                    // Links the element to its tree item. The selection handlers and UpdateValues
                    // map the item back with getElementByVisualComponent.
                    child.visualComponent = view_item;
                    view_item.ToolTip = child.ToolTip;
                    TextBlock txtbl_view_item = new TextBlock() { Text = child.ps_caption };
                    view_item.Header =txtbl_view_item;
                    // Three kinds of item. A table draws its grid when selected. A sheet whose
                    // first child is neither a sheet nor a table is a content sheet and draws its
                    // elements. Any other sheet is a group that recurses. Only the first child
                    // decides, so a sheet whose first child is a plain element counts as a content
                    // sheet whatever follows.
                    if (child is Table<s_registr>)
                    {
                        view_item.Selected += new RoutedEventHandler(CreateElementsForTable);
                        // In simulation no commands are generated, because the values come from
                        // the recording.
                        if (this._mode != ModelMode.SIMULATION)
                        {
                            view_item.Selected += 
                            new RoutedEventHandler(this.card.GenerateCommandsForTable);
                        }
                    }
                    else if (childchild.Length != 0 && !(childchild[0] is Sheet) && 
                        !(childchild[0] is Table<s_registr>))
                    {
                        //"горточка" будет подсвечиваться жирным и выводится без treeview
                        view_item.Selected += 
                            new RoutedEventHandler(
                            CreateElementsForSheetId);
                        if (this._mode != ModelMode.SIMULATION)
                        {
                            view_item.Selected += 
                            new RoutedEventHandler(this.card.GenerateComandsForSheet);
                        }

                        // Only items directly under the root get a bold caption, with OpenType
                        // weight 900.
                        if (parent.pi_id == DEVICEID)
                        {
                            //если основной лист, то с выделением , иначе без выделения жирностью
                            txtbl_view_item.FontWeight = FontWeight.FromOpenTypeWeight(900);
                        }
                        
                    }
                    else
                    {
                        view_item.Selected += 
                            new RoutedEventHandler(
                            (object o, RoutedEventArgs e) => { this.isActive = true; });
                        if (parent.pi_id == DEVICEID)
                        {
                            txtbl_view_item.FontWeight = FontWeight.FromOpenTypeWeight(900);
                        }
                        // Recursion fills view_item. If it ends with no items, for example when
                        // every sheet in the group is hidden or empty, the group is not added.
                        if (CreateTreeElements(child, view_item) < 1)
                        {
                            continue;
                        }
                    }
                    view_parent.Items.Add(view_item);
                }
            }
            return view_parent.Items.Count;
        }
        /// <summary>
        /// Создание всех визуальных элементов 
        /// Обработчик события создание элементов
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void createVisualElements(object sender, EventArgs e)
        {
            view.grid_Content.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                       new Action(
                       () =>
                       {
                           //создаем дерево
                           this.view.MainTree.Items.Clear();
                           CreateTreeElements(this.card.getElementById(DEVICEID), this.view.MainTree);
                           Sheet startSheet = this.card.getStartSheet();

                           Sheet sheet = startSheet;
                           // Walks pi_parent_id upward and casts each parent to Sheet. For
                           // example, start sheet 12 under group 5 under the root expands items 12
                           // and 5, and the walk stops at the root. Every sheet on the path needs
                           // its TreeViewItem, so none of them may have been left out of the tree.
                           while (sheet.pi_id != DEVICEID)
                           {
                               (sheet.visualComponent as TreeViewItem).IsExpanded = true;
                               sheet = (Sheet)this.card.getElementById(sheet.pi_parent_id);
                           }

                           CreateElementsForSheetId(startSheet.visualComponent, new RoutedEventArgs());
                       })
                   );
        }
        #endregion
        #region grid
        /// <summary>
        /// удаляет каркасные элементы
        /// </summary>
        private void DisposeElements()
        {
            // Every view builder starts here, so a sheet or table view never mixes with the
            // previous one.
            view.grid_Content.ColumnDefinitions.Clear();
            view.grid_Content.RowDefinitions.Clear();
            view.grid_Content.Children.Clear();
        }
        /// <summary>
        /// Draws one content sheet into the grid. sender may be the Sheet itself or its
        /// TreeViewItem. Rows come from the children's row spans and columns from sheet.cols, with
        /// one extra last row for the splitter. Each visible child adds its label and control,
        /// which keep the grid position they come with unless they are moved below.
        /// </summary>
        private void CreateElementsForSheetId(object sender, RoutedEventArgs e)
        {
            DisposeElements();
            this.isActive = true;
            int idSheet;
            // Exact type tests, so a subclass of Sheet or TreeViewItem is not matched and the
            // method returns with the grid already cleared.
            if (sender.GetType() == typeof(Sheet))
            {
                idSheet = (sender as Sheet).pi_id;
            }
            else if (sender.GetType() == typeof(TreeViewItem))
            {
                idSheet = card.getElementByVisualComponent((Control)sender).pi_id;
            }
            else
            {
                return;
            }
            Element[] childs = card.GetChildrenForContainerId(idSheet);
            // An empty sheet logs ThereIsContainer and leaves the grid empty.
            if (childs.Length == 0)
            {
                Singleton_TextHandler th = Singleton_TextHandler.GetInstance();
                //добавляем в журнал событие
                log.AddEvent(th.GetText("ThereIsContainer"));
                return;
            }
            CreateGridRows(childs);
            Sheet sh = (Sheet)card.getElementById(idSheet);
            CreateGridCols(sh);
            RowDefinition rowDefSplitter = new RowDefinition();
            view.grid_Content.RowDefinitions.Add(rowDefSplitter);
            // One slot per grid row, holding the id of the element placed in it; zero means the
            // row is free. The slots only matter for two-column sheets.
            int[] toFillLabel = new int[view.grid_Content.RowDefinitions.Count];
            for (int i = 0; i < childs.Length; i++)
            {
                // A hard cast, so every child must be a SimpleElement. The null test catches only
                // null entries.
                SimpleElement<s_registr> sh_child = (SimpleElement<s_registr>)childs[i];
                if ( sh_child == null || sh_child.isHidden)
                {
                    continue;
                }
                Label lablVisual = sh_child.CreateLabel();
                if (lablVisual != null)
                {
                    view.grid_Content.Children.Add(lablVisual);
                }

                Control visual = sh_child.createVisualComponent();
                if (visual != null)
                {
                    if (sh.cols == 2)
                    {
                        // If the element's own row is the splitter row or beyond, or is already
                        // taken, the control and its label move to the first free row. For
                        // example, with rows 0 and 1 taken, an element asking for row 1 goes to
                        // row 2. Otherwise the row is only marked as taken, and the controls stay
                        // where the element put them.
                        if (sh_child.pi_row >= toFillLabel.Length - 1 || toFillLabel[sh_child.pi_row] > 0)
                        {
                            for (int j = 0; j < toFillLabel.Length; j++)
                            {
                                if (toFillLabel[j] == 0)
                                {
                                    toFillLabel[j] = sh_child.pi_id;
                                    if (lablVisual != null) { Grid.SetRow(lablVisual, j); }
                                    Grid.SetRow(visual, j);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            toFillLabel[sh_child.pi_row] = sh_child.pi_id;
                        }
                    }
                    view.grid_Content.Children.Add(visual);
                };

            }
            // Only two-column sheets get a draggable splitter between the columns.
            if (sh.cols == 2)
            {
                CreateSplitter();
            }


        }

        private void CreateGridCols(Sheet sheet)
        {
            CreateGridCols(sheet.cols);
        }
        /// <summary>
        /// Adds count columns, each at least 50 wide. With exactly two, the widths are 2* and 1*,
        /// so the first column takes two thirds of the free space. Other counts keep WPF's default
        /// star width, and zero or less adds nothing.
        /// </summary>
        private void CreateGridCols (int count)
        {
            if (count <= 0)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                ColumnDefinition cd = new ColumnDefinition()
                {
                    MinWidth = 50
                };
                if (count == 2 && i == 1)
                {
                    cd.Width = new GridLength(1, GridUnitType.Star);
                }
                else if (count == 2 && i == 0)
                {
                    cd.Width = new GridLength(2, GridUnitType.Star);
                }
                view.grid_Content.ColumnDefinitions.Add(cd);
            }

        }
        /// <summary>
        /// Создает строки для прибора
        /// </summary>
        /// <param name="elements"></param>
        private void CreateGridRows(Element[] elements)
        {
            foreach (Element elem in elements)
            {
                for (int j = 0; j < (elem as SimpleElement<s_registr>).pi_rowspan; j++)
                {
                    RowDefinition rd = new RowDefinition()
                    {
                        Height = GridLength.Auto
                    };
                    view.grid_Content.RowDefinitions.Add(rd);
                }
                if ((elem as SimpleElement<s_registr>).col <= 1)
                {
                    if (elem.GetType() == typeof(Integrator.lowLevel.Graph))
                    {
                        RowDefinition rdG = new RowDefinition()
                        {
                            Height = GridLength.Auto
                        };
                        view.grid_Content.RowDefinitions.Add(rdG);
                    }
                    RowDefinition rd1 = new RowDefinition()
                    {
                        Height = GridLength.Auto
                    };
                    view.grid_Content.RowDefinitions.Add(rd1);
                }
            }
        }
        /// <summary>
        /// Добавление GridSplitter в две колонки
        /// </summary>
        private void CreateSplitter()
        {
            foreach (Control elem in view.grid_Content.Children)
            {
                if (Grid.GetColumn(elem) == 1)
                {
                    Grid.SetColumn(elem, 2);
                }

            }
            //справа фактически
            ColumnDefinition cd = new ColumnDefinition();

            //слева фактически
            GridSplitter gs = new GridSplitter()
            {
                Width = 2,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            cd.Width = new GridLength(10);
            cd.MinWidth = 0;
            view.grid_Content.ColumnDefinitions.Insert(1, cd);
            ;
            Grid.SetColumn(gs, 1);
            Grid.SetRow(gs, 0);
            Grid.SetRowSpan(gs, view.grid_Content.RowDefinitions.Count);
            view.grid_Content.Children.Add(gs);
            // Forces layout at once, so the new column and splitter are measured before the next
            // frame.
            view.grid_Content.UpdateLayout();

        }
        #endregion

        
        #region Tables
        /// <summary>
        /// Draws a table: a header of column names, then one row of TableTextBox cells per value.
        /// Each cell is bound to a copy of the table's register narrowed to a single value.
        /// </summary>
        private void CreateElementsForTable (object sender, RoutedEventArgs e)
        {
            DisposeElements(); 
            isActive = true;
            //2 - имя и прочерк
            for (int i = 0; i < 3; i++)
            {
                // Three fixed columns are added, plus the value columns from CreateGridCols below.
                // For example, a table with count 2 gets 3 columns, and CreateSplitter then makes
                // 4.
                view.grid_Content.ColumnDefinitions.Add(new ColumnDefinition());
            }
            RowDefinition rdHeader = new RowDefinition()
            {
                Height = GridLength.Auto
            };
            view.grid_Content.RowDefinitions.Add(rdHeader);
            //row 0 means names

            Table<s_registr> table = (Table<s_registr>)card.getElementByVisualComponent(sender as TreeViewItem);
            // The first two of table.count columns are always present. Only the ones beyond those are
            // added as value columns; for example, table.count 5 adds 3 columns.
            int columnValues = table.count > 2 ? table.count - 2 : 0;
            this.CreateGridCols(columnValues);
            
            // One grid row per value. For example, quantity 20 with 2 registers per value gives 10
            // rows. With a single register block this is halved to 5, because its two columns take
            // alternating values from the same block. The loop runs from 0 to rows inclusive, and
            // row 0 is the header.
            int rows = table.po_registr[0].i_quantity / table.po_registr[0].getCountRegsForValue();
            if (table.po_registr.Length  == 1) {
                rows = rows / 2;
            }
            // prev starts at -2 and grows by 2 after each row, so data row i sees prev = 2(i-1).
            // With one block, column 0 of row 3 reads value 4 and column 1 reads value 5.
            for (int i = 0, prev = -2; i <= rows; i++)
            {
                RowDefinition rdSettings = new RowDefinition()
                {
                    Height = GridLength.Auto
                };
                view.grid_Content.RowDefinitions.Add(rdSettings);
                for (int j = 0; j < table.count; j++)
                {
                    if (i == 0)
                    {
                        //это заголовок таблицы, выводим справа или колонку или столбец
                        view.grid_Content.Children.Add(getNameElement(j, table.colNames[j]));
                    }
                    else
                    {
                        s_registr cellReg;
                        int group_num = 0;
                        // With several register blocks, each column reads its own block at row
                        // offset i - 1 (row 0 holds the names). With one block, the two columns
                        // read alternating values.
                        // Column 1 takes prev+1 and the rest take prev, where prev steps by 2 per
                        // row starting at -2.
                        if (table.po_registr.Length > 1)
                        {
                            cellReg = table.po_registr[j];
                            group_num = i - 1;
                        }
                        else
                        {
                            cellReg = table.po_registr[0];
                            group_num = j==1? prev+1: prev;
                        }
                        // The copy keeps the table's own register unchanged. The copy's start then
                        // moves by one value's registers per group. For example, i_start 100 with
                        // 2 registers per value and group 5 gives start 110 and quantity 2.
                        cellReg = s_registr.Copy(cellReg);
                        cellReg.i_quantity = cellReg.getCountRegsForValue();
                        cellReg.i_start += cellReg.i_quantity*group_num;
                        TableTextBox txt = this.createTableBox(cellReg, j, i);
                        // Enter in a cell writes the typed value to the device through
                        // box_KeyDown.
                        txt.KeyDown += new KeyEventHandler(box_KeyDown);
                        view.grid_Content.Children.Add(txt);
                    }
                }
                prev += 2;
            }
            RowDefinition rdEnd = new RowDefinition();
            view.grid_Content.RowDefinitions.Add(rdEnd);
            // Only two-column tables get the splitter.
            if (table.count == 2)
            {
                CreateSplitter();
            }
        }

        /// <summary>
        /// On Enter the text is parsed with the current culture. A number goes to the table
        /// selected in the tree through setValueHandler, together with the box's register; anything
        /// else logs an alarm. Focus then moves up so the box loses it, and UpdateValues, which
        /// skips a focused box, refreshes it again.
        /// </summary>
        private void box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                double value;
                if (double.TryParse((sender as TextBox).Text, out value))
                {
                    TreeViewItem tv = (TreeViewItem)view.MainTree.SelectedItem;
                    ((Table<s_registr>)card.getElementByVisualComponent(tv)).setValueHandler(
                        (sender as TableTextBox).reg, value);
                }
                else
                {
                    Singleton_Logs.GetInstance().AddAlarmEvent("Неверное значение для поля");
                }
                (sender as TextBox).MoveFocus(new  TraversalRequest   (FocusNavigationDirection.Up));
            }
        }

        
        /// <summary>
        /// Header label with the DeviceLabel style taken from application resources, put in column
        /// colNum and grid row 1. Data cells use grid row i+1 through createTableBox, so data row 1
        /// lands in grid row 2.
        /// </summary>
        private Label getNameElement(int colNum, string i_colName)
        {
            Label lb = new Label()
            {
                Content = i_colName,
                Style = (Style)System.Windows.Application.Current.Resources["DeviceLabel"]
            };
            Grid.SetColumn(lb, colNum);
            Grid.SetRow(lb, 1);
            return (lb);
        }
        private TableTextBox createTableBox(s_registr colReg, int col, int row)
        {
            TableTextBox ttb = new TableTextBox(new s_registr[] { colReg });
            Grid.SetColumn(ttb, col);
            Grid.SetRow(ttb, row+1);
            return ttb;
        }
        #endregion
        #endregion
        #region Simulating

        #region Control
        public SimulatingState getSimulationStateFromCard()
        {
            return card.getAnswerCurState();
        }
        #endregion

        #region Handlers

        /// <summary>
        /// Runs on every card update. Recording comes first and does not depend on isActive. The
        /// refresh is queued to the UI thread: it finds the element for the tree selection, or the
        /// start sheet if there is none, then updates every sheet control without keyboard focus
        /// inside it, or every unfocused table box, so user typing is not overwritten.
        /// </summary>
        private void UpdateValues(object sender, EventArgs e)
        {
            if (this._rec)
            {
                this.recDev.SaveState(this.card.getAnswerCurState());            
            }
            if (!this.isActive)
            {
                return;
            }
            view.grid_Content.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(
                                   () =>
                                   {
                                       Control activeControl = ((Control)view.MainTree.SelectedItem);
                                       Element activeElement = null;
                                       if (activeControl != null)
                                       {
                                           activeElement = card.getElementByVisualComponent(activeControl);
                                       }
                                       if (activeElement == null)
                                       {
                                           activeElement = card.getStartSheet();
                                       }


                                       // An exact type compare. Any element that is not exactly a
                                       // Sheet is treated as a table and cast to Table<s_registr>
                                       // below.
                                       if (activeElement.GetType() == typeof(Sheet))
                                       {
                                           for (int i = 0; i < view.grid_Content.Children.Count; i++)
                                           {
                                               if (view.grid_Content.Children[i].IsKeyboardFocusWithin)
                                               {//если фокус находится в элементе, то обновлять регистр в соотв. компоненте нельзя
                                               }
                                               else
                                               {
                                                   // Every child, the splitter included, is cast to
                                                   // Control and looked up. Children with no element
                                                   // behind them return null and are skipped.
                                                   SimpleElement<s_registr> sheetElement = (SimpleElement<s_registr>)card.getElementByVisualComponent((Control)view.grid_Content.Children[i]);
                                                   if (sheetElement != null)
                                                   {

                                                       try
                                                       {
                                                           // A failure in one element is logged with its
                                                           // caption, and the loop goes on to the remaining
                                                           // controls.
                                                           sheetElement.updateVisualComponent();
                                                       }
                                                       catch (Exception)
                                                       {
                                                           log.AddAlarmEvent(
                                                               "Невозможно обновить элемент " + sheetElement.ps_caption);
                                                       }
                                                   }

                                               }
                                           }
                                           //если в дереве выбрали пункт не тот как курсор(например поставили на взаимодействующий элемент из другого листа)
                                           //то автоматом выставить элемент в дереве на актуальное положение
                                           TreeViewItem myItem = ((Sheet)activeElement).visualComponent as TreeViewItem;
                                           // Selects the sheet's tree item again if the tree
                                           // selection moved away from it, so tree and grid show
                                           // the same sheet.
                                           if (myItem != null && myItem.IsSelected == false)
                                           {
                                               myItem.IsSelected = true;
                                           }
                                       }
                                       else
                                       {
                                           for (int i = 0; i < view.grid_Content.Children.Count; i++)
                                           {
                                               if (view.grid_Content.Children[i].IsFocused)
                                               {//если фокус находится в элементе, то обновлять регистр в соотв. компоненте нельзя
                                               }
                                               else
                                               {
                                                   if (view.grid_Content.Children[i].GetType() == typeof(TableTextBox))
                                                   {
                                                       TableTextBox tb = (TableTextBox)view.grid_Content.Children[i];
                                                       Object value = ((Table<s_registr>)activeElement).updateHandler(tb.reg);
                                                       // The table returns the value for the box's
                                                       // register, which is cast to double and shown with
                                                       // _numSignAfterPoint digits after the point.
                                                       tb.Text = SimpleElement<s_registr>.FormatFloat((double)value, this._numSignAfterPoint);
                                                   }
                                               }
                                           }
                                       }
                                       //показывание машинной карты для пользователя
                                       if (this.access == 6)
                                       {
                                           // When the card's access level is 6, the tab named
                                           // HartExtension is enabled. Nothing in this method
                                           // disables it again.
                                           foreach (TabItem item in view.v_tabContainer.Items)
                                           {
                                               if (item.Name == "HartExtension")
                                               {
                                                   item.IsEnabled = true;
                                               }
                                           }
                                       }
                                   }
                   ));
        }
        
        #endregion

        #endregion

        #region FindDevices
        #region devicework
        public void SearchDevices()
        {
            // Starts a fresh scan. It clears the found list, tears down any connection, or stops a
            // running scan, then creates a new timer and makes SearchDevHandler the port's
            // receiver.
            this.arr_devices.Clear();
            if (! 
                (this._mode == ModelMode.DISCONNECTED |
                this._mode == ModelMode.DEVICESEARCH |
                this._mode == ModelMode.EM270_SEARCH))
            {
                disconnectDevice();
            }
            else if (_mode == ModelMode.DEVICESEARCH | _mode == ModelMode.EM270_SEARCH)
            {
                EndSearch();
            }
            timer = new Timer();
            timer.Interval = this.timeIntervalToInquire;
            Singleton_COMport port = Singleton_COMport.GetInstance();
            // The mode must be DEVICESEARCH before the first tick, because timer_Elapsed branches
            // on it.
            _mode = ModelMode.DEVICESEARCH;
            port.SetHandler(new receiver(SearchDevHandler));
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // The first probe is sent at once instead of after one interval.
            timer_Elapsed(timer, null);
            timer.Enabled = true;
        }

        /// <summary>
        /// Classifies a reply to a probe; data[0] is the address that replied. First a fixed byte
        /// test selects the MASS prototype. Otherwise the bytes are read as text, and the longest
        /// prototype key found in it wins. In the second pass, a reply from an address not yet
        /// listed that matches nothing becomes MAG.
        /// </summary>
        public void SearchDevHandler(byte[] data)
        {
            byte addr = data[0];
            #region Обработка ошибок при поиске прибора
            #region Проверка и генерация события, если это EM270
            bool isOk = false;
            Devices founded = null;
            string version = "";
             string matchedAlias = "";
            // && binds tighter than ||, so this is two separate three-byte tests. It reads data[1]
            // to data[4].
            if (data[2] == 0x06 && data[3] == 0xA0 && data[4] == 0xFF || 
                data[2] == 0x01 && data[3] == 0x8C && data[1]== 145)
            {
                //september EM_270 старая не используется
                founded = proto_avaibleDiscription["MASS"].
                    copyPrototype(addr);
                isOk = true;
            }
            else
            {

                //проверка нового прибора EM270 (новая карта)
                try
                {
                    // Every byte from index 2 up to, but not including, the last two becomes one
                    // char. For example, byte 0x41 gives 'A'.
                    for (int i = 2; i < data.Length - 2; i++)
                    {
                        version += ((char)data[i]).ToString();
                    }
                }catch
                {
                    MessageBox.Show("handler error");
                }

                // Only a longer match replaces an earlier one. For example, text that contains
                // both keys "AB" and "ABC" picks "ABC". Between keys of equal length, the first
                // one enumerated stays.
                foreach (string alias in proto_avaibleDiscription.Keys)
                {
                    if (version.IndexOf(alias) >= 0)
                    {
                        if (matchedAlias.Length < alias.Length)
                        {
                            founded = proto_avaibleDiscription[alias].
                                copyPrototype(addr);
                            isOk = true;
                            matchedAlias = alias;
                        }
                    }
                }
                //для старых EM210
                if (!isOk)
                {
                    // The fallback applies only in the second pass, and only to addresses that are
                    // not in the list yet.
                    if (_mode == ModelMode.EM270_SEARCH && arr_devices.SearchByAddr(addr) == null)
                    {
                        founded = proto_avaibleDiscription["MAG"].
                            copyPrototype(addr);
                        isOk = true;
                        version = "";
                    }
                }
            }
            // Unmatched replies are dropped. After this check, version is cut from the first
            // occurrence of the matched key to the end, with trailing NUL characters removed. For
            // example, text "xxABC-1\0\0" with key "ABC" gives "ABC-1". If the text has at most
            // one character, as after the fixed test or the fallback, the prototype's modBusId is
            // used instead.
            if (!isOk)
            {
                return;
            }
            #region Создание кнопок...
            //вырезаем строку с id
            version = version.Length > 1 ?
                version.Substring(
                version.IndexOf(matchedAlias)).TrimEnd('\x00') : founded.modBusId;
            // The list is changed on the UI thread, together with the device button picture and
            // the version text.
            view.grid_Content.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(
                        () =>
                        {
                            arr_devices.Add(founded,
                                       Card.getPicture(founded.className, TypeDevicePicture.DEVICE_BUTTON), version);
                        }));
            #endregion
            #endregion
            #endregion
        }
        #endregion
        /// <summary>
        /// Отправка команды опроса
        /// </summary>
        private void SendSearchCommand()
        {
            try
            {
                Singleton_COMport port = Singleton_COMport.GetInstance();
                byte[] b = new byte[2];
                // userAddress is used when set; otherwise the shared counter. The counter steps by
                // one after every sent probe in either case.
                b[0] = userAddress >=0 ? (byte)userAddress : Devices.countForSearch;
                b[1] = (byte)e_type_func.READID;
                port.Send(b);
                view.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(
                    ()=>
                    {
                        // The button colour flips between light green and white on each probe, and
                        // the progress bar moves up by one.
                        view.but_SearchDevices.Foreground = 
                            view.but_SearchDevices.Foreground == Brushes.LightGreen ? Brushes.White : Brushes.LightGreen;
                        view.v_searchBar.Value++;
                    }
                    ));
                Devices.countForSearch++;
            }
            catch (Exception Ex)
            {
                log.AddAlarmEvent(Ex.Message);
            }
        }
        /// <summary>
        /// Second-pass probe of six bytes: the counter address, the READINPUT function code, then
        /// four fixed bytes. Unlike SendSearchCommand it has no try block, so port errors leave
        /// this method.
        /// </summary>
        private void SendSearchEM270Command()
        {
            byte[] b = {
                    Devices.countForSearch,
                    (byte)e_type_func.READINPUT,
                    0x10,
                    0x10,
                    0x00,
                    0x02
                    };
            Singleton_COMport port = Singleton_COMport.GetInstance();
            port.Send(b);
            this.view.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(
                        () =>
                        {
                            this.view.but_SearchDevices.Foreground =
                                this.view.but_SearchDevices.Foreground == Brushes.LightGreen ? Brushes.White : Brushes.LightGreen;
                            this.view.v_searchBar.Value++;
                        }
                    )
                );
            Devices.countForSearch++;            
        }

        /// <summary>
        /// A single tick handler for both uses of the timer, branching on _mode. In simulation it
        /// loads the next recorded state of the active device into the card.
        /// </summary>
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            
            //МАГ
            if (_mode == ModelMode.DEVICESEARCH)
            {
                //Это EM270 
                if (Devices.countForSearch == 0xFE)
                {
                    // When the counter reaches 0xFE, the first pass ends: the mode switches to the
                    // second pass with the counter back at 1, and this tick sends nothing. The
                    // second pass therefore probes addresses 1 to 0xFD.
                    _mode = ModelMode.EM270_SEARCH;
                    Devices.countForSearch = 0x01;
                    return;
                }
                
                SendSearchCommand();
                if (userAddress >= 0)
                {
                    // With a fixed address there is only one probe. The timer stops, but the mode
                    // stays DEVICESEARCH until something else changes it.
                    timer.Enabled = false;
                }
            }
            else if (_mode == ModelMode.EM270_SEARCH)
            {
                if (Devices.countForSearch == 0xFE)
                {                    
                    // The same 0xFE limit ends the second pass, and EndSearch releases the timer
                    // and the port.
                    _mode = ModelMode.DISCONNECTED;
                    EndSearch();
                    return;
                }
                view.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        this.view.v_searchBar.Value = 0;
                    })
                    );
                SendSearchEM270Command();
            }

            else if (_mode == ModelMode.SIMULATION)
            {
                // The replay state comes from the SimulatedDevice at the active index and is
                // pushed into the card's register maps and graphs.
                SimulatingState newState = ((SimulatedDevice)arr_devices[DeviceList.activeDevice]).GetNextState();
                 card.SetDataSimulation(newState.map03, newState.map04, newState.graphs);
            }
        }

        private void EndSearch()
        {
            // Stops the timer and drops it. timer is null afterwards, so the next use needs a new
            // one from SearchDevices or connectDevice.
            timer.Enabled = false;
            timer.Elapsed -= new ElapsedEventHandler(timer_Elapsed);
            timer = null;
            _mode = ModelMode.DISCONNECTED;
            Singleton_COMport port = Singleton_COMport.GetInstance();
            // The counter goes back to 1 here, so the next scan starts from address 1.
            Devices.countForSearch = 1;
            view.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                   new Action(() =>
                   {
                       this.view.but_SearchDevices.Foreground = Brushes.White;
                       this.view.v_searchBar.Value = 0;
                   }
                   )
                );
            
            // Releases the port receiver that SearchDevices set.
            port.RemoveHandler();

        }
        public void SwitchOffCard()
        {
            // Does nothing when no card is set. Otherwise it stops the grid updates and the card's
            // sending but keeps the card itself.
            if (this.card != null)
            {                
                this.card.DeleteHandlerUpdate(new EventHandler(UpdateValues));
                this.card.enabledSending = false;                
            }
        }

        /// <summary>
        /// Restores the grid updates and asks the card for the start sheet's commands. It runs when
        /// the calibration wizard closes.
        /// </summary>
        public void SwitchOnNormalPlay()
        {
            this.card.AddHandlerUpdate(new EventHandler(UpdateValues));
            Sheet startSheet = this.card.getStartSheet();
            this.card.GenerateComandsForSheet(startSheet, new RoutedEventArgs());
        }

        public int maxLengthOfInquire
        {
            get
            {
                return this.card.GetmaxLengthOfInqure();
            }
        }
        #endregion

        #endregion

        public SimpleElement<s_registr>[] GetSimpleElementsWithRegs(bool isHoldOnly)
        {
            return this.card.getSimpleElementsToWrite(isHoldOnly);
        }
        #region Handlers for simulating

        #region user_control

        /// <summary>
        /// Opens a non-modal Simulation window owned by the main window. Its add and delete events
        /// change the found-device list through addingSimDevice and wnd_simulation_deleting. The
        /// given files are added as devices after the window is shown.
        /// </summary>
        public void SimulatingWindowOpen(string[] filenames = null)
        {
            HighLevel.Simulation windowSim = new HighLevel.Simulation(null);
            windowSim.Owner = Application.Current.MainWindow;
            windowSim.addToDevicePanel +=
                new HighLevel.addingSimulateDevice(this.addingSimDevice);
            windowSim.deleteFromDevicePanel +=
                new HighLevel.addingSimulateDevice(this.wnd_simulation_deleting);
            windowSim.Show();
            //при входе было перетаскивание на встроенную кнопку
            if (filenames != null && filenames.Length > 0)
            {
                foreach (string file in filenames)
                {
                    windowSim.AddNewDevice(file);
                }
            }
        }
        #endregion
        

        private void wnd_simulation_deleting(object sender, SimulatedDevice dev)
        {
            // If the removed recording is the active device, the sim panel is cleared and the
            // device is disconnected first. Then its button, the first match only, is removed from
            // the found list, and the recording leaves arr_devices.
            if (this.arr_devices.Count > 0)
            {
                if (this.arr_devices[DeviceList.activeDevice].Equals(dev))
                {
                    this.view.v_simPanel.clearState();
                    this.disconnectDevice();
                }
            }
            foreach (UIElement ue in view.list_FoundedDevices.Children)
            {
                if (ue.GetType() == typeof(DeviceButton))
                {
                    if ((ue as DeviceButton).point.Equals(dev))
                    {
                        view.list_FoundedDevices.Children.Remove(ue);
                        break;
                    }
                }
            }
            this.arr_devices.Remove(dev);
        }
        private void addingSimDevice(object sender, SimulatedDevice dev)
        {
            // A recording with a modBusId uses that key's prototype for its picture and version
            // text. The key must be in the table, because the dictionary indexer throws on an
            // unknown key.
            if (dev.modBusId != null)
            {
                Devices prototype = proto_avaibleDiscription[dev.modBusId];
                arr_devices.Add(dev, Card.getPicture(prototype.className, TypeDevicePicture.DEVICE_BUTTON), dev.modBusId);
            }
            else
            {
                // Without a modBusId, the class name up to "_sim" is matched against the
                // prototypes; for example, "ABC_sim2" gives "ABC". If no prototype matches, the
                // recording is not listed.
                string cls_name = dev.className.Remove(dev.className.IndexOf("_sim"));
                foreach (Devices dvs in proto_avaibleDiscription.Values)
                {
                    if (dvs.className == cls_name)
                    {
                        this.arr_devices.Add(dev, Card.getPicture(cls_name, TypeDevicePicture.DEVICE_BUTTON), null);
                        return;
                    }
                }

            }
        }
        #endregion

        #region Wizard

        #region Обработчики wizard

        private void changeSimulationState(object sender, double newValue)
        {
            // A seek from the sim panel slider. The timer is paused so that no tick loads a state
            // in between, and its earlier Enabled value is restored afterwards, so a paused replay
            // stays paused. For example, slider value 12.7 loads state 12, since the cast
            // truncates.
            bool enabledValue = timer.Enabled;
            timer.Enabled = false;
            Integrator.lowLevel.SimulatingState newState = 
                ((SimulatedDevice)this.arr_devices[DeviceList.activeDevice]).GetStateNum((int)newValue);
            this.card.SetDataSimulation(newState.map03, newState.map04, newState.graphs);
            timer.Enabled = enabledValue;
        }

        #endregion

        public void Calibrate()
        {
            Singleton_TextHandler th = Singleton_TextHandler.GetInstance();
            // A running recording must be stopped first. Answering No returns without starting the
            // wizard.
            if (this._rec)
            {
                MessageBoxResult mbr = MessageBox.Show(th.GetText("stopRecPls"), th.GetText("stopRec"),
                    MessageBoxButton.YesNo);
                if (mbr == MessageBoxResult.Yes)
                {
                    stopRec();
                    this._rec = false;
                }
                else
                {
                    return;
                }
            }
            // Card sending stops while the wizard runs. wizard_Closing turns normal play back on
            // through SwitchOnNormalPlay.
            card.enabledSending = false;
            th.GetText("WelcomeWizard");
            #region Wizard обработчики
            Calibrator wizard = Calibrator.GetInstance();
            Calibrator.countOfSteps = card.GetCountCalibratorSteps();
            string deviceClassName = (arr_devices[DeviceList.activeDevice] as Devices).className;
            wizard.devicePicture.Source = Card.getPicture(deviceClassName, TypeDevicePicture.CALIBRATOR);
            #region Событие обработчики обычные

            wizard.Owner = Application.Current.MainWindow;
            // The first screen is set before the button handlers are attached. The card's
            // next-view and repeat events are attached below and detached again in wizard_Closing.
            SetCalibratorStep(0, new CalibratorButtonClickArgs());
            wizard.next += new CalibratorButtonClick(this.wizard_next);
            // "No" goes on to the next step, as Next does.
            wizard.no += new CalibratorButtonClick(this.wizard_next);
            wizard.Closing += new CancelEventHandler(this.wizard_Closing);
            #endregion
            #region Событие обработчики от карты
            card.nextCalibratorView += new EventHandler(this.card_nextCalibratorViewNew);
            wizard.finish += new CalibratorButtonClick(this.wizard_finish);
            card.repeatCalibratorStep += new EventHandler(this.card_repeatCalibratorStep); ;
            wizard.skip += new CalibratorButtonClick(this.wizard_skip);
            wizard.yes += new CalibratorButtonClick(this.wizard_yes);
            #endregion
            #endregion
        }
        #region Обработчики wizard

        private void wizard_yes(object sender, CalibratorButtonClickArgs e)
        {
            // The Yes answer goes straight to the card, which decides what happens next through
            // its next-view or repeat events.
            card.YesButtonHandler();
        }

        private void wizard_skip(object sender, CalibratorButtonClickArgs e)
        {
            Calibrator wizard = Calibrator.GetInstance();
            // Skip moves two steps ahead and Next one; the card's next-view event moves on from the
            // step that runs, and repeat shows the last screen again.
            SetCalibratorStep(wizard.currentStep + 2, e);
        }

        private void card_repeatCalibratorStep(object sender, EventArgs e)
        {
            Calibrator wizard = Calibrator.GetInstance();
            SetCalibratorStep(wizard.currentStep, new CalibratorButtonClickArgs());
        }

        private void wizard_finish(object sender, CalibratorButtonClickArgs e)
        {
            // Only the next-view event is detached here, before the wizard singleton is destroyed.
            card.nextCalibratorView -= new EventHandler(this.card_nextCalibratorViewNew);
            Calibrator.DestroyCalibrator();



        }

        private void card_nextCalibratorViewNew(object sender, EventArgs e)
        {
            // Advances from calibratorStep, not from wizard.currentStep, so it moves on from the
            // step that ran. For example, after step 4 ran without a view, the next request is for
            // step 5.
            SetCalibratorStep(calibratorStep + 1, new CalibratorButtonClickArgs());
        }

        /// <summary>
        /// Обработчик закрытия
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizard_Closing(object sender, CancelEventArgs e)
        {
            // The card's events are let go here, so the next wizard does not get them twice.
            card.nextCalibratorView -= new EventHandler(this.card_nextCalibratorViewNew);
            card.repeatCalibratorStep -= new EventHandler(this.card_repeatCalibratorStep);
            SwitchOnNormalPlay();
            card.CalibratorClose();
        }

        private void wizard_next(object sender, CalibratorButtonClickArgs e)
        {
            Calibrator wizard = Calibrator.GetInstance();
            // Advances from the wizard's own current step. Both Next and No arrive here.
            SetCalibratorStep(wizard.currentStep + 1, e);
        }

        /// <summary>
        /// The step that runs: a step whose screen comes later, from a reply or a dialog, gives no
        /// view, and the wizard then shows the wait view with the number of the last screen.
        /// </summary>
        private int calibratorStep;

        private void SetCalibratorStep(int stepNum, CalibratorButtonClickArgs e)
        {
            // Records the requested step, then takes the view's stepNo when the card returns a
            // view, since that can differ from the request. For example, asking for 4 and getting
            // a view numbered 6 sets calibratorStep to 6. The view is passed to the wizard even
            // when it is null.
            calibratorStep = stepNum;
            CalibratorViewGrid view = card.getCalibratorStep(stepNum, e);
            if (view != null)
                calibratorStep = view.stepNo;
            Calibrator.GetInstance().SetContent(view);
        }
        #endregion
        #endregion
        #region Verification
        /// <summary>
        /// Returns the visual content of a simple element. For any other element, or an unknown id
        /// that gives null, it returns the string "error!", because a null reference fails the is
        /// test.
        /// </summary>
        public object getValueForElementById(int id)
        {
            object ret;
            Element el = card.getElementById(id);
            if (id == 113)
            {
                el = card.getElementById(id);
            }
            if (el is SimpleElement<s_registr>)
            {
                ret = (el as SimpleElement<s_registr>).getVisualComponentContent();
            }
            else
            {
                return "error!";
            }
            return ret;
        }

        #region Prepare report

        public void inquireDataForRegs(ArrayList ids)
        {
            // On a live card it asks for the listed elements, pauses the grid updates, and waits
            // for the next update through parcel_reportPrepared. In simulation the card already
            // holds the data, so the report event is raised at once.
            if (_mode != ModelMode.SIMULATION)
            {
                card.inquireDataForElements(ids);
                card.DeleteHandlerUpdate(new EventHandler(UpdateValues));
                card.AddHandlerUpdate(new EventHandler(parcel_reportPrepared));
            }
            else
            {
                //уже собрали данные
                parcel_reportPrepared(this,new EventArgs());
            }
        }

        private void parcel_reportPrepared(object sender, EventArgs e)
        {
            // Raises the report event once and then detaches itself. With no subscriber it does
            // nothing and stays attached, so it fires on a later update once someone subscribes.
            if (excelReportPrepared != null)
            {
                this.card.DeleteHandlerUpdate(new EventHandler(parcel_reportPrepared));
                GC.Collect();
                excelReportPrepared(this, new EventArgs());
            }
        }

        #endregion

        #endregion

        #region OnlyForUSB

        public int TimeInterval
        {
            // Which interval this means depends on the mode: the card's sending interval for a
            // live device, the replay timer for a recording, and otherwise the search tick. In
            // simulation the setter multiplies by ten and the getter returns the raw timer value;
            // for example, setting 50 gives a 500 ms timer, and reading then returns 500.
            get
            {
                if (_mode == ModelMode.CONNECTED || _mode == ModelMode.CONNECTING)
                {
                    return card.TimeIntervalForSending;
                }
                else if (_mode == ModelMode.SIMULATION)
                {
                    return (int)this.timer.Interval;
                }
                else
                {
                    return timeIntervalToInquire;
                }
            }
            set
            {
                if (_mode == ModelMode.CONNECTED || _mode == ModelMode.CONNECTING)
                {
                    card.TimeIntervalForSending = value;
                }
                else if (_mode == ModelMode.SIMULATION)
                {
                    this.timer.Interval = value * 10;
                }
                else
                {
                    // In the remaining modes, 99999 is not stored as an interval. Instead it
                    // starts a timer that every 300000 ms, that is five minutes, appends the time
                    // to the checkConnection file in the application folder and runs the scan
                    // again. Every device found is appended to the same file.
                    if (value == 99999)
                    {
                        Timer TimeForCheck = new Timer ()
                        {
                            Interval = 300000
                        };


                        string userPath = System.AppDomain.CurrentDomain.BaseDirectory;
                        if (!Directory.Exists(userPath))
                        {
                            Directory.CreateDirectory(userPath);
                        }
                        string pathToTxt = userPath + "//checkConnection";
                        if (!File.Exists(pathToTxt))
                        {
                            // An empty file is created if none exists, so the later appends have a
                            // file to open.
                            File.CreateText(pathToTxt).Close();
                        }
                        TimeForCheck.Elapsed += new ElapsedEventHandler(checkTimer_Elapsed);
                        // This handler stays on the device list for as long as the list exists.
                        // Each later call with 99999 adds another one, so each device found is
                        // then written once per call.
                        arr_devices.ev_DeviceFounded += (object o, EventsDeviceFounded e) =>
                            {
                                StreamWriter sw = new StreamWriter(pathToTxt, true);
                                sw.WriteLine("Адрес: " + e.address.ToString() +
                                    " Прибор: " + e.version);
                                sw.Close();
                            };
                        TimeForCheck.Start();
                        // The first check runs at once instead of after five minutes.
                        checkTimer_Elapsed(TimeForCheck, null);
                    }
                    else
                    {
                        this.timeIntervalToInquire = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs on a timer thread. It appends the current time, queues the clearing of the device
        /// buttons on the UI thread, then calls SearchDevices, which clears the list and starts a
        /// new scan.
        /// </summary>
        private void checkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "//checkConnection", true);
            sw.WriteLine(DateTime.Now);
            sw.Close();
            this.view.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
           new Action(
               () =>
                   {view.list_FoundedDevices.Children.Clear();}
           )
       );

            this.SearchDevices();
        }
        #endregion

        public IRegsMapper<s_registr> GetRegsMapper()
        {
            return card.RegMapper;
        }
        #region Графики

        /// <summary>
        /// Writes each recorded state's graph for element id to exportGraph.csv in the application
        /// folder, replacing any earlier file. Each record is loaded into the card and the
        /// element's content is read as Point[]. The card keeps the last record's data afterwards,
        /// and the active device must be a SimulatedDevice.
        /// </summary>
        public void exportGraphValues(int id)
        {
            SimulatedDevice simDevice = (SimulatedDevice)this.arr_devices[DeviceList.activeDevice];
            string userPath = System.AppDomain.CurrentDomain.BaseDirectory;
            if (!Directory.Exists(userPath))
            {
                Directory.CreateDirectory(userPath);
            }
            StreamWriter sw = File.CreateText(userPath + "//exportGraph.csv");
            for (int it_rec = 0; it_rec < simDevice.countofRecs; it_rec++)
            {
                SimulatingState newState = simDevice.GetStateNum(it_rec);
                card.SetDataSimulation(newState.map03, newState.map04, newState.graphs);
                Point[] points = (Point[])this.getValueForElementById(id);
                StringBuilder xLine = new StringBuilder();
                StringBuilder yLine = new StringBuilder();
                // Each record adds an X line and a Y line, every value prefixed by ';' and written
                // with three decimals in the current culture. For example, points (1,2) and (3,4)
                // give ";1.000;3.000" and ";2.000;4.000". The extra AppendLine leaves an empty
                // line after each Y line.
                foreach (Point pt in points)
                {
                    xLine.Append(";" + pt.X.ToString("F3"));
                    yLine.Append(";" + pt.Y.ToString("F3"));
                }
                sw.WriteLine(xLine);
                yLine.AppendLine();
                sw.WriteLine(yLine);
            }

            sw.Close();

        }
        #endregion
    }
}
