/*
 * Keeps a map source document as XML together with a count of its maps, and adds Map elements by
 * cloning the first one. Before AddMap runs, m_doc must hold an MMS root with a mapcount attribute
 * and one Map element that has a name attribute.
 */
using System;
using System.IO;
using System.Xml;

namespace IBM.Dortalix
{
    public class Mms
    {
        private short m_mapCount;        
        private System.IO.StreamWriter m_logStream;
        public XmlDocument m_doc;                

        /// <summary>
        /// Starts from the plainest map source: an MMS root with no map counted yet and one
        /// unnamed Map element for AddMap to fill.
        /// </summary>
        public Mms()
        {
            m_doc = new XmlDocument();
            m_doc.LoadXml("<MMS mapcount=\"0\"><Map name=\"\"/></MMS>");
        }

        public Int16 MapCount {
            get {
                return m_mapCount;
            }
        }

        /// <summary>
        /// First call: count 1, no clone; mapcount becomes 1 and Map[1] gets the name. Each later
        /// call deep-copies Map[1] and inserts it after the last Map, so call N names Map[N].
        /// The count is raised before the edit and stays raised if the edit fails.
        /// </summary>
        public void AddMap(string mapName)
        {
            m_mapCount++;            
            try
            {         
                // get a reference to top-level element "MMS"
                XmlElement RootElement = m_doc.DocumentElement;
                if (m_mapCount > 1)
                {
                    // clone it
                    System.Xml.XmlNode mapNode = RootElement.SelectSingleNode("/MMS/Map[1]").CloneNode(true);                    
                    // add map element after the last one
                    RootElement.SelectSingleNode("/MMS").InsertAfter(mapNode, RootElement.SelectSingleNode("/MMS/Map[last()]"));
                }                                                                 
                // replace the mapCount attribute in the MMS element
                RootElement.SelectSingleNode("/MMS/@mapcount").Value = m_mapCount.ToString();
                // replace the map name attribute in the new Map element
                RootElement.SelectSingleNode("/MMS/Map[" + m_mapCount.ToString() + "]/@name").Value = mapName;               
            }
            catch (XmlException xmlException)
            {
                // Only XmlException is logged here. A missing node makes SelectSingleNode return
                // null, and the NullReferenceException that follows propagates.
                m_logStream.WriteLine(xmlException.Message);
            }
        }

        public void AddInput(int cardNumber, string cardName, string inputTreeFile, string inputType, string inputFilePath)
        {
            AddCard("Input", cardNumber, cardName, inputTreeFile, inputType, inputFilePath);
        }

        public void AddOutput(int cardNumber, string cardName, string outputTreeFile, string outputType, string outputFilePath)
        {
            AddCard("Output", cardNumber, cardName, outputTreeFile, outputType, outputFilePath);
        }

        /// <summary>
        /// Adds the card as an element of the Map that AddMap added last.
        /// </summary>
        private void AddCard(string kind, int cardNumber, string cardName, string treeFile, string type, string filePath)
        {
            XmlElement card = m_doc.CreateElement(kind);
            card.SetAttribute("number", cardNumber.ToString());
            card.SetAttribute("name", cardName);
            card.SetAttribute("typetree", treeFile);
            card.SetAttribute("type", type);
            card.SetAttribute("file", filePath);
            m_doc.SelectSingleNode("/MMS/Map[" + m_mapCount.ToString() + "]").AppendChild(card);
        }

        /// <summary>
        /// Adds the rule's object set and object rule to the first Map named mapName.
        /// </summary>
        public void AddRule(string mapName, Rule rule)
        {
            foreach (XmlElement map in m_doc.DocumentElement.SelectNodes("Map"))
            {
                if (map.GetAttribute("name") == mapName)
                {
                    XmlElement ruleElement = m_doc.CreateElement("Rule");
                    ruleElement.SetAttribute("objectset", rule.ObjectSet.ToString());
                    ruleElement.SetAttribute("objectrule", rule.ObjectRule.ToString());
                    map.AppendChild(ruleElement);
                    return;
                }
            }
        }

        /// <summary>
        /// Saves the document as mapName.mmx in the map source's folder, imports it and saves the
        /// map source at mapPath, keeping a backup of an older one. A step that fails is written
        /// to the log stream.
        /// </summary>
        public unsafe void ImportFromXml(string mapName, string mapPath)
        {
            string mmxFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(mapPath)), mapName + ".mmx");
            m_doc.Save(mmxFile);
            void* hMSF = Module.ImportMap(Module.ToCharPtr(mmxFile));
            if (hMSF == null)
            {
                m_logStream.WriteLine("The map {0} can't be imported from {1}.", mapName, mmxFile);
                return;
            }
            if (Module.SaveMapFile(hMSF, Module.ToCharPtr(mapPath), 1) == 0)
            {
                m_logStream.WriteLine("The map source {0} can't be saved.", mapPath);
            }
            Module.CloseMapFile(hMSF);
        }

        public void ExportToXml()
        {
        }

        public void SetLogStream(System.IO.StreamWriter logStream) {
            m_logStream = logStream;
        }
    }                
}
