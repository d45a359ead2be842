/*
 * Keeps application settings in config.xml in the application's base directory, through a single
 * instance created on first request. The constructor writes a file with an empty head/config
 * structure when the file or directory is missing, then loads it into memory. Single values live
 * as elements under head/config, and named groups are direct children of head with one element per
 * value. Edits change only the in-memory document until Dispose or the finalizer writes it back to
 * the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Integrator
{
    public class Config: IDisposable
    {
        private static Config instance;
        private readonly XmlDocument xmlDocument;
        private const string CONFIG_FILE_NAME="config.xml";
        private readonly string pathToXml;

        private Config(){
            Assembly programm = Assembly.GetEntryAssembly();
            String pathToExe = AppDomain.CurrentDomain.BaseDirectory; ;
            pathToXml = pathToExe+"//"+CONFIG_FILE_NAME; 
            if (!Directory.Exists(pathToExe) | !File.Exists(pathToXml) )
            {
                CreateConfigFile(pathToExe);
            }
            xmlDocument = new XmlDocument();
            // With no resolver set, loading does not fetch external DTDs or entities.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(pathToXml); 
        }

        /// <summary>
        /// Changes reach disk through Dispose, called when the main window closes, or this
        /// finalizer.
        /// </summary>
        ~Config(){
            if (xmlDocument!=null)
            {
                xmlDocument.Save(pathToXml);
            }
        }
        public static Config GetInstance()
        {
            if (instance == null) instance = new Config();
            return instance;
        }

        /// <summary>
        /// Creates the element under config on first use and then overwrites its text. The root
        /// must contain a config element, or this throws NullReferenceException.
        /// </summary>
        public void SaveConfigValue(String settingName, String value)
        {
            if (xmlDocument.DocumentElement["config"][settingName] == null)
            {
                XmlNode newElem = xmlDocument.CreateElement(settingName);
                xmlDocument.DocumentElement["config"].AppendChild(newElem);
            }
            xmlDocument.DocumentElement["config"][settingName].InnerText = value;
        }
        /// <summary>
        /// An existing group is emptied first, so the stored list is replaced rather than appended
        /// to; for example, group ports with value name port and {COM1, COM3} gives two port
        /// children in that order.
        /// </summary>
        public void SaveGroupValues(string groupName, string valName, string[] values)
        {
            if (xmlDocument.DocumentElement[groupName]==null)
            {
                XmlNode newElem = xmlDocument.CreateElement(groupName);
                xmlDocument.DocumentElement.AppendChild(newElem);
            }
            else xmlDocument.DocumentElement[groupName].RemoveAll();
            foreach (var item in values)
            {
                XmlNode child = xmlDocument.CreateElement(valName);
                child.InnerText = item;
                xmlDocument.DocumentElement[groupName].AppendChild(child);
            }

        }

        /// <summary>
        /// Returns the text of every child in document order, whatever the element names. An empty
        /// group gives an empty array and a missing group gives null.
        /// </summary>
        public string[] ReadGroupValues(string groupName)
        {
            if (xmlDocument.DocumentElement[groupName]!=null)
            {
                string[] values = new string[xmlDocument.DocumentElement[groupName].ChildNodes.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = xmlDocument.DocumentElement[groupName].ChildNodes[i].InnerText;
                }
                return values;
            }
            else return null;
        }

        public String ReadConfigValue(String name)
        {
            if (xmlDocument.DocumentElement["config"][name] != null)
            {
                return xmlDocument.DocumentElement["config"][name].InnerText;
            }
            else return null;
        }

        public void Dispose()
        {
            xmlDocument.Save(pathToXml);
        }
        /// <summary>
        /// Writes an XML declaration and head containing an empty config element; on any failure it
        /// logs an alarm and returns false.
        /// </summary>
        private Boolean CreateConfigFile(String dir)
        {
            try 
	        {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                XmlTextWriter writer = new XmlTextWriter(pathToXml, Encoding.UTF8);
                writer.WriteStartDocument();
                writer.WriteStartElement("head");
                writer.WriteStartElement("config");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();
                return true;
            }
	        catch (Exception)
	        {
                Singleton_Logs.GetInstance().AddAlarmEvent("Невозможно создать файл настройки");
                return false;
	        }
        }
    }
}
