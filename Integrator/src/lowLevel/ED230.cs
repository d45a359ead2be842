/*
 * Reads an ED230 device through the shared Card machinery and adds its own decoding. Custom
 * handlers turn raw register pairs into a total volume and a flow, both scaled by a
 * decimal-position hold register. Another handler lets the user choose one of four 32-bit byte
 * orders at runtime. InitCard installs a default 32-bit order and, outside simulation, starts a
 * timer that raises the play event once, a second later. ConvertToByteArray packs 16- and 32-bit
 * integers for writing. The chosen decoder lives in _answer.getInteger32, so every 32-bit read
 * made through it uses whichever order was set last.
 */
using System;
using System.Timers;
using System.Xml;
using System.IO.Ports;
using System.Windows;
using Spectr;

namespace Integrator.lowLevel
{
    class ED230 : Card
    {
        /// <summary>
        /// Данная версия не предполагает запись, в порты поэтому количество регистров в Cache равно 
        /// числу регистров в карте памяти устройства R/O. 
        /// При этом за текущие показания  отвечает FIFO равный размеру максимального числа записей.
        /// </summary>
        const string PATH_XML = "ED230.xml"; 
        const int NUMBEROFHOLDREGISTERS = 1000; //Число дискретных регистров [R/W]0[кол-во]
        const int NUMBEROFINPUTREGISTERS = 1000; //Число аналоговых регистров [R]4[кол=во]
        const int HIGESTSTARTREG = 1000; //стартовый регистр в старшей области.
        const int TIMEOUT = 400; // Максимально допустимое время на запись в порт, в мс. (50-1000)
        const int MAXINQUIRE = 10; // Максимально допустимое за раз число запросов к прибору.(1-100)
        /// <summary>
        /// Hold register whose value selects the divisor in getSummVolume and is the power of ten
        /// divided out in getFlow.
        /// </summary>
        const int START_POINT = 12;
        /// <summary>
        /// Hold register whose value decides in getSummVolume whether the volume is multiplied by
        /// 1000.
        /// </summary>
        const int START_MEASURMENT_UNIT = 23;

        public ED230()
            : base()
        {
            pathXML = PATH_XML;
            this.numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            this.numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            this.timeOutPort = TIMEOUT;
            this.maxLengthOfInquire = MAXINQUIRE;

            // Read handlers keyed 2 and 3 compute their values here; key 26 has both a setter and
            // a getter, so the byte-order choice can also be read back.
            UpdateHandler.Add(2, new Update<s_registr>(getSummVolume));
            UpdateHandler.Add(3, new Update<s_registr>(getFlow));

            SetHandler.Add(26, new SetValue<s_registr>(setIntegerOrder));
            UpdateHandler.Add(26, new Update<s_registr>(getIntegerOrder));
            
            // Only the customer build adds 8, 9 and 13 to _hiddenIDs.
            if (MainWindow.isCustomerVersion)
            {
                _hiddenIDs.Add(8);
                _hiddenIDs.Add(9);
                _hiddenIDs.Add(13);
            }
        }

        public override void InitCard(XmlNode devXml)
        {
            base.InitCard(devXml);
            // Set after base.InitCard so this word-swapped order replaces whatever decoder was in
            // place; getIntegerOrder then reports 1.
            _answer.getInteger32 = new convertTo(getInt32_2);
            // In simulation no timer is started, so the play event is not raised from here.
            if (!this.isSim)
            {   // Если не симулятор перевода был запущен, то запускаем таймер.
                // System.Timers.Timer ticks on a thread-pool thread after one second, and the
                // handler disposes it on that tick, so it acts as a one-shot delay.
                var timerForPlayEvent = new Timer(1000);
                timerForPlayEvent.Elapsed += timerForPlayEvent_Elapsed;
                timerForPlayEvent.Enabled = true;
            }
        }

        void timerForPlayEvent_Elapsed(object sender, ElapsedEventArgs e)
        {
            (sender as Timer).Dispose(); //отключаем таймер            
            initReceived();
        }

        #region Event
        public void initReceived()
        {
            RaiseLetsPlayEvent();
        }
        #endregion

        protected override  byte[] ConvertToByteArray(e_type_val mode, object in_value)
        {
            switch (mode)
            {
                // A boxed double is truncated toward zero (12.7 gives 12); any other value must be
                // a boxed short, because unboxing to a different type throws InvalidCastException.
                // The bytes come out in the machine's order.
                case e_type_val.INT:
                    short tmp_to_short;

                    if (in_value.GetType() == typeof(double))
                    {
                        tmp_to_short = (short)(double)in_value;
                    }
                    else
                    {
                        tmp_to_short = (short)in_value;
                    }

                    return BitConverter.GetBytes(tmp_to_short);
                // Same rule for 32 bits: a boxed double is truncated, and otherwise the value must
                // be a boxed int.
                case e_type_val.INT32:
                    int tmp_to_int;
                    if (in_value.GetType() == typeof(double))
                    {
                        tmp_to_int = (int)(double)in_value;
                    }
                    else
                    {
                        tmp_to_int = (int)in_value;
                    }

                    return BitConverter.GetBytes(tmp_to_int);
            }
            // Any other mode gives null.
            return null;
        }

        #region Methods for simple handlers

        public object getSummVolume(s_registr[] regs)
        { 
            // regs[1] is the high part counted in units of 10^9 and regs[0] is the low part, each
            // decoded through the current getInteger32; e.g. high 3 and low 500000000 give
            // 3500000000.
            ulong volume = (ulong)(((long)(int)_answer.getInteger32(regs[1].i_start * s_registr.bytesBerRegister, regs[1].type)) * 1000000000L +
                ((int)_answer.getInteger32(regs[0].i_start * s_registr.bytesBerRegister, regs[0].type)));

            int point_pos = (int)getDefaultRegisterValue(findRegister(START_POINT, e_type_func.READHOLD));
            double result;

            // Position 0 divides by 1000, 1 by 10000, and 2 or any other value by 100000; with the
            // volume above and position 1 the result is 350000.
            switch (point_pos)
            {
                case 0:
                    result = volume / 1000.0;
                    break;
                case 1:
                    result = volume / 10000.0;
                    break;
                case 2:
                    result = volume / 100000.0;
                    break;
                default:
                    result = volume / 100000.0;
                    break;
            };

            int unit = (int)getDefaultRegisterValue(findRegister(START_MEASURMENT_UNIT , e_type_func.READHOLD));

            // Values 0 and 2 leave the result as it is; 1, 3 and any other value multiply it by
            // 1000.
            switch (unit)
            {
                case 0:
                    break;
                case 1:
                    result *= 1000.0;
                    break;
                case 2:
                    break;
                case 3:
                    result *= 1000.0;
                    break;
                default:
                    result *= 1000.0;
                    break;
            }

            return result;
        }
        public object getFlow(s_registr[] regs)
        {
            // The register value is divided by 10 raised to the decimal position; e.g. 12345 with
            // position 2 gives 123.45.
            double value = (int)getDefaultRegisterValue(regs[0]);
            int point_pos = (int)getDefaultRegisterValue(findRegister(START_POINT, e_type_func.READHOLD));

            return  value / Math.Pow(10,point_pos);
            
        }

        /// <summary>
        /// Reverses all four bytes, so on a little-endian machine the register pair reads as one
        /// big-endian value; e.g. raw 00 01 86 A0 gives 100000.
        /// </summary>
        public object  getInt32_1(int start , e_type_func reg)
        {
            var bytes = _answer.getRawBytes(start, 4,reg);
            byte[] tmp = new byte[2];

            tmp[0] = bytes[0];
            tmp[1] = bytes[1];

            bytes[0] = bytes[3];
            bytes[1] = bytes[2];
            bytes[2] = tmp[1];
            bytes[3] = tmp[0];

            return BitConverter.ToInt32(bytes, 0);       
        }
        
        /// <summary>
        /// Swaps the bytes inside each 16-bit word but keeps the word order, so on a little-endian
        /// machine the first register is the low word; e.g. raw 86 A0 00 01 gives 100000.
        /// </summary>
        public object getInt32_2(int start , e_type_func reg)
        {
            var bytes = _answer.getRawBytes(start, 4, reg);
            byte[] tmp = new byte[2];

            tmp[0] = bytes[0];
            tmp[1] = bytes[2];

            bytes[0] = bytes[1];
            bytes[1] = tmp[0];
            bytes[2] = bytes[3];
            bytes[3] = tmp[1];

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Swaps the two 16-bit words and keeps the byte order inside each; on a little-endian
        /// machine raw 01 00 A0 86 gives 100000.
        /// </summary>
        public object getInt32_3(int start, e_type_func reg)
        {
            var bytes = _answer.getRawBytes(start, 4,reg);
            byte[] tmp = new byte[2];

            tmp[0] = bytes[0];
            tmp[1] = bytes[1];

            bytes[0] = bytes[2];
            bytes[1] = bytes[3];

            bytes[2] = tmp[0];
            bytes[3] = tmp[1];
            
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Uses the raw bytes unchanged, so on a little-endian machine the first byte is the least
        /// significant.
        /// </summary>
        public object getInt32_4(int start, e_type_func reg)
        {
            return BitConverter.ToInt32(_answer.getRawBytes(start, 4,reg), 0);
        }

        /// <summary>
        /// Reads two bytes with the first as the low byte, whatever the machine order, and returns
        /// an int.
        /// </summary>
        public object getInt16_1(int start , e_type_func reg)
        {
            var bytes = _answer.getRawBytes(start, 2, reg);
            return bytes[1] << 8 | bytes[0];
        }

        /// <summary>
        /// Delegate equality compares method and target, so the current decoder maps back to the
        /// code setIntegerOrder accepts; a decoder that matches none of the four reports 0.
        /// </summary>
        public object getIntegerOrder(s_registr[] regs)
        {
            if(_answer.getInteger32 == getInt32_1) return 0;
            if (_answer.getInteger32 == getInt32_2) return 1;
            if (_answer.getInteger32 == getInt32_3) return 2;
            if (_answer.getInteger32 == getInt32_4) return 3;

            return 0;
        }

        /// <summary>
        /// The value must be a boxed double, since it is unboxed as double before being truncated.
        /// Codes 1 and 3 also replace the 16-bit decoder, while 0 and 2 leave it as it was; any
        /// other code changes nothing.
        /// </summary>
        public void setIntegerOrder(s_registr[] regs, object value)
        {
            switch((int)(double)value)
            {
                case 0:
                    _answer.getInteger32 = getInt32_1;
                    break;
                case 1:
                    _answer.getInteger32 = getInt32_2;
                    _answer.getInteger = _answer.getInt_default;
                    break;
                case 2 :
                    _answer.getInteger32 = getInt32_3;
                    break;
                case 3 :
                    _answer.getInteger32 = getInt32_4;
                    _answer.getInteger = getInt16_1;
                    break;
                default:
                    break;
            }
        }

        #endregion
    }


}
