/*
 * Leaf node of the type tree. It holds the item's subclass, pointers to native text, number and
 * date-time attribute records, and a native array of member records that restrict its values.
 * Every member is exposed read-only.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dortalix.SchemaExport
{
	public class Item : Type
	{
		public enum ItemSubClasses
		{
			SubClass_Syntax = 3,
			SubClass_DateTime = 2,
			SubClass_Text = 1,
			SubClass_Number = 0
		}

		private Item.ItemSubClasses m_ItemSubClass;

		/// <summary>
		/// The three attribute pointers refer to native records, not managed copies, so their
		/// memory belongs to the native side.
		/// </summary>
		private unsafe tagTextAttrib* m_TextStruct;

		private unsafe tagNumberAttrib* m_NumberStruct;

		private unsafe tagDateTimeAttrib* m_DateTimeStruct;

		private int m_RestrictionType;

		private int m_RestrictionCount;

		private bool m_IgnoreCase;

		private bool m_RuleExclude;

		private unsafe tagMember** m_RestrictionList;

		/// <summary>
		/// The subclass is read from the type information at offset 4, and each value restriction
		/// is copied into a member record of its own.
		/// </summary>
		public unsafe Item(void* db, ushort type, int min, int max) : base(db, type, min, max) {
			tagTypeInfo typeInfo;
			Module.GetTypeInfo(db, type, &typeInfo);
			this.m_ItemSubClass = (Item.ItemSubClasses)(*(int*)((byte*)&typeInfo + 4));
			this.m_RestrictionCount = Module.GetMemberCount(db, type);
			this.m_RestrictionList = (tagMember**)Module.calloc((uint)this.m_RestrictionCount, (uint)sizeof(tagMember*));
			for (int i = 0; i < this.m_RestrictionCount; i++) {
				this.m_RestrictionList[i] = (tagMember*)Module.calloc(1u, (uint)sizeof(tagMember));
				Module.GetMember(db, type, (ushort)i, this.m_RestrictionList[i]);
			}
			this.m_HasFacets = this.m_RestrictionCount != 0;
		}

		/// <summary>
		/// Maps the subclass to an XML Schema built-in type name: Number gives integer, Text and
		/// Syntax both give string, and DateTime gives dateTime.
		/// </summary>
		public string GetItemType() {
			switch (this.m_ItemSubClass) {
			case Item.ItemSubClasses.SubClass_Number:
				return "integer";
			case Item.ItemSubClasses.SubClass_DateTime:
				return "dateTime";
			case Item.ItemSubClasses.SubClass_Text:
			case Item.ItemSubClasses.SubClass_Syntax:
				return "string";
			}
			return null;
		}

		public Item.ItemSubClasses ItemSubClass {
			get {
				return this.m_ItemSubClass;
			}
		}

		public unsafe tagTextAttrib* TextStruct {
			get {
				return this.m_TextStruct;
			}
		}

		public unsafe tagNumberAttrib* NumberStruct {
			get {
				return this.m_NumberStruct;
			}
		}

		public unsafe tagDateTimeAttrib* DateTimeStruct {
			get {
				return this.m_DateTimeStruct;
			}
		}

		public int RestrictionType {
			get {
				return this.m_RestrictionType;
			}
		}

		public bool IgnoreCase {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return this.m_IgnoreCase;
			}
		}

		public bool RuleExclude {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return this.m_RuleExclude;
			}
		}

		public int RestrictionCount {
			get {
				return this.m_RestrictionCount;
			}
		}

		[IndexerName("Restriction")]
		public unsafe tagMember* this[int index] {
			get {
				return this.m_RestrictionList[index];
			}
		}
	}
}
