/*
 * Turns the type tree into an XML Schema by forwarding tree events to an XmlSchemaBuilder. It also
 * keeps the scanner's tree-file pointer and log-stream handle in step with its own settings.
 * StartGroup drives a depth-first walk: each group is opened, its children are handled, and the
 * group is closed. GetXmlSchema returns the result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Schema;

namespace Dortalix.SchemaExport
{
	public class TypeTreeParser : TypeTreeHandler
	{
		public StreamWriter m_LogStream;

		private unsafe TypeTreeScanner* m_Scanner;

		private XmlSchemaBuilder m_SchemaBuilder;

		public unsafe TypeTreeParser(TypeTreeScanner* scanner) {
			this.m_Scanner = scanner;
			this.m_SchemaBuilder = new XmlSchemaBuilder(this);
		}

		public unsafe TypeTreeScanner* Scanner {
			get {
				return this.m_Scanner;
			}
		}

		public override void EndGroup(Group group) {
			this.m_SchemaBuilder.EndGroup(group);
		}

		public override void EndItem(Item item) {
			this.m_SchemaBuilder.EndItem(item);
		}

		public override void StartTypeTree() {
			this.m_SchemaBuilder.StartTypeTree();
		}

		public override void EndTypeTree() {
			this.m_SchemaBuilder.EndTypeTree();
		}

		/// <summary>
		/// Each group's children are walked only on its first visit, so a shared group opened again
		/// is emitted without children and a cycle cannot recurse forever. The checks use exact
		/// type equality, so component subclasses are skipped.
		/// </summary>
		public override void StartGroup(Group group) {
			this.m_SchemaBuilder.StartGroup(group);
			if (!group.WasVisited) {
				group.WasVisited = true;
				int index = 0;
				if (0 < group.Components.Count) {
					do {
						if (group.Components[index].GetType().Equals(typeof(Group))) {
							this.StartGroup((Group)group.Components[index]);
						} else if (group.Components[index].GetType().Equals(typeof(Item))) {
							this.StartItem((Item)group.Components[index]);
						}
						index++;
					}
					while (index < group.Components.Count);
				}
			}
			// StartGroup closes the group itself, so a caller must not call EndGroup again for the
			// same group.
			this.m_SchemaBuilder.EndGroup(group);
		}

		/// <summary>
		/// Items have no children, so the item is opened and closed at once.
		/// </summary>
		public override void StartItem(Item item) {
			this.m_SchemaBuilder.StartItem(item);
			this.m_SchemaBuilder.EndItem(item);
		}

		/// <summary>
		/// Writes the same offset-4 field that Module.SetScannerTreeFile does, and does nothing
		/// when no scanner is attached.
		/// </summary>
		public unsafe void SetTypeTree(sbyte* treeFile) {
			if (this.m_Scanner != null) {
				*(int*)((byte*)this.m_Scanner + 4) = (int)treeFile;
			}
		}

		/// <summary>
		/// The stream is always kept in m_LogStream; the scanner's handle at offset 28 is
		/// retargeted only when a scanner exists.
		/// </summary>
		public unsafe void SetLogStream(StreamWriter logStream) {
			this.m_LogStream = logStream;
			if (this.m_Scanner != null) {
				GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)this.m_Scanner + 28));
				handle.Target = logStream;
			}
		}

		/// <summary>
		/// Returns null while no schema builder exists.
		/// </summary>
		public XmlSchema GetXmlSchema() {
			if (this.m_SchemaBuilder != null) {
				return this.m_SchemaBuilder.Schema;
			}
			return null;
		}
	}
}
