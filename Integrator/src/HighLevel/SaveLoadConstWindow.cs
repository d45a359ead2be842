using System;
using Integrator.lowLevel;
using Integrator.Interface;
using Integrator.HART;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Структура, которая содержит всю нужную информацию для сохранения констант: непосредственно значения констант,
    /// имя устройства, которое производило запись констант, конструкция, для которого записывались константы,
    /// кто это проделал
    /// </summary>
    [Serializable]
    public struct ToSave {
        /// <summary>
        /// Register values to write back; DeviceName must match the target device for loading to
        /// make sense.
        /// </summary>
        public SaveRegs[] regs;
        public string DeviceName;
        public string Note;
        public string Autor;
    }

    /// <summary>
    /// Reports a save or load message; result defaults to false when the caller does not pass it.
    /// </summary>
    public delegate void SaveLoadConstEvent(string _body, bool result = false);
}
