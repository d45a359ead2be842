/*
 * Maps the device's element ids to read and write handlers that turn raw register contents into
 * display values and back, on top of the behaviour inherited from EM261v19. The constructor fills
 * the inherited UpdateHandler and SetHandler tables: each id gets a getter that returns a display
 * value, and writable ids also get a setter that packs input into a register and writes it through
 * setValueForSingleRegister. The byte-level handlers read a register pair from _answer, change one
 * byte or nibble, and write the whole 32-bit word back. The right panel holds a grid of diagnostic
 * indicators. addDiogniseIndicatorsInRightPanel, updateRightPanel and diogBut_Click use the same
 * bit filter and the same enumeration order, so the n-th button in the grid matches the same
 * diagnostic bit in all three.
 */
using Integrator.HighLevel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Обработчик запросов для EM261k-2.05
    /// </summary>
    class EM261k_205:EM261v19
    {
        /// <summary>
        /// Assigned to the inherited pathXML in the constructor.
        /// </summary>
        const String PATH_XML = "EM261k_2.2.xml";

        /// <summary>
        /// Runs base() first, so the base class has its handler tables ready; the Add calls below
        /// then extend them, and Add throws if the base already registered the same id.
        /// </summary>
        public EM261k_205()
            : base()
        {
            startByteOrder = 14;
            pathXML = PATH_XML;
            // Ids 225 and 241 share the same getter/setter pair, which both work on bits 3..5 of
            // their register.
            UpdateHandler.Add(225, getFreqOutMode_Bit345);
            SetHandler.Add(225, setFreqOutMode_Bit345);
            UpdateHandler.Add(241, getFreqOutMode_Bit345);
            SetHandler.Add(241, setFreqOutMode_Bit345);
            registrMapper = new EM261_to261_205();

            // These summator ids only get a getter, so no SetHandler entry exists for them and
            // they are read-only here.
            UpdateHandler.Add(52, getSummator03);
            UpdateHandler.Add(53, getSummator03);
            UpdateHandler.Add(54, getSummator03);
            UpdateHandler.Add(207, getSummator03);
            UpdateHandler.Add(208, getSummator03);
            UpdateHandler.Add(209, getSummator03);
            UpdateHandler.Add(55, getSummator03);
            UpdateHandler.Add(210, getSummator03);

            UpdateHandler.Add(211, getSummator03);
            UpdateHandler.Add(212, getSummator03);
            UpdateHandler.Add(213, getSummator03);
            UpdateHandler.Add(214, getSummator03);
            UpdateHandler.Add(215, getSummator03);
            UpdateHandler.Add(216, getSummator03);
            UpdateHandler.Add(217, getSummator03);
            UpdateHandler.Add(218, getSummator03);

            // Id 237 uses a get/set pair inherited from the base class.
            UpdateHandler.Add(237, GetGenerateSinCAP);
            SetHandler.Add(237, GenerateSinCAP);

            numberReg = 188;

            // Ids 73, 74 and 79..82 are shown as hexadecimal text, but only 73 and 74 receive a
            // setter.
            UpdateHandler.Add(79, GetStringValue);
            UpdateHandler.Add(80, GetStringValue);
            UpdateHandler.Add(82, GetStringValue);
            UpdateHandler.Add(81, GetStringValue);
            UpdateHandler.Add(73, GetStringValue);
            UpdateHandler.Add(74, GetStringValue);

            SetHandler.Add(73, SetStringValue);
            SetHandler.Add(74, SetStringValue);

            // Both setters ignore their register and value and only forward a press to another
            // element; see SaveDefSettings and ApplyDefaultSettings.
            SetHandler.Add(251, SaveDefSettings);
            SetHandler.Add(252, ApplyDefaultSettings);

            UpdateHandler.Add(248, GetDate);
            SetHandler.Add(248, SetDate);

            UpdateHandler.Add(249, GetTime);
            SetHandler.Add(249, SetTime);

            // Ids 255..258 each expose one byte (index 0..3) of the same 32-bit word, and ids
            // 260..263 below do the same; each setter rewrites the whole word with one byte
            // replaced.
            UpdateHandler.Add(255, (regs) => GetDisplayString(regs, 0));
            UpdateHandler.Add(256, (regs) => GetDisplayString(regs, 1));
            UpdateHandler.Add(257, (regs) => GetDisplayString(regs, 2));
            UpdateHandler.Add(258, (regs) => GetDisplayString(regs, 3));

            SetHandler.Add(255, (regs, val) => SetStringByte(regs, 0, val));
            SetHandler.Add(256, (regs, val) => SetStringByte(regs, 1, val));
            SetHandler.Add(257, (regs, val) => SetStringByte(regs, 2, val));
            SetHandler.Add(258, (regs, val) => SetStringByte(regs, 3, val));

            UpdateHandler.Add(260, (regs) => GetDisplayString(regs, 0));
            UpdateHandler.Add(261, (regs) => GetDisplayString(regs, 1));
            UpdateHandler.Add(262, (regs) => GetDisplayString(regs, 2));
            UpdateHandler.Add(263, (regs) => GetDisplayString(regs, 3));

            SetHandler.Add(260, (regs, val) => SetStringByte(regs, 0, val));
            SetHandler.Add(261, (regs, val) => SetStringByte(regs, 1, val));
            SetHandler.Add(262, (regs, val) => SetStringByte(regs, 2, val));
            SetHandler.Add(263, (regs, val) => SetStringByte(regs, 3, val));

            // In this group byte 3 is split: id 265 exposes only its low nibble, while ids 268,
            // 267 and 266 map to bytes 0, 1 and 2.
            UpdateHandler.Add(268, (regs) => GetDisplayString(regs, 0));
            UpdateHandler.Add(266, (regs) => GetDisplayString(regs, 2));
            UpdateHandler.Add(267, (regs) => GetDisplayString(regs, 1));
            UpdateHandler.Add(265, (regs) => (GetDisplayString(regs, 3) & 0x0F));

            SetHandler.Add(268, (regs, val) => SetStringByte(regs, 0, val));
            SetHandler.Add(266, (regs, val) => SetStringByte(regs, 2, val));
            SetHandler.Add(267, (regs, val) => SetStringByte(regs, 1, val));
            SetHandler.Add(265, (regs, val) =>
            {
                // The high nibble of byte 3 is kept so that writing id 265 changes only the low
                // four bits, e.g. old byte 0xA7 with val 5 gives 0xA0 | 5 = 0xA5. The cast
                // (int)(double)val requires val to be a boxed double.
                int highNibble = GetDisplayString(regs, 3) & 0xF0;
                SetStringByte(regs, 3, (int)((double)val) | highNibble);
            });

            // Same layout as the 265..268 group, with id 270 holding the low nibble of byte 3.
            UpdateHandler.Add(273, (regs) => GetDisplayString(regs, 0));
            UpdateHandler.Add(271, (regs) => GetDisplayString(regs, 2));
            UpdateHandler.Add(272, (regs) => GetDisplayString(regs, 1));
            UpdateHandler.Add(270, (regs) => (GetDisplayString(regs, 3) & 0x0F));

            SetHandler.Add(273, (regs, val) => SetStringByte(regs, 0, val));
            SetHandler.Add(271, (regs, val) => SetStringByte(regs, 2, val));
            SetHandler.Add(272, (regs, val) => SetStringByte(regs, 1, val));
            SetHandler.Add(270, (regs, val) =>
            {
                int highNibble = GetDisplayString(regs, 3) & 0xF0;
                SetStringByte(regs, 3, (int)((double)val) | highNibble);
            });
        }

        /// <summary>
        /// Packs seconds, minutes and hours into bytes 0, 1 and 2 with byte 3 zero; "12:34:56"
        /// gives bytes {56, 34, 12, 0}. A days part in the input is dropped because only ts.Hours
        /// is used. Unparsable text writes nothing and only logs an alarm event.
        /// </summary>
        private void SetTime(s_registr[] regs, Object value)
        {
            TimeSpan ts;
            if (TimeSpan.TryParse((String)value, out ts))
            {
                byte[] forInteger = { (byte)ts.Seconds, (byte)ts.Minutes, (byte)ts.Hours, 0 };
                Int32 forInt = BitConverter.ToInt32(forInteger, 0);
                setValueForSingleRegister(regs, forInt);
            }
            else
                Singleton_Logs.GetInstance().AddAlarmEvent("Неверный формат времени");
        }

        /// <summary>
        /// Reverses SetTime's layout: byte 2 is hours, byte 1 minutes, byte 0 seconds, so bytes
        /// {56, 34, 12, 0} return "12:34:56".
        /// </summary>
        private Object GetTime(s_registr[] regs)
        {
            Byte[] res = _answer.GetRegisterByte(regs[0].i_start, regs[0].i_quantity, regs[0].type);
            TimeSpan ts = new TimeSpan(res[2], res[1], res[0]);
            return ts.ToString();
        }

        /// <summary>
        /// Read-modify-write of one byte. byteIndex must be 0..3 or the index throws. Convert.ToByte
        /// throws for values outside 0..255.
        /// </summary>
        private void SetStringByte(s_registr[] regs, int byteIndex, Object val)
        {
            Byte b = Convert.ToByte(val);
            Byte[] res = _answer.GetRegisterByte(regs[0].i_start, 2, regs[0].type);
            res[byteIndex] = b;
            setValueForSingleRegister(regs, BitConverter.ToInt32(res, 0));
        }

        /// <summary>
        /// A negative byteIndex returns 100 as a sentinel value instead of a byte.
        /// </summary>
        private int GetDisplayString(s_registr[] regs, int byteIndex)
        {//читаем 4 байта, но записываем 2
            // Reads two registers, which gives the four bytes indexed by byteIndex.
            Byte[] bs = _answer.GetRegisterByte(regs[0].i_start, 2, regs[0].type);
            object b = _answer.getInt32_default(regs[0].i_start * s_registr.bytesBerRegister, regs[0].type);
            if (byteIndex < 0)
                return 100;
            return bs[byteIndex];
        }

        /// <summary>
        /// Writing id 252 ignores regs and value and invokes element 244's value handler with true.
        /// The as-cast yields null if that element is missing or not a MyButton, and the next line
        /// then throws.
        /// </summary>
        private void ApplyDefaultSettings(s_registr[] regs, Object value)
        {
            MyButton<s_registr> myb = this.getElementById(244) as MyButton<s_registr>;
            myb.setValueHandler(myb.po_registr, true);
        }

        /// <summary>
        /// Same forwarding as ApplyDefaultSettings, but to element 247 for writes to id 251.
        /// </summary>
        private void SaveDefSettings(s_registr[] regs, Object value)
        {
            MyButton<s_registr> myb = this.getElementById(247) as MyButton<s_registr>;
            myb.setValueHandler(myb.po_registr, true);
        }

        /// <summary>
        /// Formats the register as unsigned uppercase hex without leading zeros, e.g. 255 gives
        /// "FF" and -1 gives "FFFFFFFF".
        /// </summary>
        public Object GetStringValue(s_registr[] regs)
        { 
            return ((uint)getDefaultRegisterValue(regs)).ToString("X");
        }

        public void SetStringValue(s_registr[] regs, Object value)
        {
            // Parses hex without a prefix; "FFFFFFFF" becomes -1, the inverse of GetStringValue.
            // Non-hex text makes int.Parse throw a FormatException.
            int val = int.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
            setValueForSingleRegister(regs, val);
        }

        /// <summary>
        /// Combines two 32-bit values into one double: regs[0] is the whole part and regs[1] counts
        /// millionths, so 1234 and 500000 give 1234.5. regs must hold at least two entries.
        /// </summary>
        public Object getSummator03(s_registr[] regs)
        {
            getInteger32(regs[0].i_start, e_type_func.READHOLD);
            return getInteger32(regs[0].i_start, e_type_func.READHOLD) + getInteger32(regs[1].i_start, e_type_func.READHOLD) * 0.000001;
        }

        public Object getFreqOutMode_Bit345(s_registr[] regs)
        {
            // Masks bits 3..5 (0x38), so modeBits can only be a multiple of 8 from 0 to 56; each
            // case maps it to mode modeBits / 8.
            uint modeBits = (((uint)getDefaultRegisterValue(regs) & 0x38));
            switch (modeBits)
            {
                case 0:
                    return (uint)0;
                case 8:
                    return (uint)1;
                case 16:
                    return (uint)2;
                case 24:
                    return (uint)3;
                case 32:
                    return (uint)4;
                case 40:
                    return (uint)5;
                case 48:
                    return (uint)6;
                case 56:
                    return (uint)7;
            }
            return (uint)10;
        }

        /// <summary>
        /// Clears bits 3..5, then ORs in the mode times 8. For example, register 0x1F5 with value 2
        /// becomes 0x1C5, then 0x1C5 | 16 = 0x1D5. value must be a boxed double for the cast in the
        /// switch.
        /// </summary>
        public void setFreqOutMode_Bit345(s_registr[] regs, Object value)
        {
            uint regValue = (uint)getDefaultRegisterValue(regs);
            regValue = SetBit(regValue, false, 3);
            regValue = SetBit(regValue, false, 4);
            regValue = SetBit(regValue, false, 5);
            switch ((int)(double)value)
            {
                case 0:
                    regValue |= 0;
                    break;
                case 1:
                    regValue |= 8;
                    break;
                case 2:
                    regValue |= 16;
                    break;
                case 3:
                    regValue |= 24;
                    break;
                case 4:
                    regValue |= 32;
                    break;
                case 5:
                    regValue |= 40;
                    break;
                case 6:
                    regValue |= 48;
                    break;
                case 7:
                    regValue |= 56;
                    break;
                // A mode outside 0..7 keeps only bits 0..2, so 0x1F5 would become 0x5.
                default: regValue &= 0x07;
                    break;
            }
            setValueForSingleRegister(regs, regValue);
        }
        /// <summary>
        /// Добавляем индикаторы состояния ЭМППРХ
        /// </summary>
        override protected void addDiogniseIndicatorsInRightPanel()
        {
            Grid grd = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Bits 3, 15 and 18 are skipped, and so is every bit from 23 up except 28; within
            // diogniseRegValue.Length, the shown bits are 0..2, 4..14, 16, 17, 19..22 and 28.
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                if (!(i == 3 | 
                    i == 15 | 
                    i == 18 | 
                    (i != 28 && !(i < 23))))
                {
                    // A new row starts at each multiple of 4, and every indicator is placed in the
                    // last row. Skipped bits leave empty cells, e.g. column 3 of row 0 for bit 3.
                    if (i % 4 == 0)
                    {
                        grd.RowDefinitions.Add(new RowDefinition());
                    }
                    // Columns are created only for i = 0, 1, 2 and 4, which gives the four columns
                    // that i % 4 can select.
                    if (i <= 4)
                    {
                        grd.ColumnDefinitions.Add(new ColumnDefinition());
                    }
                    Button btn = new Button()
                    {
                        Background = null,
                        BorderBrush = null,
                        BorderThickness = new Thickness(0),
                        MinWidth = 20,
                        MinHeight = 20
                    };
                    btn.Click += diogBut_Click;
                    var th = Singleton_TextHandler.GetInstance();
                    // A model-specific text key ending in "_205" is used when it exists; otherwise
                    // the key shared with the EM261 family is used.
                    string ttText =th.CheckName("diogniseToolTipEM261_205" + i.ToString())?th.GetText("diogniseToolTipEM261_205" + i.ToString()):th.GetText("diogniseToolTipEM261" + i.ToString());
                    btn.ToolTip = ttText;
                    Ellipse el = new Ellipse()
                    {
                        Fill = (Application.Current.FindResource("IndicatorGrey") as Brush),
                        Width = 10,
                        Height = 10
                    };
                    btn.Content = el;
                    int forColumn = i % 4;
                        
                    Grid.SetColumn(btn, forColumn);
                        Grid.SetRow(btn, grd.RowDefinitions.Count - 1);
                            
                    // Children are added in the order of i; updateRightPanel and diogBut_Click
                    // rely on that order to map a child index back to its bit.
                    grd.Children.Add(btn);
                }
            }
            RightPanel.Children.Add(grd);
        }


        /// <summary>
        /// Обновляем состояние ЭМППРХ в соответсвующей панели
        /// </summary>
        override public void updateRightPanel(Object sender, EventArgs e)
        {
            // Reads the diagnostic word as a 32-bit unsigned input register; the same descriptor
            // is reused below for the password register.
            s_registr readDiognRegister = new s_registr()
            {
                i_start = diagReg,
                type = e_type_func.READINPUT,
                type_val = e_type_val.UINT32
            };
            uint diognValue = (uint)getDefaultRegisterValue(readDiognRegister);
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // Bit i of the word becomes diogniseRegValue[i], e.g. value 0x11 sets entries 0
                // and 4.
                uint bit = (diognValue >> i) & 1;
                this.diogniseRegValue[i] = (bit == 1) ? true : false;

            }
            readDiognRegister.i_start = passStartReg;
            uint passValue=(uint)getDefaultRegisterValue(readDiognRegister);
            
            // access is a field, and the queued UI action reads it when it runs, not when it is
            // queued.
            access = (int)passValue;
            // BeginInvoke queues the UI update on the panel's dispatcher and returns at once, so
            // the panel changes after this method has finished.
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                () =>
                {
                    for (int j = 0; j < RightPanel.Children.Count; j++)
                    {
                        object child = RightPanel.Children[j];
                        if ((RightPanel.Children[j] is Label) && (RightPanel.Children[j] as Label).Name == "passwd")
                        {
                            var th = Singleton_TextHandler.GetInstance();
                            (child as Label).Content = th.GetText("Password") + access;
                        }
                        else
                            if (RightPanel.Children[j].GetType() == typeof(Label) && (RightPanel.Children[j] as Label).Name == "Number")
                            {
                                var th = Singleton_TextHandler.GetInstance();
                                (RightPanel.Children[j] as Label).Content = th.GetText("Number") + number;
                            }
                        if (RightPanel.Children[j] is Grid)
                        {
                            Grid grd = RightPanel.Children[j] as Grid;
                            // j1 counts only the buttons that pass the same filter used when they
                            // were created, so grd.Children[j1] is the button for bit i.
                            for (int i = 0, j1 = 0; i < diogniseRegValue.Length; i++)
                            {
                                if (!(i == 3 | 
                                    i == 15 | 
                                    i == 18 | 
                                    (i != 28 && !(i < 23))))
                                {
                                    // Stops before indexing past the grid's children if fewer
                                    // buttons exist than filtered bits.
                                    if (j1 == grd.Children.Count)
                                    {
                                        break;
                                    }
                                    Brush brs;
                                    // A set bit shows red, except bit 28, which is inverted: it
                                    // shows red when clear and green when set.
                                    if (i != 28 && diogniseRegValue[i] == true||(i==28&&diogniseRegValue[i]==false))
                                    {
                                        brs = Application.Current.FindResource("ReceiveRed") as Brush;
                                    }
                                    else
                                    {
                                        brs = Application.Current.FindResource("SendGreen") as Brush;
                                    }
                                    (((Button)(grd.Children[j1])).Content as Ellipse).Fill = brs;
                                    j1++;
                                }
                            }
                        }
                    }
                }));
        }
        protected int getInteger32(int start, e_type_func type)
        {
            // Reads four raw bytes, i.e. two registers, starting at the register's byte offset.
            Byte[] bts = _answer.getRawBytes(start * s_registr.bytesBerRegister, 4, type);
            // Each register is big-endian, and the second register is the high word. Bytes {0x00,
            // 0x01, 0x00, 0x02} give 0x0002 << 16 | 0x0001 = 131073.
            return (((int)(((int)bts[2] << 8) | ((int)bts[3]))) << 16) | ((ushort)(((int)bts[0] << 8) | (int)bts[1]));
        }
        protected override void diogBut_Click(Object sender, RoutedEventArgs e)
        {
            // Finds the clicked button's bit by walking the same filter as the grid builder, with
            // j counting only the bits that have buttons.
            Grid grd = (Grid)(sender as Button).Parent;
            for (int i = 0, j = 0; i < diogniseRegValue.Length; i++)
            {
                if (!(i == 3 | 
                    i == 15 | (i == 18 | (i != 28 && !(i < 23))))
                    )
                {
                    if (sender.Equals(grd.Children[j]))
                    {
                        // The body text uses the "_205" content key when it exists, otherwise the
                        // EM261 one; the title uses the same tooltip text as the button.
                        TextBlock tb = new TextBlock()
                        {
                            TextWrapping = TextWrapping.WrapWithOverflow,
                            Text = Singleton_TextHandler.GetInstance().CheckName("diogniseTipContentEM261_205" + i.ToString())?Singleton_TextHandler.GetInstance().GetText("diogniseTipContentEM261_205" + i.ToString()):Singleton_TextHandler.GetInstance().GetText("diogniseTipContentEM261" + i.ToString()),
                            Background = Brushes.White,
                            Margin = new Thickness(10),
                            Padding = new Thickness(5)
                        };
                        String str = Singleton_TextHandler.GetInstance().CheckName("diogniseToolTipEM261_205" + i.ToString()) ? Singleton_TextHandler.GetInstance().GetText("diogniseToolTipEM261_205" + i.ToString()) : Singleton_TextHandler.GetInstance().GetText("diogniseToolTipEM261" + i.ToString());
                        InformationWnd iw = new InformationWnd(str, tb, InformationWndType.INFO)
                        {
                            Title = str,
                            Owner = Application.Current.MainWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };
                        // Show opens the window without blocking; it is owned by the main window
                        // and centred on the screen.
                        iw.Show();
                    }
                    j++;
                }
            }
        }
    }
}
