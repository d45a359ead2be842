/*
 * Extends the EM261v19 handler for the ЭМППРХ-1.1 device by mapping element ids to read and write
 * handlers that turn raw register values into shown values and back. The constructor sets the
 * byte-order start and XML file, then registers handlers for frequency-output modes in bits 3..5,
 * two-register totals, hex text values, a zero-setting flag in bit 31 and single-bit commands.
 * Each setter here does a read-modify-write: it reads the current word with
 * getDefaultRegisterValue, changes bits, and writes the whole word back with
 * setValueForSingleRegister.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Integrator.HighLevel;
using System.Windows.Threading;



namespace Integrator.lowLevel
{
    /// <summary>
    /// Расширение для ЭМППРХ-1.1
    /// </summary>
    internal class EM261k : EM261v19
    {
        /// <summary>
        /// EM261k.xml is the file used for ЭМППРХ-1.1. EM261k_205 uses EM261k_2.2.xml instead.
        /// </summary>
        private const String PATH_XML = "EM261k.xml";
        public EM261k()
            : base()//конструктор наследника
        {
            startByteOrder = 14;
            pathXML = PATH_XML;
            // Ids 225 and 241 share one getter and setter pair, so both views show and change the
            // same bits 3..5 of their own registers.
            UpdateHandler.Add(225, getFreqOutMode_Bit345);
            SetHandler.Add(225, setFreqOutMode_Bit345);
            UpdateHandler.Add(241, getFreqOutMode_Bit345);
            SetHandler.Add(241, setFreqOutMode_Bit345);
            #region обработчики накопительных датчиков
            // Every total here uses getSummator03, so each of these ids must describe at least two
            // registers: a whole part and a thousandths part.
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
            #endregion
            // Id 93 maps to bit 31. The command ids 151..160 each OR a single bit into the current
            // register value and write it back. A command sets its bit but never clears it.
            UpdateHandler.Add(93, getSettingZero);
            SetHandler.Add(93, setSettingZero);
            SetHandler.Add(151, resetHardware);
            SetHandler.Add(152, zeroSummators);
            SetHandler.Add(153, zeroMassZR);
            SetHandler.Add(154, zeroMassAltZR);
            SetHandler.Add(155, zeroVolumeZR);
            SetHandler.Add(156, zeroVolumeAltZR);
            SetHandler.Add(157, zeroOilZR);
            SetHandler.Add(158, zeroOilAltZR);
            SetHandler.Add(159, zeroWaterZR);
            SetHandler.Add(160, zeroWaterAltZR);

            // The sine-generation handlers for id 237 come from the base class and are only
            // registered here.
            UpdateHandler.Add(237, GetGenerateSinCAP);
            SetHandler.Add(237, GenerateSinCAP);



            numberReg = 188;

            // These ids show their register as hex text. Only 73 and 74 also get a setter, so the
            // others are read-only in this view.
            UpdateHandler.Add(79, GetStringValue);
            UpdateHandler.Add(80, GetStringValue);
            UpdateHandler.Add(82, GetStringValue);
            UpdateHandler.Add(81, GetStringValue);
            UpdateHandler.Add(73, GetStringValue);
            UpdateHandler.Add(74, GetStringValue);

            SetHandler.Add(73, SetStringValue);
            SetHandler.Add(74, SetStringValue);
        }

        public Object GetStringValue(s_registr[] regs)
        { 
            // The cast to uint makes a word with the top bit set show as eight hex digits rather
            // than a negative number. For example, -1 shows as "FFFFFFFF".
            return ((uint)getDefaultRegisterValue(regs)).ToString("X");
        }

        public void SetStringValue(s_registr[] regs, Object value)
        {
            // The value must be a string. Text that is not hex, such as "0x1F" or "G1", makes
            // int.Parse throw, and nothing is written.
            int val = int.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
            setValueForSingleRegister(regs, val);
        }

        #region старый датчик
        public Object getFstBit(s_registr[] regs)
        {
            return (((int)getDefaultRegisterValue(regs)) & 1);
        }
       

        public void setFstBit(s_registr[] regs, Object value)
        {
            int regValue = ((int)getDefaultRegisterValue(regs));
            // The value must be a boxed double, or the unboxing cast throws. Only exactly 1.0
            // counts as on. Any other number, such as 2 or 0.5, turns the bit off.
            bool isOn = ((double)value == 1) ? true : false;
            int newValue = SetBit(regValue, isOn, 0);
            setValueForSingleRegister(regs, newValue);

        }
        public Object getScndBit(s_registr[] regs)
        {
            // Bit 1 is tested by mask 2, and the result is normalised to 1 or 0, while getFstBit
            // returns the masked value directly.
            return ((((int)getDefaultRegisterValue(regs)) & 2) == 2) ? 1 : 0;
        }
       

        public void setScndBit(s_registr[] regs, Object value)
        {
            int regValue = ((int)getDefaultRegisterValue(regs));
            bool isOn = ((double)value == 1) ? true : false;
            int newValue = SetBit(regValue, isOn, 1);
            setValueForSingleRegister(regs, newValue);

        }
        public Object getThirdBit(s_registr[] regs)
        {
            return ((((int)getDefaultRegisterValue(regs)) & 4) == 4) ? 1 : 0;
        }
        
       

        public void setThirdBit(s_registr[] regs, Object value)
        {
            int regValue = ((int)getDefaultRegisterValue(regs));
            bool isOn = ((double)value == 1) ? true : false;
            int newValue = SetBit(regValue, isOn, 2);
            setValueForSingleRegister(regs, newValue);

        }


        public Object getSummator03(s_registr[] regs)
        {
            // The total is the whole part plus the second register times 1e-3. For example, 12 and
            // 345 give 12.345. Both are read as unsigned.
            return (((uint)getDefaultRegisterValue(regs[0]))) + (((uint)getDefaultRegisterValue(regs[1]))) * 1E-3;
        }
        #endregion
        #region новый датчик
        /// <summary>
        /// Unlike the 2.05 version, mask 0x38 (value 56) is not mapped here and falls through to
        /// 10.
        /// </summary>
        public Object getFreqOutMode_Bit345(s_registr[] regs)
        {
            // The mask keeps only bits 3..5. For example, a register of 0x2B gives 0x28, which is
            // 40 and maps to mode 5, and the low bits 0..2 are ignored.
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
            }
            return (uint)10;
        }

        /// <summary>
        /// Clears bits 3..5 and then ORs in mode times 8, leaving all other bits as they are. For
        /// an out-of-range mode, only bits 0..2 are kept.
        /// </summary>
        public void setFreqOutMode_Bit345(s_registr[] regs, Object value)
        {
            // Bits 3..5 are cleared before the switch, so each case only has to OR in the new
            // mode.
            uint regValue = (uint)getDefaultRegisterValue(regs) & ~(uint)0x38;
            // The value is unboxed as a double and truncated, so 2.7 selects mode 2. A value of 7
            // hits the default branch, because this setter has no case for mask 0x38.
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
               default: regValue &= 0x07;
                    break;
            }
            setValueForSingleRegister(regs, regValue);
        }
        #endregion
        #region управление приборами
        public Object getSettingZero(s_registr[] reg)
        {
            // Returns true when bit 31 is set.
            return ((uint)getDefaultRegisterValue(reg) & (1u << 31)) == (1u << 31) ? true : false;
        }

        public void setSettingZero(s_registr[] reg, Object value)
        {
            // Only bit 31 is changed. All other bits are written back as they were read.
            uint regValue = (uint)getDefaultRegisterValue(reg);
            // A value of 1 sets bit 31, and any other value clears it.
            uint newValue = Convert.ToInt32(value) == 1 ? regValue | (1u << 31) : regValue & (uint)(0x7FFFFFFF);
            setValueForSingleRegister(reg, newValue);
        }

        public void resetHardware(s_registr[] regs,Object value)
        {
            // The passed value is ignored, so any write to id 151 sets bit 30.
            uint val=(uint)getDefaultRegisterValue(regs) | (uint)(1 << 30);
            setValueForSingleRegister(regs, val);
        }
        public void zeroSummators(s_registr[] regs,Object value)
        {
            // Bit 11 is used for resetting all totals. It lies outside bits 0..7, which the
            // single-total commands below use.
            uint val=(uint)getDefaultRegisterValue(regs)|(uint)(1 << 11);
            setValueForSingleRegister(regs, val);
        }
        public void zeroMassZR(s_registr[] regs,Object value)
        {
            // The single-total commands use bits 0..7 in this order: mass, alt mass, volume, alt
            // volume, oil, alt oil, water, alt water. Two commands sent together set both bits
            // only if the second one reads the word after the first has been written.
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 0);
            setValueForSingleRegister(regs, val);
        }
        public void zeroMassAltZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 1);
            setValueForSingleRegister(regs, val);
        }
        public void zeroVolumeZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 2);
            setValueForSingleRegister(regs, val);
        }
        public void zeroVolumeAltZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 3);
            setValueForSingleRegister(regs, val);
        }
        public void zeroOilZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 4);
            setValueForSingleRegister(regs, val);
        }
        public void zeroOilAltZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 5);
            setValueForSingleRegister(regs, val);
        }
        public void zeroWaterZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 6);
            setValueForSingleRegister(regs, val);
        }
        public void zeroWaterAltZR(s_registr[] regs, Object value)
        {
            uint val = (uint)getDefaultRegisterValue(regs) | (uint)(1 << 7);
            setValueForSingleRegister(regs, val);
        }
        #endregion
    }
}
