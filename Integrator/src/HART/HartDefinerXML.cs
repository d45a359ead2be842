/*
 * Loads the XML descriptions for a HART device. A static constructor runs once and indexes every
 * ext/HartExtension*.xml whose root element is HartSpecExt, keyed by its devid attribute. Each
 * instance loads the common file chosen by revision and, if the device ID is indexed, that
 * device's specific file. Callers read the two root elements through the getters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using Integrator.Interface;

namespace Integrator.HART
{
    class HartDefinerXML: IXMLDefiner
    {
        private readonly int revision;
        private readonly string deviceId;
        private XmlDocument docCommon;
        private XmlDocument docSpec;
        public static Dictionary<string,string> AdditionalHartSpecs;
        /// <summary>
        /// Two indexed files with the same devid make Add throw. Files with a different root, such
        /// as the common revision files, are skipped.
        /// </summary>
        static HartDefinerXML()
        {
            AdditionalHartSpecs=new Dictionary<string, string>();
            var entryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ext");
            var files = Directory.GetFiles(entryPath, "HartExtension*.xml");
            foreach (var file in files)
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.Load(file);
                XmlNode rootNode = document.DocumentElement;
                if (rootNode.Name != "HartSpecExt") continue;
                var devId = rootNode.Attributes["devid"].Value;
                AdditionalHartSpecs.Add(devId,file);
                rootNode = null;
            }
            GC.Collect();
        }
        public HartDefinerXML(int hartRev, string devId)
        {
            revision = hartRev;
            deviceId = devId;
            try
            {
                docCommon = new XmlDocument { XmlResolver = null };
                // A load failure is logged, and the documents not loaded stay empty or null.
                docCommon.Load(generateCommonPath());
                // Uses an exact, case-sensitive string match on the devid attribute.
                if (AdditionalHartSpecs.ContainsKey(deviceId))
                {
                    docSpec = new XmlDocument { XmlResolver = null };
                    docSpec.Load(AdditionalHartSpecs[deviceId]);
                }
            }
            catch (Exception e)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(e.Message);
            }
        }
        /// <summary>
        /// Returns null if the common file failed to load, because nothing was loaded into the
        /// document.
        /// </summary>
        public XmlNode getCommonDescription()
        {
            return docCommon.DocumentElement;
        }

        /// <summary>
        /// Null when the device has no specific file, or when loading the common file failed,
        /// because the specific file is then never loaded.
        /// </summary>
        public XmlNode getSpecificDescription()
        {
            if (docSpec == null)
                return null;
            return docSpec.DocumentElement;
        }

        private string generateCommonPath()
        {
            var fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ext") + Path.DirectorySeparatorChar;
            // Revision 7 selects HartExtension7.xml. Any other value, such as 5 or 8, falls back
            // to HartExtension6.xml.
            switch (revision)
            {
                case 6: fullPath += "HartExtension6.xml"; break;
                case 7: fullPath += "HartExtension7.xml"; break;
                default: fullPath += "HartExtension6.xml"; break;
            }
            return fullPath;
        }
    }
}
