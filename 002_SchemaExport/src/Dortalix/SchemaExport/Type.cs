/*
 * Base data shared by every tree node. It holds the database and type handle the node came from,
 * its name, the occurrence bounds from the factory, and flags the exporter sets while walking the
 * tree.
 */
using System;
using System.Runtime.InteropServices;

namespace Dortalix.SchemaExport
{
	public abstract class Type
	{
		protected unsafe void* m_DB;
		/// <summary>
		/// Type handle within the database; TypeFactory also uses it as the node's index in its
		/// cache.
		/// </summary>
		protected ushort m_HType;
		protected string m_TypeName;
		protected int m_Min;
		protected int m_Max;
		/// <summary>
		/// Set by TypeFactory when a second request arrives for a handle it has already built,
		/// marking a type that is shared between places in the tree.
		/// </summary>
		protected bool m_IsGlobal;
		protected bool m_IsPartitioned;
		protected bool m_HasFacets;
		/// <summary>
		/// Set by TypeTreeParser.StartGroup the first time a group is walked, so a shared or cyclic
		/// group's children are emitted only once.
		/// </summary>
		protected bool m_WasVisited;

		/// <summary>
		/// Fixes where the node came from and its bounds, and reads its name from the database.
		/// </summary>
		protected unsafe Type(void* db, ushort type, int min, int max) {
			sbyte* name = stackalloc sbyte[256];
			m_DB = db;
			m_HType = type;
			m_Min = min;
			m_Max = max;
			m_TypeName = new string(Module.GetTypeName(db, type, name, 256));
		}

		public ushort HType {
			get {
				return m_HType;
			}
		}

		public string TypeName {
			get {
				return m_TypeName;
			}
			set {
				m_TypeName = value;
			}
		}

		public int Min {
			get {
				return m_Min;
			}
			set {
				m_Min = value;
			}
		}

		public int Max {
			get {
				return m_Max;
			}
			set {
				m_Max = value;
			}
		}

		public bool IsGlobal {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return m_IsGlobal;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_IsGlobal = value;
			}
		}

		public bool IsPartitioned {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return m_IsPartitioned;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_IsPartitioned = value;
			}
		}

		public bool HasFacets {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return m_HasFacets;
			}
		}

		public bool WasVisited {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return m_WasVisited;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_WasVisited = value;
			}
		}
	}
}
