/*
 * Reads and writes one card's registers through the Card base class. The constructor maps numeric
 * parameter IDs to getter and setter methods. These methods scale raw register values, pack bit
 * flags or send fixed command frames. InitCard starts a two-step exchange in receiveInit: the
 * first reply sets the float byte order, and the second reads the card model before
 * RaiseLetsPlayEvent is raised. The byteorder field links reading and writing, because it picks
 * which getFloat method decodes replies and how ConvertToByteArray lays out floats being sent.
 * Unit conversions read companion registers, such as the unit code, Kf and zero point, on every
 * call through findRegister and getDefaultRegisterValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Schema;
using System.Windows;
using System.Windows.Threading;
using System.Timers;


namespace Integrator.lowLevel
{
    class EM260 : Card
    {
        const String PATH_XML = "EM-260.xml";
        const int NUMBEROFINPUTREGISTERS = 550;
        const int NUMBEROFHOLDREGISTERS = 0;
        /// <summary>
        /// Assigned to _outparcel.higestRegister in InitCard, and only when the card is not
        /// simulated.
        /// </summary>
        const int HIGESTSTARTREG = 276;
        const int TIMEOUT = 100;

        const int MAXINQUIRE = 2;
        const int NUMBERFLAGS = 3;

        const int START_ZERO_POINT = 119;
        const int START_BYTES_ORDER = 520;

        const int START_DENSITY_OIL = 121;
        const int START_DENSITY_WATER = 123;
        const int START_DENSITY = 169;

        const int START_Kf = 99;
        const int START_QM = 167;
        const int START_MASS_UNIT = 21;
        const int START_QMASS_UNIT = 17;
        private System.Timers.Timer timerToSetZero;
        TextBlock timerValue;
        /// <summary>
        /// Seconds left on the on-screen countdown started by setZero. The timer callback counts it
        /// down and sets it back to 30 when it reaches zero.
        /// </summary>
        int secs = 30;
        /// <summary>
        /// Float word/byte layout code, 0 to 3. It is set from the first init reply or by
        /// setFloatOrder, and ConvertToByteArray reads it directly, so it must match the getFloat
        /// delegate in use.
        /// </summary>
        public int byteorder;
        /// <summary>
        /// Holds the last pressure written through setPressureValue. It is never read back from the
        /// device, so it stays 0 until a value is set.
        /// </summary>
        private double settedPressure = 0;
        /// <summary>
        /// Handshake step marker for receiveInit: -1 before the first reply and -2 after the byte
        /// order is learned. After the model reply it holds the model code read from the card.
        /// </summary>
        private int card = -1;
        //======= Публичные методы =================================
        public EM260()
        {
            pathXML = PATH_XML;
            numberOfHoldRegisters = NUMBEROFINPUTREGISTERS;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;

            // IDs 57, 58, 59 and 154 only have setters. Each one sends a fixed command frame and
            // ignores the value passed in.
            SetHandler.Add(57, new SetValue<s_registr>(this.setZero));
            SetHandler.Add(58, new SetValue<s_registr>(this.setEmulation));
            SetHandler.Add(59, new SetValue<s_registr>(this.clearSummator));
            SetHandler.Add(154, new SetValue<s_registr>(this.clearSummator2));

            UpdateHandler.Add(11, new Update<s_registr>(this.getFlow));
            UpdateHandler.Add(134, new Update<s_registr>(this.getPeriodFromFreq));
            UpdateHandler.Add(9, new Update<s_registr>(this.getFlow));
            UpdateHandler.Add(12, new Update<s_registr>(this.getAmmount));
            UpdateHandler.Add(10, new Update<s_registr>(this.getAmmount));
            UpdateHandler.Add(81, new Update<s_registr>(this.getShift));
            // ID 51 always reads as the constant 1 from getFakeValue.
            UpdateHandler.Add(51, new Update<s_registr>(this.getFakeValue));

            // All these IDs share getKoeff/setKoeff, which convert between the stored register and
            // the displayed value using the zero point and Kf.
            UpdateHandler.Add(36, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(36, new SetValue<s_registr>(this.setKoeff));
            UpdateHandler.Add(40, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(40, new SetValue<s_registr>(this.setKoeff));
            UpdateHandler.Add(38, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(38, new SetValue<s_registr>(this.setKoeff));

            UpdateHandler.Add(42, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(42, new SetValue<s_registr>(this.setKoeff));

            UpdateHandler.Add(44, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(44, new SetValue<s_registr>(this.setKoeff));

            UpdateHandler.Add(46, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(46, new SetValue<s_registr>(this.setKoeff));

            UpdateHandler.Add(48, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(48, new SetValue<s_registr>(this.setKoeff));

            UpdateHandler.Add(50, new Update<s_registr>(this.getKoeff));
            SetHandler.Add(50, new SetValue<s_registr>(this.setKoeff));

            // ID 84 has only a setter. Writing it also switches the float decoder, so values read
            // after it use the new layout.
            SetHandler.Add(84, new SetValue<s_registr>(this.setFloatOrder));
            UpdateHandler.Add(105, new Update<s_registr>(this.getAnalogOutFormat_2));
            SetHandler.Add(105, new SetValue<s_registr>(this.setAnalogOutFormat_2));
            UpdateHandler.Add(106, new Update<s_registr>(this.getFreqOutMode_2));
            SetHandler.Add(106, new SetValue<s_registr>(this.setFreqOutMode_2));
            UpdateHandler.Add(107, new Update<s_registr>(this.getFreqOutFormat_2));
            SetHandler.Add(107, new SetValue<s_registr>(this.setFreqOutFormat_2));
            UpdateHandler.Add(108, new Update<s_registr>(this.getImitation));
            SetHandler.Add(108, new SetValue<s_registr>(this.setImitation));
            UpdateHandler.Add(109, new Update<s_registr>(this.getProtectHart));
            SetHandler.Add(109, new SetValue<s_registr>(this.setProtectHart));

            // IDs 101 and 102 are read-only and shown as hexadecimal text.
            UpdateHandler.Add(101, new Update<s_registr>(this.getHEXString));
            UpdateHandler.Add(102, new Update<s_registr>(this.getHEXString));
            UpdateHandler.Add(97, new Update<s_registr>(this.updateOut2));
            SetHandler.Add(97, new SetValue<s_registr>(this.setOut2));
            UpdateHandler.Add(98, new Update<s_registr>(this.updateOut2));
            SetHandler.Add(98, new SetValue<s_registr>(this.setOut2));

            UpdateHandler.Add(131, new Update<s_registr>(this.getSettedPressureValue));
            SetHandler.Add(131, new SetValue<s_registr>(this.setPressureValue));

            SetHandler.Add(132, new SetValue<s_registr>(this.switchOnOffPressureCorection));

            UpdateHandler.Add(133, new Update<s_registr>(this.getPressureCoeff));
            SetHandler.Add(133, new SetValue<s_registr>(this.setPressureCoeff));

            // In the customer build these parameter IDs go into _hiddenIDs.
            if (MainWindow.isCustomerVersion)
            {
                _hiddenIDs.Add(2);
                _hiddenIDs.Add(26);
                _hiddenIDs.Add(29);
                _hiddenIDs.Add(5);
            }
        }

        public override StackPanel CreateRightPanelContent()
        {
            // The Name "Number" is how UpdateRightPanelContent finds this label again among the
            // panel's children.
            Label numberLabel = new Label() { FontSize = 18, Name = "Number" };
            Singleton_TextHandler sth = Singleton_TextHandler.GetInstance();
            numberLabel.Content = sth.GetText("Number");
            numberLabel.HorizontalAlignment = HorizontalAlignment.Center;
            RightPanel.Children.Add(numberLabel);


            timerValue = new TextBlock() { FontSize = 18, TextAlignment = TextAlignment.Center };
            timerValue.Text = "30 сек";
            // Stays hidden until setZero starts the countdown, and is hidden again when the
            // countdown ends.
            timerValue.Visibility = Visibility.Hidden;
            RightPanel.Children.Add(timerValue);

            return RightPanel;
        }
        public override void UpdateRightPanelContent()
        {
            // The change is queued on the panel's dispatcher so that the label is updated on the
            // thread that owns it.
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Singleton_TextHandler sth = Singleton_TextHandler.GetInstance();
                // The loop stops before the last child, so the last element added, the timer text
                // in CreateRightPanelContent, is never checked.
                for (int i = 0; i < RightPanel.Children.Count - 1; i++)
                {
                    if (RightPanel.Children[i].GetType() == typeof(Label) && (RightPanel.Children[i] as Label).Name == "Number")
                        (RightPanel.Children[i] as Label).Content = sth.GetText("Number") + serialNumber;
                }
            }));
        }
        private object getPressureCoeff(s_registr[] regs)
        {
            // The stored value is multiplied by 14.5038 for display. setPressureCoeff divides by
            // the same factor, so a value survives the round trip: a stored 2 reads as 29.0076,
            // and writing 29.0076 stores 2 again.
            double P = (double)getDefaultRegisterValue(regs);
            return P * 14.5038;
        }
        private void setPressureCoeff(s_registr[] regs, object value)
        {
            double v = (double)value / 14.5038;
            setValueForSingleRegister(regs, v);
        }
        private void switchOnOffPressureCorection(s_registr[] regs, object value)
        {

            // The incoming value is a double selector. 2 writes true and 1 writes false; any other
            // value writes nothing.
            double is_switch = (double)value;
            if (is_switch == 2)
            {
                setValueForSingleRegister(regs, true);
            }
            else if (is_switch == 1)
            {
                setValueForSingleRegister(regs, false);
            }
        }
        private void setPressureValue(s_registr[] regs, object value)
        {
            // The device register is written first. The local copy is only what
            // getSettedPressureValue reports later.
            setValueForSingleRegister(regs, value);
            settedPressure = (double)value;
        }

        public void setFloatOrder(s_registr[] regs, object value)
        {
            setValueForSingleRegister(regs, value);
            // The double is cast to int, so 1.9 becomes 1. Codes outside 0 to 3 keep the previous
            // decoder, but byteorder still takes the new value, and ConvertToByteArray then leaves
            // float bytes in their native order.
            byteorder = (int)((double)value);
            switch (byteorder)
            {
                case 0:
                    _answer.getFloat = new convertTo(getFloat1);
                    break;
                case 1:
                    _answer.getFloat = new convertTo(getFloat2);
                    break;
                case 2:
                    _answer.getFloat = new convertTo(getFloat3);
                    break;
                case 3:
                    _answer.getFloat = new convertTo(getFloat4);
                    break;
                default:
                    break;
            };

        }
        public object getFakeValue(s_registr[] regs)
        {
            return 1;
        }
        public object getSettedPressureValue(s_registr[] regs)
        {
            // A pressure of exactly 0 cannot be told apart from "never set", so both show as an
            // empty string.
            if (settedPressure != 0)
            {
                return settedPressure.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Needs dependency 14 (temperature) and 17 (flow temperature coefficient). If either is
        /// missing it throws instead of returning a partial value. qm is scaled by 1000 before the zero-point term is added.
        /// </summary>
        public object getShift(s_registr[] regs)
        {
            // Reads qm from the input-register area, while Kf and the zero point come from holding
            // registers. Example: qm 0.002, Kf 2, zero point 0.5, temperature 20, coefficient 5
            // gives (2 + 1) / (2 × 0.99) ≈ 1.515.
            double qm = (double)getDefaultRegisterValue(findRegister(START_QM, e_type_func.READINPUT));
            double kf = (double)getDefaultRegisterValue(findRegister(START_Kf, e_type_func.READHOLD));
            double zeroPoint = (double)getDefaultRegisterValue(findRegister(START_ZERO_POINT, e_type_func.READHOLD));
            object t;
            object tempCoeff;
            if (getDependValue(14, out t) && getDependValue(START_QMASS_UNIT, out tempCoeff))
            {
                double temperature = ((double)t);
                double flowTempCoeff = (double)tempCoeff;
                return (qm * 1000 + kf * zeroPoint) / (kf * (1 - flowTempCoeff * temperature / 10000));
            }
            else throw new Exception("Неверное значение зависимости сдвига");
        }
        public object getFlow(s_registr[] regs)
        {
            double flow = (double)getDefaultRegisterValue(regs[0]);
            // The unit code picks the multiplier. Codes 1 and any value not listed leave the value
            // unchanged. Example: a flow of 2.5 with code 2 gives 150.
            int qMassunit = (int)getDefaultRegisterValue(findRegister(START_QMASS_UNIT, e_type_func.READHOLD));
            switch (qMassunit)
            {
                case 0:
                    flow = flow * 1000;
                    break;
                case 2:
                    flow = flow * 60;
                    break;
                case 3:
                    flow = flow * 86.4;
                    break;
                case 4:
                    flow = flow * 3600;
                    break;
                case 5:
                    flow = flow * 3.6;
                    break;
            };
            return flow;
        }
        public object getAmmount(s_registr[] regs)
        {
            double ammount = (double)getDefaultRegisterValue(regs[0]);
            // The mass unit code scales the total: code 0 multiplies by 1000, code 2 by 0.001, and
            // any other code leaves it unchanged.
            int mUnit = (int)getDefaultRegisterValue(findRegister(START_MASS_UNIT, e_type_func.READHOLD));
            switch (mUnit)
            {
                case 0:
                    ammount = ammount * 1000;
                    break;
                case 2:
                    ammount = ammount * 0.001;
                    break;
            };
            return ammount;
        }
        public void setKoeff(s_registr[] regs, object value)
        {
            double zeroPoint = (double)getDefaultRegisterValue(findRegister(START_ZERO_POINT, e_type_func.READHOLD));
            double kf = (double)getDefaultRegisterValue(findRegister(START_Kf, e_type_func.READHOLD));
            // This is the inverse of getKoeff. With zero point 0.5 and Kf 2, writing 72 stores 72
            // / 2 / 3.6 + 0.5 = 10.5, and reading 10.5 gives back (10.5 − 0.5) × 3.6 × 2 = 72.
            double mass = ((double)value / kf) / 3.6 + zeroPoint;
            setValueForSingleRegister(regs, mass);
        }
        public object getKoeff(s_registr[] regs)
        {
            double zeroPoint = (double)getDefaultRegisterValue(findRegister(START_ZERO_POINT, e_type_func.READHOLD));
            double mass = (double)getDefaultRegisterValue(regs);
            double kf = (double)getDefaultRegisterValue(findRegister(START_Kf, e_type_func.READHOLD));
            // The zero point is subtracted before scaling, so a register equal to the zero point
            // always reads as 0.
            return (mass - zeroPoint) * 3.6 * kf;
        }

        public object getWater(s_registr[] regs)
        {
            s_registr oilReg = findRegister(START_DENSITY_OIL, e_type_func.READHOLD);
            double oil = (double)getDefaultRegisterValue(oilReg);
            s_registr waterReg = findRegister(START_DENSITY_WATER, e_type_func.READHOLD);
            double water = (double)getDefaultRegisterValue(waterReg);
            s_registr densityReg = findRegister(START_DENSITY, e_type_func.READHOLD);
            // Gives where the measured density lies between the oil and water densities, as a
            // fraction. Example: oil 800, water 1000, density 850 gives 0.25. If the oil and water
            // densities are equal, the divisor is zero.
            return (((double)getDefaultRegisterValue(densityReg)) - oil) / (water - oil);
        }
        public object getFlowOil(s_registr[] regs)
        {
            // getWater ignores its argument, so null is passed here.
            double percWater = (double)getWater(null);
            s_registr qmReg = findRegister(START_QM, e_type_func.READHOLD);
            // The mass flow is split by the water fraction. With fraction 0.25, the oil share is
            // 75 percent of qm, and getFlowWater returns the other 25 percent.
            return ((double)getDefaultRegisterValue(qmReg)) * (1 - percWater);
        }
        public object getFlowWater(s_registr[] regs)
        {
            double percWater = (double)getWater(null);
            s_registr qmReg = findRegister(START_QM, e_type_func.READHOLD);
            return ((double)getDefaultRegisterValue(qmReg)) * percWater;
        }

        public void setZero(s_registr[] regs, object val)
        {
            // The countdown is shown and started before the command frame is queued. The display
            // is not tied to any reply from the device.
            byte[] message = { 5, 0, 4, 0xff, 0 };
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                timerValue.Visibility = Visibility.Visible;
            }));
            timerToSetZero = new Timer();
            timerToSetZero.Interval = 1000;
            // System.Timers.Timer raises Elapsed on a pool thread, so every change to timerValue
            // goes through the dispatcher. secs is a field, so all timers created by repeated
            // calls count down the same counter.
            timerToSetZero.Elapsed += new ElapsedEventHandler((Object o, ElapsedEventArgs e) =>
            {
                if (this.secs > 0)
                {
                    this.secs--;
                    RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        timerValue.Text = this.secs.ToString() + " сек";
                    }));
                }
                // When the counter reaches zero, the timer stops and is disposed, the text is
                // hidden, and secs is set back to 30 for the next call.
                if (this.secs == 0)
                {
                    (o as Timer).Stop();
                    (o as Timer).Dispose();
                    RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        timerValue.Visibility = Visibility.Hidden;
                    }));
                    this.secs = 30;
                }
            });
            timerToSetZero.Start();
            _outparcel.SendHighPriorityCommandToDevice(message);
        }
        public void clearSummator(s_registr[] regs, object val)
        {
            byte[] message = { 5, 0, 2, 0xff, 0 };
            _outparcel.SendHighPriorityCommandToDevice(message);
        }
        public void clearSummator2(s_registr[] regs, object val)
        {
            byte[] message = { 5, 0, 3, 0xff, 0 };
            _outparcel.SendHighPriorityCommandToDevice(message);
        }
        public void setEmulation(s_registr[] regs, object val)
        {
            byte[] message = { 5, 0, 0, 0xff, 0 };
            _outparcel.SendHighPriorityCommandToDevice(message);
        }
        public override void InitCard(XmlNode deviceXml)
        {
            // The base setup runs first. It provides _outparcel, _answer and isSim, which the rest
            // of this method uses.
            base.InitCard(deviceXml);
            if (!isSim)
            {
                _outparcel.higestRegister = HIGESTSTARTREG;

                // The receiver is registered before the request is sent, so the first reply goes
                // into receiveInit.
                _outparcel.SetReceiver(new receiver(this.receiveInit));
                byte[] message = { 04, 02, 0x08, 00, 0x01 };
                _outparcel.SendHighPriorityCommandToDevice(message);
                _outparcel.Enabled = true;
            }
            // These default decoders are always installed. In live mode receiveInit may later
            // replace getFloat once the device reports its byte order.
            _answer.getFloat = new convertTo(getFloat1);
            _answer.getInteger = new convertTo(getInt16);
        }
        public void receiveInit(byte[] data)
        {
            if (card == -2)
            {
                // Second reply: the card model is decoded from holding register 2 with the integer
                // decoder that InitCard set up. Model 2 shows an information box before
                // RaiseLetsPlayEvent.
                card = (int)_answer.getInteger(2, e_type_func.READHOLD);     //определяем модель карты  EM - 260 или 260 E
                if (card == 2)      // EM - 260E
                {
                    Singleton_TextHandler sth = Singleton_TextHandler.GetInstance();
                    MessageBox.Show(sth.GetText("prolinkCardDescr"), sth.GetText("prolinkCardHeader"));
                }
                RaiseLetsPlayEvent();
            }
            else
            {
                // First reply: only a 7-byte frame whose function byte matches READINPUT supplies
                // the order code in byte 4. Any other frame falls back to order 0, so a missing or
                // short reply still leaves a working decoder.
                if ((data.Length == 7) && (data[1] == (byte)e_type_func.READINPUT))    // reading a response of the holding register
                {
                    byteorder = data[4];
                }
                else
                {
                    byteorder = 0;
                }
                switch (byteorder)
                {
                    case 0: _answer.getFloat = new convertTo(getFloat1);
                        break;
                    case 1: _answer.getFloat = new convertTo(getFloat2); ;
                        break;
                    case 2: _answer.getFloat = new convertTo(getFloat3);
                        break;
                    case 3: _answer.getFloat = new convertTo(getFloat4);
                        break;
                };
                // The model request is sent only after the decoder is chosen. card is then set to
                // -2 so the next reply takes the branch above.
                byte[] message = { 04, 00, 02, 00, 0x01 };
                _outparcel.SendHighPriorityCommandToDevice(message);
                card = -2;
            }
        }



        protected override byte[] ConvertToByteArray(e_type_val mode, object in_value)
        {
            byte[] value;
            if (mode == e_type_val.FLOAT)
            {
                // Assumes BitConverter yields bytes a,b,c,d, least significant first. Order 0
                // sends d,c,b,a, order 1 sends b,a,d,c, order 2 sends c,d,a,b, and order 3 sends
                // them unchanged. Each layout is exactly undone by getFloat1 to getFloat4
                // respectively.
                value = BitConverter.GetBytes((float)((double)in_value));
                byte[] bt = new byte[2];
                if (byteorder == 0)
                {
                    bt[0] = value[0];
                    bt[1] = value[1];
                    value[0] = value[3];
                    value[1] = value[2];
                    value[2] = bt[1];
                    value[3] = bt[0];
                }
                else if (byteorder == 1)
                {
                    bt[0] = value[0];
                    bt[1] = value[2];
                    value[0] = value[1];
                    value[1] = bt[0];
                    value[2] = value[3];
                    value[3] = bt[1];
                }
                else if (byteorder == 2)
                {
                    bt[0] = value[0];
                    bt[1] = value[1];
                    value[0] = value[2];
                    value[1] = value[3];
                    value[2] = bt[0];
                    value[3] = bt[1];
                }
                else if (byteorder == 3)
                {
                    //nothig to change
                }
            }
            else
                value = base.ConvertToByteArray(mode, in_value);
            return value;
        }
        public object getInt16(int start, e_type_func reg)
        {
            byte[] bt = _answer.getRawBytes(start, 2, reg);
            // The two bytes are read high byte first, and the short cast keeps the sign. Example:
            // 0xFF,0xFE gives 0xFFFE, which is -2.
            return (int)(short)((((short)bt[0]) << 8) | ((short)bt[1]));
        }
        public object getFloat1(int start, e_type_func reg)
        {
            byte[] bt = _answer.getRawBytes(start, 4, reg);
            byte[] b = new byte[2];
            // The four received bytes are fully reversed, p,q,r,s becoming s,r,q,p, so the value
            // is rebuilt least significant byte first for BitConverter. This mirrors byte order 0
            // in ConvertToByteArray.
            b[0] = bt[0];
            b[1] = bt[1];
            bt[0] = bt[3];
            bt[1] = bt[2];
            bt[2] = b[1];
            bt[3] = b[0];
            return (double)BitConverter.ToSingle(bt, 0);

        }

        public override void SetDataSimulation(byte[] map3, byte[] map4, Dictionary<int, byte[]> i_graphs)
        {
            // When one map is null, the other map is used for both base arguments.
            if (map3 == null)
            {
                base.SetDataSimulation(map4, map4, i_graphs);
                return;
            }
            if (map4 == null)
            {
                base.SetDataSimulation(map3, map3, i_graphs);
                return;
            }
            // With equal lengths map4 is used as the target. The merge changes that caller's array
            // in place. Example: target [0,5,0] and other map [7,0] give [7,5,0], because only
            // zero bytes in the target are filled, and only from non-zero bytes in the other map.
            byte[] max = map4.Length >= map3.Length ? map4 : map3;
            byte[] min = map4.Length < map3.Length ? map4 : map3;
            for (int i = 0; i < max.Length; i++)
            {
                if (min.Length > i)
                    max[i] = ((min[i] != 0) && (max[i] == 0)) ? min[i] : max[i];
            }
            base.SetDataSimulation(max, max, i_graphs);
        }

        public object getFloat2(int start, e_type_func reg)
        {
            byte[] bt = _answer.getRawBytes(start, 4, reg);
            byte[] b = new byte[2];
            // The bytes in each pair are swapped, p,q,r,s becoming q,p,s,r. This matches byte
            // order 1.
            b[0] = bt[0];
            b[1] = bt[2];
            bt[0] = bt[1];
            bt[1] = b[0];
            bt[2] = bt[3];
            bt[3] = b[1];
            return (double)BitConverter.ToSingle(bt, 0);

        }
        public object getFloat3(int start, e_type_func reg)
        {
            byte[] bt = _answer.getRawBytes(start, 4, reg);
            byte[] b = new byte[2];
            // The two 16-bit words are swapped, p,q,r,s becoming r,s,p,q. This matches byte order
            // 2.
            b[0] = bt[0];
            b[1] = bt[1];
            bt[0] = bt[2];
            bt[1] = bt[3];
            bt[2] = b[0];
            bt[3] = b[1];
            return (double)BitConverter.ToSingle(bt, 0);

        }
        public object getFloat4(int start, e_type_func reg)
        {
            // Order 3 uses the raw bytes as they were received.
            return (double)BitConverter.ToSingle(_answer.getRawBytes(start, 4, reg), 0);
        }

        public object getFreqOutMode_2(s_registr[] regs)
        {
            int val = (int)getDefaultRegisterValue(regs);
            // Bit 1 of the register is shown as 0 or 1.
            if ((val & 0x02) == 0x02)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        public void setFreqOutMode_2(s_registr[] regs, object value)
        {
            int val = (int)getDefaultRegisterValue(regs);

            int reg_result;
            if ((double)value == 1)
            {
                reg_result = val | 0x02;

            }
            else
            {
                // Masking with 0x3d clears bit 1 and keeps bits 0 and 2 to 5. Example: 0x07
                // becomes 0x05. Any bit above bit 5 is also dropped.
                reg_result = val & 0x3d;
            }
            setValueForSingleRegister(regs, reg_result);
        }

        public object getFreqOutFormat_2(s_registr[] regs)
        {
            int val = (int)getDefaultRegisterValue(regs);
            // Bit 2 of the register is shown as 0 or 1.
            if ((val & 0x04) == 0x04)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        public void setFreqOutFormat_2(s_registr[] regs, object value)
        {
            int val = (int)getDefaultRegisterValue(regs);

            int reg_result;
            if ((double)value == 1)
            {
                reg_result = val | 0x04;

            }
            else
            {
                // Masking with 0x3b clears bit 2 and keeps bits 0, 1 and 3 to 5. Example: 0x07
                // becomes 0x03.
                reg_result = val & 0x3b;
            }
            setValueForSingleRegister(regs, reg_result);
        }
        private object getHEXString(s_registr[] regs)
        {
            // The value is narrowed to 16 bits first, so a negative register shows as four hex
            // digits. Example: -2 shows as FFFE and 255 as FF.
            return ((short)((int)getDefaultRegisterValue(regs))).ToString("X");
        }
        public object getAnalogOutFormat_2(s_registr[] regs)
        {
            int val = (int)getDefaultRegisterValue(regs);
            // Bit 0 of the register is shown as 0 or 1.
            if ((val & 0x01) == 0x01)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        public void setAnalogOutFormat_2(s_registr[] regs, object value)
        {
            int val = (int)getDefaultRegisterValue(regs);

            int reg_result;
            if ((double)value == 1)
            {
                reg_result = val | 0x01;

            }
            else
            {
                // Masking with 0x3e clears bit 0 and keeps bits 1 to 5. Example: 0x07 becomes
                // 0x06.
                reg_result = val & 0x3e;
            }
            setValueForSingleRegister(regs, reg_result);
        }
        public object getImitation(s_registr[] regs)
        {
            int val = (int)getDefaultRegisterValue(regs);
            return (val & 0x10) == 0x10 ? true : false;
        }
        public void setImitation(s_registr[] regs, object value)
        {
            int val = (int)getDefaultRegisterValue(regs);
            int reg_result;
            // Unlike the flag setters above, this one expects a bool rather than a double. A value
            // of another type causes the cast to throw.
            if ((bool)value)
            {
                reg_result = val | 0x10;

            }
            else
            {
                // Masking with 0x2f clears bit 4 and keeps bits 0 to 3 and bit 5. Example: 0x1F
                // becomes 0x0F.
                reg_result = val & 0x2f;
            }
            setValueForSingleRegister(regs, reg_result);
        }

        public object getProtectHart(s_registr[] regs)
        {
            return (int)getDefaultRegisterValue(regs);
        }
        public void setProtectHart(s_registr[] regs, object value)
        {
            // The bool is stored as 1 or 0, and getProtectHart returns that integer unchanged.
            int val = (bool)value ? 1 : 0;
            setValueForSingleRegister(regs, val);
        }

        public object updateOut2(s_registr[] regs)
        {
            return (int)getDefaultRegisterValue(regs);
        }

        public void setOut2(s_registr[] regs, object value)
        {
            // The double is cast to int, so any fractional part is dropped before writing.
            int val = (int)((double)value);
            setValueForSingleRegister(regs, val);
        }

        public object getPeriodFromFreq(s_registr[] regs)
        {
            double freq = (double)getDefaultRegisterValue(regs);
            object temperature;
            object densityTempCoeff;
            if (getDependValue(14, out temperature) && getDependValue(23, out densityTempCoeff))
            {
                double t = (double)temperature;
                double m = (double)densityTempCoeff;
                // The inverse of the frequency is scaled by 1,000,000 and corrected by the
                // square-root term. Example: frequency 500, coefficient 10, temperature 20 gives
                // 2000 × √0.98 ≈ 1979.9. If either dependency is missing, the method throws.
                return 1000000 / freq * Math.Sqrt(1 - m * t / 10000);
            }
            else throw new Exception("Неверное значение зависимости периода колбаний");
        }
    }
}
