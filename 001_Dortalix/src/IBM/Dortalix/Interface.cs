/*
 * Defines the callbacks a type-tree scanner drives and the type objects it passes to them. A
 * handler owns a log stream and may hold a pointer to a native scanner, whose log handle it keeps
 * in step with that stream. Type carries the native database and type handles plus occurrence
 * bounds and flags. Item and Group add a subclass that picks an XML type or a group kind.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;



namespace IBM.Dortalix
{
    public abstract class TypeTreeHandler
    {
        public System.IO.StreamWriter m_logStream;
        protected unsafe TypeTreeScanner* m_Scanner;

        public abstract void StartTypeTree();
        public abstract void EndTypeTree();
        public abstract void StartGroup(Group group);
        public abstract void EndGroup(Group group);
        public abstract void StartItem(Item item);
        public abstract void EndItem(Item item);
        /// <summary>
        /// Stores the stream and, only when a scanner is attached, retargets the scanner's native
        /// log handle so both write to the same stream. With no scanner, only the field changes.
        /// </summary>
        public virtual unsafe void SetLogStream(System.IO.StreamWriter logStream) {            
            m_logStream = logStream;
            if (m_Scanner != null) {
                Module.SetScannerLogStream(m_Scanner, logStream);
            }
        }
        public System.IO.StreamWriter GetLogStream() {
            return m_logStream;
        }

        /// <summary>
        /// There is no public setter, so the pointer is assigned from within the class hierarchy.
        /// </summary>
        public unsafe TypeTreeScanner* Scanner {
            get {
                return m_Scanner;
            }
        }
    }


    /// <summary>
    /// DB and HType have no public setters and are fixed by derived code, while the name, bounds
    /// and flags can be set by any caller.
    /// </summary>
    public abstract class Type  
	{      
        unsafe protected void* m_DB;
        protected ushort m_HType;
        protected string m_TypeName;
        protected int m_Min;
        protected int m_Max;
        protected bool m_IsGlobal;
        protected bool m_IsPartitioned;

        /// <summary>
        /// Fixes where the type came from and its bounds, and reads its name from the database.
        /// </summary>
        unsafe protected Type(void* db, ushort type, int min, int max)
        {
            sbyte* name = stackalloc sbyte[256];
            m_DB = db;
            m_HType = type;
            m_Min = min;
            m_Max = max;
            m_TypeName = new string(Module.GetTypeName(db, type, name, 256));
        }

        unsafe public void* DB
        {
            get
            {
                return m_DB;
            }
        }

        public ushort HType
        {
            get
            {
                return m_HType;
            }
        }

        public string TypeName
        {
            get
            {
                return m_TypeName;
            }
            set
            {
                m_TypeName = value;
            }
        }

        public int Min
        {
            get
            {
                return m_Min;
            }
            set
            {
                m_Min = value;
            }
        }

        public int Max
        {
            get
            {
                return m_Max;
            }
            set
            {
                m_Max = value;
            }
        }

        public bool IsGlobal
        {
            // U1 marshals the bool as one byte for native callers instead of the default four-byte
            // BOOL.
            [return: MarshalAs(UnmanagedType.U1)] 
            get
            {
                return m_IsGlobal;
            }
            [param: MarshalAs(UnmanagedType.U1)] 
            set
            {
                m_IsGlobal = value;
            }
        }

        public bool IsPartitioned
        {
            [return: MarshalAs(UnmanagedType.U1)] 
            get
            {
                return m_IsPartitioned;
            }
            [param: MarshalAs(UnmanagedType.U1)] 
            set
            {
                m_IsPartitioned = value;
            }
        }
        
	}

    
    public class Item : Type
    {
        public enum ItemSubClasses {
            SubClass_Syntax = 3,
            SubClass_DateTime = 2,
            SubClass_Text = 1,
            SubClass_Number = 0
        }
        
        ItemSubClasses m_ItemSubClass;

        /// <summary>
        /// The subclass is read from the type information at offset 4.
        /// </summary>
        public unsafe Item(void* db, ushort type, int min, int max) : base(db, type, min, max)
        {
            IBM.Dortalix.TypesDB.tagTypeInfo typeInfo;
            Module.GetTypeInfo(db, type, &typeInfo);
            m_ItemSubClass = (ItemSubClasses)(*(int*)((byte*)&typeInfo + 4));
        }

        /// <summary>
        /// Maps the subclass to an XML Schema built-in type name: Number gives integer, Text and
        /// Syntax both give string, and DateTime gives dateTime. A value outside the enum returns
        /// null, so callers must handle null.
        /// </summary>
        public string GetItemType() {
            string s = null;
            switch(m_ItemSubClass) {
                case Item.ItemSubClasses.SubClass_Number:
                    {
                       s = "integer"; 
                       break;
                    }
                case Item.ItemSubClasses.SubClass_Text:
                    {
                        s = "string";
                        break;
                    }
                case Item.ItemSubClasses.SubClass_DateTime:
                    {
                        s = "dateTime";
                        break;
                    }
                case Item.ItemSubClasses.SubClass_Syntax:
                    {
                        s = "string";
                        break;
                    }
            }
            return s;
        }

        public ItemSubClasses ItemSubClass
        {
            get
            {
                return m_ItemSubClass;
            }
        }
    }

    public class Group : Type
    {
        public enum GroupSubClasses
        {
            SubClass_Unordered = 2,
            SubClass_Choice = 1,
            SubClass_Sequence = 0
        }

        GroupSubClasses m_GroupSubClass;

        /// <summary>
        /// The subclass is read from the type information at offset 4.
        /// </summary>
        public unsafe Group(void* db, ushort type, int min, int max) : base(db, type, min, max)
        {
            IBM.Dortalix.TypesDB.tagTypeInfo typeInfo;
            Module.GetTypeInfo(db, type, &typeInfo);
            m_GroupSubClass = (GroupSubClasses)(*(int*)((byte*)&typeInfo + 4));
        }

        public GroupSubClasses GroupSubClass
        {
            get
            {
                return m_GroupSubClass;
            }
        }
    }
}
