/*
 * Holds a device's bus address and the version string used to choose a card. Connecting stores
 * that address in the shared active_addr and hands the version and XML path to Card.CardFactory.
 * Parcel reads active_addr to prefix queued Modbus commands, so connect must run before commands
 * for that device are queued.
 */
using Integrator.HighLevel;
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace Integrator.lowLevel
{
    /// <summary>
    /// класс для работы с базовыми характеристиками устройства
    /// </summary>
    [Serializable]
    public class Devices
    {
        protected byte _address;
        protected string _version;
        /// <summary>
        /// This value is shared by every instance. connect sets it, disconnect resets it to 0, and
        /// Parcel copies it into the first byte of each Modbus frame it prefixes.
        /// </summary>
        public static byte active_addr;

        public static string device_name;
        [NonSerialized]
        public string typeDev;
        [NonSerialized]
        public string devName;
        [NonSerialized]
        protected string _modBusId;
        [NonSerialized]
        protected string pathXml;

        public string PathXml
        {
            get { return pathXml; }
        }

        public string modBusId
        {
            get;
            set;
        }
        public string className
        {
            get
            {
                return _version;
            }
        }
        public byte address
        {
            get
            {
                return _address;
            }
        }
        public static byte countForSearch = 1;
        
        /// <summary>
        /// создает копию экземпляра
        /// </summary>
        public Devices copyPrototype(byte addr)
        {
            // The copy keeps the version, type, name, Modbus id and XML path, but takes the given
            // address. It is always a plain Devices, even when called on a subclass.
            return new Devices(pathXml)
            {
                _version = this._version,
                typeDev = this.typeDev,
                devName = this.devName,
                _address = addr,
                modBusId = this.modBusId
            };
        }

        /// <summary>
        /// Sets only the XML path, leaving everything else at its default; copyPrototype fills in
        /// the rest through an object initializer.
        /// </summary>
        protected Devices(string pathToXml)
        {
                pathXml = pathToXml;
        }

        public Devices(string version, byte addr, string pathToXml = null)
        {
            this._address = addr;
            this._version = version;
            pathXml = pathToXml;
        }

        public virtual Card connect(EventHandler letsPlayHandler = null)
        {
            // An empty version string returns null and leaves active_addr unchanged.
            if (className != "")
            {
                active_addr = _address;
                return Card.CardFactory(className, pathXml, letsPlayHandler);
                
            }
            return null;
        }

        public void disconnect()
        {
            // Zero marks that no device is active; Modbus commands queued after this get address
            // byte 0.
            active_addr = 0;
        }

        public void setAddress(byte addr)
        {
            _address = addr;
        }

    }
}
