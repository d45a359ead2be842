/*
 * Reads an ED230M device through Card with its own conversions. The total volume is formed from
 * two input registers, and a baud-rate register is shown and written scaled by ten. Floats and
 * 32-bit integers are decoded as big-endian byte sequences. InitCard installs these decoders into
 * _answer after base initialisation and, outside simulation, raises the play event once, a second
 * later, through a self-disposing timer. ConvertToByteArray writes floats in the reversed order
 * that getFloat3 reads, and hands every other mode to Card.
 */
using System;
using System.Timers;
using System.Xml;
using System.IO.Ports;
using System.Windows;
using Spectr;

namespace Integrator.lowLevel
{
    class ED230M : Card
    {
        const int NUMBEROFHOLDREGISTERS = 1000;
        const int NUMBEROFINPUTREGISTERS = 1000;
        const int HIGESTSTARTREG = 33; // старшая регистрация в рег.карте прибора
        const int TIMEOUT = 250;
        const int MAXINQUIRE = 10;

        const int START_VOLUME_HIGH = 4;
        const int START_VOLUME_LOW = 6;
        const string PATH_XML = "ED230_V03.xml";
        public ED230M() : base()
        {

            pathXML = PATH_XML;
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;
            
            UpdateHandler.Add(3, new Update<s_registr>(getSummVolume));
            UpdateHandler.Add(18, new Update<s_registr>(getBaudRate));
            SetHandler.Add(18, new SetValue<s_registr>(setBaudRate));

            if (MainWindow.isCustomerVersion)
            {
                _hiddenIDs.Add(11);
            }
        }
        /// <summary>
        /// функция расчета суммарного объема по регистрам 4 и 6.
        /// </summary>
        public object getSummVolume(s_registr[] regs)
        {
            var l_v = getDefaultRegisterValue(findRegister(START_VOLUME_HIGH, e_type_func.READINPUT));

            // The high register goes through Convert.ToUInt32 and the low register is cast to
            // double, and the two are simply added; e.g. 1500 and 0.25 give 1500.25.
            double res = Convert.ToUInt32(getDefaultRegisterValue(findRegister(START_VOLUME_HIGH, e_type_func.READINPUT)))
                + (double)getDefaultRegisterValue(findRegister(START_VOLUME_LOW, e_type_func.READINPUT));

            return res;
        }
        public object getBaudRate(s_registr[] regs)
        {
            // The register holds ten times the shown value, truncated on reading; e.g. 1925 shows
            // as 192, and setting 192 writes 1920.
            return (int)(( (double)getDefaultRegisterValue(regs[0]) ) / 10);
        }
        public void setBaudRate(s_registr[] regs, object value)
        {
            // The incoming value must be a boxed double.
            setValueForSingleRegister(regs, ((double)value) * 10);
        }

        public override void InitCard(XmlNode devNode)
        {
            base.InitCard(devNode);

            if (!this.isSim)
            {   // Если не симулятор перевода был запущен, то запускаем таймер.
                var timerForPlayEvent = new Timer(1000);
                timerForPlayEvent.Elapsed += timerForPlayEvent_Elapsed;
                timerForPlayEvent.Enabled = true;    
            }

            // Assigned after base.InitCard so these decoders replace whatever was in place before.
            _answer.getFloat = new convertTo(getFloat3);
            _answer.getInteger32 = new convertTo(getInt32);
        }

        /// <summary>
        /// Имитация инициализации и линковки устройств
        /// </summary>
        void timerForPlayEvent_Elapsed(object sender, ElapsedEventArgs e)
        {
            (sender as Timer).Dispose(); //отключаем таймер            
            initReceived();
        }

        public object getFloat3(int start, e_type_func reg)
        {
            // Reverses the four bytes so that, on a little-endian machine, the register pair is
            // read as a big-endian single-precision value, then widened to double.
            var bytes = _answer.getRawBytes(start, 4, reg);
            //переставляем в требуемый порядок.
            byte[] buff = new byte[2];
            buff[0] = bytes[0];
            buff[1] = bytes[1];
            bytes[0] = bytes[3];
            bytes[1] = bytes[2];
            bytes[2] = buff[1];
            bytes[3] = buff[0];

            return (double)BitConverter.ToSingle(bytes, 0);
        }
        protected override byte[] ConvertToByteArray(e_type_val mode, object in_value)
        {
            if (mode == e_type_val.FLOAT)
            {
                // Reverses the float's bytes, mirroring getFloat3 on a little-endian machine, so a
                // written value reads back the same; the input must be a boxed double.
                byte[] inBytes = BitConverter.GetBytes((float)(double)in_value);
                byte[] arrayFloat = new byte[inBytes.Length];

                arrayFloat[3] = inBytes[0];
                arrayFloat[2] = inBytes[1];
                arrayFloat[1] = inBytes[2];
                arrayFloat[0] = inBytes[3];

                return arrayFloat;
            }
            else
                return base.ConvertToByteArray(mode, in_value);
        }
        public object getInt32(int start, e_type_func reg)
        {
            var bytes = _answer.getRawBytes(start, 4, reg);
            // Builds the value arithmetically with the first byte most significant, so the result
            // does not depend on machine byte order; e.g. 00 01 86 A0 gives 100000, returned boxed
            // as uint.
            return (uint)(((uint)bytes[0] << 8 | bytes[1]) << 16 | ((uint)bytes[2] << 8 | bytes[3]));
        }

        #region Event
        public void initReceived()
        {
            RaiseLetsPlayEvent();
        }
        #endregion
    }


}
