/*
 * Works as a type-tree handler that turns scanned items into rules held by an Mms document, and
 * stores the input and output tree files, data files and root path for the map. Each StartItem
 * builds a Rule and files it under the map name on top of the name stack. EndTypeTree passes the
 * map name and path to the Mms. Most setters only store a value; the output tree file and the log
 * stream also write into the native scanner.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;

namespace IBM.Dortalix
{
    public class MapBuilder : TypeTreeHandler
    {
        Mms m_mms;

        string m_mapName;
        string m_mapPath;
        
        unsafe void* m_inputDB;                 
        string m_inputTreeFile;
        string m_inputFile;        
        string m_inputRootPath;
        ushort m_inputRootType;        
        
        unsafe void* m_outputDB;   
        string m_outputTreeFile;
        string m_outputFile;
        ushort m_outputRootType;
        
        Stack m_typeStack;
        Stack m_mapStack;
        Stack m_mapNameStack;
        Stack m_choiceStack;

        public unsafe void* InputDB {
            get {
                return m_inputDB;
            }
        }
        public unsafe void* OutputDB {
            get {
                return m_outputDB;
            }
        }
        public Stack TypeStack {
            get {
                return m_typeStack;
            }
        }
        public Stack MapNameStack {
            get {
                return m_mapNameStack;
            }
        }

        /// <summary>
        /// Allocates the native scanner, whose handler slot at offset 12 holds this builder and
        /// whose log slot at offset 32 is made ready for SetLogStream.
        /// </summary>
        public unsafe MapBuilder(string mapName, string mapPath)
        {
            m_mapName = mapName;
            m_mapPath = mapPath;
            m_mms = new Mms();
            m_typeStack = new Stack();
            m_mapStack = new Stack();
            m_mapNameStack = new Stack();
            m_choiceStack = new Stack();
            m_Scanner = (TypeTreeScanner*)Module.@new((uint)sizeof(TypeTreeScanner));
            Module.AssignHandlerRoot(Module.InitHandlerRoot((System.IntPtr*)(((int)m_Scanner) + 12)), this);
            Module.InitLogStreamRoot((System.IntPtr*)(((int)m_Scanner) + 32));
        }

        /// <summary>
        /// Opens the input tree and adds the map with its input card and its output card, whose
        /// tree is the one that the scanner has open. Each card is named after its type.
        /// </summary>
        public override unsafe void StartTypeTree()
        {
            m_inputDB = Module.OpenTypeDB(Module.ToCharPtr(m_inputTreeFile), 0);
            m_outputDB = Module.GetScannerDB(m_Scanner);
            string outputType = new string(Module.GetScannerTypePath(m_Scanner));
            m_mms.AddMap(m_mapName);
            m_mms.AddInput(1, m_inputRootPath, m_inputTreeFile, m_inputRootPath, m_inputFile);
            m_mms.AddOutput(1, outputType, m_outputTreeFile, outputType, m_outputFile);
            m_mapNameStack.Push(m_mapName);
        }

        public override void EndTypeTree()
        {
            m_mms.ImportFromXml(m_mapName, m_mapPath);
        }

        public override void StartItem(Item item)
        {
            Rule rule = new Rule(this);
            rule.FromItem(item);
            // Peek needs a map name on the stack; an empty stack throws InvalidOperationException.
            m_mms.AddRule((string)m_mapNameStack.Peek(), rule);
        }
        public override void EndItem(Item item)
        {
        }

        public override void StartGroup(Group group)
        {
            m_typeStack.Push(group);
        }

        public override void EndGroup(Group group)
        {
            m_typeStack.Pop();
        }

        public void SetInputTreeFile(string inputTreeFile) {
            m_inputTreeFile = inputTreeFile;
        }
        public void SetInputFile(string inputFile) {
            m_inputFile = inputFile;
        }
        public void SetInputRootPath(string inputRootPath) {
            m_inputRootPath = inputRootPath;
        }
        public unsafe void SetOutputTreeFile(string outputTreeFile) {
            m_outputTreeFile = outputTreeFile;
            if(m_Scanner != null) {
                // The converted buffer pointer goes into the scanner's field at offset 4, the same
                // slot that Module.SetScannerTreeFile writes.
                *(int*)(((int)m_Scanner) + 4) = (int)Module.ToCharPtr(outputTreeFile);
            }
        }

        public void SetOutputFile(string outputFile) {
            m_outputFile = outputFile;
        }
  
        /// <summary>
        /// Retargets the scanner's handle at offset 32 and passes the stream to the Mms, so
        /// scanner, builder and map document log to one stream. m_Scanner and m_mms must be set
        /// first.
        /// </summary>
        public override unsafe void SetLogStream(System.IO.StreamWriter logStream) {
            m_logStream = logStream;
            GCHandle handle = (GCHandle)new IntPtr(*(int*)(((int)m_Scanner) + 32));
            handle.Target = logStream;
            m_mms.SetLogStream(logStream);
        }

        /// <summary>
        /// Returns the number after the last '_' in a C string, so a name ending in _12 gives 12. A
        /// null name, a missing '_' or non-digits after it give 0. atoi's result is cut to 16 bits,
        /// so 70000 becomes 4464.
        /// </summary>
        private unsafe ushort GetHTypeFromName(sbyte* typeName) {
            sbyte* separator;
            ushort typeInstanceID = 0;

            if(null != typeName) {
                separator = Module.strrchr(typeName, '_');
                if (null != separator) {
                    typeInstanceID = (ushort)Module.atoi(separator + 1);
                }
            }

            return typeInstanceID;
        }
   }
}
