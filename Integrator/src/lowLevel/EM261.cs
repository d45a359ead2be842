/*
 * Drives one EM261 card on top of the Card base class. It maps settings ids to getters and setters
 * for single bits, IP addresses and flags. It queues reads of a diagnostic word, an access level
 * and a serial number, and shows them in a right-hand panel. InitCard queues those reads and
 * subscribes initReceive, which decodes access and serial once and then hands later updates to
 * updateRightPanel to recolour the diagnostic indicators. Panel building and refreshing share one
 * skip rule for diagnostic bits, so the nth grid button matches the nth shown bit. EM261Fst moves
 * input registers to start at 0x012C and shifts reply indexes on the port so the base offsets
 * still line up.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Integrator.HighLevel;
using System.IO.Ports;
using System;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Subclass of Card that fills the base fields for register counts, port timeout and inquiry
    /// length in its constructor and supplies the handlers below.
    /// </summary>
    public class EM261 : Card
    {
        private const string PATH_XML = "EM261.xml";

        //константы
        private const int NUMBEROFHOLDREGISTERS = 500;
        private const int NUMBEROFINPUTREGISTERS = 75;
        private const int HIGESTSTARTREG = 228; //стартовый адрес из которого считываются все НЕсистемные регистры
        private const int TIMEOUT = 80;
        private const int MAXINQUIRE = 100;//count in inquires
        #region registrs
        //регистры для холдинга
        protected int diagReg;
        /// <summary>
        /// Serial number decoded by initReceive from the two holding registers at numberReg and
        /// appended to the "Number" label.
        /// </summary>
        protected int number;

        //регистры для чтения и записи
        protected int passStartReg = 6;
        protected int numberReg = 208;
        #endregion

        //bool values of diognosis regitres with start address DIAG_START_REG
        protected bool[] diogniseRegValue = new bool[32];

        #region methods
        //конструктор
        public EM261()
        {
            // These base fields are set before any other member runs; maxLengthOfInquire is
            // assigned again at the end, so the value in effect is 20, not MAXINQUIRE.
            pathXML = PATH_XML;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;

            //private setting in xml
            UpdateHandler.Add(7, getIpValue);
            // Ids 7, 8 and 9 share one IP getter and setter; each decodes the register of its own
            // element, so the id only selects the handler.
            SetHandler.Add(7, setIpValue);

            //private setting in xml
            UpdateHandler.Add(8, getIpValue);
            SetHandler.Add(8, setIpValue);

            //private setting in xml
            UpdateHandler.Add(9, getIpValue);
            SetHandler.Add(9, setIpValue);

            // Ids 14–16, and again 20–22, map to bits 0, 1 and 2 of their element's register,
            // exchanged as 0/1 numbers rather than bools.
            UpdateHandler.Add(14, getFreqOutMode_0);
            SetHandler.Add(14, setFreqOutMode_0);

            UpdateHandler.Add(15, getFreqOutMode_1);
            SetHandler.Add(15, setFreqOutMode_1);

            UpdateHandler.Add(16, getFreqOutMode_2);
            SetHandler.Add(16, setFreqOutMode_2);

            //simple element with the same offset
            UpdateHandler.Add(20, getFreqOutMode_0);
            SetHandler.Add(20, setFreqOutMode_0);

            UpdateHandler.Add(21, getFreqOutMode_1);
            SetHandler.Add(21, setFreqOutMode_1);

            UpdateHandler.Add(22, getFreqOutMode_2);
            SetHandler.Add(22, setFreqOutMode_2);

            // Test control: id 75 is bit 0 and id 76 is bit 3, both exchanged as bools.
            UpdateHandler.Add(75, getTestControl_0);
            SetHandler.Add(75, setTestControl_0);

            UpdateHandler.Add(76, getTestControl_3);
            SetHandler.Add(76, setTestControl_3);

            // Ids 92 and 94 show bits 0 and 1 but get fakeHandler as setter, so edits to them are
            // dropped.
            UpdateHandler.Add(92, getDiscreetOut_3);
            UpdateHandler.Add(94, getDiscreetOut_4);
            SetHandler.Add(92, fakeHandler);
            SetHandler.Add(94, fakeHandler);

            // Id 112 is bit 0 and id 113 is bit 1 of their registers, as bools.
            UpdateHandler.Add(112, getSDCard);
            SetHandler.Add(112, setSDCard);

            UpdateHandler.Add(113, getInversion);
            SetHandler.Add(113, setInversion);

            maxLengthOfInquire = 20;
        }

        public override StackPanel CreateRightPanelContent()
        {
            // The Name "passwd" is how updateRightPanel finds this label to rewrite the access
            // level.
            var passwd = new Label
            {
                FontSize = 18,
                Name = "passwd"
            };
            Singleton_TextHandler STH = Singleton_TextHandler.GetInstance();
            passwd.Content = STH.GetText("Password") + GetAccessLevel().ToString(); //сразу записываем уровень доступа
            passwd.HorizontalAlignment = HorizontalAlignment.Center;
            RightPanel.Children.Add(passwd);

            // This local label shadows the number field; updateRightPanel matches its Name
            // "Number" and appends the serial value there.
            var number = new Label
            {
                FontSize = 18,
                Name = "Number"
            };
            number.Content = STH.GetText("Number");
            number.HorizontalAlignment = HorizontalAlignment.Center;
            RightPanel.Children.Add(number);

            addDiogniseIndicatorsInRightPanel();
            return RightPanel;
        }

        /// <summary>
        /// добавляет элементы управления для индикации регистров диагностики
        /// </summary>
        protected virtual void addDiogniseIndicatorsInRightPanel()
        {
            Grid gridd = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // Bits 3, 11, 14, 15, 18 and 23 upward get no indicator, so 18 of the 32 bits are
                // drawn; updateRightPanel repeats this exact test, and changing one without the
                // other misassigns colours.
                if (!(i == 14 | i == 3 | i == 15 | i == 11 | i == 18 | i >= 23))
                {
                    // Every multiple of 4 below 23 is drawn, so a new row starts at 0, 4, 8, 12,
                    // 16 and 20 and each bit lands in row i / 4.
                    if (i % 4 == 0)
                    {
                        gridd.RowDefinitions.Add(new RowDefinition());

                    }
                    // Columns are added only for drawn bits 0, 1, 2 and 4, giving exactly the four
                    // columns that i % 4 can select.
                    if (i <= 4)
                    {
                        
                        gridd.ColumnDefinitions.Add(new ColumnDefinition());
                    }
                   
                    // Tag keeps the bit number, which diogBut_Click uses to build its text keys.
                    Button bb = new Button
                    {
                        Background = null,
                        BorderBrush = null,
                        BorderThickness = new Thickness(0),
                        MinWidth = 20,
                        MinHeight = 20,
                        Tag = i,
                    };
                    bb.Click += diogBut_Click;
                    Singleton_TextHandler STH = Singleton_TextHandler.GetInstance();
                    bb.ToolTip = STH.GetText("diogniseToolTipEM261" + i.ToString());

                    // Starts grey; updateRightPanel later fills it red or green.
                    Ellipse el = new Ellipse
                    {
                        Fill = (Brush)Application.Current.FindResource("IndicatorGrey"),
                        Width = 10,
                        Height = 10
                    };
                    bb.Content = el;

                    // Example: bit 17 goes to column 1 of row 4.
                    int column =   i % 4;
                    Grid.SetColumn(bb, column);
                    Grid.SetRow(bb, gridd.RowDefinitions.Count - 1);
                    gridd.Children.Add(bb);
                }
            }
            RightPanel.Children.Add(gridd);
        }

        /// <summary>
        /// open down information about current diognosis reg bite
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void diogBut_Click(object sender, RoutedEventArgs e)
        {
            // The parent is the indicator grid; the sender matches exactly one child, so each
            // click opens one new modeless information window.
            Grid gr = (Grid)((Button)sender).Parent;
            for (int i = 0; i < gr.Children.Count; i++) //whant found current button of "i"
            {

                // The text keys take the bit number kept in the button's Tag, not its position
                // among the grid children, so they match the tooltip keys set at creation.
                if (sender.Equals(gr.Children[i]))
                {
                    Singleton_TextHandler STH = Singleton_TextHandler.GetInstance();
                    TextBlock txb = new TextBlock
                    {
                        TextWrapping = TextWrapping.WrapWithOverflow,
                        Text = STH.GetText("diogniseTipContentEM261" + ((Button)sender).Tag),
                        Background = Brushes.White,
                        Margin = new Thickness(10),
                        Padding = new Thickness(5)
                    };
                    string title = STH.GetText("diogniseToolTipEM261" + ((Button)sender).Tag);
                    InformationWnd inform = new InformationWnd(title, txb, InformationWndType.INFO)
                    {
                        Title = title,
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    inform.Show();
                }
            }
        }

        public override void InitCard(XmlNode devNode)
        {
            base.InitCard(devNode);
            // Swaps in getInt32 as the answer's 32-bit decoder, so INT32 values from this card use
            // its word order.
            _answer.getInteger32 = getInt32;

            // In simulation nothing is queued and initReceive runs at once with null arguments.
            if (!isSim)
            {
                Singleton_COMport SCP = Singleton_COMport.GetInstance();

                _outparcel.higestRegister = HIGESTSTARTREG;

                // First reads: two input registers of diagnostics, two of access level and two
                // holding registers of serial number.
                GenerateReadCommands(new s_registr[] {
                    new s_registr { i_quantity = 2, i_start = diagReg, type = e_type_func.READINPUT, type_val = e_type_val.INT32 },//read DIAG 0-2 byte
                    new s_registr { i_quantity = 2, i_start = passStartReg, type = e_type_func.READINPUT, type_val = e_type_val.INT32 },//read pass
                    new s_registr { i_quantity = 2, i_start = numberReg, type = e_type_func.READHOLD, type_val = e_type_val.INT32 },}//read serial num
                ,_outparcel);

               AddHandlerUpdate(initReceive);
               enabledSending = true;
            }
            else
                initReceive(null, null);
        }

        public void initReceive(object sender, EventArgs e)
        {
            // Access and serial are read as UINT32 and then cast to int; in an unchecked context a
            // value above int.MaxValue becomes negative.
            s_registr accessReg = new s_registr { i_quantity = 2, i_start = passStartReg, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            access = (int)(uint)getDefaultRegisterValue(accessReg);//warning
            s_registr serialNumberReg = new s_registr { i_quantity = 2, i_start = numberReg, type = e_type_func.READHOLD, type_val = e_type_val.UINT32 };
            number = (int)(uint)getDefaultRegisterValue(serialNumberReg);//warning
            // After the first panel refresh, later updates go to updateRightPanel and initReceive
            // unsubscribes itself, so it runs once per InitCard.
            UpdateRightPanelContent();
            AddHandlerUpdate(updateRightPanel);
            DeleteHandlerUpdate(initReceive);
            RaiseLetsPlayEvent();
        }

        public override void UpdateRightPanelContent()
        {
            updateRightPanel(null, null);
        }
        #endregion
        #region handler
        /// <summary>
        /// Bit 0 of the register as a bool; the 1/0 ternary and comparison with 1 only restate the
        /// bit test.
        /// </summary>
        public object getSDCard(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 1u) == 1u ? 1 : 0)==1;
        }
        public void setSDCard(s_registr[] regs, object value)
        {
            uint gettedValue = (uint)getDefaultRegisterValue(regs);

            // Setting ORs in bit 0; clearing ANDs with 2, which also zeroes every bit above bit 1.
            // Example: 0b0111 cleared becomes 0b0010, 0b1101 becomes 0.
            gettedValue = ((bool)value) ? gettedValue | 1 : gettedValue & 2u;

            setValueForSingleRegister(regs, gettedValue);
        }

        public object getInversion(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 2u) == 2u ? 1 : 0)==1;
        }
        public void setInversion(s_registr[] regs, object value)
        {
            uint gettedValue = (uint)getDefaultRegisterValue(regs);

            // Same scheme for bit 1: clearing keeps only bit 0, so 0b0011 becomes 0b0001.
            gettedValue = ((bool)value) ? gettedValue | 2 : gettedValue & 1u;

            setValueForSingleRegister(regs, gettedValue);
        }
        /// <summary>
        /// Read-only bits 0 and 1 behind ids 92 and 94.
        /// </summary>
        public object getDiscreetOut_3(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 1u) == 1u ? 1 : 0)==1;
        }
        public object getDiscreetOut_4(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 2u) == 2u ? 1 : 0)==1;
        }
        /// <summary>
        /// Accepts and discards the value, giving ids 92 and 94 a setter entry that never writes.
        /// </summary>
        public void fakeHandler(s_registr[] regs, object value)
        {

        }
        public object getTestControl_0(s_registr[] regs)
        {
            return ((uint)getDefaultRegisterValue(regs) & 1u) == 1u;
        }
        public void setTestControl_0(s_registr[] regs, object value)
        {
            uint gettedValue = (uint)getDefaultRegisterValue(regs);
            uint mask = 0x0E;
            // Clearing keeps bits 1–3 through 0x0E and drops bit 4 and above; 0x1F cleared gives
            // 0x0E.
            gettedValue = ((bool)value) ? gettedValue | 1 : gettedValue & mask;
            setValueForSingleRegister(regs, gettedValue);
        }

        public void setTestControl_3(s_registr[] regs, object value)
        {
            uint gettedValue = (uint)getDefaultRegisterValue(regs);
            uint mask = 0x07;
            // Bit 3 is 8u; clearing keeps bits 0–2 through 0x07, so both 0x0F and 0x1F become
            // 0x07.
            gettedValue = ((bool)value) ? gettedValue | 8u : gettedValue & mask;
            setValueForSingleRegister(regs, gettedValue);
        }

        public object getTestControl_3(s_registr[] regs)
        {
            return ((uint)getDefaultRegisterValue(regs) & 8u) == 8u;
        }

        public object getFreqOutMode_0(s_registr[] regs)
        {
            // Returns a boxed uint 0 or 1, while the matching setter needs its value as a boxed
            // double.
            return (uint)(((uint)getDefaultRegisterValue(regs) & 1u) == 1u ? 1 : 0);
        }

        public void setFreqOutMode_0(s_registr[] regs, object value)
        {
            uint regValue = (uint)getDefaultRegisterValue(regs);
            // Unboxing needs a boxed double, so a boxed int or uint throws InvalidCastException;
            // only exactly 1 counts as on, and SetBit gets bit index 0.
            bool isOn = (double)value == 1;
            int newValue = SetBit((int)regValue, isOn, 0);
            setValueForSingleRegister(regs, newValue);
        }

        public object getFreqOutMode_1(s_registr[] regs)
        {
            return (uint)(((uint)getDefaultRegisterValue(regs) & 2u) == 2u ? 1 : 0);
        }

        public void setFreqOutMode_1(s_registr[] regs, object value)
        {
            uint regValue = (uint)getDefaultRegisterValue(regs);
            bool isOn = (double)value == 1;//warning
            int newValue = SetBit((int)regValue, isOn, 1);
            setValueForSingleRegister(regs, newValue);
        }

        public object getFreqOutMode_2(s_registr[] regs)
        {
            // The three mode getters differ only in their mask: 1u, 2u and 4u for bits 0, 1 and 2.
            return (uint)(((uint)getDefaultRegisterValue(regs) & 4u) == 4u ? 1 : 0);
        }

        public void setFreqOutMode_2(s_registr[] regs, object value)
        {
            uint regValue = (uint)getDefaultRegisterValue(regs);
            bool isOn = (double)value == 1;//warning
            int newValue = SetBit((int)regValue, isOn, 2);
            setValueForSingleRegister(regs, newValue);
        }

        public object getIpValue(s_registr[] regs)
        {
            // Reads four raw bytes starting at the first register's byte offset, register number
            // times bytes per register.
            byte[] m = _answer.getRawBytes(regs[0].i_start * s_registr.bytesBerRegister, 4, regs[0].type);//strat*bytesPerReg
            return m[2].ToString() + "." + m[3].ToString() + "." + m[0].ToString() + "." + m[1].ToString();
        }

        public void setIpValue(s_registr[] regs, object value)
        {
            // Split runs before the try, so only the indexing and parsing below are guarded.
            string[] s = ((string)value).Split('.');
            try
            {
                byte[] octets = new byte[] { byte.Parse(s[2]), byte.Parse(s[3]), byte.Parse(s[0]), byte.Parse(s[1]) };//0 & 2 ; 1 & 3 are rever
                setByteValueForRegister(regs, octets);
            }
            catch (Exception)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("wrong IP value");
			}
        }

        public object getInt32(int start, e_type_func reg)
        {
            byte[] bytes = _answer.getRawBytes(start, 4, reg);
            // The second register is the high word: bytes {0x00,0x01,0x00,0x02} give 0x00020001,
            // that is 131073.
            return (UInt32)(bytes[2] << 8 | bytes[3]) << 16 | (UInt32)(bytes[0] << 8 | bytes[1]);
        }

        public virtual void updateRightPanel(object sender, EventArgs e)
        {
            s_registr reg = new s_registr { i_start = diagReg, type = e_type_func.READINPUT, type_val = e_type_val.UINT32, i_quantity = 2 };
            // Bit i of the 32-bit diagnostic word goes to diogniseRegValue[i], so all 32 flags
            // refresh even though only 18 are drawn.
            uint diagValue = (uint)getDefaultRegisterValue(reg);
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                uint bit = (diagValue >> i) & 1u;
                diogniseRegValue[i] = bit == 1;
            }

            reg.i_start = passStartReg;
            // Refreshes access from the register findRegister returns for passStartReg; the int
            // cast needs that object to be a boxed int.
            access = (int)getDefaultRegisterValue(findRegister(passStartReg, e_type_func.READINPUT));


            //				managment of colors of indicators
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                   {
                       // BeginInvoke queues this work on RightPanel's dispatcher, so the method
                       // can be called from any thread and returns before labels and colours
                       // change; access and number are read when the delegate runs.
                       for (int g = 0; g < RightPanel.Children.Count; g++)
                       {
                           var Element = RightPanel.Children[g];
                           // Labels are found by the Name set in CreateRightPanelContent.
                           if (RightPanel.Children[g] is Label && ((Label)RightPanel.Children[g]).Name == "passwd")
                           {
                               Singleton_TextHandler STH = Singleton_TextHandler.GetInstance();
                               ((Label)Element).Content = STH.GetText("Password") + access.ToString();

                           }
                           if (RightPanel.Children[g].GetType() == typeof(Label) && ((Label)RightPanel.Children[g]).Name == "Number")
                           {
                               Singleton_TextHandler STH = Singleton_TextHandler.GetInstance();
                               ((Label)RightPanel.Children[g]).Content = STH.GetText("Number") + number.ToString();
                           }
                           if (RightPanel.Children[g] is Grid)
                           {
                               Grid secondSubLevel = ((Grid)RightPanel.Children[g]);
                               int diogeIndex = 0;
                               int childrensIndex = 0;
                               // Walks all 32 bits with the creation skip test, advancing
                               // childrensIndex only for drawn bits, so child n gets the nth shown
                               // bit.
                               while (diogeIndex < diogniseRegValue.Length)
                               {
                                   if (!(diogeIndex == 14 | diogeIndex == 3 | diogeIndex == 15 | diogeIndex == 11 | diogeIndex == 18 | diogeIndex >= 23))
                                   {
                                       // Stops early if the grid holds fewer buttons than there
                                       // are drawn bits.
                                       if (childrensIndex == secondSubLevel.Children.Count) //for bad rights case
                                           break;

                                       Brush brush;

                                       // A set bit shows red and a clear bit green.
                                       if (diogniseRegValue[diogeIndex])
                                           brush = (Brush)Application.Current.FindResource("ReceiveRed");
                                       else
                                           brush = (Brush)Application.Current.FindResource("SendGreen");
                                       ((Ellipse)((Button)secondSubLevel.Children[childrensIndex]).Content).Fill = brush;
                                       childrensIndex++;
                                   }
                                   diogeIndex++;
                               }
                           }
                       }
                   }));
        }

        public override void GenerateComandsForSheet(object sender, RoutedEventArgs e)
        {
            base.GenerateComandsForSheet(sender, e);
            // After the base commands, re-queues the diagnostic and access reads so both stay
            // current on the sheet; the serial number is not re-read.
            Card.GenerateReadCommands(new s_registr[] {
                new s_registr { i_quantity = 2, i_start = diagReg, type = e_type_func.READINPUT, type_val = e_type_val.INT32 },        //READ DIAG 0
              new s_registr { i_quantity = 2, i_start = passStartReg, type = e_type_func.READINPUT, type_val = e_type_val.INT32 }}, _outparcel);          //read pass
        }

        //выбор только тех регистров, которые надо записать
        public override SimpleElement<s_registr>[] getSimpleElementsToWrite(bool isHoldOnly)
        {
            List<SimpleElement<s_registr>> array = new List<SimpleElement<s_registr>>();
            SimpleElement<s_registr>[] simpleElemets = getSimpleElemets();
            for (int i = 0; i < simpleElemets.Length; i++)
            {
                // Elements without registers, or starting at register 210 or 212, are never
                // written. With isHoldOnly true only READHOLD elements pass; with false every
                // remaining element does.
                if (simpleElemets[i].po_registr != null && simpleElemets[i].po_registr[0].i_start != 210 && simpleElemets[i].po_registr[0].i_start != 212)
                    if (isHoldOnly && simpleElemets[i].po_registr[0].type == e_type_func.READHOLD || !isHoldOnly)
                        array.Add(simpleElemets[i]);
            }
            return array.ToArray();
        }
        #endregion
    }

    /// <summary>
    /// Variant whose diagnostic input registers start at 0x012C and access at 306, offsets 0 and 6
    /// from that base, the same offsets EM261 uses by default (diagReg 0, passStartReg 6).
    /// </summary>
    class EM261Fst : EM261
    {
        private const int DIAG_START_REG = 0x012C;

        public EM261Fst()
        {
            passStartReg = 306;
            diagReg = DIAG_START_REG;
        }

        public override bool enabledSending
        {
            get
            {
                return base.enabledSending;
            }
            set
            {
                // In simulation the setter does nothing, so base.enabledSending keeps its value.
                if (isSim)
                    return;

                // Enabling an already enabled parcel returns early, which keeps the wrapper below
                // from being subscribed twice.
                if (_outparcel.Enabled)
                    if (value == true)
                        return;

                Singleton_COMport Port = Singleton_COMport.GetInstance();
                
                base.enabledSending = value;
                if (value)
                {
                    // Replaces the answer's own index handler with the shifting wrapper, so each
                    // outgoing command's index passes through SetIndexForParceHandler first.
                    Port.OnSendCommandEvent -= _answer.SetIndexForParceHandler;
                    Port.OnSendCommandEvent += SetIndexForParceHandler;
                }
                else
                {
                    // Disabling also turns off the parcel and detaches the wrapper.
                    _outparcel.Enabled = false;
                    Port.OnSendCommandEvent -= SetIndexForParceHandler;
                }
            }
          }

        private void SetIndexForParceHandler(object sender, EventsConversation e)
        {
            // Only commands whose second byte is the READINPUT code are shifted: the index drops
            // by 0x012C registers' worth of bytes, so input register 0x012C maps to answer offset
            // 0. Other commands pass unchanged.
            if(e.data[1] == (int) e_type_func.READINPUT)
                e.ind -= DIAG_START_REG * s_registr.bytesBerRegister;

            _answer.SetIndexForParceHandler(sender, e);
        }

        public override object getDefaultRegisterValue(s_registr reg)
        {
            if (reg.type == e_type_func.READINPUT)
            {
                s_registr newReg = s_registr.Copy(reg);
                // Input registers are addressed relative to DIAG_START_REG to match the shifted
                // reply index; with diagReg = 0x012C the diagnostic word lands at offset 0 and
                // passStartReg 306 at offset 6.
                newReg.i_start -= DIAG_START_REG;
                return base.getDefaultRegisterValue(newReg);
            }

            // Holding registers are not shifted, matching SetIndexForParceHandler, which moves
            // only input-register indexes.
            return base.getDefaultRegisterValue(reg);
        }
    }
}
