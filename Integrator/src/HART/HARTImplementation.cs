/*
 * Runs one HART device page in a WPF window. It builds HART request frames, decodes the replies
 * into shared command nodes, and turns XML descriptions into a tree of sheets and fields. It also
 * drives a two-point output-current calibration wizard. CreateInstance picks the page class from
 * the spec files in ./ext by device id, or else by protocol revision. Init renders the common and
 * then the device-specific description and shows the start sheet. Selecting a leaf sheet builds
 * its controls and queues its read frames; parseIt stores reply bytes and raises
 * allSentAndReceived, and updateVisualElements then refreshes the visible fields on the
 * dispatcher. Edits go through each element's setValueHandler to a setHandler entry that either
 * sends at once or marks the value for SendComplexCommand. commandNodes, _enums, _errors, both
 * status arrays and the preamble count are static, and so are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using System.Globalization;
using Integrator.HighLevel;
using Integrator.Interface;
using Integrator.lowLevel;

namespace Integrator.HART
{
	/// <summary>
	/// Base for device pages. The virtual members Init, addContentToTopPanel,
	/// generateCommandForSheet, analyseStatuses, parseIt and btnSend_Click are the points a derived
	/// class can replace. CreateInstance is the only place shown that creates an instance, and it
	/// always calls Init and then addContentToTopPanel.
	/// </summary>
	abstract class HARTImplementation : IDisposable
	{
        /// <summary>
        /// Keyed by command code; each node holds the request and response fields of one command.
        /// renderItFromXml fills it, and a later description replaces an earlier entry for the same
        /// command. parseIt writes received bytes into the response nodes, and generateDataToSend
        /// builds outgoing payloads from it. The field is static, so a value written through one
        /// page is seen by all of them.
        /// </summary>
        protected static Dictionary<e_hartCmd, HARTCommandNode> commandNodes = new Dictionary<e_hartCmd, HARTCommandNode>();

		/// <summary>
		/// Сооветствия fileName <-> Имя перечислителей
		/// </summary>
        public static Dictionary<string, HARTEnums[]> _enums = new Dictionary<string, HARTEnums[]>();

        /// <summary>
        /// Код ошибки (номер бита) <-> Ее описание
        /// </summary>
        public static Dictionary<byte, string> _errors = new Dictionary<byte, string>();

        /// <summary>
        /// startPlay assigns this to outParcel.IntervalOfSleep each time polling resumes.
        /// </summary>
        private const int INTERVAL_OF_SLEP = 100;

        /// <summary>
        /// Maps a device id to its page class. The static constructor fills it once per process
        /// from the spec files. It stays null, not empty, when no spec file exists, which is why
        /// CreateInstance checks for null before looking anything up.
        /// </summary>
        private static readonly Dictionary<int, Type> _deviceSpecificCards;

        /// <summary>
        /// parseIt raises this once per completed round, either at the first reply parsed after
        /// outParcel reports its queue sent, or at any reply to a dynamic command. startPlay hooks
        /// the view refresh to it, and each calibration step hooks a handler that removes itself on
        /// first call.
        /// </summary>
        public event EventHandler allSentAndReceived;

        /// <summary>
        /// True between startPlay and stopPlay.
        /// </summary>
        protected bool IsActive { get; set; }

        /// <summary>
        /// One flag per bit of the first status byte, with bit 0 first. analyseStatuses writes it,
        /// and createStatusBars sizes the panel from its length. It is static, so every instance
        /// shows the last decoded state.
        /// </summary>
        private static readonly bool[] commStatus = new bool[8];

        /// <summary>
        /// Same layout for the second status byte of a reply.
        /// </summary>
        private static readonly bool[] devStatus = new bool[8];

        /// <summary>
        /// Caption of the device-specific description, set in Init. It stays null when there is no
        /// such description, which leaves the top-panel label empty.
        /// </summary>
        private string devName;

        /// <summary>
        /// Runs once, before the type is first used. Each *spec.xml file in ./ext, relative to the
        /// working directory, can add one entry. The key is the root devid attribute parsed as hex,
        /// so "1A2B" gives 6699. The value is the type named by the class attribute inside the
        /// Integrator.HART namespace.
        /// </summary>
        static HARTImplementation()
        {
            string[] specDocs = Directory.GetFiles("./ext", "*spec.xml");
            // With no spec files the map is left null.
            if (specDocs.Length > 0)
            {
                _deviceSpecificCards = new Dictionary<int, Type>();

                foreach (string file in specDocs)
                {
                    XmlDocument devDoc = new XmlDocument();
                    devDoc.Load(file);

                    XmlNode specNode = devDoc.DocumentElement;
                    int devId;
                    // If two files carry the same devid, the first file enumerated keeps the
                    // entry. A devid that does not parse as hex skips the file.
                    if (int.TryParse(devDoc.DocumentElement.Attributes["devid"].Value, NumberStyles.HexNumber, NumberFormatInfo.CurrentInfo, out devId)
                        && !_deviceSpecificCards.ContainsKey(devId))
                    {
                        string className = specNode.Attributes["class"].Value;
                        // The false argument makes GetType return null instead of throwing when no
                        // such type exists, and that null is still stored under the id.
                        Type targetType = Type.GetType("Integrator.HART." + className, false);
                        _deviceSpecificCards.Add(devId, targetType);
                    }
                }
            }
        }

        /// <summary>
        /// Source of the common and device-specific XML descriptions that Init renders.
        /// </summary>
        readonly IXMLDefiner Definer;
        #region Панель вкладки, свойства для отображения мигающий элементов

        /// <summary>
        /// Top-panel grid holding the status bars, device label, send and receive ellipses and
        /// calibration button, all found again later by name through findViewElementByName.
        /// </summary>
        protected readonly Grid tabGrid;

        /// <summary>
        /// Transport for frames: AddCommand queues them for cyclic sending, and
        /// TransparentSendCommand sends one-off frames. Its send, receive and allSended events
        /// drive the indicators and the refresh timing.
        /// </summary>
        protected readonly IParcel outParcel;

        /// <summary>
        /// Main window shared by all instances. It must be assigned before Init, because the tree,
        /// the content grid and the Dispatcher used throughout are all reached through it.
        /// </summary>
        public static MainWindow Wnd;

        #endregion

        /// <summary>
        /// Maps an element id to the write action its setValueHandler runs. Ids missing from this
        /// table fall back to writing the value into the registers and sending that command at once
        /// (see recurse_RenderElements).
        /// </summary>
        protected Dictionary<int, SetValue<HARTNode>>  setHandler = new Dictionary<int, SetValue<HARTNode>> ();

        /// <summary>
        /// Maps an element id to a custom read formatter. Nothing in this class adds entries, and
        /// an entry only takes effect if it exists when the element is rendered, because the lookup
        /// happens at render time.
        /// </summary>
        protected Dictionary<int, lowLevel.Update<HARTNode>> updateHandler = new Dictionary<int, Update<HARTNode>>();

		/// <summary>
		/// Словарь соотвествия индекса (id) <-> элемента
		/// </summary>
		protected Dictionary<int, Element> elements = new Dictionary<int, Element>();

        /// <summary>
        /// Обновление параметров на вкладке для всех параметров
        /// </summary>
        public bool isInstantUpdate = true;

		/// <summary>
		/// Идентификаторы (index), которые необходимо скрыть
		/// </summary>
		protected List<int> _hiddenIDs = new List<int>();

		/// <summary>
		/// Device address written into every frame. In generateCommand a length of 1 selects start
		/// byte 0x02, and any other length selects 0x82.
		/// </summary>
		private byte[] _address = new byte[5];
		/// <summary>
		/// Адрес устройства на линиии HART
		/// </summary>
		public byte[] address { get { return _address; } set { _address = value; } }

		/// <summary>
		/// Адрес устройства на линиии HART в hex-виде
		/// </summary>
        public string addressHex { get { return BitConverter.ToString(_address).Replace("-", ""); } }

		/// <summary>
		/// Set when outParcel reports all queued commands sent. parseIt consumes it to raise
		/// allSentAndReceived once per round.
		/// </summary>
		private bool isPreparedToUpdate = false;

        /// <summary>
        /// Number of 0xFF bytes that open every frame. It is static because generateCommand is
        /// static. It starts at 7 and is replaced from the READ_UNIQUE_ID response on every
        /// startPlay.
        /// </summary>
        private static int preambuleCount = 7;

        private bool isOnceReadingComplete = false;

        /// <summary>
        /// The handler table is filled here, before any element is rendered or edited, because each
        /// element's setValueHandler looks up its id in setHandler when a value is set.
        /// </summary>
        protected HARTImplementation(byte[] in_address, IXMLDefiner inDefiner, IParcel parcel, Grid grid)
		{
			address = in_address;

            // Ids 31, 32 and 39 run SendComplexCommand for the whole current sheet and then
            // rebuild that sheet's read queue.
            setHandler.Add(31, btnSend_Click);   // Режим и выходной ток  (command 40)
            setHandler.Add(32, btnSend_Click);   // Операция PV (command 40)
            setHandler.Add(39, btnSend_Click);   // Установка параметров ЖК индикатора  (command 81)
            // SetZero ignores the edited value and sends SET_ZERO with whatever payload its
            // command node already holds.
            setHandler.Add(41, SetZero);        // Корректировка выходного тока

            // justSetHartNode only stores the value and flags it as changed; nothing is sent until
            // a send element (31, 32 or 39) runs SendComplexCommand. For example, if ids 26 and 28
            // are edited on that sheet and share one command, pressing send yields a single frame.
            setHandler.Add(27, justSetHartNode);   // Режим и выходной ток  (command 40)
            setHandler.Add(26, justSetHartNode);  // Временная постоянная PV (command 34)
            setHandler.Add(28, justSetHartNode);  // Временная постоянная вторичного параметра SV (command 34)
            setHandler.Add(29, justSetHartNode);  // Временная постоянная третичного параметра TV (command 34)
            setHandler.Add(40, justSetHartNode);  // Тег широкой полосы канала связи (command 22)
            setHandler.Add(36, justSetHartNode);  // Установка верхнего предела PV (command 44)
            setHandler.Add(37, justSetHartNode);  // Установка нижнего предела PV (command 44)
            // Reset sends a RESET frame regardless of the edited value.
            setHandler.Add(38, Reset);            // Расширенная самодиагностика
            setHandler.Add(42, justSetHartNode);  // Метка диапазона PV (command 18)
            // setPrimUnits stores the value without setting isValueChanged, so SendComplexCommand
            // never sends on account of these two ids.
            setHandler.Add(23, setPrimUnits);     // First unit
            setHandler.Add(24, setPrimUnits);     // Second unit


			Definer = inDefiner;
			outParcel = parcel;
			tabGrid = grid;

			// The allSended event only arms isPreparedToUpdate; the refresh itself happens when
			// parseIt handles the next reply.
			outParcel.allSended += new allCommandsSended(outParcel_allSended);
            // Send and receive callbacks recolour the two top-panel ellipses.
            outParcel.AddOnSendHandler(ColorizeSendIndicator);
            outParcel.AddOnReceiveHandler(ColorizeReceiveIndicator);
		}

		/// <summary>
		/// Сброс устройства
		/// </summary>
		/// <param name="regs"></param>
		/// <param name="value"></param>
		private void Reset(HARTNode[] regs, object value)
		{
            // The alarm is logged as soon as the frame is handed to outParcel, not when a reply
            // arrives.
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.RESET));
			Singleton_Logs.GetInstance().AddAlarmEvent("Device reseting completed");
		}

		/// <summary>
		/// инициализация карты устройства
		/// </summary>
		protected virtual void Init()
		{
			// The common description is rendered first and the specific one second.
			// renderItFromXml overwrites command nodes and elements that have the same key, so the
			// specific file wins for those. A repeated enum table name or error code throws
			// instead, and the exception is logged.
			renderItFromXml(Definer.getCommonDescription());

			XmlNode extDiscr = Definer.getSpecificDescription();
			if (extDiscr != null)
			{
				renderItFromXml(extDiscr);
				devName = extDiscr.Attributes["caption"].Value;
			}

			// Builds the tree from the virtual root id 0, whose header is the text returned by
			// getName.
			TreeViewItem root = createTreeContent(0);
            root.IsEnabled = true;
			root.IsExpanded = true;

			Wnd.MainTree.Items.Add(root);

            Sheet startSheet = getStartSheet();
            // Requests the primary variable once before the first sheet is shown.
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_PRIM_VAR_TRANSDUCER));
            // Shows the start sheet and queues its read frames through the same path as a user
            // selecting it. This works because createTreeContent made the sheet's visualComponent
            // its TreeViewItem.
            treeItemReading_Selected(startSheet.visualComponent, new RoutedEventArgs());
		}

        /// <summary>
        /// Коррекция выходного тока
        /// </summary>
        /// <param name="regs"></param>
        private void SetZero(HARTNode[] regs, object value)
        {
            // Only the node's current payload is used; regs and value are ignored.
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.SET_ZERO, commandNodes[e_hartCmd.SET_ZERO].generateDataToSend()));
        }

        private void ColorizeReceiveIndicator(object source, EventsConversation e)
        {
            // BeginInvoke queues the brush change on the window's dispatcher, which owns the
            // ellipses, and the callback returns without waiting. On a reply the receive ellipse
            // turns red and the send ellipse grey.
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() => 
                {
                    findViewElementByName<Ellipse>("sendIndicator").Fill = (Brush)Application.Current.FindResource("IndicatorGrey");
                    findViewElementByName<Ellipse>("receiveIndicator").Fill = (Brush)Application.Current.FindResource("ReceiveRed");
                }));
        }

        private void ColorizeSendIndicator(object source, EventsConversation e)
        {
            // The inverse of ColorizeReceiveIndicator: sending shows green on the send ellipse and
            // grey on the receive ellipse.
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() => 
                {
                    findViewElementByName<Ellipse>("sendIndicator").Fill = (Brush)Application.Current.FindResource("SendGreen");
                    findViewElementByName<Ellipse>("receiveIndicator").Fill = (Brush)Application.Current.FindResource("IndicatorGrey");
                }));
        }

		/// <summary>
		/// Создание интсанса HART-карты по её коду
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
        public static HARTImplementation CreateInstance(byte[] address, int hartRevision, IParcel parcel, Grid tabGrid)
		{
			// The XML file name is the first two address bytes in hex without padding: {0x1A,
			// 0x2B} gives "1A2B", while {0x05, 0x0A} gives "5A".
			StringBuilder sb = new StringBuilder();

			sb.Append(address[0].ToString("X"));
			sb.Append(address[1].ToString("X"));
			
			string fileName = sb.ToString();

			HARTImplementation instance = null;

            // The device id packs the same two bytes: {0x1A, 0x2B} gives 0x1A2B = 6699, which
            // matches a spec file's hex devid "1A2B".
            int devId = address[0] << 8 | address[1];

            if (_deviceSpecificCards != null && _deviceSpecificCards.ContainsKey(devId))
            {
                // GetConstructor finds only a public constructor whose parameter types match this
                // list exactly. When none does it returns null, the ?. operator yields null, and
                // the revision-based choice below runs instead.
                Type[] ctorArgTypes = new Type[] {typeof(byte[]), typeof(HartDefinerXML), typeof(Parcel), typeof(Grid)};
                instance = (HARTImplementation)(_deviceSpecificCards[devId].GetConstructor(ctorArgTypes)?.Invoke(new object[] { address, new HartDefinerXML(hartRevision, fileName), parcel, tabGrid }));
            }

            if (instance == null)
            {
                // Revision 7 gets Hart7; every other revision number gets Hart6.
                if (hartRevision == 7)
                {
                    instance = new Hart7(address, new HartDefinerXML(hartRevision, fileName), parcel, tabGrid);
                }
                else
                {
                    instance = new Hart6(address, new HartDefinerXML(hartRevision, fileName), parcel, tabGrid);
                }
            }
			// Init must run before addContentToTopPanel, because it sets devName, which the
			// top-panel label reads.
			instance.Init();
            instance.addContentToTopPanel();
			return instance;
		}

        /// <summary>
        /// Searches only the direct children of tabGrid and returns the first one with a matching
        /// type and Name. It returns null when nothing matches, so callers that dereference the
        /// result need the named element to be present.
        /// </summary>
        protected TElemType findViewElementByName<TElemType>(string name)
            where TElemType : FrameworkElement
        {
            foreach (FrameworkElement element in tabGrid.Children)
            {
                if (element is TElemType && element.Name == name)
                {
                    return (TElemType)element;
                }
            }
            return null;
        }

		/// <summary>
		/// Очистка отображаемых элементков (для нового устройства)
		/// </summary>
		private void clearViewElements()
		{
			// Removes the root tree items whose header equals getName(), then empties the shared
			// content grid along with its row and column definitions.
			for (int i = 0; i < Wnd.MainTree.Items.Count; i++)
			{
				TreeViewItem item = (TreeViewItem)Wnd.MainTree.Items[i];
				if ((string)item.Header == getName())
				{
					Wnd.MainTree.Items.Remove(item);
				}
			}
			Wnd.grid_Content.Children.Clear();
            Wnd.grid_Content.RowDefinitions.Clear();
			Wnd.grid_Content.ColumnDefinitions.Clear();
		}

		private string getName()
		{
			return "HART";
		}

		#region Логика обработки данных

		/// <summary>
		/// Only arms the flag; the counts passed in are not used.
		/// </summary>
		void outParcel_allSended(object sender, KeyValuePair<int, int> nums)
		{
			isPreparedToUpdate = true;
		}

		/// <summary>
		/// Обновление значений визуальных элементов на вкладке
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void updateVisualElements(object sender, EventArgs e)
		{
            try
            {
                // Runs on the UI thread because it reads the tree selection and writes to
                // controls. When the selection maps to no element, it falls back to the start
                // sheet.
                Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                    new Action(() =>
                    {
                        Control item = (Control)Wnd.MainTree.SelectedItem;
                        Element parent = getElementByVisualComponent(item) ?? getStartSheet();
                        foreach (var elem in getChildrenForId<SimpleElement<HARTNode>>(parent.pi_id))
                        {
                            // Hidden elements and labels have nothing to refresh.
                            if (elem.isHidden || elem is Label<HARTNode>)
                            {
                                continue;
                            }

                            // For elements that send request data, the stored response is shown
                            // only if it matches the request. Except is a set difference, so the
                            // element is skipped when a node's response bytes contain any value
                            // absent from its request bytes. For example, response {1,2} against
                            // request {2,1,3} passes, while {4} against {1} does not. Nodes with
                            // no bytes yet are not checked.
                            if (elem is IHARTElement)
                            {
                                Dictionary<HARTNode, byte[]> regsReqData = (elem as IHARTElement).ReadRequestData;
                                bool isRepeatRead = true;
                                foreach (KeyValuePair<HARTNode, byte[]> regitem in regsReqData)
                                {
                                    HARTNode cmdNode = commandNodes[regitem.Key.cmd].findNodeByName(regitem.Key.name);
                                    if (cmdNode.byteValue != null && cmdNode.byteValue.Except(regitem.Value).Any())
                                    {
                                        isRepeatRead = false;
                                        break;
                                    }
                                }
                                if (!isRepeatRead)
                                {
                                    continue;
                                }
                            }

                            // Leaves a control untouched while it has focus or while its write
                            // register holds an unsent edit, so polling does not overwrite typing.
                            // Both operands of & are evaluated.
                            if (!elem.visualComponent.IsFocused & !(elem.po_registr.Length > 1 && elem.po_registr[1].isValueChanged))
                            {
                                elem.updateVisualComponent();
                            }
                        }
                    }));
            }
            catch(Exception exc)
            {
                // Only exceptions raised while scheduling land here; the work itself runs later on
                // the dispatcher.
                Singleton_Logs.GetInstance().AddAlarmEvent(exc.Message);
            }
		}
		#endregion

		/// <summary>
		/// Запускает считывание значений на вкладке
		/// </summary>
		public void startPlay()
		{
            // Reads the preamble length from the preambuleCountms node of READ_UNIQUE_ID; this
            // throws if the description has no such command. Because preambuleCount is static, the
            // new length applies to frames built by every instance.
            preambuleCount = (int)commandNodes[e_hartCmd.READ_UNIQUE_ID].findNodeByName("preambuleCountms").value;
            // Re-renders the selected sheet, or the start sheet when nothing is selected. This
            // also refills the read queue before sending is enabled.
            object selected = Wnd.MainTree.SelectedItem == null ? getStartSheet().visualComponent : Wnd.MainTree.SelectedItem;
			treeItemReading_Selected(selected, null);

			outParcel.IntervalOfSleep = INTERVAL_OF_SLEP;
			outParcel.Enabled = true;
			// Each call adds one subscription of the refresh, and stopPlay removes one.
			allSentAndReceived += updateVisualElements;
            IsActive = true;

            isInstantUpdate = true;
		}

        /// <summary>
        /// Добавляет элементы управления в верхнюю панель панель
        /// </summary>
        public virtual void addContentToTopPanel()
        {
            // Grid cells used: column 0 row 3 holds the calibration button; column 1 rows 1, 2 and
            // 3 hold the device label, device status and communication status; column 2 rows 0 and
            // 1 hold the send and receive ellipses. The Name values are the keys that
            // findViewElementByName and analyseStatuses look up later.
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();

            /*Statuses bars*/
            StackPanel devStatusIndicators = createStatusBars("devStatus", devStatus);
            Grid.SetColumn(devStatusIndicators, 1);
            Grid.SetRow(devStatusIndicators, 2);
            tabGrid.Children.Add(devStatusIndicators);
            StackPanel commStatusIndicators = createStatusBars("commStatus", commStatus);
            Grid.SetColumn(commStatusIndicators, 1);
            Grid.SetRow(commStatusIndicators, 3);
            tabGrid.Children.Add(commStatusIndicators);

            /*Device label*/
            Label devNameLbl = new Label() { Content = devName, Style = (Style)Application.Current.Resources["DeviceLabel"], FontWeight = FontWeights.Bold };
            Grid.SetColumn(devNameLbl, 1);
            Grid.SetRow(devNameLbl, 1);
            tabGrid.Children.Add(devNameLbl);
            
            /*Indicators*/
            Ellipse send_indicator = new System.Windows.Shapes.Ellipse()
            {
                Fill = (Brush)Application.Current.FindResource("IndicatorGrey"),
                Width = 30,
                Height = 30,
                Name = "sendIndicator"
            };
            Grid.SetColumn(send_indicator, 2);
            Grid.SetRow(send_indicator, 0);
            tabGrid.Children.Add(send_indicator);
            Ellipse receive_indicator = new Ellipse()
            {
                Fill = (Brush)Application.Current.FindResource("IndicatorGrey"),
                Width = 30,
                Height = 30,
                Name = "receiveIndicator"
            };
            Grid.SetColumn(receive_indicator, 2);
            Grid.SetRow(receive_indicator, 1);
            tabGrid.Children.Add(receive_indicator);

            /*4-20 mA calibration*/
            Button calibrateBtn = new Button() { Content = textHandler.GetText("hartcalibration"), Name = "callibrateBtn" };
            // Calibrate_Click disables this button, and Calibrator_Closing finds it again by the
            // name callibrateBtn to re-enable it.
            calibrateBtn.Click += Calibrate_Click;
            Grid.SetColumn(calibrateBtn, 0);
            Grid.SetRow(calibrateBtn, 3);
            tabGrid.Children.Add(calibrateBtn);
        }

		/// <summary>
		/// генерирет последовательность команд для их отправки к устройству
		/// </summary>
		protected virtual void generateCommandForSheet(int id)
		{
            // Очищает очередь
            outParcel.ClearCommandsQueue();

            // Rebuilds the queue from scratch for the sheet with this id. Each element's command
            // is taken from its first register.
            SimpleElement<HARTNode>[] byParentItems = getChildrenForId<SimpleElement<HARTNode>>(id);
            Dictionary<int, e_hartCmd> cmdsTable = new Dictionary<int, e_hartCmd>();
            List<byte[]> cmds = new List<byte[]>();
            foreach (var item in byParentItems)
            {
                if (item.po_registr == null || item.po_registr[0] == null || item.po_registr.Length == 0)
                {
                    continue;
                }

                // Writes the element's request fields into the shared command node, so the payload
                // generated next carries them.
                if (item is IHARTElement)
                {
                    (item as IHARTElement).setRequestValue();
                }

                HARTCommandNode commandNode = commandNodes[item.po_registr[0].cmd];
                // Two elements that read the same command with the same request payload produce
                // equal frames, and only the first is kept. For example, three fields of one
                // command give one frame, while the same command with different request bytes
                // gives two.
                byte[] command = generateCommand(commandNode.cmd, commandNode.generateDataToSend());

                bool isExist = false;
                foreach (var cmd in cmds)
                {
                    // A frame counts as already present when an earlier one has the same bytes in
                    // the same order.
                    if (cmd.SequenceEqual(command))
                    {
                        isExist = true;
                        break;
                    }
                }
                if (!isExist)
                {
                    // cmdsTable maps each kept frame's position in cmds to its command, so the
                    // sending loop can look up the command type.
                    cmdsTable.Add(cmds.Count, commandNode.cmd);
                    cmds.Add(command);
                }
            }

            //Дополнительные команды
            if (commandNodes.ContainsKey(e_hartCmd.READ_ADDIT_STATUS))
            {
                // When the description defines READ_ADDIT_STATUS, it is added ahead of the sheet
                // frames with AddCommand's second argument set to true.
                var cmd = commandNodes[e_hartCmd.READ_ADDIT_STATUS];
                outParcel.AddCommand(generateCommand(cmd.cmd), true);
            }

            //Команды, сгруппированные из вкладки
            for (int i = 0; i < cmds.Count; i++)
            {
                byte[] command = cmds[i];
                // Frames of dynamic commands go out through TransparentSendCommand instead of the
                // queue; all others are queued with AddCommand. Separately, every dynamic reply
                // makes parseIt raise allSentAndReceived.
                if (commandNodes[cmdsTable[i]].typeCmd == e_typeCmd.DYNAMIC_COMMAND)
                {
                    outParcel.TransparentSendCommand(command);
                }
                else
                {
                    outParcel.AddCommand(command);
                }
            }
		}
		/// <summary>
		/// Остановка считывание значений на вкладке
		/// </summary>
		public void stopPlay()
		{
            // The reverse of startPlay: empties both outParcel queues, detaches the refresh and
            // clears the two flags.
            outParcel.ClearCommandsQueue();
            outParcel.ClearHighPriorityQueue();
			allSentAndReceived -= updateVisualElements;
            IsActive = false;
            isInstantUpdate = false;
		}

        /// <summary>
        /// Returns null when the command was never rendered. Otherwise the node search, including
        /// the inRequestField choice, is left to findNodeByName.
        /// </summary>
        public static HARTNode FindHartNode(e_hartCmd cmd, string name, bool inRequestField = false)
        {
            if (commandNodes.ContainsKey(cmd))
            {
                return commandNodes[cmd].findNodeByName(name, inRequestField);
            }
            return null;
        }

        #region SetValueHandlers

        /// <summary>
        /// Writes into the write register only; no changed flag is set and nothing is sent.
        /// </summary>
        protected void setPrimUnits(HARTNode[] regs, object value)
        {
            regs[1].value = value;
        }

        #endregion

		#region Рендеринг XML

		/// <summary>
		/// Рендеринг команд, таблиц перечислителей и ошибок
		/// </summary>
		/// <param name="extDiscr"></param>
		public void renderItFromXml(XmlNode extDiscr)
		{
            // Reads four optional sections in order: command formats, enum tables, error texts and
            // elements. Any exception is logged and ends the call, so the sections after a failing
            // one are not read.
            try
            {
                if (extDiscr["HartCommandFormat"] != null)
                {
                    XmlNode commandsNode = extDiscr["HartCommandFormat"];

                    for (int i = 0; i < commandsNode.ChildNodes.Count; i++)
                    {
                        var childs = commandsNode.ChildNodes[i];
                        HARTCommandNode item = HARTCommandNode.render(childs);
                        // Indexer assignment means a command defined again replaces the earlier
                        // node.
                        commandNodes[item.cmd] = item;
                    }
                }

                if (extDiscr["HartEnums"] != null)
                {
                    foreach (XmlNode enums in extDiscr["HartEnums"].ChildNodes)
                    {
                        // Each child of HartEnums becomes a table named by its tag. In each entry,
                        // the val attribute is parsed as a decimal int and the inner text becomes
                        // the caption.
                        HARTEnums[] enumsArr = new HARTEnums[enums.ChildNodes.Count];
                        for (int i = 0; i < enums.ChildNodes.Count; i++)
                        {
                            var child = enums.ChildNodes[i];
                            HARTEnums item = new HARTEnums() { code = int.Parse(child.Attributes["val"].Value), caption = child.InnerText };
                            enumsArr[i] = item;
                        }
                        // Add throws on a repeated table name, including one left over from an
                        // earlier page, because the table is static and only Dispose empties it.
                        _enums.Add(enums.Name, enumsArr);
                    }
                }

                if (extDiscr["Error"] != null)
                {
                    foreach (XmlNode error in extDiscr["Error"].ChildNodes)
                    {
                        // The error code is the decimal value attribute, 0 to 255; byte.Parse
                        // throws outside that range. analyseStatuses looks up the first status
                        // byte here when it lies between 1 and 0x7F.
                        byte value = byte.Parse(error.Attributes["value"].Value);
                        _errors.Add(value, error.Attributes["caption"].Value);
                    }
                }

                if (extDiscr["Elements"] != null)
                {
                    foreach (XmlNode elem in extDiscr["Elements"].ChildNodes)
                    {
                        // Top-level entries are stored by their id attribute, replacing any
                        // earlier entry with the same id.
                        int id = int.Parse(elem.Attributes["id"].Value);
                        if (elements.ContainsKey(id))
                        {
                            elements[id] = recurse_RenderElements(elem);
                        }
                        else
                        {
                            elements.Add(id, recurse_RenderElements(elem));
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(exc.Message);
            }
        }

		/// <summary>
		/// Рендеринг элементов отображения для XML
		/// </summary>
		/// <param name="node"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		protected Element recurse_RenderElements(XmlNode node, int count = 0)
		{
			// Walks the node's children and stores each rendered child in elements by its pi_id.
			// It then returns Sheet.renderTree(node) for the node itself, whatever res held inside
			// the loop.
			Element res = null;
			foreach (XmlNode xmlIt in node.ChildNodes)
			{
				if (xmlIt.Name == "sheet")
				{
					// Nested sheets recurse. Their children are numbered from 0 again, because
					// count is not passed on.
					res = recurse_RenderElements(xmlIt);
				}
				else
				{
                    // count++ gives each non-sheet child its position among this node's children:
                    // 0, 1, 2 and so on. HARTElement.findNode is the resolver passed in for the
                    // element's registers.
                    SimpleElement<HARTNode> newElement = SimpleElement<HARTNode>.renderSimpleElement(xmlIt, count++, HARTElement.findNode);

                    // edit and editSTR become a HARTElement, and list becomes a HartListElement;
                    // each reads its dependences from the same XML node. Other tags keep the plain
                    // element.
                    if (xmlIt.Name == "edit" || xmlIt.Name == "editSTR")
                    {
                        HARTElement hartElement = new HARTElement(newElement);
                        hartElement.RenderDependences(xmlIt);
                        newElement = hartElement;
                    }
                    else if (xmlIt.Name == "list")
                    {
                        HartListElement hartListElement = new HartListElement((ListElement<HARTNode>)newElement);
                        hartListElement.RenderDependences(xmlIt);
                        newElement = hartListElement;
                    }

                    // A formatter registered in updateHandler wins. Otherwise lists show the read
                    // register's value, or 0 when it is absent, and other elements show its
                    // ToString, or an empty string. newElement is declared inside the loop, so
                    // each lambda captures its own element.
                    newElement.updateHandler = updateHandler.ContainsKey(newElement.pi_id) ? updateHandler[newElement.pi_id] :
                        regs =>
                        {
                            if (newElement is HartListElement)
                            {
                                return regs[0] == null ? (object)0 : regs[0].value;
                            }
                            return (regs[0] == null ? string.Empty : regs[0].ToString());
                        };

                    // Every edit first refreshes the element's request fields. It then either runs
                    // the setHandler entry for its id, or writes the value into the write register
                    // and the read register (if present) and sends that command's payload at once.
                    newElement.setValueHandler = (regs, value) =>
                    {
                        if (newElement is IHARTElement)
                        {
                            (newElement as IHARTElement).setRequestValue();
                        }

                        if (setHandler.ContainsKey(newElement.pi_id))
                        {
                            setHandler[newElement.pi_id](regs, value);
                        }
                        else
                        {
                            regs[1].value = value;
                            if (regs[0] != null)
                            {
                                regs[0].value = value;
                            }

                            //Используется для отправки команд при вводек ключевых данных (например Tag)
                            byte[] sendingCommand = generateCommand(regs[1].cmd, commandNodes[regs[1].cmd].generateDataToSend());
                            outParcel.TransparentSendCommand(sendingCommand);

                            UIElement selectedItem = (UIElement)(Wnd.MainTree.SelectedItem);
                            if (selectedItem == null)
                            {
                                getStartSheet();
                                return;
                            }
                            Sheet currSheet = (Sheet)getElementByVisualComponent(selectedItem);
                        }
                    };
                    
					res = newElement;

					// _hiddenIDs has to be filled before rendering for this flag to be set. Hidden
					// elements are then skipped by the refresh and by SendComplexCommand.
					if (_hiddenIDs.Contains(res.pi_id))
					{
						res.isHidden = true;
					}
				}

                // Replaces an earlier element with the same pi_id, so the last rendered definition
                // wins.
                if (elements.ContainsKey(res.pi_id))
                {
                    elements[res.pi_id] = res;
                }
                else
                {
                    elements.Add(res.pi_id, res);
                }
			}
            res = Sheet.renderTree(node);
			return res;
		}

		#endregion

		#region Пользовательские обработчики

		/// <summary>
		/// Обработчик события на изменение значения в комбобоксе HART-команды 40 (установить вых. ток и режим)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        private void HartExtension_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Highlights a combo box whose selection differs from the device value and enables
                // the first MyButton found among the current sheet's children.
                SimpleElement<HARTNode> elem = (SimpleElement<HARTNode>)getElementByVisualComponent(sender as Control);
                ComboBox view = sender as ComboBox;
                UIElement selectedItem = (UIElement)(Wnd.MainTree.SelectedItem);
                Sheet currSheet = selectedItem != null ? (Sheet)getElementByVisualComponent(selectedItem) : getStartSheet();
                MyButton<HARTNode>[] btnsInSheet = getChildrenForId<MyButton<HARTNode>>(currSheet.pi_id);

                object currViewValue = elem.updateHandler(elem.po_registr);
                // The value from updateHandler is cast to int and compared with SelectedIndex. For
                // example, a stored value of 2 with index 0 selected turns the box light green.
                if (elem.po_registr.Length > 0 && (view.SelectedIndex != (int)currViewValue))
                {
                    view.Background = Brushes.LightGreen;
                    btnsInSheet[0].visualComponent.IsEnabled = true;
                }
                else
                {
                    view.Background = Brushes.White;
                }
            }
            catch (Exception exc)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(exc.Message);
            }
		}

		/// <summary>
		/// Обработчик события на изменение значения в текстбоксе HART-команды 40 (установить вых. ток и режим)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HartExtension_TextBoxKeyDown(object sender, KeyEventArgs e)
		{
            // The same check for text boxes. KeyDown is raised before the key alters Text, so the
            // comparison uses the text as it stood before this keystroke.
            SimpleElement<HARTNode> elem = (SimpleElement<HARTNode>)getElementByVisualComponent(sender as Control);
			TextBox view = sender as TextBox;
            UIElement selectedItem = (UIElement)(Wnd.MainTree.SelectedItem);
            Sheet currSheet = selectedItem != null ? (Sheet)getElementByVisualComponent(selectedItem) : getStartSheet();
            MyButton<HARTNode>[] btnsInSheet = getChildrenForId<MyButton<HARTNode>>(currSheet.pi_id);

            if (elem.po_registr.Length > 0 && (view.Text != elem.updateHandler(elem.po_registr).ToString()))
            {
                view.Background = Brushes.LightGreen;
                btnsInSheet[0].visualComponent.IsEnabled = true;
			}
			else
			{
                view.Background = Brushes.White;
			}
		}
        #endregion

        #region Обработка принятого кадра

        /// <summary>
        /// Проверка статусов
        /// </summary>
        /// <param name="codeError"></param>
        /// <param name="cmdNode"></param>
        protected virtual void analyseStatuses(byte[] codeError, HARTCommandNode cmdNode)
        {
            // codeError holds the two status bytes of a reply. Both are zero for frames that
            // parseIt reads with the 0x06 layout.
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            Singleton_Logs logs = Singleton_Logs.GetInstance();
            //Ошибки связи
            if (codeError[0] > 0x7F)
            {
                // The top bit is set, and the low seven bits are communication flags. For example,
                // 0x88 leaves 0x08, so only bit 3 is set. Bit 7 of commStatus always ends up false
                // in this branch.
                byte commStatusError = (byte)(codeError[0] & 0x7F);
                Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                    new Action(() =>
                    {
                        StackPanel commStatusPanel = findViewElementByName<StackPanel>("commStatus");
                        int bit = 0;
                        int mask = 1;
                        while (bit < commStatus.Length)
                        {
                            commStatus[bit] = (commStatusError & mask) == mask;
                            // Bit b is drawn on child Count - b - 1, so bit 0 is the last child;
                            // with 8 children, bit 3 lands on child 4. Set bits show ReceiveRed
                            // and clear bits show SendGreen.
                            int index = commStatusPanel.Children.Count - bit - 1;
                            (((commStatusPanel.Children[index] as Button).Content) as Ellipse).Fill = (commStatus[bit]) ? (Brush)Application.Current.FindResource("ReceiveRed") : (Brush)Application.Current.FindResource("SendGreen");
                            bit++; mask *= 2;
                        }
                    }));
            }
            else if (codeError[0] > 0)
            {
                //Ошибки протокола
                string errMsg = _errors.ContainsKey(codeError[0]) ? _errors[codeError[0]] : Singleton_TextHandler.GetInstance().GetText("UnknownError");
                // Values 1 to 0x7F are whole codes, looked up in _errors and logged. The
                // communication panel keeps its colours in this case.
                logs.AddAlarmEvent(errMsg);
            }
            else //Зануление статуса
            {
                // Zero clears every communication flag and paints all of them green.
                Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                    new Action(() =>
                    {
                        StackPanel commStatusPanel = findViewElementByName<StackPanel>("commStatus");
                        for (int i = 0; i < commStatus.Length; i++)
                        {
                            commStatus[i] = false;
                            int index = commStatusPanel.Children.Count - i - 1;
                            (((commStatusPanel.Children[index] as Button).Content) as Ellipse).Fill = (Brush)Application.Current.FindResource("SendGreen");
                        }
                    }));
            }
            // The second status byte is decoded in all three cases, with the same bit-to-child
            // mapping.
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                new Action(() =>
                {
                    StackPanel devStatusPanel = findViewElementByName<StackPanel>("devStatus");
                    int bit = 0;
                    int mask = 1;
                    while (bit < devStatus.Length)
                    {
                        devStatus[bit] = (codeError[1] & mask) == mask;
                        int index = devStatusPanel.Children.Count - bit - 1;
                        (((devStatusPanel.Children[index] as Button).Content) as Ellipse).Fill = (devStatus[bit]) ? (Brush)Application.Current.FindResource("ReceiveRed") : (Brush)Application.Current.FindResource("SendGreen");
                        bit++; mask *= 2;
                    }
                }));
        }
		/// <summary>
		/// Анализ полученного кадра
		/// </summary>
		/// <param name="data"></param>
		public virtual void parseIt(byte[] data)
		{
            try
            {
                // Skips the leading 0xFF preamble bytes; startPtr stops on the first other byte,
                // which selects the frame layout.
                byte currByte = data[0];
                int startPtr = 0;
                for (; currByte == 0xFF; currByte = data[++startPtr]) ;
                e_hartCmd command;
                byte[] codeError = new byte[2];
                // If that byte is 0x06, the command code sits two bytes later and no status is
                // read, so codeError stays zero. Otherwise the command sits six bytes later and
                // the status bytes at offsets 8 and 9. For example, with three preamble bytes the
                // command is data[9] and the status bytes are data[11] and data[12].
                if (currByte == 0x06)
                {
                    command = (e_hartCmd)data[startPtr + 2];
                }
                else
                {
                    command = (e_hartCmd)data[startPtr + 6];
                    codeError[0] = data[startPtr + 8];
                    codeError[1] = data[startPtr + 9];
                }
                // Replies to commands missing from the description are ignored, and so are their
                // statuses.
                if (!commandNodes.ContainsKey(command))
                {
                    return;
                }
                HARTCommandNode cmdNode = commandNodes[command];

                Singleton_Logs logs = Singleton_Logs.GetInstance();
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();

                // READ_UNIQUE_ID data starts at the first 0xFE byte anywhere in the frame; every
                // other command's data starts at startPtr + 10.
                int bytePtr = command == e_hartCmd.READ_UNIQUE_ID ? Array.IndexOf(data, (byte)0xFE) : startPtr + 10;
                int nodePtr = 0;
                // A reply to a setting command only logs the change; its bytes are not copied into
                // the nodes.
                if (cmdNode.typeCmd == e_typeCmd.SETTING)
                {
                    logs.AddAlarmEvent(textHandler.GetText("ChangingParameter") + cmdNode.caption);
                }
                else
                {
                    // Copies each response node's quantity bytes in order, and stops at the first
                    // node that would reach the final byte of data; the strict < keeps that byte
                    // out of every node. For example, with 20 bytes, bytePtr at 10 and node sizes
                    // 4 and 6, bytes 10 to 13 are copied and the second node is skipped.
                    for (; nodePtr < cmdNode.responseNodes.Length && bytePtr + cmdNode[nodePtr].quantity < data.Length; nodePtr++)
                    {
                        byte[] nodeBytes = new byte[cmdNode[nodePtr].quantity];
                        Array.Copy(data, bytePtr, nodeBytes, 0, nodeBytes.Length);
                        cmdNode[nodePtr].byteValue = nodeBytes;
                        bytePtr += cmdNode[nodePtr].quantity;
                    }
                }

                // Raises the event once per queue round (flag armed by outParcel_allSended) or on
                // every dynamic reply, then disarms the flag.
                if (isPreparedToUpdate || cmdNode.typeCmd == e_typeCmd.DYNAMIC_COMMAND)
                {
                    allSentAndReceived?.Invoke(this, new EventArgs());
                    isPreparedToUpdate = false;
                }

                // Statuses are analysed after the values are stored, so a failure in the status
                // display does not stop the values from being kept.
                this.analyseStatuses(codeError, cmdNode);
            }
            catch(Exception exc)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(exc.Message);
            }
		}
        #endregion

		public void addCommand(byte[] command)
		{
		}

		/// <summary>
		/// Достает данные для отправки к устройству HART-команды
		/// </summary>
		/// <param name="nodeName"></param>
		/// <returns></returns>
		public object getNodeData(string nodeName)
		{
			return null;
		}

		/// <summary>
		/// Достает байты данных для отправки к устройству HART-команды
		/// </summary>
		/// <param name="nodeName"></param>
		/// <returns></returns>
		public byte[] getBytes(string nodeName)
		{
			return null;
		}

		/// <summary>
		/// Генерация HART-команды с проверкой контрольной суммы
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		protected byte[] generateCommand(e_hartCmd cmd,
			byte[] data = null)
		{
            // Uses this page's address with the shared static builder.
            return generateCommand(cmd, this.address, data);
		}

        /// <summary>
        /// Frame layout: preambuleCount bytes of 0xFF, the start byte (0x02 for a one-byte address,
        /// 0x82 otherwise), the address, the command, the length, the payload, then the XOR of
        /// every byte from the start byte on. For example, address {0x05}, command byte 0x01 and no
        /// payload give seven 0xFF, 02, 05, 01, 00, and check 0x02^0x05^0x01 = 0x06.
        /// </summary>
        public static byte[] generateCommand(e_hartCmd cmd,
			byte[] address, byte[] data = null)
        {
            List<byte> response = new List<byte>();
            byte check = 0;

            //Задание преамбулы
            for (int i = 0; i < preambuleCount; i++)
            {
                response.Add(0xFF);
            }

            #region Задание адреса
            if (address.Length == 1)
            {
                response.Add(0x02);
                check ^= 0x02; //Первый байт адреса типа
            }
            else
            {
                response.Add(0x82);
                check ^= 0x82; //Первый байт адреса типа
            }
            response.AddRange(address);
            foreach (var _byte in address)
            {
                check ^= _byte;
            }
            #endregion

            #region Задание кода команды
            response.Add((byte)cmd);
            check ^= (byte)cmd;
            #endregion

            #region Нагрузка
            // The length is the payload size in one byte, so sizes over 255 keep only their low
            // eight bits.
            if (data != null && data.Length > 0)
            {
                response.Add((byte)data.Length);
                check ^= (byte)data.Length;

                response.AddRange(data);
                foreach (var _byte in data)
                {
                    check ^= _byte;
                }
            }
            else
            {
                // A null or empty payload sends a zero length byte; XOR with zero leaves check
                // unchanged.
                response.Add(0);
                check ^= 0;
            }
            #endregion

            #region Задание контрольной суммы
            response.Add(check);
            #endregion

            return response.ToArray();
        }

		#region Реализация IDisposable
		/// <summary>
		/// Уничтожение текущего объекта
		/// </summary>
		public void Dispose()
		{
			// commandNodes, _enums and _errors are static, so this empties them for every
			// instance; they are filled again the next time a description is rendered.
			elements.Clear();
			commandNodes.Clear();
			_enums.Clear();
			_errors.Clear();
			clearViewElements();
		}
		#endregion

        #region Работа с визуальной составляющей
        /// <summary>
        /// Сгенерировать древовидное меню для вкладки
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TreeViewItem createTreeContent(int id = 0)
        {
            // Id 0 stands for the root. Other headers come from the element's caption, so elements
            // must already hold every sheet id.
            TreeViewItem result = new TreeViewItem() { Header = (id > 0) ? elements[id].ps_caption : getName() };

            Element[] children = getChildrenForId<Sheet>(id);
            // Only leaf sheets get the Selected handler; inner nodes just expand.
            if (children.Length < 1) //Если у узла нет дочерних элементов, то установить обработчик 
            {
                result.Selected += new RoutedEventHandler(treeItemReading_Selected);
            }

            foreach (Element el in children)
            {
                TreeViewItem child = createTreeContent(el.pi_id);
                // Storing the TreeViewItem as the sheet's visualComponent is what lets
                // getElementByVisualComponent map a tree selection back to its sheet.
                el.visualComponent = child;
                result.Items.Add(child);
            }
            return result;
        }

        /// <summary>
        /// Получить все дочерние элементы для родительского элемента по id
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        protected T[] getChildrenForId<T>(int id)
            where T : Element
        {
            // Linear scan over all elements; the result follows the dictionary's enumeration
            // order.
            List<T> result = new List<T>();
            foreach (KeyValuePair<int, Element> elem in elements)
            {
                if (elem.Value.pi_parent_id == id && elem.Value is T)
                {
                    result.Add((T)elem.Value);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Получить главный лист
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Sheet getStartSheet()
        {
            // The first sheet flagged isStart is returned as soon as it is met. Otherwise the
            // result is the first sheet enumerated, or null when elements holds no sheet.
            int count = 0;
            Sheet firstSheet = null;
            foreach (KeyValuePair<int, Element> elem in elements)
            {
                if (elem.Value is Sheet)
                {
                    if (count++ == 0)
                    {
                        firstSheet = (Sheet)elem.Value;
                    }
                }
                if (elem.Value is Sheet && ((Sheet)elem.Value).isStart)
                {
                    return (Sheet)elem.Value;
                }
            }
            return firstSheet;
        }

        /// <summary>
        /// Выбор элемента в древовидном списке
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void treeItemReading_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the content grid and lays out two equal star columns before building the
                // sheet.
                Wnd.grid_Content.RowDefinitions.Clear();
                Wnd.grid_Content.ColumnDefinitions.Clear();
                Wnd.grid_Content.Children.Clear();
                Wnd.grid_Content.UpdateLayout();

                ColumnDefinition col1 = new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) };
                Wnd.grid_Content.ColumnDefinitions.Add(col1);
                ColumnDefinition col2 = new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) };
                Wnd.grid_Content.ColumnDefinitions.Add(col2);

                // sender is a TreeViewItem, or the start sheet's visual component when called from
                // Init or startPlay. A control that maps to no element leaves curr null, and the
                // resulting exception is logged by the catch below.
                Element curr = getElementByVisualComponent(sender as Control);
                // Refills the read queue before the controls are created.
                generateCommandForSheet(curr.pi_id);

                SimpleElement<HARTNode>[] byParentItems = getChildrenForId<SimpleElement<HARTNode>>(curr.pi_id);

                // Unsent edits on every element, not only this sheet, lose their changed flag, so
                // switching sheets discards pending writes.
                foreach (var it in elements)
                {
                    if (it.Value is SimpleElement<HARTNode> && ((SimpleElement<HARTNode>)it.Value).po_registr.Length > 1 && ((SimpleElement<HARTNode>)it.Value).po_registr[1].isValueChanged)
                    {
                        ((SimpleElement<HARTNode>)it.Value).po_registr[1].isValueChanged = false;
                    }
                }

                foreach (var elem in byParentItems)
                {
                    Control view = elem.createVisualComponent();
                    // Read as (exactly one non-null register) or (view already disabled).
                    // Read-only fields and controls that come back disabled are greyed with RGB
                    // 227, 227, 227 and black text.
                    if (elem.po_registr.Length == 1 && elem.po_registr[0] != null || !view.IsEnabled)
                    {
                        view.IsEnabled = false;
                        view.Background = new SolidColorBrush(Color.FromRgb(227, 227, 227));
                        view.Foreground = Brushes.Black;
                    }

                    // Text boxes with any setHandler entry get the key-down highlight. Combo boxes
                    // get the selection highlight only when their entry is justSetHartNode, and
                    // delegates compare equal by target and method.
                    if (view is TextBox && setHandler.ContainsKey(elem.pi_id)){
                        (view as TextBox).KeyDown += HartExtension_TextBoxKeyDown;
                    }
                    else if (view is ComboBox && setHandler.ContainsKey(elem.pi_id) && setHandler[elem.pi_id] == justSetHartNode)
                    {
                        (view as ComboBox).SelectionChanged += HartExtension_SelectionChanged;
                    }

                    //Устанавливает изменения полей, если из формы был введен неверный формат
                    view.LostFocus += (obj, eventArgs)
                    =>
                    {
                        // On LostFocus, text that differs from the shown value is committed. Edit
                        // fields commit only if the text parses as a double in the current
                        // culture; otherwise the text is left as it is. editSTR fields commit the
                        // text as-is. For example, "12.5" in an edit field calls setValueHandler
                        // with 12.5 and turns the box green.
                        SimpleElement<HARTNode> thisElem = (SimpleElement<HARTNode>)getElementByVisualComponent(obj as UIElement);

                        if (obj is TextBox && thisElem.pe_view == "edit" && ((string)thisElem.updateHandler(thisElem.po_registr) != (obj as TextBox).Text))
                        {
                            double numericDecValue;
                            if (double.TryParse((obj as TextBox).Text, out numericDecValue))
                            {
                                thisElem.setValueHandler(thisElem.po_registr, numericDecValue);
                                view.Background = Brushes.LightGreen;
                            }
                        }
                        else if (obj is TextBox && thisElem.pe_view == "editSTR" && ((string)thisElem.updateHandler(thisElem.po_registr) != (obj as TextBox).Text))
                        {
                            thisElem.setValueHandler(thisElem.po_registr, (obj as TextBox).Text);
                            view.Background = Brushes.LightGreen;
                        }
                    };

                    Label lbl = elem.CreateLabel();

                    // One auto-height row is added per element, and one more after the loop.
                    Wnd.grid_Content.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
					//Входит textblock
                    Wnd.grid_Content.Children.Add(view);
					
                    //Лейбл справа
                    if (lbl != null)
                    {
                        Wnd.grid_Content.Children.Add(lbl);
                    }
                }
                Wnd.grid_Content.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            }
            catch (Exception exc)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(exc.Message);
            }
        }

        /// <summary>
        /// Получить элемент модели по визуальному отображению
        /// </summary>
        /// <param name="visualComponent"></param>
        /// <returns></returns>
        protected Element getElementByVisualComponent(UIElement visualComponent)
        {
            // Matches by reference over all elements; null input or no match returns null.
            if (visualComponent == null)
            {
                return null;
            }

            foreach (KeyValuePair<int, Element> par in elements)
            {
                if (par.Value.visualComponent == visualComponent)
                {
                    return par.Value;
                }
            }
            return null;
        }     
        #endregion

        #region Калибровка
        /// <summary>
        /// Opens the calibration wizard. It stops polling so only the wizard's frames are sent,
        /// announces four steps to the calibrator, and wires Next to Calibrator_step1.
        /// </summary>
        private void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            Singleton_TextHandler text_hndl = Singleton_TextHandler.GetInstance();
            // The button stays off until the wizard closes.
            ((Button)sender).IsEnabled = false;

            CalibratorViewGrid view_one = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT });
            TextBlock txtBlock = new TextBlock();
            txtBlock.Text = text_hndl.GetText("hartcalibrationIntroduce");
            txtBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            Grid.SetColumn(txtBlock, 0); Grid.SetRow(txtBlock, 0);
            view_one.Children.Add(txtBlock);
            view_one.next += Calibrator_step1;
            this.stopPlay();
            Calibrator calibrator = Calibrator.GetInstance();
            calibrator.devicePicture.Source = Card.getPicture("EV200_V80", TypeDevicePicture.CALIBRATOR);
            calibrator.Owner = Wnd;
            Calibrator.countOfSteps = 4;
            calibrator.SetContent(view_one);
            // Closing restarts polling and re-enables the button, at whatever step the wizard was
            // closed.
            calibrator.Closing += Calibrator_Closing;
        }

        private void Calibrator_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.startPlay();
            this.findViewElementByName<Button>("callibrateBtn").IsEnabled = true;
        }

        /// <summary>
        /// Sets the fixed output to 4, the low end of the 4-20 mA range named in the panel comment,
        /// sends it, then requests the current reading.
        /// </summary>
        private void Calibrator_step1(object sender, CalibratorButtonClickArgs e)
        {
            commandNodes[e_hartCmd.FIXED_CURR].findNodeByName("fixedcurrent").value = 4d;
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.FIXED_CURR, commandNodes[e_hartCmd.FIXED_CURR].generateDataToSend()));
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_CUR_AND_RANGE));
            Calibrator calibrator = Calibrator.GetInstance();
            // Subscribed after sending. step1Received removes itself first, so it runs once per
            // subscription.
            allSentAndReceived += step1Received;
        }

        private void step1Received(object sender, EventArgs e)
        {
            allSentAndReceived -= step1Received;
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
            new Action
                (
                    delegate()
                    {
                        CalibratorViewGrid view_two = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2);

                        // Shows the current the device reports in its READ_CUR_AND_RANGE node and
                        // asks for the measured value in the text box named realCurrent, which
                        // step 2 reads back by that name.
                        TextBlock curr = new TextBlock() { Text = text.GetText("hartcalibrationcurrentvalue") + commandNodes[e_hartCmd.READ_CUR_AND_RANGE].findNodeByName("current").value.ToString() };
                        Grid.SetColumn(curr, 0); Grid.SetRow(curr, 0);
                        view_two.Children.Add(curr);
                        Label text_repl = new Label() { Content = text.GetText("hartreadcurrentvalue"), Style = (Style)Application.Current.Resources["DeviceLabel"] };
                        Grid.SetColumn(text_repl, 0); Grid.SetRow(text_repl, 1);
                        view_two.Children.Add(text_repl);
                        TextBox currReal = new TextBox() { Name = "realCurrent" };
                        Grid.SetColumn(currReal, 1); Grid.SetRow(currReal, 1);
                        view_two.Children.Add(currReal);

                        Calibrator.GetInstance().SetContent(view_two);
                        view_two.next += Calibrator_step2;
                    }
                )
            );
        }

        private void Calibrator_step2(object sender, CalibratorButtonClickArgs e)
        {
            object value;
            // Input that is not a double logs WrongValue and redraws the step 1 page without
            // sending anything.
            if (!Card.CheckRightValue((e.getElementByName("realCurrent") as TextBox)?.Text, typeof(double), out value))
            {
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                Singleton_Logs.GetInstance().AddAlarmEvent(text.GetText("WrongValue"));
                step1Received(null, new EventArgs());
            }
            else
            {
                // A measured value other than exactly 4, such as 4.02, goes to TRIM_DAC_ZERO as
                // trimmincurrent. Exactly 4 skips trimming and moves on to the 20 step.
                if ((double)value != 4d)
                {
                    HARTCommandNode node = commandNodes[e_hartCmd.TRIM_DAC_ZERO];
                    node.findNodeByName("trimmincurrent").value = (double)value;
                    outParcel.TransparentSendCommand(generateCommand(node.cmd, commandNodes[e_hartCmd.TRIM_DAC_ZERO].generateDataToSend()));
                    allSentAndReceived += step2Received;
                }
                else
                {
                    this.Calibrator_step3(null, null);
                }
            }
        }

        /// <summary>
        /// Both check pages use this builder, so they share the Cancel behaviour; callers wire Yes
        /// and No themselves.
        /// </summary>
        private CalibratorViewGrid generateCheckView(string text)
        {
            CalibratorViewGrid view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.YES, CalibratorButtons.NO, CalibratorButtons.CANCEL }, 1);
            TextBlock txtBlock = new TextBlock();
            txtBlock.Text = text;
            txtBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            Grid.SetColumn(txtBlock, 0); Grid.SetRow(txtBlock, 0);
            view.Children.Add(txtBlock);
            view.cancel += (obj, args) => {
                // Cancel sets the fixed current back to 0.
                commandNodes[e_hartCmd.FIXED_CURR].findNodeByName("fixedcurrent").value = 0d;
                outParcel.TransparentSendCommand(generateCommand(e_hartCmd.FIXED_CURR, commandNodes[e_hartCmd.FIXED_CURR].generateDataToSend()));
            };
            return view;
        }

        private void step2Received(object sender, EventArgs e)
        {
            allSentAndReceived -= step2Received;
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                        delegate()
                        {
                            CalibratorViewGrid viewTest = generateCheckView(text.GetText("hartcalibrationcheckmincurrent"));
                            // No shows the step 1 reading page again without resending the 4
                            // setting; Yes moves on to the 20 step.
                            viewTest.no += this.step1Received;
                            viewTest.yes += this.Calibrator_step3;
                            Calibrator.GetInstance().SetContent(viewTest);
                        }
                )
            );
        }

        /// <summary>
        /// Mirrors step 1 at the top of the range: fixed output 20, then a current read.
        /// </summary>
        private void Calibrator_step3(object sender, CalibratorButtonClickArgs e)
        {
            commandNodes[e_hartCmd.FIXED_CURR].findNodeByName("fixedcurrent").value = 20d;
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.FIXED_CURR, commandNodes[e_hartCmd.FIXED_CURR].generateDataToSend()));
            outParcel.TransparentSendCommand(generateCommand(e_hartCmd.READ_CUR_AND_RANGE));
            Calibrator calibrator = Calibrator.GetInstance();
            // step3Recived removes itself on first call, as step1Received does.
            allSentAndReceived += step3Recived;
        }

        private void step3Recived(object sender, EventArgs e)
        {
            allSentAndReceived -= step3Recived;
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
            new Action
                (
                    delegate()
                    {
                        CalibratorViewGrid step3view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2);
                        TextBlock curr = new TextBlock() { Text = text.GetText("hartcalibrationcurrentvalue") + commandNodes[e_hartCmd.READ_CUR_AND_RANGE].findNodeByName("current").value.ToString() };
                        Grid.SetColumn(curr, 0); Grid.SetRow(curr, 0);
                        step3view.Children.Add(curr);
                        Label text_repl = new Label() { Content = text.GetText("hartreadcurrentvalue"), Style = (Style)Application.Current.Resources["DeviceLabel"] };
                        Grid.SetColumn(text_repl, 0); Grid.SetRow(text_repl, 1);
                        step3view.Children.Add(text_repl);
                        TextBox currRealView = new TextBox() { Name = "realCurrent" };
                        Grid.SetColumn(currRealView, 1); Grid.SetRow(currRealView, 1);
                        step3view.Children.Add(currRealView);

                        Calibrator.GetInstance().SetContent(step3view);
                        step3view.next += Calibrator_step4;
                    }
                )
            );
        }

        private void Calibrator_step4(object sender, CalibratorButtonClickArgs e)
        {
            object value;
            // Invalid input logs WrongValue and redraws the step 3 page without sending anything.
            if (!Card.CheckRightValue((e.getElementByName("realCurrent") as TextBox)?.Text, typeof(double), out value))
            {
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                Singleton_Logs.GetInstance().AddAlarmEvent(text.GetText("WrongValue"));
                step3Recived(null, new EventArgs());
            }
            else
            {
                // A measured value other than exactly 20 goes to TRIM_DAC_GAIN as trimmaxcurrent;
                // exactly 20 jumps straight to the final page.
                if ((double)value != 20d)
                {
                    HARTCommandNode node = commandNodes[e_hartCmd.TRIM_DAC_GAIN];
                    node.findNodeByName("trimmaxcurrent").value = (double)value;
                    outParcel.TransparentSendCommand(generateCommand(node.cmd, commandNodes[e_hartCmd.TRIM_DAC_GAIN].generateDataToSend()));
                    allSentAndReceived += step4Received;
                }
                else
                {
                    this.Calibrator_step5(null, null);
                }
            }
        }

        private void step4Received(object sender, EventArgs e)
        {
            allSentAndReceived -= step4Received;
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                new Action(
                        delegate()
                        {
                            CalibratorViewGrid viewTest = generateCheckView(text.GetText("hartcalibrationcheckmincurrent20ma"));

                            // No repeats step 3, which resends the 20 setting and reads again; Yes
                            // goes to the final page.
                            viewTest.no += (args, nargs) => this.Calibrator_step3(args, nargs);
                            viewTest.yes += (args, nargs) => this.Calibrator_step5(args, nargs);

                            Calibrator.GetInstance().SetContent(viewTest);
                        }
                    )
                );
        }

        private void Calibrator_step5(object sender, CalibratorButtonClickArgs e)
        {
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            Wnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, 
                new Action
                    (
                        delegate()
                        {
                            CalibratorViewGrid lastView = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.FINISH });
                            // Finish returns the output to 0 and restarts polling. The
                            // calibrator's own finish event then destroys the calibrator.
                            lastView.finish += (args, data) =>
                            {
                                commandNodes[e_hartCmd.FIXED_CURR].findNodeByName("fixedcurrent").value = 0d;
                                outParcel.TransparentSendCommand(generateCommand(e_hartCmd.FIXED_CURR, commandNodes[e_hartCmd.FIXED_CURR].generateDataToSend()));
                                this.startPlay();
                            };

                            TextBlock txtBlock = new TextBlock();
                            txtBlock.Text = text.GetText("hartcallibrationfinished");
                            txtBlock.TextWrapping = TextWrapping.WrapWithOverflow;
                            Grid.SetColumn(txtBlock, 0); Grid.SetRow(txtBlock, 0);
                            lastView.Children.Add(txtBlock);

                            Calibrator calibrator = Calibrator.GetInstance();
                            calibrator.SetContent(lastView);

                            calibrator.finish += (a, data) =>
                            {
                                Calibrator.DestroyCalibrator();
                            };
                        }
                    )
                );
        }
        #endregion        

        #region Handlers for SetValue
        /// <summary>
        /// Makes two passes over the current sheet. The first pass copies the device's read bytes
        /// into each untouched write register: from the third register when there is one, else from
        /// the first for two-register elements. This way commands built next keep the current
        /// values of fields the user did not edit. The second pass sends one frame per changed
        /// command.
        /// </summary>
        protected void SendComplexCommand(HARTNode[] regs)
        {
            try
            {
                UIElement selectedItem = (UIElement)(Wnd.MainTree.SelectedItem);
                Sheet currSheet = selectedItem != null ? (Sheet)getElementByVisualComponent(selectedItem) : getStartSheet();
                SimpleElement<HARTNode>[] byParentItems = getChildrenForId<SimpleElement<HARTNode>>(currSheet.pi_id);

                List<e_hartCmd> alreadySend = new List<e_hartCmd>();

                foreach (SimpleElement<HARTNode> child in byParentItems)
                {
                    if (child.po_registr.Length > 2 && child.po_registr[2] != null && !child.po_registr[1].isValueChanged)
                    {
                        child.po_registr[1].byteValue = child.po_registr[2].byteValue;
                    }
                    else if (child.po_registr[0] != null && child.po_registr.Length == 2 && !child.po_registr[1].isValueChanged && child.po_registr[0].byteValue != null)
                    {
                        child.po_registr[1].byteValue = child.po_registr[0].byteValue;
                    }
                }

                foreach (SimpleElement<HARTNode> child in byParentItems)
                {
                    if (!(child is Label<HARTNode>) && child.isHidden == false)
                    {
                        if (child.po_registr[0] != null)
                        {
                            child.po_registr[0].isValueChanged = false;
                        }
                        // alreadySend records each command sent in this call, so several edited
                        // fields of one command produce a single frame.
                        if (child.po_registr.Length == 2 && child.po_registr[1].isValueChanged && !alreadySend.Contains(child.po_registr[1].cmd))
                        {
                            alreadySend.Add(child.po_registr[1].cmd);

                            byte[] sendData = commandNodes[child.po_registr[1].cmd].generateDataToSend();
                            // A null payload ends the whole call; later commands are not sent and
                            // their changed flags stay set.
                            if (sendData == null)
                            {
                                return;
                            }
                            this.outParcel.TransparentSendCommand(generateCommand(child.po_registr[1].cmd, sendData));
                            child.po_registr[1].isValueChanged = false;
                        }

                        // Removes the green edit highlight from enabled controls; buttons are
                        // excluded.
                        if (!(child is MyButton<HARTNode>) && child.visualComponent.IsEnabled)
                        {
                            child.visualComponent.Background = Brushes.White;
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Отправка команды 40
        /// </summary>
        /// <param name="regs"></param>
        /// <param name="value"></param>
        protected virtual void btnSend_Click(HARTNode[] regs, object value)
        {
            // Sends the current sheet's pending writes, then rebuilds its read queue so the next
            // round reads the new values back.
            this.SendComplexCommand(regs);
            UIElement selectedItem = (UIElement)(Wnd.MainTree.SelectedItem);
            Sheet currSheet = selectedItem != null ? (Sheet)getElementByVisualComponent(selectedItem) : getStartSheet();
            this.generateCommandForSheet(currSheet.pi_id);
        }

        /// <summary>
        /// Has the updateHandler shape; it ignores regs and returns an empty string.
        /// </summary>
        protected object resetTextBoxValue(HARTNode[] regs)
        {
            return "";
        }

        /// <summary>
        /// Has the updateHandler shape; it ignores regs and returns the string "100".
        /// </summary>
        protected object resetComboBoxValue(HARTNode[] regs)
        {
            return "100";
        }

        /// <summary>
        /// Stores the value without flagging it as changed, and sets the nosenseData field of the
        /// same command to a fixed two-byte value.
        /// </summary>
        protected void setDevVar(HARTNode[] regs, object value)
        {
            regs[1].value = value;
            commandNodes[regs[1].cmd].findNodeByName("nosenseData").byteValue = new byte[] { 0x01, 0xFB };
        }

        /// <summary>
        /// Stores the value and flags it for the next SendComplexCommand.
        /// </summary>
        protected void justSetHartNode(HARTNode[] regs, object value)
        {
            regs[1].value = value;
            regs[1].isValueChanged = true;
        }
        #endregion

        #region Create StatusBars
        /// <summary>
        /// Adds one indicator per entry of statusArr, in bit order 0 to 7. analyseStatuses later
        /// colours bit b on child Count - b - 1.
        /// </summary>
        protected StackPanel createStatusBars(string stackPanelName, bool[] statusArr)
        {
            StackPanel statusPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Name = stackPanelName
            };
            for (int i = 0; i < statusArr.Length; i++)
            {
                statusPanel.Children.Add(CreateStatusIndicator(stackPanelName, i));
            }
            return statusPanel;
        }

        /// <summary>
        /// A flat button holding a 12-unit ellipse that starts green. The tooltip text key is
        /// hartStatus plus the panel name plus the bit, for example hartStatusdevStatus3.
        /// </summary>
        protected Button CreateStatusIndicator(string panelName, int bitIndex)
        {
            Button newButt = new Button()
            {
                Background = null,
                BorderBrush = null,
                BorderThickness = new Thickness(0),
                MinWidth = 12,
                MinHeight = 12
            };
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            newButt.ToolTip = text.GetText("hartStatus" + panelName + bitIndex.ToString());

            Ellipse ell = new Ellipse()
            {
                Fill = (Brush)(Application.Current.FindResource("SendGreen")),
                Width = 12,
                Height = 12
            };
            newButt.Content = ell;
            return newButt;
        }
        #endregion
    }
}
