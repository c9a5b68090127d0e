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

        public Int16 get_MapCount() {
            return m_mapCount;
        }

        /// <summary>
        /// First call: count 1, no clone; mapcount becomes 1 and Map[1] gets the name. Second call:
        /// Map[1] is deep-copied and inserted after itself, mapcount becomes 2 and Map[2] is named.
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
                    // add map element
                    RootElement.SelectSingleNode("/MMS").InsertAfter(mapNode, RootElement.SelectSingleNode("/MMS/Map[1]"));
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
        
        }

        public void AddOutput(int cardNumber, string cardName, string outputTreeFile, string outputType, string outputFilePath)
        {
        
        }

        public void ExportToXml()
        {
        }

        public void SetLogStream(System.IO.StreamWriter logStream) {
            m_logStream = logStream;
        }
    }                
}
