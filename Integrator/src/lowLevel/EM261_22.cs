/*
 * Specializes EM261k_205 by binding element ids to update and set handlers that read or write
 * single bytes inside device registers, ASCII strings spread over several registers, and the low
 * two bytes of one 32-bit value. Getters take a register's raw bytes from _answer through
 * GetRegisterByte and pick one byte by index. Setters read the same bytes, replace one, pass the
 * array through ConvertToByteArray and hand it to setByteValueForRegister, so the other bytes keep
 * their current values. Three ids (req_335, req_351, req_368) also rebuild the item list of a
 * partner list element when the byte they read differs from the selection shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Integrator.Interface;
using System.Windows.Controls;

namespace Integrator.lowLevel
{
    /// <summary>
    /// The base constructor runs before this one, so every Add and Remove below acts on the handler
    /// tables as the base constructor left them.
    /// </summary>
    class EM261_22 : EM261k_205
    {
        const string PATH_XML = "EM261k_2.2.xml";
        public EM261_22()
        {
            registrMapper = new EM261_22_Mapper();

            // req_303 works on byte 0 and req_304 on byte 1 of their register; unlike the byte
            // handlers below, their setters start from getDefaultRegisterValue and write through
            // setValueForSingleRegister.
            UpdateHandler.Add((int)em261Nums.req_303, new Update<s_registr>(GetPollingAdress));
            SetHandler.Add((int)em261Nums.req_303, new SetValue<s_registr>(SetPollingAddress));

            UpdateHandler.Add((int)em261Nums.req_304, new Update<s_registr>(GetPreambulCount));
            SetHandler.Add((int)em261Nums.req_304, new SetValue<s_registr>(SetPreambulCount));

            // Each group binds three ids to the same byte position: here byte 0 for req_331,
            // req_347 and req_364. The groups below follow the same pattern with byte 1, 2 or 3.
            UpdateHandler.Add((int)em261Nums.req_331, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_331, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_347, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_347, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_364, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_364, new SetValue<s_registr>(SetFirstByteValue));

            UpdateHandler.Add((int)em261Nums.req_332, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_332, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_348, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_348, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_365, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_365, new SetValue<s_registr>(SetSecondByteValue));

            UpdateHandler.Add((int)em261Nums.req_333, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_333, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_349, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_349, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_366, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_366, new SetValue<s_registr>(SetFirstByteValue));

            UpdateHandler.Add((int)em261Nums.req_334, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_334, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_350, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_350, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_367, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_367, new SetValue<s_registr>(SetSecondByteValue));

            // The list elements of these three ids are the ones whose item lists GetTriiggerVar
            // replaces when the paired req_335, req_351 or req_368 value changes.
            UpdateHandler.Add((int)em261Nums.req_336, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_336, new SetValue<s_registr>(SetThirdByteValue));
            UpdateHandler.Add((int)em261Nums.req_352, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_352, new SetValue<s_registr>(SetThirdByteValue));
            UpdateHandler.Add((int)em261Nums.req_369, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_369, new SetValue<s_registr>(SetThirdByteValue));

            // Reads byte 3 and compares it with the index selected in this element's ComboBox.
            // Only when they differ is GetTriiggerVar called, which swaps the item list of req_336
            // and redraws it. Either way the same byte value is returned. The element's
            // visualComponent must be a ComboBox, or the cast throws.
            UpdateHandler.Add((int)em261Nums.req_335, new Update<s_registr>((s_registr[] regs) => {
                int value = GetByteValue(regs[0], 3);
                ListElement<s_registr> elem = (ListElement<s_registr>)getElementById((int)em261Nums.req_335);
                if (value != ((ComboBox)elem.visualComponent).SelectedIndex)
                    return GetTriiggerVar(regs, (int)em261Nums.req_336);
                else
                    return value;
            }));
            // Writing goes through the plain byte-3 setter; the item list of req_336 is only
            // refreshed on the next read through the handler above.
            SetHandler.Add((int)em261Nums.req_335, new SetValue<s_registr>(SetFourthByteValue));
            // Same as the req_335 reader, paired with req_352.
            UpdateHandler.Add((int)em261Nums.req_351, new Update<s_registr>((s_registr[] regs) => {
                int value = GetByteValue(regs[0], 3);
                ListElement<s_registr> elem = (ListElement<s_registr>)getElementById((int)em261Nums.req_351);
                if (value != ((ComboBox)elem.visualComponent).SelectedIndex)
                    return GetTriiggerVar(regs, (int)em261Nums.req_352);
                else
                    return value;
            }));
            SetHandler.Add((int)em261Nums.req_351, new SetValue<s_registr>(SetFourthByteValue));
            // Same as the req_335 reader, paired with req_369.
            UpdateHandler.Add((int)em261Nums.req_368, new Update<s_registr>((s_registr[] regs) => {
                int value = GetByteValue(regs[0], 3);
                ListElement<s_registr> elem = (ListElement<s_registr>)getElementById((int)em261Nums.req_368);
                if (value != ((ComboBox)elem.visualComponent).SelectedIndex)
                    return GetTriiggerVar(regs, (int)em261Nums.req_369);
                else
                    return value;
            }));
            SetHandler.Add((int)em261Nums.req_368, new SetValue<s_registr>(SetFourthByteValue));

            UpdateHandler.Add((int)em261Nums.req_338, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_338, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_355, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_355, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_372, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_372, new SetValue<s_registr>(SetFirstByteValue));

            UpdateHandler.Add((int)em261Nums.req_339, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_339, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_356, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_356, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_373, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_373, new SetValue<s_registr>(SetSecondByteValue));

            UpdateHandler.Add((int)em261Nums.req_340, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_340, new SetValue<s_registr>(SetThirdByteValue));
            UpdateHandler.Add((int)em261Nums.req_357, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_357, new SetValue<s_registr>(SetThirdByteValue));            
            UpdateHandler.Add((int)em261Nums.req_374, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_374, new SetValue<s_registr>(SetThirdByteValue));

            UpdateHandler.Add((int)em261Nums.req_341, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_341, new SetValue<s_registr>(SetFourthByteValue));
            UpdateHandler.Add((int)em261Nums.req_358, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_358, new SetValue<s_registr>(SetFourthByteValue));
            UpdateHandler.Add((int)em261Nums.req_375, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_375, new SetValue<s_registr>(SetFourthByteValue));

            UpdateHandler.Add((int)em261Nums.req_342, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_342, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_359, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_359, new SetValue<s_registr>(SetFirstByteValue));
            UpdateHandler.Add((int)em261Nums.req_376, new Update<s_registr>(GetFirstByteValue));
            SetHandler.Add((int)em261Nums.req_376, new SetValue<s_registr>(SetFirstByteValue));

            UpdateHandler.Add((int)em261Nums.req_343, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_343, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_360, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_360, new SetValue<s_registr>(SetSecondByteValue));
            UpdateHandler.Add((int)em261Nums.req_377, new Update<s_registr>(GetSecondByteValue));
            SetHandler.Add((int)em261Nums.req_377, new SetValue<s_registr>(SetSecondByteValue));

            UpdateHandler.Add((int)em261Nums.req_344, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_344, new SetValue<s_registr>(SetThirdByteValue));
            UpdateHandler.Add((int)em261Nums.req_361, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_361, new SetValue<s_registr>(SetThirdByteValue));
            UpdateHandler.Add((int)em261Nums.req_378, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_378, new SetValue<s_registr>(SetThirdByteValue));

            UpdateHandler.Add((int)em261Nums.req_345, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_345, new SetValue<s_registr>(SetFourthByteValue));
            UpdateHandler.Add((int)em261Nums.req_362, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_362, new SetValue<s_registr>(SetFourthByteValue));
            UpdateHandler.Add((int)em261Nums.req_379, new Update<s_registr>(GetFourthByteValue));
            SetHandler.Add((int)em261Nums.req_379, new SetValue<s_registr>(SetFourthByteValue));
            //-----------------ASCII---------------------
            UpdateHandler.Add((int)em261Nums.req_380, new Update<s_registr>(GetASCIIString));
            SetHandler.Add((int)em261Nums.req_380, new SetValue<s_registr>(SetASCIIString));
            UpdateHandler.Add((int)em261Nums.req_381, new Update<s_registr>(GetASCIIString));
            SetHandler.Add((int)em261Nums.req_381, new SetValue<s_registr>(SetASCIIString));
            UpdateHandler.Add((int)em261Nums.req_382, new Update<s_registr>(GetASCIIString));
            SetHandler.Add((int)em261Nums.req_382, new SetValue<s_registr>(SetASCIIString));

            UpdateHandler.Add((int)em261Nums.req_392, new Update<s_registr>(GetThirdByteValue));
            SetHandler.Add((int)em261Nums.req_392, new SetValue<s_registr>(SetThirdByteValue));
            // Dropping id 75 from both tables leaves that element without read or write handling
            // on this card, whatever the base constructor bound to it.
            UpdateHandler.Remove(75);
            SetHandler.Remove(75);

            // Id 107 gets only a reader; no setter is registered for it here.
            UpdateHandler.Add(107, new Update<s_registr>(GetStringValue));
        }

        /// <summary>
        /// Cuts the string to four characters per register in regs and ASCII-encodes it; characters
        /// outside ASCII become '?'. It then pads with zero bytes up to the sum of i_quantity *
        /// bytesBerRegister over all registers, so a shorter string clears the rest of the field.
        /// Example: with three registers "ABCDE" keeps all five characters, and zeros fill the
        /// remaining bytes. value must be a string, or the cast throws.
        /// </summary>
        void SetASCIIString(s_registr[] regs, object value) {
            String str = (String)value;
            if (str.Length > 4 * regs.Length)
                str = str.Substring(0, 4 * regs.Length);
            List<byte> buff = new List<byte>(ConvertToByteArray(e_type_val.BYTE, Encoding.ASCII.GetBytes(str)));
            int bytesForStr = 0;
            foreach (s_registr item in regs)
            {
                bytesForStr +=  item.i_quantity*s_registr.bytesBerRegister;
            }
            while (buff.Count < bytesForStr)
                buff.Add((byte)0);
            setByteValueForRegister(regs, buff.ToArray());
        }
        /// <summary>
        /// Concatenates the bytes of each register in the order given and decodes them as ASCII.
        /// Zero padding written by SetASCIIString comes back as NUL characters in the returned
        /// string and is not trimmed.
        /// </summary>
        object GetASCIIString(s_registr[] regs)
        {
            List<byte> buff = new List<byte>();
            foreach (var item in regs)
            {
                buff.AddRange(_answer.GetRegisterByte(item.i_start, item.i_quantity, item.type));
            }
            return Encoding.ASCII.GetString(buff.ToArray());
        }
        /// <summary>
        /// Only regs[0] is read; the other entries of regs are ignored by every byte getter.
        /// </summary>
        object GetFourthByteValue(s_registr[] regs)
        {
            return GetByteValue(regs[0], 3);
        }
        object GetThirdByteValue(s_registr[] regs)
        {
            return GetByteValue(regs[0], 2);
        }
        /// <summary>
        /// value must be a boxed double; it is unboxed and then truncated to a byte before byte 3
        /// is replaced. Only regs[0] supplies the current bytes, but all of regs is passed to
        /// setByteValueForRegister.
        /// </summary>
        void SetFourthByteValue(s_registr[] regs, object value)
        {
            byte[] buff = SetByteValue(regs[0], 3, (byte)(double)value);
            setByteValueForRegister(regs, buff);
        }
        void SetThirdByteValue(s_registr[] regs, object value)
        {
            byte[] buff = SetByteValue(regs[0], 2, (byte)(double)value);
            setByteValueForRegister(regs, buff);
        }
        /// <summary>
        /// Picks the item list for element elId from a template list element, chosen by byte 3 of
        /// regs[0]: 1, 7 or 8 take 131's items, 5 takes 135, 3 takes 136 and 4 takes 137. Values 9
        /// to 11 and 16 to 22 take 132, while 12 to 15 and 23 to 25 take 134. Any other value, such
        /// as 0, 2 or 6, leaves the current list in place. The element is redrawn in every case,
        /// and the byte is returned unchanged.
        /// </summary>
        private object GetTriiggerVar(s_registr[] regs, int elId)
        {
            int value = GetByteValue(regs[0],3);
            ListElement<s_registr> elem = (ListElement<s_registr>)getElementById(elId);
            if (value == 1 || value == 7 || value == 8)
                elem.pd_items = ((ListElement<s_registr>)getElementById(131)).pd_items;
            else if (value == 5)
                elem.pd_items = ((ListElement<s_registr>)getElementById(135)).pd_items;
            else if (value == 3)
                elem.pd_items = ((ListElement<s_registr>)getElementById(136)).pd_items;
            else if (value == 4)
                elem.pd_items = ((ListElement<s_registr>)getElementById(137)).pd_items;
            else if (value == 7 || value == 1)
                elem.pd_items = ((ListElement<s_registr>)getElementById(133)).pd_items;
            else if (value >= 8 && value <= 11 || value >= 16 && value <= 22)
                elem.pd_items = ((ListElement<s_registr>)getElementById(132)).pd_items;
            else if (value >= 12 && value <= 15 || value >= 23 && value <= 25)
                elem.pd_items = ((ListElement<s_registr>)getElementById(134)).pd_items;
            elem.updateVisualComponent();
            return value;
        }
        /// <summary>
        /// Returns one byte of the register's raw bytes as an int. index must be below the length
        /// of the array GetRegisterByte returns, or indexing throws IndexOutOfRangeException.
        /// </summary>
        protected int GetByteValue(s_registr reg, int index)
        {
            return _answer.GetRegisterByte(reg.i_start, reg.i_quantity, reg.type)[index];
        }
        /// <summary>
        /// Read-modify-write: fetches the current bytes, overwrites only the byte at index, then
        /// passes the whole array through ConvertToByteArray with BYTE before returning it for
        /// writing. Example: bytes 10 20 30 40 with index 2 and value 7 become 10 20 7 40 before
        /// conversion.
        /// </summary>
        protected byte[] SetByteValue(s_registr reg, int index, byte value) {
            byte[] oldVal = _answer.GetRegisterByte(reg.i_start, reg.i_quantity, reg.type);
            oldVal[index] = value;
            oldVal = ConvertToByteArray(e_type_val.BYTE, oldVal);
            return oldVal;
        }
        void SetSecondByteValue(s_registr[] regs, object value) {
            byte[] buff = SetByteValue(regs[0], 1, (byte)(double)value);
            setByteValueForRegister(regs, buff);
        }
        object GetSecondByteValue(s_registr[] regs) {
            return GetByteValue(regs[0], 1);
        }
        void SetFirstByteValue(s_registr[] regs, object value) {
            byte[] buff = SetByteValue(regs[0], 0, (byte)(double)value);
            setByteValueForRegister(regs, buff);
        }
        object GetFirstByteValue(s_registr[] regs) {
            return GetByteValue(regs[0], 0);
        }
        /// <summary>
        /// Starts from the current value as a UInt32, so getDefaultRegisterValue must return a
        /// boxed uint or the unboxing cast throws. It replaces byte 1 of the BitConverter bytes and
        /// writes the result back as an Int32. Example on a little-endian machine: current
        /// 0x00000A05 with value 3 gives bytes 05 03 00 00, written as 0x00000305 (773).
        /// </summary>
        private void SetPreambulCount(s_registr[] regs, object value)
        {
            byte newValue = (byte)((System.Double)value);
            byte[] buff = BitConverter.GetBytes((UInt32)getDefaultRegisterValue(regs));
            buff[1] = newValue;
            Int32 val = BitConverter.ToInt32(buff, 0);
            setValueForSingleRegister(regs, val);
        }
        /// <summary>
        /// Reads byte 1 straight from the raw register bytes in _answer.
        /// </summary>
        object GetPreambulCount(s_registr[] regs)
        {
            return _answer.GetRegisterByte(regs[0].i_start, regs[0].i_quantity, regs[0].type)[1];
        }
        /// <summary>
        /// Same as SetPreambulCount but replaces byte 0: on a little-endian machine, current
        /// 0x00000A05 with value 7 becomes 0x00000A07 (2567).
        /// </summary>
        void SetPollingAddress(s_registr[] regs, object value) {
            byte newValue = (byte)((System.Double)value);
            byte[] buff = BitConverter.GetBytes((UInt32)getDefaultRegisterValue(regs));
            buff[0] = newValue;
            Int32 val = BitConverter.ToInt32(buff, 0);
            setValueForSingleRegister(regs, val);
        }
        object GetPollingAdress(s_registr[] regs) {
            return  _answer.GetRegisterByte(regs[0].i_start, regs[0].i_quantity, regs[0].type)[0];
        }
    }
}
