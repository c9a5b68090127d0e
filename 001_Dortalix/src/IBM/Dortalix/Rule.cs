/*
 * Holds the two text parts of one map rule, an object set and an object rule. Each starts as an
 * empty StringBuilder and is filled in place through its property.
 */
using System.Text;
using System.IO;

namespace IBM.Dortalix
{
    public class Rule
    {
        private MapBuilder m_mapBuilder;
        private System.Text.StringBuilder m_objectSet;                      
        private System.Text.StringBuilder m_objectRule;                      
        private System.IO.StreamWriter m_logStream;

        /// <summary>
        /// Takes the builder's log stream once, at construction; a later change to the builder's
        /// stream is not seen by this rule.
        /// </summary>
        public Rule(MapBuilder mapBuilder)
        {
            m_objectSet = new System.Text.StringBuilder();
            m_objectRule = new System.Text.StringBuilder();
            m_mapBuilder = mapBuilder;
            m_logStream = mapBuilder.GetLogStream();
        }

        /// <summary>
        /// The object set names the item and the groups open around it, innermost first, joined
        /// by ':'. The object rule maps it from the input type of the same name, and stays empty
        /// where the input tree has none.
        /// </summary>
        public unsafe void FromItem(Item item)
        {
            sbyte* name = stackalloc sbyte[256];
            m_objectSet.Append(item.TypeName);
            foreach (Group group in m_mapBuilder.TypeStack)
            {
                m_objectSet.Append(':').Append(group.TypeName);
            }
            ushort inputType = Module.GetTypeHandle(m_mapBuilder.InputDB, Module.ToCharPtr(item.TypeName));
            if (inputType != 0)
            {
                m_objectRule.Append('=').Append(new string(Module.GetTypeName(m_mapBuilder.InputDB, inputType, name, 256)));
            }
        }

        public System.Text.StringBuilder ObjectSet
        {
            get
            {
                return m_objectSet;
            }
        }

        public System.Text.StringBuilder ObjectRule
        {
            get
            {
                return m_objectRule;
            }
        }
    }
}
