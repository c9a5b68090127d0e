/*
 * Typed list of global type names built on CollectionBase. Duplicates are allowed, and lookups
 * compare string values.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Dortalix.SchemaExport
{
	public class XmlGlobalTypes : CollectionBase
	{
		public int Add(string value) {
			return base.List.Add(value);
		}

		public int IndexOf(string value) {
			return base.List.IndexOf(value);
		}

		public void Insert(int index, string value) {
			base.List.Insert(index, value);
		}

		/// <summary>
		/// Removes the first equal entry; CollectionBase throws ArgumentException when the value is
		/// not in the list.
		/// </summary>
		public void Remove(string value) {
			base.List.Remove(value);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool Contains(string value) {
			return base.List.Contains(value);
		}
	}
}
