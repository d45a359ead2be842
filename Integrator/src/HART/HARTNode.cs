/*
 * Holds one field of a HART command: its wire type, byte length (quantity), offset and name. It
 * keeps a decoded value and its raw bytes in step. Setting value encodes it with convertToBytes
 * and marks the node changed, while setting byteValue decodes it with convertToVal and leaves
 * isValueChanged alone. Multi-byte numbers travel most significant byte first, text as Latin-1 or
 * packed ASCII (four 6-bit characters in three bytes), and dates as day, month and year minus
 * 1900. render builds nodes from XML node elements, and hexStringToByteArray turns XML hex data
 * into bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Integrator.lowLevel;

namespace Integrator.HART
{
    public class HARTNode: IDataIndexator
    {
        public readonly e_type_val type;
        public readonly e_hartCmd cmd;

        public string className;

        /// <summary>
        /// Holds a boxed int 0 until value or byteValue is first set.
        /// </summary>
        private object _value = 0;
		
		private byte[] _byteValue;


        public int startByteIndex;
        public int quantity;
        public string name;
        public string caption;

        public object value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                // Encoding runs on every set, so the value must already have the type
                // convertToBytes casts to, or the cast throws. That is double for ENUM, FLOAT, INT
                // and INT24, and string for PACKED, LATIN, DATE and TIME.
                _byteValue = convertToBytes();
                isValueChanged = true;
            }
        }

        public bool isValueChanged { get; set; }

        public e_type_val ValueType { get { return type; } }

        public byte[] byteValue
        {
            get
            {
                return _byteValue;
            }
            set
            {
                // Decoding runs first, and the given array is then kept as is, not copied.
                _value = this.convertToVal(value);
                _byteValue = value;
            }
        }

        public HARTNode(e_type_val typeVal, e_hartCmd command)
        {
            type = typeVal;
            cmd = command;
        }

        /// <summary>
        /// Convert 'dataVal' for print class in interface
        /// </summary>
        /// <param name="dataVal">Data convert</param>
        /// <returns>Object with convert data</returns>
        public object convertToVal(byte[] dataVal)
        {
            if(dataVal == null)
                return null;

            // Works on a copy so the in-place Array.Reverse calls below leave the caller's array
            // unchanged.
            byte[] data = new byte[dataVal.Length];
            Array.Copy(dataVal,data, data.Length);

            object res;
            try
            {
                switch (type)
                {
                    case e_type_val.INT:
                        Array.Reverse(data);
                        // The wire order is big-endian, and after reversal the first two bytes are
                        // the last two received. Example: {0x01, 0x2C} becomes 300. A single byte
                        // is read unsigned, from 0 to 255.
                        res = data.Length >= 2 ? (Int32)BitConverter.ToInt16(data, 0) : (Int32)data[0];
                        break;
                    case e_type_val.INT24:
                        Array.Reverse(data);
                        byte[] sdata = new byte[4];
                        // The three reversed bytes go into a zeroed four-byte buffer, so the
                        // result is never negative. On a little-endian host, {0x01, 0x00, 0x00}
                        // gives 65536.
                        Array.Copy(data, 0, sdata, 0, 3);
                        res = BitConverter.ToInt32(sdata, 0);
                        break;
                    case e_type_val.INT32:
                        Array.Reverse(data);
                        res = BitConverter.ToInt32(data, 0);
                        break;
                    case e_type_val.UINT32:
                        Array.Reverse(data);
                        res = BitConverter.ToUInt32(data, 0);
                        break;
                    case e_type_val.FLOAT:
                        // Swaps bytes 0 and 3 and bytes 1 and 2, which is a four-byte reversal:
                        // {0x3F, 0x80, 0x00, 0x00} gives 1.0f.
                        byte[] buf = new byte[2];
                        buf[0] = data[0];
                        buf[1] = data[1];
                        data[0] = data[3];
                        data[1] = data[2];
                        data[2] = buf[1];
                        data[3] = buf[0];
                        res = BitConverter.ToSingle(data, 0);
                        break;
                    case e_type_val.ENUM:
                        res = (Int32)data[0];
                        break;
                    case e_type_val.BYTE:
                        res = data;
                        break;
                    case e_type_val.DATE:
                        // Zero bytes fall back to day 1, month 1 and year 1900. An impossible day
                        // or month makes the DateTime constructor throw, and the catch turns that
                        // into null. The string uses the current culture's short date format.
                        int year = data[2] > 0 ? data[2] + 1900 : 1900;
                        int month = data[1] > 0 ? data[1] : 1;
                        int day = data[0] > 0 ? data[0] : 1;
                        DateTime resDate = new DateTime(year, month, day);
                        res = resDate.ToShortDateString();
                        break;
                    case e_type_val.TIME:
                        int sec = data[2] > 0 ? data[2] : 0;
                        int min = data[1] > 0 ? data[1] : 0;
                        int hour = data[0] > 0 ? data[0] : 0;
                        TimeSpan resTime = new TimeSpan(sec, min, hour);
                        res = resTime.ToString();
                        break;
                    case e_type_val.PACKED:
                        res = UnPackAscii(data);
                        break;
                    case e_type_val.LATIN:

                        StringBuilder tbuild = new StringBuilder();
                        // Reads the original array; each byte maps straight to the char with that
                        // code, and trailing NUL padding is trimmed.
                        foreach (byte ch in dataVal)
                            tbuild.Append((char)ch);
                        res = tbuild.ToString().TrimEnd('\0');
                        break;
                    default:
                        res = null;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any conversion failure, such as too few bytes for the type, is logged as an
                // alarm and yields null instead of propagating.
                Singleton_Logs.GetInstance().AddAlarmEvent(e.Message);
                res = null;
            }
            return res;
        }

        private string getCaptionForEnum()
        {
            // Returns 'Error' when the value is null or when no entry in the class's list has that
            // code.
            if (value != null)
            {
                int enumCode = Convert.ToInt32(value);
                foreach (HARTEnums en in HARTImplementation._enums[this.className])
                {
                    if (en.code == enumCode)
                        return en.caption;
                }
            }
            return "Error";
        }

        public override string ToString()
        {
            if (type == e_type_val.BYTE)
            {
                StringBuilder sb = new StringBuilder();
                if (byteValue == null)
                    return "";
                foreach (byte b in byteValue)
                {
                    // Each byte is written without a leading zero, so {0x0A, 0x1F} gives 'A1F'.
                    sb.Append(b.ToString("X"));
                }
                return sb.ToString();
            }
            else if (type == e_type_val.ENUM)
            {
                return getCaptionForEnum();
            }

            // Other types show their decoded value, and a null value gives null.
            return _value?.ToString();
        }


        /// <summary>
        /// Convert current value to byte rows
        /// </summary>
        /// <returns></returns>
        public byte[] convertToBytes()
        {
            List<byte> data = new List<byte>();
            switch (type)
            {
                case e_type_val.ENUM:
                    // ENUM is always encoded as a single byte.
                    data.Add((byte)((double)value));
                    break;
                case e_type_val.FLOAT:
                    // On a little-endian host this reverses the bytes into big-endian wire order:
                    // 1.0 gives {0x3F, 0x80, 0x00, 0x00}.
                    byte[] res = BitConverter.GetBytes((float)((Double)value));
                    data.Add(res[3]);
                    data.Add(res[2]);
                    data.Add(res[1]);
                    data.Add(res[0]);
                    break;
                case e_type_val.INT:
                    byte[] resInt = BitConverter.GetBytes((short)((Double)value));
                    // The value is cut to 16 bits. Quantity 1 keeps only the low byte, and any
                    // other quantity gives two big-endian bytes, so 300 gives {0x01, 0x2C}.
                    if (quantity == 1)
                        data.Add(resInt[0]);
                    else
                    {
                        data.AddRange(resInt);
                        data.Reverse();
                    }
                    break;
                case e_type_val.INT24:
                    byte[] resInt24 = BitConverter.GetBytes((Int32)((Double)value));
                    // Takes the low three bytes and reverses them, so 65536 gives {0x01, 0x00,
                    // 0x00}.
                    data.Add(resInt24[0]);
                    data.Add(resInt24[1]);
                    data.Add(resInt24[2]);
                    data.Reverse();
                    break;
                case e_type_val.PACKED:
                    // quantity counts bytes and each character takes 6 bits, so quantity 6 holds 8
                    // characters; the text is uppercased first.
                    data.AddRange(PackAscii(((String)value).ToUpper(), quantity*8/6));
                    break;
                case e_type_val.DATE:
                    DateTime valueDate = DateTime.Parse((string)value);
                    // The inverse of DATE decoding: day, month, then years since 1900, one byte
                    // each.
                    data.Add((byte)valueDate.Day);
                    data.Add((byte)valueDate.Month);
                    data.Add((byte)(valueDate.Year - 1900));
                    break;
                case e_type_val.TIME:
                    TimeSpan valueTime = TimeSpan.Parse((string)value);
                    // Seconds, minutes and hours, one byte each.
                    data.AddRange(new byte[] { (byte)valueTime.Seconds, (byte)valueTime.Minutes, (byte)valueTime.Hours });
                    break;
                case e_type_val.LATIN:
                    char[] chars = ((String)value).ToCharArray();
                    data.AddRange(chars.Select(i => (byte)i).Take(quantity));
                    // Text is padded with NULs up to quantity, and longer text is cut to it.
                    if (data.Count < quantity)
                        while (data.Count < quantity)
                            data.Add(0);
                    break;
                default:
                    data = null;
                    break;
            }
            return data?.ToArray();
        }

        #region Packed ascii
        /// <summary>
        /// Conver to packed ascii string
        /// </summary>
        /// <param name="toBePacked">Source text value</param>
        /// <param name="totalWidth">Quantity of bytes</param>
        /// <returns>sequence of bytes with packed ascii coding</returns>
        private static byte[] PackAscii(string toBePacked, int totalWidth)
        {
            // Left-padding with spaces keeps the text right-aligned, and longer text is cut to the
            // width; the width must be a multiple of 4 or the loop reads past the end.
            byte[] asciiBytes = ASCIIEncoding.ASCII
                                      .GetBytes(toBePacked.PadLeft(totalWidth, ' ').Substring(0, totalWidth));
            List<byte> data = new List<byte>();
            int j = 0;
            for(int i = 0; i < asciiBytes.Length; i+=4)
            {
                // Keeps the low 6 bits of each of four characters and packs them into 24 bits.
                // Example: 'ABCD' gives 1, 2, 3 and 4, and then the bytes {0x04, 0x20, 0xC4}.
                byte[] combinedByte = BitConverter.GetBytes(((asciiBytes[j] & 63u) << 18) + ((asciiBytes[j + 1] & 63u) << 12) + ((asciiBytes[j + 2] & 63u) << 6) + (asciiBytes[j + 3] & 63u));

                //!!!ТУТ ФОРМИРУТСЯ ПАКИД АСКИ
                if (BitConverter.IsLittleEndian)
                {
                    // Reversing gives big-endian order, and byte 0 is dropped because only 24 bits
                    // are used, which leaves it zero.
                    Array.Reverse(combinedByte);
                    for (int k = 1; k < 4; k++)
                        data.Add(combinedByte[k]);
                }
                else
                {
                    for (int k = 0; k < 3; k++)
                        data.Add(combinedByte[k]);
                }
                j += 4;

            }
            return data.ToArray();
        }

        /// <summary>
        /// Unpack bytes with packed ascii coding to simple ascii string
        /// </summary>
        /// <param name="data">byte array to unpack</param>
        /// <returns>string with simple ascii coding</returns>
        private static string UnPackAscii(byte[] data)
        {
            List<byte> result = new List<byte>();
            // Walks three-byte groups from the end and rebuilds four characters per group. Leading
            // bytes that do not fill a group are ignored. The characters come out last-first and
            // are reversed at the end.
            for (int i = data.Length - 1; i >= 2; i -= 3)
            {
                int r = data[i] & 63;
                // 6-bit codes below 32 get bit 64 set, restoring the 0x40 to 0x5F range of
                // uppercase letters and a few symbols, while 32 to 63 are already space, digits
                // and punctuation. Example: {0x04, 0x20, 0xC4} decodes back to 'ABCD'.
                byte r1 = r >= 32 ? (byte)r : (byte)(r | 64);

                int r2 = ((data[i] >> 6) | (data[i - 1] << 2)) & 63;
                byte r2b = (byte)((r2 < 32) ? r2 | 64 : r2);

                int r3 = ((data[i - 1] >> 4) | (data[i - 2] << 4)) & 63;
                byte r3b = (r3 < 32) ? (byte)(r3 | 64) : (byte)(r3);

                int r4 = data[i - 2] >> 2;
                byte r4b = (r4 < 32) ? (byte)(r4 | 64) : (byte)(r4);

                result.Add(r1);
                result.Add(r2b);
                result.Add(r3b);
                result.Add(r4b);
            }
            result.Reverse();

            return ASCIIEncoding.ASCII.GetString(result.ToArray());
        }
        #endregion Packed ascii

        #region Render
        public static HARTNode render(XmlNode node, e_hartCmd cmd)
        {
            e_type_val typeValue;
            // The XML spelling 'BYTES' and any unknown type_val string both map to BYTE.
            switch (node.Attributes["type_val"].Value)
            {
                case "INT":
                    typeValue = e_type_val.INT;
                    break;
                case "INT32":
                    typeValue = e_type_val.INT32;
                    break;
                case "INT24":
                    typeValue = e_type_val.INT24;
                    break;
                case "FLOAT":
                    typeValue = e_type_val.FLOAT;
                    break;
                case "ENUM":
                    typeValue = e_type_val.ENUM;
                    break;
                case "BYTES":
                    typeValue = e_type_val.BYTE;
                    break;
                case "PACKED":
                    typeValue = e_type_val.PACKED;
                    break;
                case "DATE":
                    typeValue = e_type_val.DATE;
                    break;
                case "LATIN-1":
                    typeValue = e_type_val.LATIN;
                    break;
                case "TIME":
                    typeValue = e_type_val.TIME;
                    break;
                default:
                    typeValue = e_type_val.BYTE;
                    break;
            }
            HARTNode res = new HARTNode(typeValue, cmd);
            // ENUM nodes need a class attribute, which is the key for their captions. quantity and
            // name are required for every node, and caption is optional.
            if(typeValue == e_type_val.ENUM)
                res.className = node.Attributes["class"].Value;
            res.quantity = int.Parse(node.Attributes["quantity"].Value);
            res.name = node.Attributes["name"].Value;
            if(node.Attributes["caption"]!=null)
                res.caption = node.Attributes["caption"].Value;

            return res;
        }
        #endregion

        public static byte[] hexStringToByteArray(string hex)
        {
            // Two hex digits make one byte, so an odd trailing digit is ignored: '0A1F' gives
            // {0x0A, 0x1F}. Non-hex text throws FormatException.
            byte[] res = new byte[hex.Length / 2];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return res;
        }
    }
}
