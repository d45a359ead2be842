using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml;
using Integrator.HighLevel;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Action of the "Yes" button of a calibration wizard step.
    /// </summary>
    public delegate void YesButtonCalibrator();

    /// <summary>
    /// Base of every Modbus device driver. The device XML (Devices_card) gives the tree of sheets
    /// and elements with their registers; the driver gives handlers keyed by element id. The card
    /// keeps the register cache (Answers), builds the read requests of the shown sheet into its
    /// send queue (Parcel) and writes values back to the device.
    /// </summary>
    public abstract class Card : IDisposable
    {
        private const string CARDS_FOLDER = "Devices_card";
        private const string SIM_SUFFIX = "_sim";
        private static Card instance;

        #region settings of the driver
        protected int numberOfHoldRegisters = 10000;
        protected int numberOfInputRegisters = 10000;
        /// <summary>
        /// интервал опроса, мс
        /// </summary>
        protected int timeOutPort = 300;
        /// <summary>
        /// наибольшее количество регистров в одном запросе
        /// </summary>
        protected int maxLengthOfInquire = 100;
        protected string pathXML;
        /// <summary>
        /// Обработчики чтения и записи по id элемента XML
        /// </summary>
        protected readonly Dictionary<int, Update<s_registr>> UpdateHandler = new Dictionary<int, Update<s_registr>>();
        protected readonly Dictionary<int, SetValue<s_registr>> SetHandler = new Dictionary<int, SetValue<s_registr>>();
        protected readonly List<int> _hiddenIDs = new List<int>();
        protected IRegsMapper<s_registr> registrMapper;
        #endregion

        #region state
        protected bool isSim;
        protected Parcel _outparcel;
        protected Answers _answer;
        protected Dictionary<int, Element> elements = new Dictionary<int, Element>();
        /// <summary>
        /// уровень доступа и серийный номер прибора
        /// </summary>
        protected int access, serialNumber;
        protected string modbusId, deviceName;
        public string version;
        protected YesButtonCalibrator yesButClickCalibrator;
        private StackPanel rightPanel;
        private ExcelGenerator excelGenerator;
        #endregion

        public event EventHandler letsPlayCard;
        public event EventHandler nextCalibratorView;
        public event EventHandler repeatCalibratorStep;

        /// <summary>
        /// Made when first used, so that a card can be loaded where no window can open.
        /// </summary>
        protected StackPanel RightPanel
        {
            get { return rightPanel ?? (rightPanel = new StackPanel()); }
        }

        public string ModbusId { get { return modbusId; } }

        public IRegsMapper<s_registr> RegMapper { get { return registrMapper; } }

        public int TimeIntervalForSending
        {
            get { return _outparcel.IntervalOfSleep; }
            set { _outparcel.IntervalOfSleep = value; }
        }

        #region factory
        /// <summary>
        /// Creates the driver of className (a "_sim" suffix marks a simulated device) from the XML
        /// file of its prototype, or from pathXML in Devices_card when no file is given.
        /// </summary>
        public static Card CardFactory(string className, string pathXml, EventHandler letsPlayHandler = null)
        {
            try
            {
                Type type = FindCardType(WithoutSimSuffix(className));
                if (pathXml == null && type != null)
                {
                    pathXml = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), CARDS_FOLDER,
                        ((Card)Activator.CreateInstance(type, true)).pathXML);
                }
                XmlDocument doc = new XmlDocument() { XmlResolver = null };
                doc.Load(pathXml);
                Card card = CreateCard(className, doc.DocumentElement);
                if (!card.isSim && letsPlayHandler != null)
                {
                    card.letsPlayCard += letsPlayHandler;
                }
                card.InitCard(doc.DocumentElement);
                return card;
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the driver of className from a device node that holds the whole card.
        /// </summary>
        public static Card CardFactory(string className, XmlNode devNode, bool isSim)
        {
            Card card = CreateCard(isSim ? className + SIM_SUFFIX : className, devNode);
            card.InitCard(devNode);
            return card;
        }

        /// <summary>
        /// An alias of a prototype is not a class: the class is then the className of the XML root.
        /// </summary>
        private static Card CreateCard(string className, XmlNode root)
        {
            string name = WithoutSimSuffix(className);
            Type type = FindCardType(name) ?? FindCardType(root.Attributes["className"].Value);
            Card card = (Card)Activator.CreateInstance(type, true);
            card.isSim = name != className;
            card.version = name;
            instance = card;
            return card;
        }

        private static string WithoutSimSuffix(string className)
        {
            return className.EndsWith(SIM_SUFFIX) ? className.Substring(0, className.Length - SIM_SUFFIX.Length) : className;
        }

        private static Type FindCardType(string name)
        {
            Type type = typeof(Card).Assembly.GetType(typeof(Card).Namespace + "." + name);
            return type != null && type.IsSubclassOf(typeof(Card)) && !type.IsAbstract ? type : null;
        }

        public static Card getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Picture of the device class from the "pictures" folder beside the program
        /// (&lt;class&gt;_&lt;kind&gt;.png); null when none is shipped.
        /// </summary>
        public static BitmapImage getPicture(string className, TypeDevicePicture type)
        {
            try
            {
                string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "pictures",
                    className + "_" + type + ".png");
                return File.Exists(file) ? new BitmapImage(new Uri(file)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses text typed by the user as type; both ',' and '.' are taken as the decimal point.
        /// </summary>
        public static bool CheckRightValue(string text, Type type, out object value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string number = text.Trim().Replace(',', '.');
            try
            {
                if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                {
                    value = Convert.ChangeType(double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                }
                else
                {
                    value = Convert.ChangeType(long.Parse(number, NumberStyles.Integer, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
        #endregion

        #region requests
        /// <summary>
        /// Appends the read requests for regs to the cyclic queue: one group per function, sorted,
        /// repeats dropped, adjacent ranges merged up to maxLenforInquire registers, longer ranges
        /// split.
        /// </summary>
        public static void GenerateReadCommands(s_registr[] regs, Parcel parcel)
        {
            if (regs == null)
            {
                return;
            }
            int maxLen = parcel.maxLenforInquire > 0 ? parcel.maxLenforInquire : int.MaxValue;
            foreach (IGrouping<e_type_func, s_registr> group in regs.Where(r => r != null).GroupBy(r => r.type))
            {
                // The longest range of each start is kept.
                s_registr[] sorted = s_registr.DeleteRepeatElements(
                    group.OrderBy(r => r.i_start).ThenByDescending(r => r.i_quantity).ToArray());
                List<s_registr> blocks = new List<s_registr>();
                s_registr current = null;
                foreach (s_registr reg in sorted)
                {
                    s_registr next = new s_registr() { i_start = reg.i_start, i_quantity = Math.Max(reg.i_quantity, 1), type = reg.type };
                    if (current != null && next.i_start <= current.i_start + current.i_quantity)
                    {
                        s_registr merged = current + next;
                        merged.i_quantity = Math.Max(merged.i_quantity, current.i_quantity);
                        merged.type = current.type;
                        if (merged.i_quantity <= maxLen)
                        {
                            current = merged;
                            continue;
                        }
                    }
                    if (current != null)
                    {
                        blocks.Add(current);
                    }
                    current = next;
                }
                if (current != null)
                {
                    blocks.Add(current);
                }
                foreach (s_registr block in blocks)
                {
                    for (int start = block.i_start; start < block.i_start + block.i_quantity; start += maxLen)
                    {
                        int quantity = Math.Min(maxLen, block.i_start + block.i_quantity - start);
                        parcel.AddCommand(new byte[] { (byte)block.type, (byte)(start >> 8), (byte)start, (byte)(quantity >> 8), (byte)quantity });
                    }
                }
            }
        }

        /// <summary>
        /// Sends each block of wire-order bytes to its start register with function 16, once and
        /// before the cyclic queue, in frames of at most maxLenforInquire registers.
        /// </summary>
        public static void GenerateWriteMultiPlyRegistersCommands(Dictionary<s_registr, byte[]> values, Parcel parcel)
        {
            int maxBytes = (parcel.maxLenforInquire > 0 ? parcel.maxLenforInquire : int.MaxValue / 2) * s_registr.bytesBerRegister;
            foreach (KeyValuePair<s_registr, byte[]> pair in values)
            {
                if (pair.Key == null || pair.Value == null)
                {
                    continue;
                }
                for (int offset = 0; offset < pair.Value.Length; offset += maxBytes)
                {
                    parcel.SendHighPriorityCommandToDevice(WriteMultiplyFrame(pair.Key.i_start + offset / s_registr.bytesBerRegister,
                        pair.Value, offset, Math.Min(maxBytes, pair.Value.Length - offset)));
                }
            }
        }

        private static byte[] WriteMultiplyFrame(int start, byte[] data, int offset, int count)
        {
            int quantity = count / s_registr.bytesBerRegister;
            List<byte> frame = new List<byte>() { (byte)e_type_func.WRITEMULTI, (byte)(start >> 8), (byte)start,
                (byte)(quantity >> 8), (byte)quantity, (byte)(quantity * s_registr.bytesBerRegister) };
            frame.AddRange(data.Skip(offset).Take(quantity * s_registr.bytesBerRegister));
            return frame.ToArray();
        }
        #endregion

        #region life cycle
        /// <summary>
        /// Builds the register cache, the send queue and the tree of sheets and elements. Polling
        /// starts with RaiseLetsPlayEvent, when the driver is ready.
        /// </summary>
        public virtual void InitCard(XmlNode devNode)
        {
            // A card made under an alias of its file (another version that shares the file) has
            // that alias as its Modbus id.
            modbusId = version != null && FindCardType(version) == null ? version
                : devNode.Attributes["MB_ID"] != null ? devNode.Attributes["MB_ID"].Value : null;
            deviceName = devNode.Attributes["caption"] != null ? devNode.Attributes["caption"].Value : null;
            _answer = new Answers(numberOfHoldRegisters, numberOfInputRegisters);
            _outparcel = new Parcel(Singleton_COMport.GetInstance())
            {
                maxLenforInquire = maxLengthOfInquire,
                IntervalOfSleep = timeOutPort,
                higestRegister = int.MaxValue
            };
            elements.Clear();
            RenderTree(devNode);
            foreach (SimpleElement<s_registr> el in getSimpleElemets())
            {
                if (el.po_registr == null)
                {
                    continue;
                }
                // The spectrum buffer of a graph spans all of its ranges.
                if (el is Graph)
                {
                    _answer.graphFromCard[el.po_registr[0].i_start * s_registr.bytesBerRegister] =
                        el.po_registr.Sum(r => r.i_quantity) * s_registr.bytesBerRegister;
                }
                foreach (KeyValuePair<string, int> dep in el.depends)
                {
                    SimpleElement<s_registr> depElement = getElementById(dep.Value) as SimpleElement<s_registr>;
                    foreach (s_registr reg in el.po_registr)
                    {
                        if (reg.depends == null)
                        {
                            reg.depends = new Dictionary<string, s_registr[]>();
                        }
                        reg.depends[dep.Key] = depElement != null ? depElement.po_registr : null;
                    }
                }
            }
            if (!isSim)
            {
                _outparcel.SetReceiver(_answer.parceIt);
            }
        }

        /// <summary>
        /// A "sheet" node is a sheet, any other node an element; "x.registers" and the like belong
        /// to their element. The sheet is stored after its children.
        /// </summary>
        private void RenderTree(XmlNode node)
        {
            int count = 0;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element || child.Name.Contains("."))
                {
                    continue;
                }
                if (child.Name == "sheet")
                {
                    RenderTree(child);
                    continue;
                }
                SimpleElement<s_registr> el = RenderSimpleElement(child, count++);
                if (el != null)
                {
                    elements[el.pi_id] = el;
                }
            }
            Sheet sheet = Sheet.renderTree(node);
            if (_hiddenIDs.Contains(sheet.pi_id))
            {
                sheet.isHidden = true;
            }
            elements[sheet.pi_id] = sheet;
        }

        /// <summary>
        /// Element of the node with the driver's handlers for its id, or the default ones; a table
        /// always gets the default ones.
        /// </summary>
        protected virtual SimpleElement<s_registr> RenderSimpleElement(XmlNode node, int count = 0)
        {
            SimpleElement<s_registr> el;
            try
            {
                if (node.Name == "graph")
                {
                    el = new Graph(node, count);
                }
                else if (node.Name == "edit" || node.Name == "editSTR" || node.Name == "checkbox")
                {
                    el = new SimpleElementModBus(node, count);
                }
                else
                {
                    el = SimpleElement<s_registr>.renderSimpleElement(node, count, s_registr.RenderRegisters);
                }
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                return null;
            }
            if (el == null)
            {
                return null;
            }
            bool isTable = el is Table<s_registr>;
            Update<s_registr> update;
            SetValue<s_registr> set;
            el.updateHandler = (!isTable && UpdateHandler.TryGetValue(el.pi_id, out update)) ? update : getDefaultRegisterValue;
            el.setValueHandler = (!isTable && SetHandler.TryGetValue(el.pi_id, out set)) ? set : setValueForSingleRegister;
            if (_hiddenIDs.Contains(el.pi_id))
            {
                el.isHidden = true;
            }
            if (el is Graph)
            {
                el = RenderFilterForSpectr(ref el);
            }
            return el;
        }

        /// <summary>
        /// "Card is ready": the port's replies go to the register cache, the start sheet is polled
        /// and the subscribers build the view. A simulated card only raises the event.
        /// </summary>
        protected void RaiseLetsPlayEvent()
        {
            if (!isSim)
            {
                _outparcel.SetReceiver(_answer.parceIt);
                Sheet start = getStartSheet();
                if (start != null)
                {
                    GenerateComandsForSheet(start, null);
                }
            }
            letsPlayCard?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sending of the queue; each reply is stored at the offset of its request, and the reply
        /// to the last request of a cycle raises the update.
        /// </summary>
        public virtual bool enabledSending
        {
            get { return _outparcel != null && _outparcel.Enabled; }
            set
            {
                if (isSim)
                {
                    return;
                }
                _outparcel.DeleteOnSendHandler(_answer.SetIndexForParceHandler);
                _outparcel.allSended -= prepareForUpdate;
                if (value)
                {
                    _outparcel.AddOnSendHandler(_answer.SetIndexForParceHandler);
                    _outparcel.allSended += prepareForUpdate;
                }
                _outparcel.Enabled = value;
            }
        }

        protected void prepareForUpdate(object sender, KeyValuePair<int, int> nums)
        {
            _answer.preparedForUpdate = true;
        }

        public void continuePlay()
        {
            if (isSim)
            {
                return;
            }
            _outparcel.SetReceiver(_answer.parceIt);
            enabledSending = true;
        }

        public void stopPlay()
        {
            enabledSending = false;
        }

        public void AddHandlerUpdate(EventHandler h)
        {
            _answer.update += h;
        }

        public void DeleteHandlerUpdate(EventHandler h)
        {
            _answer.update -= h;
        }

        /// <summary>
        /// Polls the registers of the sheet (or of the sheet of a tree item) from now on.
        /// </summary>
        public virtual void GenerateComandsForSheet(object sender, RoutedEventArgs e)
        {
            Sheet sheet = sender as Sheet ?? getElementByVisualComponent(sender as Control) as Sheet;
            if (sheet == null)
            {
                return;
            }
            _outparcel.ClearCommandsQueue();
            GenerateReadCommands(GetRegistersOfChildrensForSheetId(sheet.pi_id), _outparcel);
            enabledSending = true;
        }

        public virtual void GenerateCommandsForTable(object sender, RoutedEventArgs e)
        {
            Table<s_registr> table = sender as Table<s_registr> ?? getElementByVisualComponent(sender as Control) as Table<s_registr>;
            if (table == null)
            {
                return;
            }
            _outparcel.ClearCommandsQueue();
            GenerateReadCommands(table.po_registr, _outparcel);
            enabledSending = true;
        }

        /// <summary>
        /// Registers of the elements of a sheet and of the elements they depend on.
        /// </summary>
        public virtual s_registr[] GetRegistersOfChildrensForSheetId(int id)
        {
            List<s_registr> result = new List<s_registr>();
            foreach (SimpleElement<s_registr> el in getSimpleElemets().Where(e => e.pi_parent_id == id))
            {
                List<SimpleElement<s_registr>> withDepends = new List<SimpleElement<s_registr>>() { el };
                withDepends.AddRange(el.depends.Values.Select(getElementById).OfType<SimpleElement<s_registr>>());
                foreach (SimpleElement<s_registr> item in withDepends.Where(i => i.po_registr != null))
                {
                    result.AddRange(item.po_registr.Where(r => r != null));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads the whole holding map, so that a recording holds the constants.
        /// </summary>
        public void inquireHoldRegs()
        {
            _outparcel.ClearCommandsQueue();
            GenerateReadCommands(new s_registr[] { new s_registr() { i_start = 0, i_quantity = numberOfHoldRegisters, type = e_type_func.READHOLD } }, _outparcel);
            enabledSending = true;
        }

        /// <summary>
        /// Polls the registers of the elements with these ids.
        /// </summary>
        public void inquireDataForElements(ArrayList ids)
        {
            List<s_registr> regs = new List<s_registr>();
            foreach (object id in ids)
            {
                SimpleElement<s_registr> el = getElementById(Convert.ToInt32(id)) as SimpleElement<s_registr>;
                if (el != null && el.po_registr != null)
                {
                    regs.AddRange(el.po_registr);
                }
            }
            _outparcel.ClearCommandsQueue();
            GenerateReadCommands(regs.ToArray(), _outparcel);
            enabledSending = true;
        }

        protected void InquireOneRegister(int start, e_type_func type)
        {
            s_registr reg = findRegister(start, type) ?? new s_registr() { i_start = start, i_quantity = 1, type = type };
            GenerateReadCommands(new s_registr[] { reg }, _outparcel);
        }

        public int GetIntervalPort()
        {
            return _outparcel.IntervalOfSleep;
        }

        public int GetmaxLengthOfInqure()
        {
            return maxLengthOfInquire;
        }

        public int GetLengthHoldRegisters()
        {
            return numberOfHoldRegisters;
        }

        public void Dispose()
        {
            if (_outparcel != null)
            {
                stopPlay();
                _outparcel.Dispose();
            }
            if (rightPanel != null && rightPanel.Parent is Panel)
            {
                ((Panel)rightPanel.Parent).Children.Remove(rightPanel);
            }
            elements.Clear();
            if (instance == this)
            {
                instance = null;
            }
        }
        #endregion

        #region simulation
        public virtual void SetDataSimulation(byte[] map3, byte[] map4, Dictionary<int, byte[]> i_graphs)
        {
            _answer.setSimulationState(map3, map4, i_graphs);
        }

        public SimulatingState getAnswerCurState()
        {
            return new SimulatingState(_answer.map03, _answer.map04, _answer.graphs);
        }
        #endregion

        #region elements
        public virtual SimpleElement<s_registr> RenderFilterForSpectr(ref SimpleElement<s_registr> in_graph)
        {
            return in_graph;
        }

        public Element getElementById(int id)
        {
            Element el;
            return elements.TryGetValue(id, out el) ? el : null;
        }

        public Element getElementByVisualComponent(Control visualComponent)
        {
            if (visualComponent == null)
            {
                return null;
            }
            return elements.Values.FirstOrDefault(el => el != null && el.visualComponent == visualComponent);
        }

        /// <summary>
        /// The sheet marked isStart, else the first sheet that holds elements.
        /// </summary>
        public Sheet getStartSheet()
        {
            Sheet[] sheets = elements.Values.OfType<Sheet>().ToArray();
            return sheets.FirstOrDefault(s => s.isStart)
                ?? sheets.FirstOrDefault(s => s.pi_parent_id >= 0 && GetChildrenForContainerId(s.pi_id).Any(c => !(c is Sheet)));
        }

        public virtual Element[] GetChildrenForContainerId(int id)
        {
            return elements.Values.Where(el => el != null && el.pi_parent_id == id).ToArray();
        }

        /// <summary>
        /// Shown sheets that hold values, for recording.
        /// </summary>
        public Sheet[] getSheetsForRec()
        {
            return elements.Values.OfType<Sheet>()
                .Where(s => !s.isHidden && GetChildrenForContainerId(s.pi_id).Any(c => c is SimpleElement<s_registr>))
                .ToArray();
        }

        public SimpleElement<s_registr>[] getSimpleElemets()
        {
            return elements.Values.OfType<SimpleElement<s_registr>>().ToArray();
        }

        public virtual SimpleElement<s_registr>[] getSimpleElementsToWrite(bool isHoldOnly)
        {
            return getSimpleElemets()
                .Where(el => el.po_registr != null && (!isHoldOnly || el.po_registr[0].type == e_type_func.READHOLD))
                .ToArray();
        }

        /// <summary>
        /// Current value of the element with this id.
        /// </summary>
        protected bool getDependValue(int id, out object value)
        {
            value = null;
            SimpleElement<s_registr> el = getElementById(id) as SimpleElement<s_registr>;
            if (el == null || el.updateHandler == null)
            {
                return false;
            }
            try
            {
                value = el.updateHandler(el.po_registr);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// The register of the card that starts at start with this function, or null.
        /// </summary>
        protected s_registr findRegister(int start, e_type_func type)
        {
            return getSimpleElemets()
                .Where(el => el.po_registr != null)
                .SelectMany(el => el.po_registr)
                .FirstOrDefault(r => r != null && r.i_start == start && r.type == type);
        }
        #endregion

        #region reading and writing registers
        /// <summary>
        /// Value of a register from the cache: INT, UINT16 and INT32 as int, UINT32 as uint,
        /// FLOAT and FIXED as double, FLAG and BIT as bool, HEX as text.
        /// </summary>
        public virtual object getDefaultRegisterValue(s_registr reg)
        {
            object value = _answer.getValue(reg);
            if (reg.type_val == e_type_val.UINT32 && value is int)
            {
                return unchecked((uint)(int)value);
            }
            if (reg.type_val == e_type_val.BIT && value is byte[])
            {
                return GetBit((byte[])value, reg.index);
            }
            return value;
        }

        public virtual object getDefaultRegisterValue(s_registr[] regs)
        {
            return getDefaultRegisterValue(regs[0]);
        }

        protected void setValueForSingleRegister(s_registr[] regs, object value)
        {
            s_registr reg = regs[0];
            if (reg.type == e_type_func.READFLAG)
            {
                // A coil is switched with function 5: FF00 on, 0000 off.
                bool on = Convert.ToDouble(value) != 0;
                _outparcel.SendHighPriorityCommandToDevice(new byte[] { (byte)e_type_func.WRITEFLAG, (byte)(reg.i_start >> 8), (byte)reg.i_start, (byte)(on ? 0xFF : 0), 0 });
                return;
            }
            byte[] data;
            if (reg.type_val == e_type_val.BIT)
            {
                // Only the bit of the element changes; the rest of the register is written back.
                BitArray bits = new BitArray(_answer.GetRegisterByte(reg.i_start, Math.Max(reg.i_quantity, 1), reg.type));
                bits.Set(reg.index, Convert.ToDouble(value) != 0);
                byte[] bytes = new byte[(bits.Length + 7) / 8];
                bits.CopyTo(bytes, 0);
                data = ConvertToByteArray(e_type_val.BYTE, bytes);
            }
            else
            {
                data = ConvertToByteArray(reg.type_val, value);
            }
            if (data != null)
            {
                setByteValueForRegister(regs, data);
            }
        }

        protected void setValueForSingleRegister(s_registr reg, object value)
        {
            setValueForSingleRegister(new s_registr[] { reg }, value);
        }

        /// <summary>
        /// Writes wire-order bytes from the first register on: function 6 for one register,
        /// function 16 for more.
        /// </summary>
        protected void setByteValueForRegister(s_registr[] regs, byte[] value)
        {
            int start = regs[0].i_start;
            if (value.Length == s_registr.bytesBerRegister)
            {
                _outparcel.SendHighPriorityCommandToDevice(new byte[] { (byte)e_type_func.WRITESINGLE, (byte)(start >> 8), (byte)start, value[0], value[1] });
            }
            else
            {
                _outparcel.SendHighPriorityCommandToDevice(WriteMultiplyFrame(start, value, 0, value.Length));
            }
        }

        /// <summary>
        /// Value as register bytes in wire order, the inverse of the readers of Answers: registers
        /// high byte first, the low word of 32-bit values in the first register.
        /// </summary>
        protected virtual byte[] ConvertToByteArray(e_type_val mode, object in_value)
        {
            switch (mode)
            {
                case e_type_val.INT:
                case e_type_val.UINT16:
                case e_type_val.FLAG:
                    {
                        ushort v = unchecked((ushort)ToLong(in_value));
                        return new byte[] { (byte)(v >> 8), (byte)v };
                    }
                case e_type_val.INT32:
                case e_type_val.UINT32:
                    {
                        uint v = unchecked((uint)ToLong(in_value));
                        return new byte[] { (byte)(v >> 8), (byte)v, (byte)(v >> 24), (byte)(v >> 16) };
                    }
                case e_type_val.FLOAT:
                    {
                        byte[] f = BitConverter.GetBytes((float)ToDouble(in_value));
                        return new byte[] { f[1], f[0], f[3], f[2] };
                    }
                case e_type_val.FIXED:
                    {
                        double d = ToDouble(in_value);
                        int intPart = (int)Math.Floor(d);
                        int fraction = Math.Min((int)Math.Round((d - intPart) * 65536d), 65535);
                        return new byte[] { (byte)(fraction >> 8), (byte)fraction, (byte)(intPart >> 8), (byte)intPart };
                    }
                case e_type_val.BYTE:
                    {
                        // Every byte pair is swapped back, as Answers.GetRegisterByte swaps it.
                        byte[] source = (byte[])in_value;
                        byte[] result = new byte[source.Length + source.Length % 2];
                        for (int i = 0; i < source.Length; i++)
                        {
                            result[i ^ 1] = source[i];
                        }
                        return result;
                    }
                case e_type_val.HEX:
                    {
                        string hex = Convert.ToString(in_value).Trim();
                        hex = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex.Substring(2) : hex;
                        return Enumerable.Range(0, hex.Length / 2)
                            .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
                    }
                default:
                    Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("error") + " " + mode);
                    return null;
            }
        }

        private static double ToDouble(object value)
        {
            object parsed;
            if (value is string)
            {
                return CheckRightValue((string)value, typeof(double), out parsed) ? (double)parsed : 0;
            }
            return Convert.ToDouble(value);
        }

        private static long ToLong(object value)
        {
            return (long)Math.Round(ToDouble(value));
        }
        #endregion

        #region password
        /// <summary>
        /// Writes the password to the registers of the password element.
        /// </summary>
        public virtual void EnterPasswd(IDataIndexator[] regs, object val)
        {
            s_registr[] passwdRegs = regs.OfType<s_registr>().ToArray();
            if (passwdRegs.Length == 0)
            {
                return;
            }
            setValueForSingleRegister(passwdRegs, val);
            Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("passwdSent"));
        }

        public int GetAccessLevel()
        {
            return access;
        }

        public object GetEmptyStringForPassword(s_registr[] regs)
        {
            return string.Empty;
        }

        /// <summary>
        /// Leaves the control as it is.
        /// </summary>
        public object emptyHandler(s_registr[] regs)
        {
            return null;
        }
        #endregion

        #region handlers for packed values
        /// <summary>
        /// Totaliser: whole part in the first register range, fraction in the second.
        /// </summary>
        public object GetSummator(s_registr[] regs)
        {
            double whole = Convert.ToDouble(getDefaultRegisterValue(regs[0]));
            double fraction = regs.Length > 1 ? Convert.ToDouble(getDefaultRegisterValue(regs[1])) : 0;
            return whole + fraction;
        }

        public void SetSummator(s_registr[] regs, object value)
        {
            double d = ToDouble(value);
            double whole = Math.Truncate(d);
            setValueForSingleRegister(regs[0], whole);
            if (regs.Length > 1)
            {
                setValueForSingleRegister(regs[1], d - whole);
            }
        }

        /// <summary>
        /// Date in one 32-bit register: day, month and year - 2000 in bytes 0, 1 and 2.
        /// </summary>
        public object GetDate(s_registr[] regs)
        {
            uint v = Convert.ToUInt32(getDefaultRegisterValue(regs[0]));
            try
            {
                return new DateTime(2000 + (int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF)).ToShortDateString();
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }

        public void SetDate(s_registr[] regs, object value)
        {
            DateTime d;
            if (DateTime.TryParse(Convert.ToString(value), out d))
            {
                setValueForSingleRegister(regs[0], (uint)(d.Day | d.Month << 8 | (d.Year - 2000) << 16));
            }
        }

        /// <summary>
        /// Time in one 32-bit register: seconds, minutes and hours in bytes 0, 1 and 2.
        /// </summary>
        public object getTime(s_registr[] regs)
        {
            uint v = Convert.ToUInt32(getDefaultRegisterValue(regs[0]));
            return new TimeSpan((int)((v >> 16) & 0xFF) % 24, (int)((v >> 8) & 0xFF) % 60, (int)(v & 0xFF) % 60).ToString(@"hh\:mm\:ss");
        }

        public void setTime(s_registr[] regs, object value)
        {
            DateTime t;
            if (DateTime.TryParse(Convert.ToString(value), out t))
            {
                setValueForSingleRegister(regs[0], (uint)(t.Second | t.Minute << 8 | t.Hour << 16));
            }
        }

        protected int SetBit(int value, bool isSet, int index)
        {
            return isSet ? value | (1 << index) : value & ~(1 << index);
        }

        protected uint SetBit(uint value, bool isSet, int index)
        {
            return isSet ? value | (1u << index) : value & ~(1u << index);
        }

        protected bool GetBit(uint value, int index)
        {
            return ((value >> index) & 1) == 1;
        }

        protected bool GetBit(byte[] bytes, int index)
        {
            return new BitArray(bytes).Get(index);
        }

        /// <summary>
        /// Low byte of the first register.
        /// </summary>
        protected int GetByte(s_registr[] regs)
        {
            return _answer.GetRegisterByte(regs[0].i_start, 1, regs[0].type)[0];
        }

        protected void SetByte(s_registr[] regs, int value)
        {
            byte[] bytes = _answer.GetRegisterByte(regs[0].i_start, 1, regs[0].type);
            bytes[0] = (byte)value;
            setByteValueForRegister(regs, ConvertToByteArray(e_type_val.BYTE, bytes));
        }
        #endregion

        #region Excel protocols
        /// <summary>
        /// Diagnostic protocol of the device into reports\ from diag\diagnose_&lt;class&gt;.em3r,
        /// the template of this class or of the nearest base class that has one.
        /// </summary>
        public void CreateDiogniseProtocol(s_registr[] regs, object value)
        {
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Type type = GetType();
            while (type.BaseType != typeof(Card) && !File.Exists(Path.Combine(dir, "diag", "diagnose_" + type.Name + ".em3r")))
            {
                type = type.BaseType;
            }
            CreateExcelProtocol(Path.Combine(dir, "diag", "diagnose_" + type.Name + ".em3r"),
                Path.Combine(dir, "reports", deviceName + " No" + serialNumber + " " + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".xlsx"),
                1000, 1, false);
        }

        /// <summary>
        /// Fills the $id cells of the template with the values of those elements, polled every
        /// period ms, freezeCount times.
        /// </summary>
        protected void CreateExcelProtocol(string templatePath, string resultPath, int period, int freezeCount, bool isCompleteExport)
        {
            try
            {
                excelGenerator = new ExcelGenerator(templatePath, resultPath, isCompleteExport, period, freezeCount);
                excelGenerator.done += Excel_CreatingDone;
                inquireDataForElements(new ArrayList(excelGenerator.AnalyzeExcelTemplate()));
                excelGenerator.SetElementsExport(elements);
                excelGenerator.StartExport();
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
            }
        }

        protected virtual void Excel_CreatingDone(object sender, EventArgs e)
        {
            if (excelGenerator != null)
            {
                excelGenerator.done -= Excel_CreatingDone;
                excelGenerator.Dispose();
                excelGenerator = null;
            }
        }
        #endregion

        #region right panel
        public virtual StackPanel CreateRightPanelContent()
        {
            return RightPanel;
        }

        public virtual void UpdateRightPanelContent()
        {
        }
        #endregion

        #region calibrator
        public virtual bool isCalibrate { get; set; }

        public virtual bool isConstAvaible
        {
            get { return true; }
        }

        public virtual CalibratorViewGrid getCalibratorStep(int stepNum, CalibratorButtonClickArgs e)
        {
            return null;
        }

        public virtual int GetCountCalibratorSteps()
        {
            return 0;
        }

        public virtual void CalibratorClose()
        {
            yesButClickCalibrator = null;
            if (!isSim)
            {
                _outparcel.SetReceiver(_answer.parceIt);
            }
        }

        public void YesButtonHandler()
        {
            yesButClickCalibrator?.Invoke();
        }

        protected void NextCalibratorView()
        {
            nextCalibratorView?.Invoke(this, EventArgs.Empty);
        }

        protected void RepeatCalibratorStep()
        {
            repeatCalibratorStep?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region spectrum
        public virtual bool[] GetLineFilterIndicators(s_registr[] regs)
        {
            return null;
        }

        public virtual double getMinAmplitudeGraph()
        {
            return 0;
        }

        public virtual double getMinFlowForGraph()
        {
            return 0;
        }

        public virtual bool isMediumLiquid()
        {
            return true;
        }

        public virtual int GetCountLineFilter()
        {
            return 0;
        }

        public virtual int GetCountSqFilter()
        {
            return 0;
        }
        #endregion
    }
}
