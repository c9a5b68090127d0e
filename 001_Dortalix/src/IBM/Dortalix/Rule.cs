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
