/*
 * Decodes the device's input registers with one of four selectable byte orders, and adds
 * control-bit and zero-setting handlers to EM261. InitCard queues a read of the holding register
 * at startByteOrder. configureByteOrder, run once on the next update, passes its value to
 * SetTransformReadFunction, which stores the matching reordering in ChangeBytesOrder. The
 * getDefaultRegisterValue override applies that delegate to four-byte input registers before
 * BitConverter decodes them, while holding registers go to the base class unchanged; until
 * configured, the constructor's ChangeByteOrder0 is used.
 */
using System;
using System.Xml;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Класс, который выделить библиотеку как для ЭМ-261-7.20 и для ЭМ-270.1.10
    /// </summary>
    public class EM261v19 : EM261
    {
        /// <summary>
        /// Current reordering for input registers: it takes a byte offset and function type and
        /// returns four bytes ready for BitConverter.
        /// </summary>
        protected convertTo ChangeBytesOrder;
        /// <summary>
        /// Holding register whose value selects the byte order.
        /// </summary>
        protected int startByteOrder = 22;

        #region ChangeOrderOfBites
        /// <summary>
        /// Swaps the two 16-bit halves and keeps the byte order inside each half: raw 11 22 33 44
        /// becomes 33 44 11 22. Used for order value 1.
        /// </summary>
        public object ChangeByteOrder1(int start, e_type_func reg)
        {
            byte[] Bytes = _answer.getRawBytes(start, 4, reg);
            byte[] buf = new byte[2];
            buf[0] = Bytes[3];
            buf[1] = Bytes[2];
            Bytes[3] = Bytes[1];
            Bytes[2] = Bytes[0];
            Bytes[1] = buf[0];
            Bytes[0] = buf[1];
            return Bytes;
        }

        /// <summary>
        /// Передает значение чисел согласно ЭМ261.v19/БЦИ
        /// </summary>
        /// <param name="start"></param>
        /// <param name="reg"></param>
        /// <returns></returns>
        public object ChangeByteOrder0(int start, e_type_func reg)
        {
            // Swaps the bytes inside each half: 11 22 33 44 becomes 22 11 44 33. Used for order
            // value 2 and as the default before configuration.
            byte[] Bytes = _answer.getRawBytes(start, 4, reg);
            byte[] buf = new byte[2];
            buf[0] = Bytes[0];
            buf[1] = Bytes[2];
            Bytes[0] = Bytes[1];
            Bytes[1] = buf[0];
            Bytes[2] = Bytes[3];
            Bytes[3] = buf[1];
            return Bytes;
        }

        /// <summary>
        /// Передает значения чисел согласно ЭМ261-v19/Ethernet
        /// </summary>
        /// <param name="start"></param>
        /// <param name="reg"></param>
        /// <returns></returns>
        public object ChangeByteOrder3(int start, e_type_func reg)
        {
            // Reverses all four bytes: 11 22 33 44 becomes 44 33 22 11. Used for order value 3.
            byte[] Bytes = _answer.getRawBytes(start, 4, reg);
            byte[] buf = new byte[2];
            buf[0] = Bytes[0];
            buf[1] = Bytes[1];
            Bytes[0] = Bytes[3];
            Bytes[1] = Bytes[2];
            Bytes[2] = buf[1];
            Bytes[3] = buf[0];
            return Bytes;
        }
        /// <summary>
        /// Передает значения чисел согласно ЭМ261-v15/Ethernet
        /// </summary>
        /// <param name="start"></param>
        /// <param name="reg"></param>
        /// <returns></returns>
        public object ChangeByteOrder2(int start, e_type_func reg)
        {
            // Returns the bytes as received; used for order value 0 and any unknown value.
            return _answer.getRawBytes(start, 4, reg);
        }
        #endregion

        /// <summary>
        /// Binds the control-bit getters and setters, the byte-order setter and the zero-setting
        /// launcher to their element ids.
        /// </summary>
        public EM261v19()
            : base()
        {
            ChangeBytesOrder = ChangeByteOrder0;
            UpdateHandler.Add(118, GetCheckFreqOuts);
            SetHandler.Add(118, CheckFreqOuts);
            UpdateHandler.Add(139, GetControlLoadCoil);
            SetHandler.Add(139, ControlLoadCoil);
            UpdateHandler.Add(140, GetControlDensity);
            SetHandler.Add(140, ControlDensity);
            SetHandler.Add(141, SetByteOrder);
            SetHandler.Add(142, SetZeroConf);
            numberReg = 208;
        }

        /// <summary>
        /// Запускает процесс установки нуля
        /// </summary>
        /// <param name="regs"></param>
        /// <param name="value"></param>
        private void SetZeroConf(s_registr[] regs, object value)
        {
            // Writes true to the command register, then queues a read of KMO; checkProccess
            // inspects the result on the next update.
            setValueForSingleRegister(regs, true);
            s_registr KMO = new s_registr()
            {
                i_quantity = 2,
                i_start = (int)EM261Reg.KMO,
                type = e_type_func.READINPUT,
                type_val = e_type_val.INT32
            };
            Card.GenerateReadCommands(new s_registr[] { KMO }, _outparcel);
            this.AddHandlerUpdate(checkProccess);
        }
        /// <summary>
        /// One-shot check: if bit 9 (512) of KMO is clear, it logs an alarm that zero setting did
        /// not start. The INT32 is cast to uint only to test bits.
        /// </summary>
        private void checkProccess(object sender, EventArgs e)
        {
            s_registr KMO = new s_registr()
            {
                i_start = (int)EM261Reg.KMO,
                type = e_type_func.READINPUT,
                type_val = e_type_val.INT32
            };
            uint KMOval = (uint)(int)getDefaultRegisterValue(KMO);
            if ((KMOval & 512u) != 512)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent("Процедура установки нуля не запустилась");
            }
            this.DeleteHandlerUpdate(checkProccess);
        }

        /// <summary>
        /// Настройка порядка байт для отображения правильных значений с учетом зоны
        /// </summary>
        /// <param name="devNode"></param>
        public override void InitCard(XmlNode devNode)
        {
            // In simulation the read is skipped, but configureByteOrder is still added and runs on
            // the next update.
            base.InitCard(devNode);
            if (!isSim)
            {
                s_registr numOfByteOrder = new s_registr() { i_quantity = 2, i_start = startByteOrder, type = e_type_func.READHOLD, type_val = e_type_val.INT32 };
                Card.GenerateReadCommands(new s_registr[] { numOfByteOrder }, _outparcel);
            }
            this.AddHandlerUpdate(configureByteOrder);
        }

        private void configureByteOrder(object sender, EventArgs e)
        {
            // The value goes through the base decoder because this is a holding register, so
            // reading it does not depend on the order it selects. The panel is refreshed
            // afterwards so the shown values are decoded again.
            s_registr numOfByteOrder = findRegister(startByteOrder, e_type_func.READHOLD);
            uint val = (uint)getDefaultRegisterValue(numOfByteOrder);
            SetTransformReadFunction(val);
            DeleteHandlerUpdate(configureByteOrder);
            UpdateRightPanelContent();
        }

        /// <summary>
        /// Устанавливает порядок байт для отображения согласно зоне
        /// </summary>
        /// <param name="val"></param>
        protected virtual void SetTransformReadFunction(uint val)
        {
            // Maps the device setting to a reordering: 0 keeps the raw bytes, 1 swaps the halves,
            // 2 swaps bytes inside each half and 3 reverses all four. Any other value falls back
            // to raw.
            switch (val)
            {
                case 0:
                    {
                        ChangeBytesOrder = ChangeByteOrder2;
                        break;
                    }
                case 1:
                    {
                        ChangeBytesOrder = ChangeByteOrder1;
                        break;
                    }
                case 2:
                    {
                        ChangeBytesOrder = ChangeByteOrder0;
                        break;
                    }
                case 3:
                    {
                        ChangeBytesOrder = ChangeByteOrder3;
                        break;
                    }
                default:
                    {
                        ChangeBytesOrder = ChangeByteOrder2;
                        break;
                    }
            }
        }
        private void SetByteOrder(s_registr[] regs, object value)
        {
            // Writes the new order to the device and applies it locally at once, without waiting
            // for a re-read; the value arrives as a boxed double.
            setValueForSingleRegister(regs, value);
            SetTransformReadFunction((uint)(double)value);
        }

        /// <summary>
        /// Bit 5 (32) flag: setting ORs it in, while clearing masks with 31, which keeps bits 0–4
        /// only. For example, 12 set becomes 44, and 44 cleared becomes 12.
        /// </summary>
        public void CheckFreqOuts(s_registr[] regs, object value)
        {
            uint oldVal = (uint)getDefaultRegisterValue(regs);
            uint newVal = ((bool)value) ? oldVal | 32u : oldVal & 31u;
            setValueForSingleRegister(regs, newVal);
        }

        public object GetCheckFreqOuts(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 32u) == 32) ? true : false;
        }

        /// <summary>
        /// Bit 4 (16) flag: clearing masks with 47, which keeps bits 0–3 and 5.
        /// </summary>
        public void GenerateSinCAP(s_registr[] regs, object value)
        {
            uint oldVal = (uint)getDefaultRegisterValue(regs);
            uint newVal = ((bool)value) ? oldVal | 16u : oldVal & 47u;
            setValueForSingleRegister(regs, newVal);
        }

        public object GetGenerateSinCAP(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 16u) == 16) ? true : false;
        }

        /// <summary>
        /// Bit 3 (8) test; ControlDensity sets this bit, or clears it with mask 55, which keeps
        /// bits 0–2, 4 and 5.
        /// </summary>
        private object GetControlDensity(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 8u) == 8) ? true : false;
        }

        private void ControlDensity(s_registr[] regs, object value)
        {
            uint oldVal = (uint)getDefaultRegisterValue(regs);
            uint newVal = ((bool)value) ? oldVal | 8u : oldVal & 55u;
            setValueForSingleRegister(regs, newVal);
        }

        /// <summary>
        /// Bit 2 (4) test; ControlLoadCoil clears it with mask 59, which keeps bits 0, 1, 3, 4 and
        /// 5.
        /// </summary>
        private object GetControlLoadCoil(s_registr[] regs)
        {
            return (((uint)getDefaultRegisterValue(regs) & 4u) == 4) ? true : false;
        }

        /// <summary>
        /// For input registers, the four bytes at i_start * bytesBerRegister pass through
        /// ChangeBytesOrder and are decoded by type_val; BIT reads reg.index from the reordered
        /// bytes. Other value types and all holding registers use the base decoder.
        /// </summary>
        public override object getDefaultRegisterValue(s_registr reg)
        {
            if (reg.type == e_type_func.READINPUT)
            {
                byte[] Bytes = (byte[])ChangeBytesOrder.Invoke(reg.i_start * s_registr.bytesBerRegister, e_type_func.READINPUT);
                switch (reg.type_val)
                {
                    case e_type_val.FLOAT:
                        {
                            return BitConverter.ToSingle(Bytes, 0);
                        }
                    case e_type_val.INT32:
                        {
                            return BitConverter.ToInt32(Bytes, 0);
                        }
                    case e_type_val.UINT32:
                        {
                            return BitConverter.ToUInt32(Bytes, 0);
                        }
                    case e_type_val.BIT:
                        {
                            return GetBit(Bytes, reg.index);
                        }
                }
            }
            return base.getDefaultRegisterValue(reg);
        }

        private void ControlLoadCoil(s_registr[] regs, object value)
        {
            uint oldVal = (uint)getDefaultRegisterValue(regs);
            uint newVal = ((bool)value) ? oldVal | 4u : oldVal & 59u;
            setValueForSingleRegister(regs, newVal);
        }

        
    }
}
