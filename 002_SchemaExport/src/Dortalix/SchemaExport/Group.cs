/*
 * Composite node of the type tree: a sequence, choice or unordered set whose ordered Components
 * list holds child Items and Groups.
 */
using System;
using System.Collections;

namespace Dortalix.SchemaExport
{
	public class Group : Type
	{
		public enum GroupSubClasses
		{
			SubClass_Unordered = 2,
			SubClass_Choice = 1,
			SubClass_Sequence = 0
		}

		private Group.GroupSubClasses m_GroupSubClass;

		private ArrayList m_Components;

		/// <summary>
		/// The subclass is read from the type information at offset 4.
		/// </summary>
		public unsafe Group(void* db, ushort type, int min, int max) : base(db, type, min, max) {
			tagTypeInfo typeInfo;
			Module.GetTypeInfo(db, type, &typeInfo);
			this.m_GroupSubClass = (Group.GroupSubClasses)(*(int*)((byte*)&typeInfo + 4));
		}

		public Group.GroupSubClasses GroupSubClass {
			get {
				return this.m_GroupSubClass;
			}
		}

		/// <summary>
		/// Created on first read, so the list is never null. Children may be shared with other
		/// groups because the factory reuses instances.
		/// </summary>
		public ArrayList Components {
			get {
				if (this.m_Components == null) {
					this.m_Components = new ArrayList();
				}
				return this.m_Components;
			}
		}
	}
}
