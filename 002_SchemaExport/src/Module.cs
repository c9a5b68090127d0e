/*
 * Connects the managed Item and Group objects to a native scanner record that is reached only
 * through byte offsets. The database handle sits at offset 0, the tree-file pointer at 4 and the
 * root-name pointer at 8. GCHandle values sit at 12 for the root type, 16 for the group stack, 24
 * for the type factory and 28 for the log stream. Each *Root struct holds one 4-byte GCHandle with
 * a fixed lifecycle: Init allocates it with a null target, Set and Get retarget or read it, and
 * Free releases it. AddScannerItem and PeekScannerGroup grow the tree through these handles, and
 * PrintTypeTree writes it out as indented text.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module {
	[DllImport("CLUtility.dll", EntryPoint="GetStringFromID")]
	public static unsafe extern void GetStringFromID(sbyte* StringID, ushort* StringValue);
	[DllImport("typesd32.dll", EntryPoint="GetMember")]
	public static unsafe extern int GetMember(void* hDB, ushort hType, ushort wIndex, tagMember* lpmb);
	[DllImport("typesd32.dll", EntryPoint="GetDateTimeAttributes")]
	public static unsafe extern int GetDateTimeAttributes(void* hDB, ushort hType, tagDateTimeAttrib* lpDateTime);
	[DllImport("typesd32.dll", EntryPoint="GetNumberAttributes")]
	public static unsafe extern int GetNumberAttributes(void* hDB, ushort hType, tagNumberAttrib* lpNumber);
	[DllImport("typesd32.dll", EntryPoint="GetTextAttributes")]
	public static unsafe extern int GetTextAttributes(void* hDB, ushort hType, tagTextAttrib* lpText);
	[DllImport("typesd32.dll", EntryPoint="GetMemberCount")]
	public static unsafe extern ushort GetMemberCount(void* hDB, ushort hType);
	[DllImport("typesd32.dll", EntryPoint="GetTypeInfo")]
	public static unsafe extern int GetTypeInfo(void* hDB, ushort hType, tagTypeInfo* typeInfo);
	[DllImport("typesd32.dll", EntryPoint="GetTypeName")]
	public static unsafe extern sbyte* GetTypeName(void* hDB, ushort hType, sbyte* lpszTypeName, ushort wLen);
	[DllImport("typesd32.dll", EntryPoint="GetComponent")]
	public static unsafe extern int GetComponent(void* hDB, ushort hType, ushort wIndex, tagComponent* lpComponent);
	[DllImport("typesd32.dll", EntryPoint="GetComponentCount")]
	public static unsafe extern ushort GetComponentCount(void* hDB, ushort hType);
	[DllImport("typesd32.dll", EntryPoint="GetSubTypeCount")]
	public static unsafe extern short GetSubTypeCount(void* hDB, ushort hType);
	[DllImport("typesd32.dll", EntryPoint="GetMaxHType")]
	public static unsafe extern ushort GetMaxHType(void* hDB);
	[DllImport("typesd32.dll", EntryPoint="GetTypeHandle")]
	public static unsafe extern ushort GetTypeHandle(void* hDB, sbyte* lpszPathName);
	[DllImport("typesd32.dll", EntryPoint="OpenTypeDB")]
	public static unsafe extern void* OpenTypeDB(sbyte* lpszDBPath, byte byOpenFlags);
	[DllImport("typesd32.dll", EntryPoint="CloseTypeDB")]
	public static unsafe extern int CloseTypeDB(void* hDB);
	[DllImport("typesd32.dll", EntryPoint="GetNextSiblingType")]
	public static unsafe extern ushort GetNextSiblingType(void* hDB, ushort hType);
	[DllImport("typesd32.dll", EntryPoint="GetFirstSubType")]
	public static unsafe extern ushort GetFirstSubType(void* hDB, ushort hType);

	/// <summary>
	/// Memory from ToCharPtr comes from the calloc import, while DeleteScanner releases the scanner
	/// through the C++ delete import, so each block has to go back through the allocator family
	/// that produced it.
	/// </summary>
	[DllImport("msvcr80d.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi, ExactSpelling=true, EntryPoint="calloc"), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* calloc(uint count, uint size);
	[DllImport("msvcr80d.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi, ExactSpelling=true, EntryPoint="??2@YAPAXI@Z"), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* @new(uint size);
	[DllImport("msvcr80d.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi, ExactSpelling=true, EntryPoint="??3@YAXPAX@Z"), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void delete(void* pointer);

	/// <summary>
	/// Builds a zero-terminated single-byte copy of a managed string in memory the caller then
	/// owns.
	/// </summary>
	public static unsafe sbyte* ToCharPtr(string input) {
		sbyte* ptr;
		sbyte* ptr2 = null;
		// A null or empty string yields a null pointer, not a pointer to an empty string.
		if (input != null && input.Length != 0) {
			// calloc zero-fills Length + 1 bytes, so the last byte is already the terminator; "ab"
			// becomes the three bytes 'a', 'b', 0.
			ptr2 = (sbyte*)calloc((uint)(input.Length + 1), 1u);
			IEnumerator enumerator = input.GetEnumerator();
			if (enumerator.MoveNext()) {
				ptr = ptr2;
				// Each char is narrowed to its low 8 bits, so characters above 255 do not survive
				// the copy.
				do {
					*(ptr++) = (sbyte)((char)enumerator.Current);
				}
				while (enumerator.MoveNext());
			}
		}
		return ptr2;
	}

	/// <summary>
	/// Only the pointer is stored, so the buffer must stay allocated for as long as the scanner may
	/// read the tree-file field.
	/// </summary>
	public static unsafe void SetScannerTreeFile(Dortalix.SchemaExport.TypeTreeScanner* r, sbyte* value) {
		*(int*)((byte*)r + 4) = (int)value;
	}

	public static unsafe void SetScannerRootName(Dortalix.SchemaExport.TypeTreeScanner* r, sbyte* value) {
		*(int*)((byte*)r + 8) = (int)value;
	}

	/// <summary>
	/// Gives t a second GCHandle to the scanner's root type instead of sharing the slot at offset
	/// 12, so t must later be released with FreeTypeRoot on its own.
	/// </summary>
	public static unsafe TypeRoot* GetScannerRoot(Dortalix.SchemaExport.TypeTreeScanner* r, TypeRoot* t) {
		CopyTypeRoot(t, (TypeRoot*)((byte*)r + 12));
		return t;
	}

	public static unsafe void SetScannerLogStream(Dortalix.SchemaExport.TypeTreeScanner* r, StreamWriter value) {
		// Retargets the handle already stored at offset 28 without allocating one, so that slot
		// must hold a live handle before this is called.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)((byte*)r + 28));
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = value;
	}

	/// <summary>
	/// Bit 0 of t decides whether the scanner's memory is released after DestroyScanner runs; the
	/// pointer is returned either way and is no longer usable once bit 0 was set.
	/// </summary>
	public static unsafe void* DeleteScanner(Dortalix.SchemaExport.TypeTreeScanner* r, uint t) {
		DestroyScanner(r);
		if ((t & 1u) != 0) {
			delete(r);
		}
		return r;
	}

	/// <summary>
	/// Frees the handle slots and closes the database that the scan opened.
	/// </summary>
	public static unsafe void DestroyScanner(Dortalix.SchemaExport.TypeTreeScanner* r) {
		FreeTypeRoot((TypeRoot*)((byte*)r + 12));
		FreeStackRoot((StackRoot*)((byte*)r + 16));
		FreeParserRoot((ParserRoot*)((byte*)r + 20));
		FreeFactoryRoot((FactoryRoot*)((byte*)r + 24));
		FreeWriterRoot((WriterRoot*)((byte*)r + 28));
		if (*(int*)r != 0) {
			CloseTypeDB((void*)*(int*)r);
		}
	}

	/// <summary>
	/// Opens the tree file named at offset 4 into offset 0, then walks the type named at offset 8
	/// into the root slot, with a factory sized for every handle and an empty group stack. When
	/// the file can't be read or the type isn't in it, the log stream at offset 28 says so and
	/// false is returned.
	/// </summary>
	public static unsafe bool ScanTypeTree(Dortalix.SchemaExport.TypeTreeScanner* r) {
		StreamWriter log = GetWriterRoot((WriterRoot*)((byte*)r + 28));
		sbyte* treeFile = (sbyte*)*(int*)((byte*)r + 4);
		sbyte* rootName = (sbyte*)*(int*)((byte*)r + 8);
		void* db = OpenTypeDB(treeFile, 0);
		*(int*)r = (int)db;
		if (db == null) {
			log.WriteLine("The type tree file {0} can't be read.", new string(treeFile));
			return false;
		}
		ushort root = GetTypeHandle(db, rootName);
		if (root == 0) {
			log.WriteLine("The type {0} is not in the type tree file {1}.", new string(rootName), new string(treeFile));
			return false;
		}
		SetFactoryRoot((FactoryRoot*)((byte*)r + 24), new Dortalix.SchemaExport.TypeFactory(GetMaxHType(db) + 1));
		SetStackRoot((StackRoot*)((byte*)r + 16), new Stack());
		ScanType(r, root, 1, 1);
		return true;
	}

	/// <summary>
	/// Adds one type to the tree. A group is pushed on the stack while its components are walked;
	/// a group that the factory hands out again comes back global and is added without its
	/// components, which its first place already holds.
	/// </summary>
	public static unsafe void ScanType(Dortalix.SchemaExport.TypeTreeScanner* r, ushort type, int min, int max) {
		void* db = (void*)*(int*)r;
		tagTypeInfo typeInfo;
		tagComponent component;
		GetTypeInfo(db, type, &typeInfo);
		if (*(int*)&typeInfo == 1) {
			AddScannerItem(r, type, min, max);
			return;
		}
		Dortalix.SchemaExport.Group group = (Dortalix.SchemaExport.Group)GetFactoryRoot((FactoryRoot*)((byte*)r + 24)).Create(db, type, min, max, 2);
		if (GetTypeRoot((TypeRoot*)((byte*)r + 12)) == null) {
			SetTypeRoot((TypeRoot*)((byte*)r + 12), group);
		}
		Dortalix.SchemaExport.Group parent = PeekScannerGroup(r);
		if (parent != null) {
			parent.Components.Add(group);
		}
		if (group.IsGlobal) {
			return;
		}
		Stack stack = GetStackRoot((StackRoot*)((byte*)r + 16));
		stack.Push(group);
		ushort count = GetComponentCount(db, type);
		for (ushort i = 0; i < count; i++) {
			GetComponent(db, type, i, &component);
			ScanType(r, (ushort)*(int*)&component, *(int*)((byte*)&component + 4), *(int*)((byte*)&component + 8));
		}
		stack.Pop();
	}

	/// <summary>
	/// dtxxsdexport treeFile typePath schemaFile logFile: scans the type, prints its tree and
	/// writes its XML Schema. Problems go to the log file, and then no schema is written.
	/// </summary>
	public static unsafe int Main(string[] args) {
		if (args.Length != 4) {
			Console.WriteLine("usage: dtxxsdexport <treeFile> <typePath> <schemaFile> <logFile>");
			return 1;
		}
		StreamWriter log = new StreamWriter(args[3]);
		Dortalix.SchemaExport.TypeTreeScanner* r = (Dortalix.SchemaExport.TypeTreeScanner*)@new(32u);
		InitTypeRoot((TypeRoot*)((byte*)r + 12));
		InitStackRoot((StackRoot*)((byte*)r + 16));
		InitParserRoot((ParserRoot*)((byte*)r + 20));
		InitFactoryRoot((FactoryRoot*)((byte*)r + 24));
		SetWriterRoot(InitWriterRoot((WriterRoot*)((byte*)r + 28)), log);
		SetScannerTreeFile(r, ToCharPtr(args[0]));
		SetScannerRootName(r, ToCharPtr(args[1]));
		int result = 1;
		if (ScanTypeTree(r)) {
			Dortalix.SchemaExport.Type root = GetTypeRoot((TypeRoot*)((byte*)r + 12));
			PrintTypeTree(r, root, 0);
			Dortalix.SchemaExport.TypeTreeParser parser = new Dortalix.SchemaExport.TypeTreeParser(r);
			SetParserRoot((ParserRoot*)((byte*)r + 20), parser);
			parser.StartTypeTree();
			if (root is Dortalix.SchemaExport.Group) {
				parser.StartGroup((Dortalix.SchemaExport.Group)root);
			} else {
				parser.StartItem((Dortalix.SchemaExport.Item)root);
			}
			parser.EndTypeTree();
			using (StreamWriter schema = new StreamWriter(args[2])) {
				parser.GetXmlSchema().Write(schema);
			}
			result = 0;
		}
		DeleteScanner(r, 1u);
		log.Close();
		return result;
	}

	/// <summary>
	/// The copy is a new, independent handle to the same parser, so freeing r leaves t valid and
	/// each one has to be freed separately.
	/// </summary>
	public static unsafe ParserRoot* CopyParserRoot(ParserRoot* t, ParserRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = GCHandle.Alloc(gCHandle.Target);
		*(int*)t = (int)(IntPtr)gCHandle2;
		return t;
	}

	public static unsafe TypeRoot* CopyTypeRoot(TypeRoot* t, TypeRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = GCHandle.Alloc(gCHandle.Target);
		*(int*)t = (int)(IntPtr)gCHandle2;
		return t;
	}

	/// <summary>
	/// Zeroing the slot after Free marks it as released; it must go through InitTypeRoot again
	/// before any other call uses it.
	/// </summary>
	public static unsafe void FreeTypeRoot(TypeRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Free();
		*(int*)r = 0;
	}

	public static unsafe Dortalix.SchemaExport.Type GetTypeRoot(TypeRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Dortalix.SchemaExport.Type)gCHandle2.Target;
	}

	public static unsafe WriterRoot* SetWriterRoot(WriterRoot* r, StreamWriter t) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = t;
		return r;
	}

	/// <summary>
	/// Walks the sibling chain from the first subtype; for index 2 it returns the sibling of the
	/// sibling of the first subtype.
	/// </summary>
	public static unsafe ushort GetSubType(void* hDB, ushort type, ushort index) {
		ushort num = GetFirstSubType(hDB, type);
		if (index == 0) {
			return num;
		}
		do {
			num = GetNextSiblingType(hDB, num);
			// A zero handle means the chain ended before the index was reached, and that zero is
			// returned.
			if (num == 0) {
				break;
			}
			index -= 1;
		}
		while (index != 0);
		return num;
	}

	/// <summary>
	/// Returns the group at the top of the stack held at offset 16, or null when no stack has been
	/// set or the stack is empty.
	/// </summary>
	public static unsafe Dortalix.SchemaExport.Group PeekScannerGroup(Dortalix.SchemaExport.TypeTreeScanner* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)((byte*)r + 16));
		GCHandle gCHandle2 = gCHandle;
		if (gCHandle2.Target != null) {
			GCHandle gCHandle3 = (GCHandle)new IntPtr(*(int*)((byte*)r + 16));
			GCHandle gCHandle4 = gCHandle3;
			if (((Stack)gCHandle4.Target).Count != 0) {
				GCHandle gCHandle5 = (GCHandle)new IntPtr(*(int*)((byte*)r + 16));
				GCHandle gCHandle6 = gCHandle5;
				return (Dortalix.SchemaExport.Group)((Stack)gCHandle6.Target).Peek();
			}
		}
		return null;
	}

	/// <summary>
	/// Gets the Item for a type handle from the factory at offset 24 and makes it the tree root
	/// when no root exists yet. It then appends the item to the group currently on top of the
	/// stack.
	/// </summary>
	public static unsafe void AddScannerItem(Dortalix.SchemaExport.TypeTreeScanner* r, ushort type, int min, int max) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)((byte*)r + 24));
		GCHandle gCHandle2 = gCHandle;
		// Type class 1 asks the factory for an Item. A handle the factory has already built
		// returns the same object, now marked global.
		Dortalix.SchemaExport.Item item = (Dortalix.SchemaExport.Item)((Dortalix.SchemaExport.TypeFactory)gCHandle2.Target).Create((void*)*(int*)r, type, min, max, 1);
		GCHandle gCHandle3 = (GCHandle)new IntPtr(*(int*)((byte*)r + 12));
		GCHandle gCHandle4 = gCHandle3;
		// Only the first item added while the root slot is empty becomes the root; later items
		// leave it unchanged.
		if (gCHandle4.Target == null) {
			GCHandle gCHandle5 = (GCHandle)new IntPtr(*(int*)((byte*)r + 12));
			GCHandle gCHandle6 = gCHandle5;
			gCHandle6.Target = item;
		}
		// With an empty stack the item is not attached to any group.
		Dortalix.SchemaExport.Group group = PeekScannerGroup(r);
		if (group != null) {
			group.Components.Add(item);
		}
	}

	/// <summary>
	/// Writes the tree depth-first to the console, two spaces per level. The checks use exact type
	/// equality, so subclasses of Group or Item are skipped.
	/// </summary>
	public static unsafe void PrintTypeTree(Dortalix.SchemaExport.TypeTreeScanner* r, Dortalix.SchemaExport.Type type, int level) {
		if (type.GetType().Equals(typeof(Dortalix.SchemaExport.Group))) {
			Dortalix.SchemaExport.Group group = (Dortalix.SchemaExport.Group)type;
			// The level goes up before indenting, so a call with level 0 prints the root with two
			// spaces and its direct children with four.
			level++;
			if (0 < level) {
				uint num3 = (uint)level;
				do {
					Console.Write("  ");
					num3--;
				}
				while (num3 > 0);
			}
			Console.WriteLine(group.TypeName);
			int num4 = 0;
			if (0 < group.Components.Count) {
				do {
					PrintTypeTree(r, (Dortalix.SchemaExport.Type)group.Components[num4], level);
					num4++;
				}
				while (num4 < group.Components.Count);
			}
		} else if (type.GetType().Equals(typeof(Dortalix.SchemaExport.Item))) {
			level++;
			if (0 < level) {
				uint num5 = (uint)level;
				do {
					Console.Write("  ");
					num5--;
				}
				while (num5 > 0);
			}
			Console.WriteLine(type.TypeName);
		}
	}

	/// <summary>
	/// Allocates a handle whose target is null, so GetParserRoot returns null until SetParserRoot
	/// is called.
	/// </summary>
	public static unsafe ParserRoot* InitParserRoot(ParserRoot* r) {
		GCHandle gCHandle = GCHandle.Alloc(null);
		*(int*)r = (int)(IntPtr)gCHandle;
		return r;
	}

	public static unsafe void FreeParserRoot(ParserRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Free();
		*(int*)r = 0;
	}

	public static unsafe ParserRoot* SetParserRoot(ParserRoot* r, Dortalix.SchemaExport.TypeTreeParser t) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = t;
		return r;
	}

	public static unsafe Dortalix.SchemaExport.TypeTreeParser GetParserRoot(ParserRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Dortalix.SchemaExport.TypeTreeParser)gCHandle2.Target;
	}

	/// <summary>
	/// Reads the same handle as GetParserRoot and behaves identically.
	/// </summary>
	public static unsafe Dortalix.SchemaExport.TypeTreeParser AccessParserRoot(ParserRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Dortalix.SchemaExport.TypeTreeParser)gCHandle2.Target;
	}

	public static unsafe TypeRoot* InitTypeRoot(TypeRoot* r) {
		GCHandle gCHandle = GCHandle.Alloc(null);
		*(int*)r = (int)(IntPtr)gCHandle;
		return r;
	}

	public static unsafe TypeRoot* SetTypeRoot(TypeRoot* r, Dortalix.SchemaExport.Type t) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = t;
		return r;
	}

	/// <summary>
	/// Follows the same Init/Set/Get/Free lifecycle as the parser and type slots, here holding the
	/// Stack that PeekScannerGroup reads.
	/// </summary>
	public static unsafe StackRoot* InitStackRoot(StackRoot* r) {
		GCHandle gCHandle = GCHandle.Alloc(null);
		*(int*)r = (int)(IntPtr)gCHandle;
		return r;
	}

	public static unsafe void FreeStackRoot(StackRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Free();
		*(int*)r = 0;
	}

	public static unsafe StackRoot* SetStackRoot(StackRoot* r, Stack t) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = t;
		return r;
	}

	public static unsafe Stack GetStackRoot(StackRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Stack)gCHandle2.Target;
	}

	public static unsafe Stack AccessStackRoot(StackRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Stack)gCHandle2.Target;
	}

	public static unsafe FactoryRoot* InitFactoryRoot(FactoryRoot* r) {
		GCHandle gCHandle = GCHandle.Alloc(null);
		*(int*)r = (int)(IntPtr)gCHandle;
		return r;
	}

	public static unsafe void FreeFactoryRoot(FactoryRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Free();
		*(int*)r = 0;
	}

	public static unsafe FactoryRoot* SetFactoryRoot(FactoryRoot* r, Dortalix.SchemaExport.TypeFactory t) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Target = t;
		return r;
	}

	public static unsafe Dortalix.SchemaExport.TypeFactory GetFactoryRoot(FactoryRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (Dortalix.SchemaExport.TypeFactory)gCHandle2.Target;
	}

	public static unsafe WriterRoot* InitWriterRoot(WriterRoot* r) {
		GCHandle gCHandle = GCHandle.Alloc(null);
		*(int*)r = (int)(IntPtr)gCHandle;
		return r;
	}

	public static unsafe void FreeWriterRoot(WriterRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		gCHandle2.Free();
		*(int*)r = 0;
	}

	public static unsafe StreamWriter GetWriterRoot(WriterRoot* r) {
		GCHandle gCHandle = (GCHandle)new IntPtr(*(int*)r);
		GCHandle gCHandle2 = gCHandle;
		return (StreamWriter)gCHandle2.Target;
	}
}
