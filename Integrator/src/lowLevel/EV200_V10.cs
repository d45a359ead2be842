/*
 * Reads and writes the device settings of one EV200 firmware variant, which are stored in holding
 * and input registers. The constructor binds numeric element IDs to getter and setter methods.
 * These decode or encode values packed inside registers: bit flags, 4-bit fields, hex strings,
 * passwords, dates and spectra. Getters read the cached value through getDefaultRegisterValue or
 * getRegisterBytes. Setters read the current value, change only the targeted bits and write it
 * back. InitCard hooks the port parser and updateRightPanel, GenerateComandsForSheet queues the
 * reads that updateRightPanel decodes, and the right-panel labels and 19 indicator buttons are
 * found again by name and child position, so building and updating must stay in step.
 */
using Integrator.HighLevel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Integrator.lowLevel
{
    /// <summary>
    ///Первая версия прошивки EV200.
    ///На момент создания этого класса существует семь версий прошивки EV200
    /// Прошивки представлены в файле прилагаемом к проекту
    /// </summary>
    class EV200_V10:EV200
    {
        protected int diagStartReg;//Накапливающийся флаг, биты в этом регистре соответствуют соответствующим диагностическим индикаторам
        /// <summary>
        /// One flag per diagnostic indicator. Index i holds bit i of the diagnostic register and is
        /// filled by updateRightPanel. Its length of 19 fixes how many buttons
        /// addDiogniseIndicatorsInRightPanel creates.
        /// </summary>
        protected bool[] diogniseRegValue = new bool[19];
        /// <summary>
        /// Sizes the Filter_l array built in RenderFilterForSpectr, so it also bounds the
        /// lowfreqN/highfreqN/percentN keys that are looked up.
        /// </summary>
        int numberLineFileters = 4;//Сколько используется фильтров в первой версии прошивки
        protected int startSwitchOnOffLineFileter = 12;//Использовать линейные фильтры
        int startPointNum = 926;//Количество отсчётов
        /// <summary>
        /// Holding register read as the serial number, both by GenerateComandsForSheet and by
        /// updateRightPanel.
        /// </summary>
        protected int numberReg = 2;
        /// <summary>
        /// Input register read as the current access level shown next to the password label.
        /// </summary>
        protected int passWdReg = 45;
        /// <summary>
        /// This class always reports false here. The setter still forwards to the base, so a stored
        /// value never shows through this getter.
        /// </summary>
        public override bool isCalibrate
        {
            get
            {
                return false;
            }
            set
            {
                base.isCalibrate = value;
            }
        }

        //конструктор со второй версии меняется расположение регистров
        public EV200_V10() : base()
        {//Выделяем Holdings регистровое пространство
            // Sizes of the holding and input register spaces for this firmware.
            numberOfHoldRegisters = 1000;
            numberOfInputRegisters = 200;
            //Регистр с которого начинаются Input регистры в первой версии прошивки
            start_kf = 40;
            // SetHandler and UpdateHandler map an element ID to the method used to write or read
            // that element. Element 160 writes a password taken from two password boxes.
            SetHandler.Add(160, new SetValue<s_registr>(SetPassword));
            // Element 8 spans three registers (day, month, year), which getDate and setDate index
            // as regs[0..2].
            UpdateHandler.Add(8, new Update<s_registr>(getDate));
            SetHandler.Add(8, new SetValue<s_registr>(setDate));
            //На 143 и 144 сперва показ окна предупреждения о том что переключение управляющих битов может изменить контроллер, а затем собственно переключение
            SetHandler.Add(144, new SetValue<s_registr>(WarningWndShow));
            // Both elements go through a Yes/No confirmation before anything is written.
            SetHandler.Add(143, new SetValue<s_registr>(WarningWndShow));

            // Elements 110 to 112 are shown and edited as hexadecimal text instead of numbers.
            UpdateHandler.Add(110, GetStringValue);
            UpdateHandler.Add(111, GetStringValue);
            UpdateHandler.Add(112, GetStringValue);
            SetHandler.Add(110, SetStringValue);
            SetHandler.Add(111, SetStringValue);
            SetHandler.Add(112, SetStringValue);

            // Summator elements are read and written by GetSummator and SetSummator for IDs 133,
            // 134, 137, 138, 103 and 104, which are registered in matching pairs below.
            UpdateHandler.Add(133, new Update<s_registr>(GetSummator));
            UpdateHandler.Add(134, new Update<s_registr>(GetSummator));

            // Element 161 packs the number of stepped filter stages into bits 6 to 9 of its
            // register.
            UpdateHandler.Add(161, new Update<s_registr>(GetKolFilter));

            SetHandler.Add(161, new SetValue<s_registr>(SwitchKolFilter));

            UpdateHandler.Add(137, new Update<s_registr>(GetSummator));
            UpdateHandler.Add(138, new Update<s_registr>(GetSummator));

            UpdateHandler.Add(103, new Update<s_registr>(GetSummator));
            UpdateHandler.Add(104, new Update<s_registr>(GetSummator));

            // Element 167 is a flow percentage derived from other elements, not a raw register.
            UpdateHandler.Add(167, new Update<s_registr>(GetPercentFlow));

            SetHandler.Add(133, new SetValue<s_registr>(SetSummator));
            SetHandler.Add(134, new SetValue<s_registr>(SetSummator));

            SetHandler.Add(137, new SetValue<s_registr>(SetSummator));
            SetHandler.Add(138, new SetValue<s_registr>(SetSummator));

            SetHandler.Add(103, new SetValue<s_registr>(SetSummator));
            SetHandler.Add(104, new SetValue<s_registr>(SetSummator));

            // Elements 66 to 69 each map to one enable bit (mask 2, 4, 8, 16) in the second byte
            // of the same kind of register.
            UpdateHandler.Add(66, GetFstLineFilter);
            UpdateHandler.Add(67, GetScndLineFilter);
            UpdateHandler.Add(68, GetThrdLineFilter);
            UpdateHandler.Add(69, GetFthLineFilter);

            SetHandler.Add(66, SwitchFstLineFilter);
            SetHandler.Add(67, SwitchScndLineFilter);
            SetHandler.Add(68, SwitchThrdLineFilter);
            SetHandler.Add(69, SwitchFthLineFilter);

            // Elements 37 to 40 each map to one 4-bit field of a register, from the lowest nibble
            // up.
            UpdateHandler.Add(37, getHartFst);
            UpdateHandler.Add(38, getHartScnd);
            UpdateHandler.Add(39, getHartThird);
            UpdateHandler.Add(40, getHartFourth);

            SetHandler.Add(37, setHartFst);
            SetHandler.Add(38, setHartScnd);
            SetHandler.Add(39, setHartThird);
            SetHandler.Add(40, setHartFourth);

            //Этот регистр содержит результат фурье преобразования в графическом(удобном для отображения на графиках формате)
            UpdateHandler.Add(070, getGraphAccordFurie);
            // The literal 070 above is decimal 70 in C#, not octal. Elements 70, 120 and 229 all
            // render the spectrum through getGraphAccordFurie.
            UpdateHandler.Add(120, getGraphAccordFurie);
            // Element 149 is added to the hidden set.
            _hiddenIDs.Add(149);
            //Регистр включения адаптивного фильтра
            UpdateHandler.Add(73, GetAdaptiveFilter);
            // Bit 10 of the register behind element 73 switches the adaptive filter.
            SetHandler.Add(73, SetAdaptiveFilter);
            //контроль бит
            UpdateHandler.Add(94, GetChecking);
            // Elements 94 to 98 each map to a single bit of one control register: bits 0, 1, 5, 6
            // and 7.
            UpdateHandler.Add(95, GetVerification);
            UpdateHandler.Add(96, GetLiquidCorrection);
            UpdateHandler.Add(97, GetTempCorrections);
            UpdateHandler.Add(98, GetAllCorrection);

            SetHandler.Add(94, SwitchChecking);
            SetHandler.Add(95, SwitchVerification);
            SetHandler.Add(96, SwitchLiquidCorrection);
            SetHandler.Add(97, SwitchTempCorrections);
            SetHandler.Add(98, SwitchAllCorrections);

            // Element 192 is computed by percentOfFreq from dependent values rather than decoded
            // from its own register.
            UpdateHandler.Add(192, percentOfFreq);
            UpdateHandler.Add(229, getGraphAccordFurie);
        }
        /// <summary>
        /// Computes a frequency as a percentage of a reference value. The reference comes from
        /// dependency 21 when element 5 reads 0, and from dependency 22 otherwise. For example, a
        /// freq of 50 and a reference of 200 give 25.
        /// </summary>
        private object percentOfFreq(s_registr[] regs)
        {
            ListElement<s_registr> def = (ListElement<s_registr>)getElementById(5);
            // Element 5 is read through its own update handler, so its decoded value, not the raw
            // register, chooses the reference.
            var type = (int)def.updateHandler(def.po_registr);
            object freq;
            getDependValue(132, out freq);
            object mult;

            if (type == 0)
                getDependValue(21, out mult);
            else
                getDependValue(22, out mult);
            // The regs argument is not used; only dependency values take part.
            return (double)freq / (double)mult * 100;
        }
        /// <summary>
        /// Writes 1 to the first register only after the user presses Yes. The value passed in is
        /// ignored, and No or closing the dialog writes nothing.
        /// </summary>
        private void WarningWndShow(s_registr[] regs, object value)
        {
            string warningChangeNumber = Singleton_TextHandler.GetInstance().GetText("areYouSure");
            string attention = Singleton_TextHandler.GetInstance().GetText("attention");
            var btns = System.Windows.MessageBoxButton.YesNo;
            var result = System.Windows.MessageBox.Show(warningChangeNumber, attention, btns, System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes)
                return;
            setValueForSingleRegister(regs[0], 1);
        }

        /// <summary>
        /// Same ratio as percentOfFreq, but read from elements directly: element 101 gives the
        /// frequency, element 5 chooses between element 21 and element 22 as reference, and the
        /// result is freq / reference * 100.
        /// </summary>
        private object GetPercentFlow(s_registr[] regs)
        {
            SimpleElementModBus freqElem = (SimpleElementModBus)getElementById(101);
            SimpleElement<s_registr> multElem = (SimpleElement<s_registr>)getElementById(5);
            var isNotKF = (int)multElem.updateHandler(multElem.po_registr);
            var freq = (double)freqElem.updateHandler(freqElem.po_registr);
            SimpleElementModBus mult;
            if (isNotKF == 0)
                mult = (SimpleElementModBus)getElementById(21);
            else
                mult = (SimpleElementModBus)getElementById(22);
            var freq_flow = (double)mult.updateHandler(mult.po_registr);

            return freq / freq_flow * 100;
        }
        /// <summary>
        /// Casting through uint makes negative register values show as their 32-bit pattern, so -1
        /// reads "FFFFFFFF" and 255 reads "FF". The format is uppercase with no leading zeros.
        /// </summary>
        public object GetStringValue(s_registr[] regs)
        {
            return ((uint)(int)getDefaultRegisterValue(regs)).ToString("X");
        }

        public void SetStringValue(s_registr[] regs, object value)
        {
            // HexNumber accepts bare hex digits only, so a "0x" prefix or any non-hex text throws
            // FormatException. "FFFFFFFF" parses to -1, which matches what GetStringValue shows.
            int result = int.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
            setValueForSingleRegister(regs, result);
        }

        /// <summary>
        /// Packs a password of up to 4 ASCII characters into one 32-bit value. Longer input is
        /// logged as an alarm and nothing is written.
        /// </summary>
        public override void EnterPasswd(IDataIndexator[] regs, object val)
        {
            if (regs == null)
                return;
            if (val.ToString().Length > 4)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("Пароль должен быть меньше пяти символов");
                return;
            }
            // The 4-byte buffer is zero-filled, so shorter passwords are padded with zeros. ASCII
            // encoding gives one byte per character, so 4 characters always fit.
            byte[] bytes = new byte[4];
            System.Text.Encoding.ASCII.GetBytes(val.ToString(), 0, val.ToString().Length, bytes, 0);
            byte[] reverse = new byte[2];

            // Swaps the two 16-bit halves. "ab" becomes bytes 00 00 61 62, which on a
            // little-endian machine reads as 0x62610000.
            reverse[0] = bytes[0];
            reverse[1] = bytes[1];

            bytes[0] = bytes[2];
            bytes[1] = bytes[3];

            bytes[2] = reverse[0];
            bytes[3] = reverse[1];

            setValueForSingleRegister(regs as s_registr[], BitConverter.ToUInt32(bytes, 0));
        }
        public void fakeSetHandler(s_registr[] reg, object value)
        { }
        
        //устанавливает пароль
        public virtual void SetPassword(IDataIndexator[] regs, object val)
        {
            if (regs == null)
                return;
            var pass1 = ((Passwd<s_registr>)getElementById(10)).visualComponent;
            var pass2 = ((Passwd<s_registr>)getElementById(164)).visualComponent;
            var p1 = ((System.Windows.Controls.PasswordBox)pass1).Password;
            var p2 = ((System.Windows.Controls.PasswordBox)pass2).Password;
            if (p2.Length > 4)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("Пароль должен быть меньше пяти символов");
                return;
            }
            if (p1 != p2)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("Значния паролей не совпадают");
                return;
            }
            byte[] bytes = new byte[4];
            System.Text.Encoding.ASCII.GetBytes(p2.ToString(), 0, p2.ToString().Length, bytes, 0);
            byte[] reverse = new byte[2];

            reverse[0] = bytes[0];
            reverse[1] = bytes[1];

            bytes[0] = bytes[2];
            bytes[1] = bytes[3];

            bytes[2] = reverse[0];
            bytes[3] = reverse[1];

            setValueForSingleRegister(regs as s_registr[], BitConverter.ToUInt32(bytes, 0));
        }

        public override void InitCard(System.Xml.XmlNode deviceXml)
        {
            // The base setup runs first. Live hardware is wired only when not simulating.
            base.InitCard(deviceXml);
            if (!isSim)
            {
                //Записываем Handler(функцию), тот который parceIt из класса receiver
                Singleton_COMport.GetInstance().SetHandler(new receiver(_answer.parceIt));
                //Эта функция обновляет диогностическую панель(закрашивает ошибки определённым цветом)
                AddHandlerUpdate(updateRightPanel);
                // The port handler and panel update are registered before this event is raised.
                RaiseLetsPlayEvent();
            }
        }

        /// <summary>
        /// The label names "passwd" and "Number" are how updateRightPanel finds these labels later,
        /// so renaming them stops their updates.
        /// </summary>
        public override System.Windows.Controls.StackPanel CreateRightPanelContent()
        {
            System.Windows.Controls.Label passwd = new System.Windows.Controls.Label();
            passwd.FontSize = 18;
            passwd.Name = "passwd";
            Integrator.Singleton_TextHandler TextHandler = Integrator.Singleton_TextHandler.GetInstance();
            // The access level is appended to the translated "Password" text. The "Number" label
            // starts without a value until updateRightPanel fills in the serial number.
            passwd.Content = TextHandler.GetText("Password") + GetAccessLevel().ToString();
            passwd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            RightPanel.Children.Add(passwd);

            System.Windows.Controls.Label number = new System.Windows.Controls.Label();
            number.FontSize = 18;
            number.Name = "Number";
            number.Content = TextHandler.GetText("Number");
            number.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            RightPanel.Children.Add(number);
            addDiogniseIndicatorsInRightPanel();
            return RightPanel;
        }
        public override void GenerateComandsForSheet(object sender, System.Windows.RoutedEventArgs e)
        {
            // Adds reads for the registers updateRightPanel decodes: two input registers of
            // diagnostics as one INT32, the serial-number holding register and the access-level
            // input register. Nothing in this class assigns diagStartReg, so it starts at 0.
            base.GenerateComandsForSheet(sender, e);
            Card.GenerateReadCommands(new s_registr[]{
                new s_registr { i_quantity = 2, i_start = diagStartReg, type = e_type_func.READINPUT, type_val = e_type_val.INT32},
                new s_registr { i_quantity = 1, i_start = numberReg, type = e_type_func.READHOLD, type_val = e_type_val.INT},
                new s_registr { i_quantity = 1, i_start = passWdReg, type = e_type_func.READINPUT, type_val = e_type_val.INT}
            }, _outparcel);
        }
        /// <summary>
        /// Colours indicator buttons by position. Child i of each Grid takes diogniseRegValue[i],
        /// red when set and green when clear. A grid with more than 19 children would index past
        /// the array.
        /// </summary>
        void ColorizeIndicators()
        {
            foreach (var item in RightPanel.Children)
            {
                if (item.GetType() == typeof(Grid))
                {
                    Grid grid = item as Grid;
                    for (int i = 0; i < grid.Children.Count; i++)
                    {//Цвет диогностических индикаторов
                        System.Windows.Media.Brush diogColor;
                        if (diogniseRegValue[i])
                            diogColor = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("ReceiveRed");
                        else
                            diogColor = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SendGreen");
                        ((grid.Children[i] as System.Windows.Controls.Button).Content as System.Windows.Shapes.Ellipse).Fill = diogColor;
                    }
                }
            }
        }

        /// <summary>
        /// Bit masks 2, 4, 8 and 16 of the second byte from getRegisterBytes are filters one to
        /// four. For example, a byte of 0x1A (26) gives first on, second off, third on and fourth
        /// on.
        /// </summary>
        public object GetFstLineFilter(s_registr[] regs)
        {
            if ((getRegisterBytes(regs)[1] & 2) == 2) 
                return true;
            return false;
        }

        public object GetScndLineFilter(s_registr[] regs)
        {
            if ((getRegisterBytes(regs)[1] & 4) == 4) 
                return true;
            return false;
        }

        public object GetThrdLineFilter(s_registr[] regs)
        {
            if ((getRegisterBytes(regs)[1] & 8) == 8) 
                return true;
            return false;
        }

        public object GetFthLineFilter(s_registr[] regs)
        {
            if ((getRegisterBytes(regs)[1] & 16) == 16) 
                return true;
            return false;
        }

        /// <summary>
        /// Returns the four filter states in order first to fourth, all decoded from the same
        /// register bytes.
        /// </summary>
        public override bool[] GetLineFilterIndicators(s_registr[] regs)
        {
            var isFstOn = (bool)GetFstLineFilter(regs);
            var isScndOn = (bool)GetScndLineFilter(regs);
            var isThrdOn = (bool)GetThrdLineFilter(regs);
            var isFthOn = (bool)GetFthLineFilter(regs);
            bool[] filts = new bool[] { isFstOn, isScndOn, isThrdOn, isFthOn };
            return filts;
        }
        
        /// <summary>
        /// Read-modify-write: the first byte is copied unchanged and only mask 2 of the second byte
        /// is set or cleared. For example, 0x06 with false becomes 0x04. val must be a boxed bool.
        /// </summary>
        public void SwitchFstLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            //Применение битовой маски для того, чтобы значения других бит не поменялись при записи
            var second = (bool)val ? (byte)(bytes[1] | 2) : (byte)(bytes[1] & ~2);
            byte[] arr = new byte[2];
            arr[0] = bytes[0];
            arr[1] = second;
            setByteValueForRegister(regs, arr);
        }

        /// <summary>
        /// Same pattern as the first filter, on mask 4 of the second byte.
        /// </summary>
        public void SwitchScndLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            //Применение битовой маски для того, чтобы значения других бит не поменялись при записи
            var second = (bool)val ? (byte)(bytes[1] | 4) : (byte)(bytes[1] & ~4);
            byte[] arr = new byte[2];
            arr[0] = bytes[0];
            arr[1] = second;

            setByteValueForRegister(regs, arr);
        }

        /// <summary>
        /// Same pattern, on mask 8 of the second byte.
        /// </summary>
        public void SwitchThrdLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            //Применение битовой маски для того, чтобы значения других бит не поменялись при записи
            var second = (bool)val ? (byte)(bytes[1] | 8) : (byte)(bytes[1] & ~8);
            byte[] arr = new byte[2];
            arr[0] = bytes[0];
            arr[1] = second;
            setByteValueForRegister(regs, arr);
        }

        public object GetAdaptiveFilter(s_registr[] regs)
        {
            bool isOn = true;
            // Math.Pow(2, 10) is 1024, the mask for bit 10.
            if (((int)getDefaultRegisterValue(regs) & (int)(Math.Pow(2, 10))) == 0)
                isOn = false;
            return isOn;
        }

        /// <summary>
        /// BitArray index 0 is the lowest bit of the first byte from BitConverter.GetBytes, so on a
        /// little-endian machine index 10 is value bit 10. For example, 5 with the filter turned on
        /// becomes 1029.
        /// </summary>
        public void SetAdaptiveFilter(s_registr[] regs, object value)
        {
            var BitArr = new System.Collections.BitArray(BitConverter.GetBytes((int)getDefaultRegisterValue(regs)));
            BitArr[10] = (bool)value;
            int[] packed = new int[1];
            BitArr.CopyTo(packed, 0);
            setValueForSingleRegister(regs, packed[0]);
        }

        public object GetKolFilter(s_registr[] regs)
        {
            int value = (int)getDefaultRegisterValue(regs);
            // The mask 0x3 + 0xC is 0xF, so res is bits 6 to 9. Codes 0, 3, 5, 7, 9 and 11 map to
            // stage counts 0 to 5. Any other code reads as 0. For example, 448 (0x1C0) shifted by
            // 6 is 7, which gives 3.
            var res = (value >> 6) & (0x3 + 0xC);
            switch (res) 
            {
                case 0: return 0;
                case 3: return 1;
                case 5: return 2;
                case 7: return 3;
                case 9: return 4;
                case 11: return 5;
                default: return 0;
            }
        }

        public void SwitchKolFilter(s_registr[] regs, object val)
        {
            int value = (int)getDefaultRegisterValue(regs);
            // 0xFC3F clears bits 6 to 9 and also drops everything above bit 15, keeping the rest
            // of the low 16 bits.
            value &= 0xFC3F;
            // val must be a boxed double. A count outside 0 to 5 returns without writing.
            int count = (int)(double)val;
            int valBits;
            switch (count) 
            { 
                case 0: valBits = 0 << 6; break;
                case 1: valBits = (0x3) << 6; break;
                case 2: valBits = (0x5) << 6; break;
                case 3: valBits = (0x7) << 6; break;
                case 4: valBits = (0x9) << 6; break;
                case 5: valBits = (0xB) << 6; break;
                default: return;
            }
            // For example, count 2 gives 5 << 6 = 0x140, so a current value of 0x0005 is written
            // as 0x0145. The inverse of GetKolFilter.
            int res = value | valBits;
            setValueForSingleRegister(regs, (double)res);
        }

        /// <summary>
        /// Same pattern as the other filter switches, on mask 16 of the second byte. Unlike them,
        /// this one is virtual.
        /// </summary>
        public virtual void SwitchFthLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            //Применение битовой маски для того, чтобы значения других бит не поменялись при записи
            var second = (bool)val ? (byte)(bytes[1] | 16) : (byte)(bytes[1] & ~16);
            byte[] arr = new byte[2];
            arr[0] = bytes[0];
            arr[1] = second;
            setByteValueForRegister(regs, arr);
        }

        public override double getMinAmplitudeGraph()
        {
            // 016 is decimal 16 in C#. The amplitude is read from holding register 16 and
            // truncated to int.
            var minAmplitude = getDefaultRegisterValue(findRegister(016, e_type_func.READHOLD));
            return (int)minAmplitude;
        }

        public override double getMinFlowForGraph()
        {
            // 036 and 048 are decimal 36 and 48. The result is minimum weight / coefficient /
            // frequency, for example 100 / 2 / 50 = 1. The coefficient register comes from
            // start_kf, set to 40 in the constructor.
            var minWeight = getDefaultRegisterValue(findRegister(036, e_type_func.READHOLD));//минимальный вес
            var koeff = getDefaultRegisterValue(findRegister(start_kf, e_type_func.READHOLD));//кф
            var freq = getDefaultRegisterValue(findRegister(048, e_type_func.READHOLD));
            return (double)minWeight / (double)koeff / (double)freq;
        }

        /// <summary>
        /// Builds one button per diagnostic bit, in bit order, so child index i of the grid is bit
        /// i. updateRightPanel and diogBut_Click rely on this order.
        /// </summary>
        protected virtual void addDiogniseIndicatorsInRightPanel()
        {
            Grid diognIndicatorsGrid = new Grid();
            diognIndicatorsGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // A new row starts every 4 items, so 19 indicators fill 5 rows at i = 0, 4, 8, 12
                // and 16.
                if (i % 4 == 0)
                    diognIndicatorsGrid.RowDefinitions.Add(new RowDefinition());
                // Column definitions are added for i = 0 to 4, which gives five. Placement below
                // uses only columns 0 to 3.
                if (i <= 4)//4 - НЕ МАГИЯ! Это количество элементов в одной строке диогностических индикаторов!
                    diognIndicatorsGrid.ColumnDefinitions.Add(new ColumnDefinition());

                Button border = new Button();
                border.Background = null;
                border.BorderBrush = null;
                border.BorderThickness = new System.Windows.Thickness(0);
                border.MinWidth = 20;
                border.MinHeight = 20;
                border.Click += diogBut_Click;
                Integrator.Singleton_TextHandler TextHandler = Integrator.Singleton_TextHandler.GetInstance();
                // The text key is the prefix plus the index, so i = 3 looks up
                // "diogniseToolTipEV200_103". diogBut_Click uses the same keys.
                border.ToolTip = TextHandler.GetText("diogniseToolTipEV200_10" + i.ToString());
                Ellipse diogIndicator = new Ellipse();
                diogIndicator.Fill = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("IndicatorGrey");
                diogIndicator.Width = 10;
                diogIndicator.Height = 10;
                border.Content = diogIndicator;

                int colNumber = i % 4;
                Grid.SetColumn(border, colNumber);
                Grid.SetRow(border, diognIndicatorsGrid.RowDefinitions.Count - 1);
                diognIndicatorsGrid.Children.Add(border);
            }
            RightPanel.Children.Add(diognIndicatorsGrid);
        }

        /// <summary>
        /// Each HART getter returns one 4-bit field. For 0x4321, the first through fourth getters
        /// give 1, 2, 3 and 4.
        /// </summary>
        public object getHartFst(s_registr[] regs)
        {
            return (int)getDefaultRegisterValue(regs) & 15;
        }
        public object getHartScnd(s_registr[] regs)
        {
            return ((int)getDefaultRegisterValue(regs) >> 4) & 15;
        }

        public object getHartThird(s_registr[] regs)
        {
            return ((int)getDefaultRegisterValue(regs) >> 8) & 15;
        }

        public object getHartFourth(s_registr[] regs)
        {
            return ((int)getDefaultRegisterValue(regs) >> 12) & 15;
        }

        /// <summary>
        /// Clears bits 12 to 15 and ORs in the new value. The value is not masked, so only 0 to 15
        /// leaves other bits unchanged. value must be a boxed double.
        /// </summary>
        public void setHartFourth(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            int val = ((int)(double)value) << 12;                       //сдвиг влево
            int result = (curr & ~(15 << 12)) | val;             // очистка старших битых (1В7Ч)и сложение с операндом 
                                                                                                                                     // отредактированного представления значения
            setValueForSingleRegister(regs, result);
        }

        /// <summary>
        /// For example, current 0x4321 with value 7 gives (0x4321 &amp; ~0xF00) | 0x700 = 0x4721.
        /// </summary>
        public void setHartThird(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            int val = (int)(double)value;
            int result = (curr & ~(15 << 8)) | (val << 8);             // очистка старших битых (1В7Ч)и сложение с операндом 
            // отредактированного представления значения

            setValueForSingleRegister(regs, result);
        }

        /// <summary>
        /// For example, current 0x4321 with value 7 gives 0x4301 | 0x70 = 0x4371.
        /// </summary>
        public void setHartScnd(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            int val = (int)((double)value);
            int result = (curr & ~(15 << 4)) | (val << 4);             // очистка старших битых (1В7Ч)и сложение с операндом 
            // отредактированного представления значения

            setValueForSingleRegister(regs, result);
        }

        /// <summary>
        /// Replaces the lowest nibble. As with the other HART setters, inputs above 15 spill into
        /// the higher fields.
        /// </summary>
        public void setHartFst(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            int val = (int)((double)value);
            int result = (curr & ~(15)) | (val);             // очистка старших битых (1В7Ч)и сложение с операндом 
            // отредактированного представления значения

            setValueForSingleRegister(regs, result);
        }

        /// <summary>
        /// Bit 0 of the control register. The Switch/Get pairs below use bits 1, 5, 6 and 7 the
        /// same way, each rewriting the whole register with one bit changed.
        /// </summary>
        public void SwitchChecking(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            var res =  SetBit(curr, (bool)value, 0);
            setValueForSingleRegister(regs, res);
        }

        public object GetChecking(s_registr[] regs)
        {
            var regVal = (int        )getDefaultRegisterValue(regs);
            return GetBit(regVal, 0);
        }

        public void SwitchVerification(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            var res = SetBit(curr, (bool)value, 1);
            setValueForSingleRegister(regs, res);
        }

        public object GetVerification(s_registr[] regs)
        {
            var regVal = (int)getDefaultRegisterValue(regs);
            return GetBit(regVal, 1);
        }

        public void SwitchLiquidCorrection(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            var res = SetBit(curr, (bool)value, 5);
            setValueForSingleRegister(regs, res);
        }

        public object GetLiquidCorrection(s_registr[] regs)
        {
            var regVal = (int)getDefaultRegisterValue(regs);
            return GetBit(regVal, 5);
        }

        public void SwitchTempCorrections(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            var res = SetBit(curr, (bool)value, 6);
            setValueForSingleRegister(regs, res);
        }

        public object GetTempCorrections(s_registr[] regs)
        {
            var regVal = (int)getDefaultRegisterValue(regs);
            return GetBit(regVal, 6);
        }

        public void SwitchAllCorrections(s_registr[] regs, object value)
        {
            int curr = (int)getDefaultRegisterValue(regs);
            var res = SetBit(curr, (bool)value, 7);
            setValueForSingleRegister(regs, res);
        }

        public object GetAllCorrection(s_registr[] regs)
        {
            var regVal = (int)getDefaultRegisterValue(regs);
            return GetBit(regVal, 7);
        }

        /// <summary>
        /// BitArray index 0 is the lowest bit of the first byte, so on a little-endian machine
        /// index n is value bit n. For example, 0x22 has bits 1 and 5 set.
        /// </summary>
        bool GetBit(int whereGet, int index)
        {
            var BitField = new BitArray(BitConverter.GetBytes(whereGet));
            return BitField.Get(index);
        }

        /// <summary>
        /// Reads day, month and year from three consecutive registers. The year is stored as an
        /// offset from 1900. The output is "day/month/year" without leading zeros.
        /// </summary>
        public object getDate(s_registr[] regs)
        {
            var day = (int)getDefaultRegisterValue(regs[0]);
            var month = (int)getDefaultRegisterValue(regs[1]);
            var year = (int)getDefaultRegisterValue(regs[2]) + 1900;//1900 задано в прошивке

            return day.ToString() + '/' + month.ToString() + '/' + year.ToString();
        }

        public void setDate(s_registr[] regs, object value)
        {
            DateTime valueDate;
            // Parsing follows the current culture's date format. On failure only an alarm is
            // logged and no register is written.
            if (DateTime.TryParse((string)value, out valueDate))
            {
                setValueForSingleRegister(regs[0], valueDate.Day);
                setValueForSingleRegister(regs[1], valueDate.Month);
                setValueForSingleRegister(regs[2], valueDate.Year - 1900);//1900 задано в прошивке
            }
            else
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("Неверный формат даты, будет записано стандартное значение");
            }
        }

        /// <summary>
        /// Finds the clicked button's position among its grid siblings. That position is the
        /// diagnostic bit index and selects the title and text keys. The window is non-modal and
        /// owned by the main window.
        /// </summary>
        private void diogBut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Grid parent = (Grid)((Button)sender).Parent;

            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (sender.Equals(parent.Children[i]))//Условие истинно, если нажали на эту кнопку
                {
                    System.Windows.Controls.TextBlock atchContent = new System.Windows.Controls.TextBlock();
                    atchContent.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                    Integrator.Singleton_TextHandler TextHandler = Integrator.Singleton_TextHandler.GetInstance();
                    atchContent.Text = TextHandler.GetText("diogniseTipContentEV200_10" + i.ToString());
                    atchContent.Background = System.Windows.Media.Brushes.White;
                    atchContent.Margin = new System.Windows.Thickness(10);
                    atchContent.Padding = new System.Windows.Thickness(5);

                    string title = TextHandler.GetText("diogniseToolTipEV200_10" + i.ToString());

                    Integrator.HighLevel.InformationWnd informationWnd = new HighLevel.InformationWnd(title, atchContent, InformationWndType.INFO);
                    informationWnd.Title = title;
                    informationWnd.Owner = System.Windows.Application.Current.MainWindow;
                    informationWnd.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    informationWnd.Show();
                }
            }
        }
        //фильтры для ЕВ200 передаются в параметрах графика,ищем словарь lowfreq i, где i=1..numberLineFileters
        public override SimpleElement<s_registr> RenderFilterForSpectr(ref SimpleElement<s_registr> in_graph)
        {
            // Builds filter overlays for a spectrum graph from the graph's dependency keys.
            // in_graph is returned as the same reference after SetLineFilters and
            // SetBrokenLineilters have been applied.
            Singleton_Logs log = Singleton_Logs.GetInstance();
            Graph gr = in_graph as Graph;
            //читаем состояние фильтров
            if (gr.depends.ContainsKey("active_line"))
            {
                //этот фильтр отображает лин. фильтры
                Filter_l[] filts = new Filter_l[numberLineFileters];
                string mapName_freq1 = "lowfreq";
                string mapName_freq2 = "highfreq";
                string mapName_perc = "percent";
                for (int i = 1; i < filts.Length + 1; i++)
                {
                    if (gr.depends.ContainsKey(mapName_freq1 + i)
                        && gr.depends.ContainsKey(mapName_freq2 + i)
                        && gr.depends.ContainsKey(mapName_perc + i))
                    {
                        // Filter N uses lowfreqN, highfreqN and percentN, and every filter shares
                        // the active_line value.
                        filts[i - 1] = new Filter_l(gr.depends[mapName_freq1 + i],
                                                          gr.depends[mapName_freq2 + i],
                                                          gr.depends[mapName_perc + i]);
                        filts[i - 1].active = gr.depends["active_line"];
                    }
                    else
                    {
                        // At the first N missing a key, logging and breaking leave that slot and
                        // later slots null. The partly filled array is still passed to
                        // SetLineFilters.
                        log.AddEvent(Singleton_TextHandler.GetInstance().GetText("ErrorParsingLineFilt") + this.GetType().ToString());
                        break;
                    }
                }
                gr.SetLineFilters(filts);
            }
            // For active_kol only a log entry is written; no filter is built.
            if (gr.depends.ContainsKey("active_kol"))
            {
                //для каких то ЕВ200 версионники сделали ступенчатый фильтр
                log.AddEvent(Singleton_TextHandler.GetInstance().GetText("AlgorithmNotFoundKol"));

            }
            if (gr.depends.ContainsKey("active_broken"))
            {
                // Collects up to four freqN-to-ampN pairs and skips numbers with either key
                // missing. Two pairs with the same freq would make Dictionary.Add throw
                // ArgumentException.
                Dictionary<int, int> freqAns = new Dictionary<int, int>();
                for (int i = 1; i <= 4; i++)
                {
                    if (gr.depends.ContainsKey("freq" + i) && gr.depends.ContainsKey("amp" + i))
                    {
                        freqAns.Add(gr.depends["freq" + i], gr.depends["amp" + i]);
                    }
                }
                Filter_n broken = new Filter_n(freqAns);
                gr.SetBrokenLineilters(broken);
            }
            return in_graph;
        }

        /// <summary>
        /// Turns the raw spectrum into 512 plotted points with X in frequency units. fmax comes
        /// from the first register's dependencies.
        /// </summary>
        protected System.Windows.Point[] getGraphAccordFurie(s_registr[] regs)
        {
            int[] result = _answer.getSpectr(regs);
            s_registr[] fmaxRegs = regs[0].depends["fmax"];
            double maxFreq = (double)getDefaultRegisterValue(fmaxRegs);

            s_registr[] numPointsRegs = regs[0].depends["num_points"];

            // The number of points is fixed at 1024 rather than read from num_points. Only the
            // first half of the result is plotted.
            int numPoints = 1024;//так как действительная и мнимая часть 
            //очень  странный случай
            if (result.Length < numPoints / 2)
                return new System.Windows.Point[] { new System.Windows.Point(0, 0) };

            //разреешение оси X = полоска пропускания / количество отсчётов 
            double stepX = maxFreq * 2 / numPoints;
            // For example, fmax 1000 gives a step of 2000 / 1024 ≈ 1.953, so point 511 sits at
            // about 998.
            System.Windows.Point[] points = new System.Windows.Point[numPoints / 2];

            for (int i = 0; i < numPoints / 2; i++)
            {
                points[i].X = stepX * i;
                points[i].Y = result[i];
            }


            return points;
        }
        /// <summary>
        /// Decodes the last read diagnostic, serial-number and access registers, then updates the
        /// panel on the UI thread. BeginInvoke is needed because the update event may come from
        /// another thread.
        /// </summary>
        public void updateRightPanel(object sender, EventArgs e)
        {
            var diogStatus = new s_registr { i_start = diagStartReg, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 };
            // Bit i of the diagnostic value sets indicator i. For example, 0b101 marks indicators
            // 0 and 2 red and the rest green.
            uint answer = (uint)(int)getDefaultRegisterValue(diogStatus);
            serialNumber = (int)getDefaultRegisterValue(new s_registr { i_start = numberReg, type = e_type_func.READHOLD, type_val = e_type_val.INT });
            access = (int)getDefaultRegisterValue(new s_registr { i_start = passWdReg, type = e_type_func.READINPUT, type_val = e_type_val.INT });
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                var shifted = answer >> i;
                var bit = shifted & 1;
                diogniseRegValue[i] = bit == 1 ? true : false;
            }

            // The labels are found by the names set in CreateRightPanelContent. Grid children are
            // coloured in bit order, matching the creation order in
            // addDiogniseIndicatorsInRightPanel.
            RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
              new Action(() =>
              {
                  for (int i = 0; i < RightPanel.Children.Count; i++)
                  {
                      object item = RightPanel.Children[i];
                      if (RightPanel.Children[i] is Label && (RightPanel.Children[i] as Label).Name == "passwd")
                      {
                          Integrator.Singleton_TextHandler TextHandler = Integrator.Singleton_TextHandler.GetInstance();
                          (item as Label).Content = TextHandler.GetText("Password") + access.ToString();
                      }
                      else
                      {
                          if (RightPanel.Children[i].GetType() == typeof(Label) && (RightPanel.Children[i] as Label).Name == "Number")
                          {
                              Integrator.Singleton_TextHandler TextHandler = Integrator.Singleton_TextHandler.GetInstance();
                              (RightPanel.Children[i] as Label).Content = TextHandler.GetText("Number") + serialNumber.ToString();
                          }
                          if (RightPanel.Children[i] is Grid)
                          {
                              Grid grid = RightPanel.Children[i] as Grid;
                              int buttonIndex = 0;
                              for (int j = 0; j < diogniseRegValue.Length; j++)
                              {
                                  // Stops when the grid has fewer buttons than diagnostic bits, so
                                  // a smaller grid is coloured only as far as it goes.
                                  if (buttonIndex == grid.Children.Count)//чтобы не выйти за пределы scount
                                      break;
                                  System.Windows.Media.Brush diogColor;
                                  if (diogniseRegValue[j])
                                      diogColor = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("ReceiveRed");
                                  else
                                      diogColor = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SendGreen");
                                  ((grid.Children[buttonIndex] as System.Windows.Controls.Button).Content as System.Windows.Shapes.Ellipse).Fill = diogColor;
                                  buttonIndex++;
                              }
                          }
                      }
                  }
              }));
        }
    }
}
