/*
 * Builds each tree node at most once per type handle and caches it, so repeated references to a
 * type become one shared, global object.
 */
using System;

namespace Dortalix.SchemaExport
{
	public class TypeFactory
	{
		private int m_Capacity;
		private Type[] m_TypeList;

		public TypeFactory(int capacity) {
			this.m_Capacity = capacity;
			this.m_TypeList = new Type[this.m_Capacity];
		}

		/// <summary>
		/// A second request for handle 7 returns the cached object with IsGlobal set and ignores
		/// that call's min, max and typeClass. Type class 1 builds an Item, 2 a Group, and anything
		/// else returns null without caching.
		/// </summary>
		public unsafe Type Create(void* db, ushort type, int min, int max, ushort typeClass) {
			if (type >= this.m_Capacity) {
				return null;
			}
			Type node = this.m_TypeList[type];
			if (node != null) {
				node.IsGlobal = true;
				return node;
			}
			switch (typeClass) {
			case 1:
				node = new Item(db, type, min, max);
				break;
			case 2:
				node = new Group(db, type, min, max);
				break;
			default:
				return null;
			}
			this.m_TypeList[type] = node;
			return node;
		}
	}
}
