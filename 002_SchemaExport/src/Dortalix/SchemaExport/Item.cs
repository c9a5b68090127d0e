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
