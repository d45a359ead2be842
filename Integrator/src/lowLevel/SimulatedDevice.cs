/*
 * Records and replays snapshots of a device's register maps for simulation. SimulatingState stores
 * its own copies of the two maps and the graph buffers, so later changes to the live arrays do not
 * alter a stored snapshot. SimulatedDevice keeps a list of such states with a cursor; SaveState
 * fills it and SaveLoadConst.SaveToFile writes it. A device is rebuilt either from a serialized
 * device file or from a constants file, both read through BinaryFormatter limited by
 * SavedFileBinder. Its version gets "_sim" appended, so connect asks the card factory for that
 * variant.
 */
using Integrator.HighLevel;
using Integrator.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Integrator.lowLevel
{
    [Serializable]
    public class SimulatingState
    {
        private byte[] _map03, _map04;
        /// <summary>
        /// The offset from the owning device's recording start, filled in by SaveState.
        /// </summary>
        public TimeSpan time;
        private Dictionary<int, byte[]> _graphs;

        public byte[] map03
        {
            get
            {
                return _map03;
            }
        }
        public byte[] map04
        {
            get
            {
                return _map04;
            }
        }
        public Dictionary<int, byte[]> graphs
        {
            get
            {
                return _graphs;
            }
        }
        public SimulatingState(byte[] map3, byte[] map4, Dictionary<int, byte[]> i_graphs)
        {
            // Makes deep copies; all three arguments must be non-null.
            _map03 = new byte[map3.Length];
            map3.CopyTo(_map03, 0);
            _map04 = new byte[map4.Length];
            map4.CopyTo(_map04, 0);
            _graphs = new Dictionary<int, byte[]>();
            foreach(var item in i_graphs)
            {
                var newValue = new byte[item.Value.Length];
                item.Value.CopyTo(newValue, 0);
                _graphs.Add(item.Key, newValue);
            }
        }

        /// <summary>
        /// Fills only one map. The other map and graphs stay null, so readers of a state built this
        /// way must allow for that.
        /// </summary>
        public SimulatingState(byte[] map, bool isMap4 = false)
        {
            if(isMap4 == false) {
                _map03 = new byte[map.Length];
                map.CopyTo(_map03, 0);
                _map04 = null;
            }
            else
            {
                _map04 = new byte[map.Length];
                map.CopyTo(_map04, 0);
                _map03 = null;
            }
            _graphs = null;
        }
    }

    /// <summary>
    /// Lets BinaryFormatter build only the types that simulation (.em3s) and constants (.em3c)
    /// files hold; a file that names any other type is refused with a SerializationException.
    /// </summary>
    public class SavedFileBinder : SerializationBinder
    {
        /// <summary>
        /// The generic entries are needed because a serialized list or dictionary also names its
        /// element types and comparer. A field of any other type added to a saved class must be
        /// listed here, or loading fails.
        /// </summary>
        private static readonly Type[] savedTypes =
        {
            typeof(SimulatedDevice), typeof(SimulatingDeviceMode), typeof(SimulatingState), typeof(List<SimulatingState>),
            typeof(Dictionary<int, byte[]>), typeof(KeyValuePair<int, byte[]>), EqualityComparer<int>.Default.GetType(),
            typeof(ToSave), typeof(SaveRegs), typeof(s_registr), typeof(e_type_func), typeof(e_type_val)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // The program's own types are looked up in this assembly, whatever version the file
            // names, and the framework's types in the core library; no other assembly is loaded.
            var own = typeof(SavedFileBinder).Assembly;
            // The resolver returns null for any other assembly, and with throwOnError false the
            // lookup yields null, which the check below rejects.
            Type type = Type.GetType(typeName + ", " + assemblyName,
                name => name.Name == own.GetName().Name ? own
                    : name.Name == "mscorlib" || name.Name == typeof(object).Assembly.GetName().Name ? typeof(object).Assembly : null,
                null, false);
            if (Array.IndexOf(savedTypes, type) < 0)
                throw new SerializationException(typeName);
            return type;
        }
    }


    [Serializable]
    public class SimulatedDevice : Devices
    {
        public event AlarmEventSimulation alarm;
        /// <summary>
        /// The reader is chosen by whether ".em3s" appears anywhere in the path; every other path
        /// is read as a constants file. Only a missing file becomes null; deserialization and cast
        /// errors reach the caller.
        /// </summary>
        public static SimulatedDevice SimulatedDeviceLoadFromFile(string path)
        {
            try
            {
                if (path.IndexOf(".em3s") > -1)
                {
                    return readFromSimFile(path);
                }
                else
                {
                    return readFromConstsFile(path);
                }
            }
            catch (FileNotFoundException ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                return null;
            }
        }

        private static SimulatedDevice readFromConstsFile(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            BinaryFormatter bf = new BinaryFormatter { Binder = new SavedFileBinder() };
            var simulatedFrom = (ToSave)bf.Deserialize(fs);
            fs.Close();
            // Maps an absolute byte offset, start register × bytesBerRegister + byte index, to its
            // value. Where blocks overlap, the first value seen is kept.
            Dictionary<int, byte> forBuild = new Dictionary<int, byte>();

            // Поподаем в пачку
            for (int j = 0; j < simulatedFrom.regs.Length; j++)
                //расскладываем на массивы пачки
                for (int i = 0; i < simulatedFrom.regs[j]._regs.Length; i++)
                {
                    //расскладываем на байты
                    for (int k = 0; k < simulatedFrom.regs[j].values[i].Length; k++)
                    {
                        if (!forBuild.ContainsKey(simulatedFrom.regs[j]._regs[i].i_start * s_registr.bytesBerRegister + k))
                        {
                            forBuild.Add(
                                simulatedFrom.regs[j]._regs[i].i_start * s_registr.bytesBerRegister + k,
                                simulatedFrom.regs[j].values[i][k]);
                        }
                    }
                }

            var keysCol = forBuild.Keys.ToList();
            keysCol.Sort();
            // The array runs from offset 0 to the largest offset used, and bytes no block covers
            // stay 0. The file must supply at least one register byte, or indexing the last key
            // fails.
            var values = new byte[keysCol[keysCol.Count - 1] + 1];
            foreach (var item in keysCol)
            {
                if (forBuild.ContainsKey(item))
                {
                    values[item] = forBuild[item];
                }
                else
                {
                    values[item] = 0;
                }
            }

            // A device name containing "EM260" puts the map in map04 instead of map03. A null name
            // uses the version "EV200_V8_sim".
            bool isMap4Byte = false;
            string versionName = simulatedFrom.DeviceName + "_sim";
            string sim_note = simulatedFrom.Note;
            if (simulatedFrom.DeviceName == null)
            {
                versionName = "EV200_V8_sim";
            }
            else if (simulatedFrom.DeviceName.IndexOf("EM260") >= 0)
            {
                isMap4Byte = true;
            }

            var state = new SimulatingState(values, isMap4Byte);

            // The file's Note becomes the Modbus id, and the address is always 1.
            SimulatedDevice device = new SimulatedDevice(path, sim_note,
                versionName,
               1);
            // Saving moves the cursor from -1 to 0 and the count to 1, so this single state is
            // current.
            device.SaveState(state);

            return device;
        }

        private static SimulatedDevice readFromSimFile(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open);
            BinaryFormatter bf = new BinaryFormatter { Binder = new SavedFileBinder() };
            SimulatedDevice readElement = (SimulatedDevice)bf.Deserialize(fs);
            // Path and file name come from where the file was read, not from its contents; the
            // file name is the text after the last backslash.
            readElement._path = path;
            var s = path.Split('\\');
            readElement._fileName = s[s.Length - 1];
            // This mode is what allows PrepareToDo to put the cursor on the first state.
            readElement._mode = SimulatingDeviceMode.PREPARINGTOLOAD;

            //чтобы можно было корректно работать со старым представлением ЕВ205 8.0
            if (readElement._version == "EV205 8.00")
            {
                readElement._version = "EV200_V8";
            }
            else if(readElement._version == "")
            {
                readElement._version = "EV200_SKV";
            }
            else if(readElement._version == "EV200 v.5")
            {
                readElement._version = "EV200_V5";
            }
            // The old names have already been mapped above; for example, "EV200 v.5" ends up as
            // "EV200_V5_sim".
            readElement._version = readElement._version + "_sim";
            fs.Close();

            return readElement;
        }
        
        public int curRec
        {
            get
            {
                return _curRec;
            }
        }
        public int countofRecs
        {
            get
            {
                return _countofRecs;
            }
        }
        public DateTime timeOfRec
        {
            get
            {
                return _timeOfRec;
            }
        }
        /// <summary>
        /// Needs at least one state; at the initial cursor of -1 the index throws.
        /// </summary>
        public SimulatingState curState
        {
            get
            {
                return rec[_curRec];
            }
        }

        public void SetCardXmlPath(string pathCardXml)
        {
            pathXml = pathCardXml;
        }

        int _countofRecs;
        DateTime _timeOfRec;
        TimeSpan _timeOfPlay;
        /// <summary>
        /// -1 means there is no current state yet; each SaveState moves it one step forward.
        /// </summary>
        int _curRec = -1;
        string _path;
        string _fileName;

        public string fileName
        {
            get
            {
                return _fileName;
            }
        }

        public string path
        {
            get
            {
                return _path;
            }
        }
        bool prepared = false;
        SimulatingDeviceMode _mode = SimulatingDeviceMode.SAVESTATE;

        public SimulatedDevice(string path, string version, byte addr) :
            base(version, addr, null)
        {
            _path = path;
            _timeOfRec = System.DateTime.Now;
            _mode = SimulatingDeviceMode.SAVESTATE;
        }

        public SimulatedDevice(string path, string modbusId,
            string version, byte addr) :
            base(version, addr, null)
        {
            _path = path;
            _timeOfRec = System.DateTime.Now;
            _mode = SimulatingDeviceMode.SAVESTATE;
            modBusId = modbusId;
        }
        public void PrepareToDo()
        {
            if(_mode == SimulatingDeviceMode.PREPARINGTOLOAD)
            {
                _curRec = 0;
                prepared = true;
            }
        }

        public SimulatingDeviceMode mode
        {
            get
            {
                return _mode;
            }
        }

        /// <summary>
        /// The initial capacity comes from ControllerModBus.MAXCAPACITYOFSIMULATION, and SaveState
        /// compares the cursor against the list's capacity.
        /// </summary>
        private List<SimulatingState> rec = new List<SimulatingState>(ControllerModBus.MAXCAPACITYOFSIMULATION);
        public SimulatingState GetNextState()
        {
            SimulatingState retState;
            // Playback wraps around; with 3 states the cursor goes 0, 1, 2, 0. An empty list
            // throws at index 0.
            if (_curRec < rec.Count - 1)
            {
                _curRec++;
                retState = GetState(_curRec);
            }
            else
            {
                _curRec = 0;
                retState = GetState(_curRec);
            }
            return retState;
        }

        public SimulatingState GetStateNum(int num)
        {
            // A number past the end returns null and leaves the cursor where it was. Negative
            // numbers are not checked.
            if (num < rec.Count)
            {
                _curRec = num;
                return rec[_curRec];
            };
            return null;
        }

        private SimulatingState GetState(int index)
        {
            _curRec = index;

            return rec[index];
        }
        public void SaveState(SimulatingState state)
        {
            // A state is kept only while the cursor is below the list's current capacity.
            // Otherwise it is dropped, the recorded play time is logged, and alarm is raised with
            // the file path.
            if (_curRec < rec.Capacity)
            {
                state.time = System.DateTime.Now - _timeOfRec;

                rec.Add(state);
                _curRec++;
                _countofRecs++;
            }
            else
            {
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                Singleton_Logs.GetInstance().AddAlarmEvent(textHandler.GetText("BufferConsume") + _timeOfPlay.ToString("00:mm:ss"));
                if (alarm != null)
                {
                    alarm(textHandler.GetText("BufferConsumeFileSaved") + _path);
                }
            }
        }

        public void SaveToFile()
        {
            if (rec.Count > 0)
            {
                // The duration runs from the first to the last state. It uses _countofRecs, which
                // equals rec.Count when states were added only through SaveState.
                _timeOfPlay = rec[_countofRecs - 1].time - rec[0].time;
            }
            else
            {
                _timeOfPlay = new TimeSpan(0);
            }

            // The saved message, with address and duration, is logged only when the save reports
            // success.
            if (Integrator.HighLevel.SaveLoadConst.SaveToFile(this, _path))
            {
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                Singleton_Logs.GetInstance().AddAlarmEvent(textHandler.GetText("DeviseSaved")
                    + address.ToString() + textHandler.GetText("TimeRec") + _timeOfPlay.ToString());
            }
        }

        /// <summary>
        /// Only forwards to the base, so the card is still chosen by the "_sim" version string.
        /// </summary>
        public override Card connect(EventHandler letsPlayHandler = null)
        {
            return base.connect(letsPlayHandler);
        }
    }
}
