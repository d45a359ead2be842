/*
 * Keeps a local byte image of a device's holding and input registers and fills it from raw reply
 * frames. SetIndexForParceHandler must store the request's starting byte offset before parceIt
 * gets the reply, because every write is placed relative to index. A reply whose offset falls
 * inside a range in graphFromCard goes to a per-graph buffer. Other replies are dispatched on the
 * function byte: they fill a map, record flag bits, log a result or raise wrongCommand. getValue
 * later reads typed values back through the replaceable convertTo delegates, and update tells
 * listeners that new data has arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Integrator.lowLevel
{
    public class Answers
    {
        /// <summary>
        /// Byte offset (register number times bytesBerRegister) of the request whose reply is
        /// parsed next; parceIt and graphParse use it as the write position.
        /// </summary>
        public int index;

        /// <summary>
        /// These are public fields, so getValue uses whichever reader is assigned here; the
        /// constructor points them at the *_default readers.
        /// </summary>
        public convertTo getInteger;
        public convertTo getInteger32;
        public convertTo getFloat;
        public convertTo getFixed;

        private byte[] _map03;
        private byte[] _map04;
        /// <summary>
        /// Flag states keyed by register number; getFlag reports false for any number never
        /// received.
        /// </summary>
        private Dictionary<int, bool> _flags = new Dictionary<int, bool>();
        /// <summary>
        /// Graph buffers keyed by the graph's starting byte offset, each created on its first reply
        /// with the length from graphFromCard.
        /// </summary>
        private Dictionary<int, byte[]> _graphsMap = new Dictionary<int, byte[]>();
        /// <summary>
        /// Start byte offset mapped to length in bytes; a reply landing inside one of these ranges
        /// bypasses the register maps.
        /// </summary>
        public Dictionary<int, int> graphFromCard = new Dictionary<int, int>();
        private const int MAXLENGTHOFSTANDARTINQUIRE = 262;
        public byte[] map03
        {
            get { return _map03; }

        }
        public byte[] map04
        {
            get { return _map04; }
        }
        public Dictionary<int, byte[]> graphs
        {
            get { return _graphsMap; }
        }
        public event EventHandler update;
        public event WrongCommandToDeviceEvent wrongCommand;

        /// <summary>
        /// Set from outside to ask for one update; parceIt raises update after the next reply it
        /// finishes and clears the flag.
        /// </summary>
        public bool preparedForUpdate;
        /// <summary>
        /// Sizes are in bytes: 100 holding registers give a 200-byte _map03. The logger is
        /// subscribed here, so every wrongCommand is logged even with no other subscriber.
        /// </summary>
        public Answers(int in_hold, int in_input)
        {
            _map03 = new byte[in_hold * s_registr.bytesBerRegister];
            _map04 = new byte[in_input * s_registr.bytesBerRegister];
            Singleton_Logs log = Singleton_Logs.GetInstance();
            this.wrongCommand += log.ReceivedErrorFromDevice;
            getInteger = getInt_default;
            getInteger32 = getInt32_default;
            getFloat = getfloat_default;
            getFixed = getFixed_default;
        }
        /// <summary>
        /// Writes the payload at position index - graphKey: a graph at byte 40, index 48 and a
        /// 9-byte frame put 4 bytes at 8..11. The fit test gives the same result on every pass, so
        /// a payload that would overrun is dropped whole rather than truncated.
        /// </summary>
        private void graphParse(byte[] data, int graphKey)
        {
            if (!_graphsMap.ContainsKey(graphKey))
            {
                _graphsMap.Add(graphKey, new byte[graphFromCard[graphKey]]);
            }
            List<byte> map = new List<byte>(_graphsMap[graphKey]);
            // The payload runs from byte 3 to Length - 3: three header bytes (address, function,
            // byte count in a Modbus RTU reply) and two checksum bytes surround it, so it is
            // Length - 5 bytes long.
            for (int i = 3, j = 0; i < data.Length - 2; i++, j++)
            {
                if ((index - graphKey) + data.Length - 5 <= map.Count)//если размер массива точек не выходит за пределы байтмапа
                {
                    map[(index - graphKey) + j] = data[i];
                }
            }
            _graphsMap[graphKey] = map.ToArray();
        }

        /// <summary>
        /// Start is inclusive and start + length exclusive; -1 means the reply belongs to the
        /// register maps.
        /// </summary>
        private int FindIndexGrpaph()
        {
            foreach (KeyValuePair<int, int> pair in graphFromCard)
            {
                if (index >= pair.Key && index < pair.Key + pair.Value)
                {
                    return pair.Key;
                }
            }
            return -1;
        }

        /// <summary>
        /// Graph replies skip the function switch, so they produce no log entries or wrongCommand.
        /// Frames under 4 bytes are ignored without raising update.
        /// </summary>
        public void parceIt(byte[] data)
        {
            if (data == null || data.Length < 4)//data.length = 4 для длинных посылок, такой короткой не бывает
            {
                return;
            }
            Int32 graphKey = FindIndexGrpaph();
            if (graphKey >= 0)
            {
                graphParse(data, graphKey);
            }
            Singleton_Logs log = Singleton_Logs.GetInstance();
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();

            if (graphKey < 0)
            {
                switch ((e_type_func)data[1])
                {
                    case e_type_func.READHOLD:
                        // An overrun returns from the whole method, so no update fires for this
                        // reply. Example: index 196 with 4 payload bytes needs _map03 to be at
                        // least 200 bytes long.
                        if (index + data.Length - 5 > _map03.Length)
                        {
                            return;
                        }
                        for (int i = 3, j = 0; i < data.Length - 2; i++, j++)
                        {
                            _map03[index + j] = data[i];
                        }
                        break;
                    case e_type_func.READINPUT:
                        for (int i = 3, j = 0; i < data.Length - 2; i++, j++)
                        {
                            // A payload that does not fit, or a negative index, leaves _map04
                            // untouched, but update still fires below.
                            if (index >= 0 && index + data.Length - 5 <= _map04.Length)//если размер массива точек не выходит за пределы байтмапа
                            {
                                _map04[index + j] = data[i];
                            }
                        }
                        break;
                    case e_type_func.WRITESINGLE:
                        log.AddAlarmEvent(textHandler.GetText("ParametterSetted"));
                        break;
                    case e_type_func.PASSWD:
                        log.AddAlarmEvent(textHandler.GetText("PasswdSuccess"));
                        break;
                    case e_type_func.WRITEMULTI:
                        log.AddAlarmEvent(textHandler.GetText("ParametterSetted"));
                        break;
                    case e_type_func.TESTING:
                        log.AddEvent(textHandler.GetText("TestingDone"));
                        break;
                    case e_type_func.READFLAG:
                        // A 4-byte frame passes the length test at the top but has no payload.
                        if (data.Length < 5)
                        {
                            break;
                        }
                        byte[] flags = new byte[data.Length - 5];
                        Array.Copy(data, 3, flags, 0, data.Length - 5);
                        // BitArray takes bits least-significant first from each byte, so flag
                        // firstFlag+8 is bit 0 of the second payload byte.
                        BitArray bits = new BitArray(flags);
                        // The request index is a byte offset (register number times two), while
                        // flags are keyed by register number.
                        int firstFlag = index / s_registr.bytesBerRegister;
                        // Each payload byte yields eight flags: a 2-byte payload at index 20 sets
                        // flags 10..25, adding keys not seen before.
                        for (int i = 0; i < bits.Length; i++)
                        {
                            if (_flags.ContainsKey(firstFlag + i))
                            {
                                _flags[firstFlag + i] = bits[i];
                            }
                            else
                            {
                                _flags.Add(firstFlag + i, bits[i]);
                            }
                        }
                        break;
                    case e_type_func.WRITEFLAG:
                        log.AddAlarmEvent(textHandler.GetText("ParametterSetted"));
                        break;
                    case e_type_func.SETTINGHART:
                        log.AddAlarmEvent(textHandler.GetText("ParametterSetted"));
                        break;
                    case e_type_func.PING:
                    case e_type_func.CONNECT:
                    case e_type_func.DISCONNECT:
                    // These cases report data[2] as the error code; any function byte without a
                    // case, such as an exception reply, also ends up here.
                    default:
                        if (wrongCommand != null)
                        {
                            WrongCommandToDeviceArgs args = new WrongCommandToDeviceArgs()
                            {
                                caption = textHandler.GetText("WrongInquire"),
                                errorCode = data[2]
                            };
                            wrongCommand(this, args);
                        }
                        break;
                }
            }

            if (preparedForUpdate)
            {
                update?.Invoke(this, new EventArgs());
                preparedForUpdate = false;
            }
        }

        /// <summary>
        /// Reads big-endian from _map04 for READINPUT and from _map03 otherwise. Bytes are widened
        /// before shifting, so the result is always 0..65535: 0xFF 0xFE gives 65534.
        /// </summary>
        public object getInt_default(int start, e_type_func reg)
        {
            return reg == e_type_func.READINPUT ? _map04[start] << 8 | _map04[start + 1] : _map03[start] << 8 | _map03[start + 1];
        }

        /// <summary>
        /// The second register is the high word: bytes 00 01 00 02 give (2 &lt;&lt; 16) | 1 =
        /// 131073. A high word of 0x8000 or more makes the int negative.
        /// </summary>
        public object getInt32_default(int start, e_type_func reg)
        {
            return reg == e_type_func.READINPUT ? ((_map04[start + 2] << 8 | _map04[start + 3]) << 16) | (_map04[start] << 8 | _map04[start + 1])
                : ((_map03[start + 2] << 8 | _map03[start + 3]) << 16) | (_map03[start] << 8 | _map03[start + 1]);
        }
        /// <summary>
        /// Each register's bytes are swapped and register order is kept, so on a little-endian host
        /// the first register becomes the low half of the single. Function types other than
        /// READHOLD and READINPUT give 0.
        /// </summary>
        public object getfloat_default(int i_start, e_type_func reg)
        {
            double result;
            byte[] bytes = new byte[4];
            if (reg == e_type_func.READHOLD)
            {
                bytes[0] = _map03[i_start + 1];
                bytes[1] = _map03[i_start];
                bytes[2] = _map03[i_start + 3];
                bytes[3] = _map03[i_start + 2];
                result = BitConverter.ToSingle(bytes, 0);
            }
            else if (reg == e_type_func.READINPUT)
            {
                bytes[0] = _map04[i_start + 1];
                bytes[1] = _map04[i_start];
                bytes[2] = _map04[i_start + 3];
                bytes[3] = _map04[i_start + 2];
                result = BitConverter.ToSingle(bytes, 0);
            }
            else
            {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// There is no range test here, so a span past the map end throws IndexOutOfRangeException;
        /// getValue runs isExistedAtMaps first.
        /// </summary>
        public byte[] getRawBytes(int start, int byte_quantity, e_type_func reg)
        {
            byte[] result = new byte[byte_quantity];
            if (reg == e_type_func.READINPUT)
            {
                for (int i = 0; i < byte_quantity; i++)
                {
                    result[i] = _map04[start + i];
                }
            }
            else
            {
                for (int i = 0; i < byte_quantity; i++)
                {
                    result[i] = _map03[start + i];
                }
            }
            return result;
        }
        /// <summary>
        /// Takes a register number and emits each register low byte first: register 5 with count 2
        /// returns m[11], m[10], m[13], m[12].
        /// </summary>
        public byte[] GetRegisterByte(int registerNumber, int registerCount, e_type_func reg)
        {
            Queue<byte> result = new Queue<byte>();
            // Считываем нужное количество регистров
            registerNumber = registerNumber * s_registr.bytesBerRegister;
            for (int i = 0; i < registerCount; i++)
            {
                byte[] registerBytes = getRawBytes(registerNumber, 2, reg);
                result.Enqueue(registerBytes[1]);
                result.Enqueue(registerBytes[0]);
                registerNumber += 2;
            }
            return result.ToArray();
        }
        /// <summary>
        /// 16.16 fixed point with the fraction in the first register: a fraction of 32768 (/65536 =
        /// 0.5) and an integer part of 3 give 3.5. Neither half is signed.
        /// </summary>
        public object getFixed_default(int i_start, e_type_func reg)
        {
            int intPart = (int)getInt_default(i_start + s_registr.bytesBerRegister, reg);
            double fractionalPart = (int)getInt_default(i_start, reg) / 65536d;
            return (intPart + fractionalPart);
        }

        /// <summary>
        /// Only reg[0] is read. Its buffer is taken as i_quantity big-endian points, so it must
        /// hold at least 2 * i_quantity bytes.
        /// </summary>
        public int[] getSpectr(s_registr[] reg)
        {
            if (!_graphsMap.ContainsKey(reg[0].i_start * s_registr.bytesBerRegister))//если задалали точки спектра, но ответа не пришло
            {
                Singleton_Logs log = Singleton_Logs.GetInstance();
                var textHandler = Singleton_TextHandler.GetInstance();
                log.AddEvent(textHandler.GetText("NoneDataForSpectr") + reg[0].i_start);
                return new int[] { 0 };
            }
            int[] result = new int[reg[0].i_quantity];
            byte[] data = _graphsMap[reg[0].i_start * s_registr.bytesBerRegister];
            for (int i = 0, j = 0; i < result.Length; i++)
            {
                result[i] = data[j] << 8 | data[j + 1];
                j += 2;
            }
            return result;
        }

        /// <summary>
        /// Numeric readers get the byte offset, while FLAG and BIT pass the register number itself.
        /// A type with no branch, such as BYTE, returns the localized error text.
        /// </summary>
        public object getValue(s_registr reg)
        {
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            if (!isExistedAtMaps(reg.i_start, reg.type, reg.i_quantity))
            {
                throw new Exception("Значение для элемента отсутствует");
            }
            if (reg.type_val == e_type_val.INT | reg.type_val == e_type_val.UINT16)
            {
                return getInteger(reg.i_start * s_registr.bytesBerRegister, reg.type);
            }
            else if (reg.type_val == e_type_val.INT32 | reg.type_val == e_type_val.UINT32)
            {
                return getInteger32(reg.i_start * s_registr.bytesBerRegister, reg.type);
            }
            else if (reg.type_val == e_type_val.FLOAT)
            {
                return getFloat(reg.i_start * s_registr.bytesBerRegister, reg.type);
            }
            else if (reg.type_val == e_type_val.FIXED)
            {
                return getFixed(reg.i_start * s_registr.bytesBerRegister, reg.type);
            }
            else if (reg.type_val == e_type_val.FLAG)
            {
                return getFlag(reg.i_start);
            }
            else if (reg.type_val == e_type_val.BIT)
            {
                return GetRegisterByte(reg.i_start, reg.i_quantity, reg.type);
            }
            else if (reg.type_val == e_type_val.HEX)
            {
                return GetHex(reg.i_start * s_registr.bytesBerRegister, reg.i_quantity * s_registr.bytesBerRegister, reg.type);
            }
            else
            {
                return textHandler.GetText("error");
            }
        }

        /// <summary>
        /// BitConverter.ToString gives uppercase pairs joined by dashes, so bytes 1A 2B become
        /// "0x1A2B".
        /// </summary>
        private object GetHex(int i_start, int i_quantity, e_type_func type)
        {
            string result = BitConverter.ToString(getRawBytes(i_start, i_quantity, type)).Replace("-", string.Empty);
            result = "0x" + result;
            return result;
        }

        /// <summary>
        /// Start 10 with quantity 2 ends at byte (12 * 2) - 1 = 23, so the map needs 24 bytes.
        /// Other function types always pass.
        /// </summary>
        private bool isExistedAtMaps(int i_start, e_type_func type, int quantity = 1)
        {
            var textHandler = Singleton_TextHandler.GetInstance();
            int lastByte = ((i_start + quantity) * s_registr.bytesBerRegister) - 1;
            if (type == e_type_func.READHOLD)
            {
                if (lastByte >= map03.Length)
                {
                    return false;
                }
            }
            else if (type == e_type_func.READINPUT)
            {
                if (lastByte >= map04.Length)
                {
                    return false;
                }
            }
            return true;
        }
        private object getFlag(int i_start)
        {
            if (_flags.ContainsKey(i_start))
            {
                return _flags[i_start];
            }
            return false;
        }

        /// <summary>
        /// Must run before the matching reply reaches parceIt.
        /// </summary>
        public void SetIndexForParceHandler(object sender, EventsConversation e)
        {
            index = e.ind;
        }

        /// <summary>
        /// Stores the given objects in place of the current ones, keeping any passed as null, and
        /// raises update regardless of preparedForUpdate.
        /// </summary>
        public void setSimulationState(byte[] m3, byte[] m4, Dictionary<int, byte[]> gr)//колбэк таймера симуляции
        {
            if (m3 != null) { _map03 = m3; }
            if (m4 != null) { _map04 = m4; }
            if (gr != null) { _graphsMap = gr; }
            update?.Invoke(this, new EventArgs());
        }
    }
}
