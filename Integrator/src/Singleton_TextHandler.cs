/*
 * Supplies UI strings from XML language files in a lang folder beside the entry assembly. The
 * constructor indexes every file whose root carries a language attribute, then loads ru-RU.xml,
 * falling back to en-US.xml if that load fails. GetText returns the inner text of the root's child
 * element with the given key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.IO;

namespace Integrator
{
    class Singleton_TextHandler
    {
        private static Singleton_TextHandler textHandler;
        private string _lang;
        public string lang
        { 
            get{
                return _lang;
            }
            set{
                // Only languages found by the constructor are accepted, but the file loaded is
                // built from the name itself, so each file must be named after its language
                // attribute.
                if (_allPossibleLangs.Keys.Contains(value))
                {
                    xmlFile.Load(langFolderPath + value + ".xml");
                    _lang = value;
                }
                else Singleton_Logs.GetInstance().AddAlarmEvent(GetText("LangDictionaryNotFound"));
            }
        }

        private readonly Dictionary<string, string> _allPossibleLangs = new Dictionary<string, string>();
        private XmlDocument xmlFile = new XmlDocument();
        private readonly string langFolderPath;
        private Singleton_TextHandler()
        {
            xmlFile.XmlResolver = null;
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            langFolderPath = Path.Combine(Path.GetDirectoryName(entryAssembly.Location), "lang") + Path.DirectorySeparatorChar;

            string[] dictionaries = Directory.GetFiles(langFolderPath, "*.xml", SearchOption.TopDirectoryOnly);
            XmlDocument langDocument = new XmlDocument();
            langDocument.XmlResolver = null;
            foreach (var item in dictionaries)
            {
                langDocument.Load(item);
                XmlNode root = langDocument.DocumentElement;
                if (root.Attributes["language"]!=null )
                {
                    string nameLang = root.Attributes["language"].Value;
                    // Two files declaring the same language make Dictionary.Add throw, which
                    // aborts construction.
                    _allPossibleLangs.Add(nameLang, item);
                }
            }
            langDocument = null;
            _lang = "ru-RU";
            try
            {
                xmlFile.Load(langFolderPath + _lang  + ".xml");
            }
                
            catch (Exception)
            {
                // If en-US.xml cannot be loaded either, the exception leaves the constructor and
                // no instance is stored.
                xmlFile.Load(langFolderPath + "en-US" + ".xml");
                _lang = "en-US";
            }
            
        }
        
        public static Singleton_TextHandler GetInstance(){
            if (textHandler == null) textHandler = new Singleton_TextHandler();
            return textHandler;
        }

        public string[] GetAllPossibleLangs(){
            return _allPossibleLangs.Keys.ToArray();
        }

        /// <summary>
        /// A missing key returns the errorTextNotFound text followed by the key. If that key is
        /// missing too, GetText("foo") yields "check language file for key errorTextNotFoundfoo".
        /// </summary>
        public string GetText(string name)
        {
            XmlNode root = xmlFile.DocumentElement;
            if (root[name] != null)
                return root[name].InnerText;
            else
            {
                if (name == "errorTextNotFound")
                {
                    return "check language file for key "+name;
                }
                else
                {
                    return GetText("errorTextNotFound") + name;
                }
            }
                
        }
        public Boolean CheckName(string name)
        {
            if (xmlFile.DocumentElement[name] != null)
                return true;
            else return false;
        }
        /// <summary>
        /// Builds the path from the current lang, not from the path stored in the index.
        /// </summary>
        public string GetFullPath()
        {
            return langFolderPath + _lang + ".xml";
        }
    }
}
