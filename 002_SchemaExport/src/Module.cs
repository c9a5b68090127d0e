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
		sbyte* cursor;
		sbyte* buffer = null;
		// A null or empty string yields a null pointer, not a pointer to an empty string.
		if (input != null && input.Length != 0) {
			// calloc zero-fills Length + 1 bytes, so the last byte is already the terminator; "ab"
			// becomes the three bytes 'a', 'b', 0.
			buffer = (sbyte*)calloc((uint)(input.Length + 1), 1u);
			IEnumerator enumerator = input.GetEnumerator();
			if (enumerator.MoveNext()) {
				cursor = buffer;
				// Each char is narrowed to its low 8 bits, so characters above 255 do not survive
				// the copy.
				do {
					*(cursor++) = (sbyte)((char)enumerator.Current);
				}
				while (enumerator.MoveNext());
			}
		}
		return buffer;
	}

	/// <summary>
	/// Only the pointer is stored, so the buffer must stay allocated for as long as the scanner may
	/// read the tree-file field.
	/// </summary>
	public static unsafe void SetScannerTreeFile(Dortalix.SchemaExport.TypeTreeScanner* scanner, sbyte* value) {
		*(int*)((byte*)scanner + 4) = (int)value;
	}

	public static unsafe void SetScannerRootName(Dortalix.SchemaExport.TypeTreeScanner* scanner, sbyte* value) {
		*(int*)((byte*)scanner + 8) = (int)value;
	}

	/// <summary>
	/// Gives root a second GCHandle to the scanner's root type instead of sharing the slot at
	/// offset 12, so root must later be released with FreeTypeRoot on its own.
	/// </summary>
	public static unsafe TypeRoot* GetScannerRoot(Dortalix.SchemaExport.TypeTreeScanner* scanner, TypeRoot* root) {
		CopyTypeRoot(root, (TypeRoot*)((byte*)scanner + 12));
		return root;
	}

	public static unsafe void SetScannerLogStream(Dortalix.SchemaExport.TypeTreeScanner* scanner, StreamWriter value) {
		// Retargets the handle already stored at offset 28 without allocating one, so that slot
		// must hold a live handle before this is called.
		GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)scanner + 28));
		handle.Target = value;
	}

	/// <summary>
	/// Bit 0 of flags decides whether the scanner's memory is released after DestroyScanner runs; the
	/// pointer is returned either way and is no longer usable once bit 0 was set.
	/// </summary>
	public static unsafe void* DeleteScanner(Dortalix.SchemaExport.TypeTreeScanner* scanner, uint flags) {
		DestroyScanner(scanner);
		if ((flags & 1u) != 0) {
			delete(scanner);
		}
		return scanner;
	}

	/// <summary>
	/// Frees the handle slots and closes the database that the scan opened.
	/// </summary>
	public static unsafe void DestroyScanner(Dortalix.SchemaExport.TypeTreeScanner* scanner) {
		FreeTypeRoot((TypeRoot*)((byte*)scanner + 12));
		FreeStackRoot((StackRoot*)((byte*)scanner + 16));
		FreeParserRoot((ParserRoot*)((byte*)scanner + 20));
		FreeFactoryRoot((FactoryRoot*)((byte*)scanner + 24));
		FreeWriterRoot((WriterRoot*)((byte*)scanner + 28));
		if (*(int*)scanner != 0) {
			CloseTypeDB((void*)*(int*)scanner);
		}
	}

	/// <summary>
	/// Opens the tree file named at offset 4 into offset 0, then walks the type named at offset 8
	/// into the root slot, with a factory sized for every handle and an empty group stack. When
	/// the file can't be read or the type isn't in it, the log stream at offset 28 says so and
	/// false is returned.
	/// </summary>
	public static unsafe bool ScanTypeTree(Dortalix.SchemaExport.TypeTreeScanner* scanner) {
		StreamWriter log = GetWriterRoot((WriterRoot*)((byte*)scanner + 28));
		sbyte* treeFile = (sbyte*)*(int*)((byte*)scanner + 4);
		sbyte* rootName = (sbyte*)*(int*)((byte*)scanner + 8);
		void* db = OpenTypeDB(treeFile, 0);
		*(int*)scanner = (int)db;
		if (db == null) {
			log.WriteLine("The type tree file {0} can't be read.", new string(treeFile));
			return false;
		}
		ushort root = GetTypeHandle(db, rootName);
		if (root == 0) {
			log.WriteLine("The type {0} is not in the type tree file {1}.", new string(rootName), new string(treeFile));
			return false;
		}
		SetFactoryRoot((FactoryRoot*)((byte*)scanner + 24), new Dortalix.SchemaExport.TypeFactory(GetMaxHType(db) + 1));
		SetStackRoot((StackRoot*)((byte*)scanner + 16), new Stack());
		ScanType(scanner, root, 1, 1);
		return true;
	}

	/// <summary>
	/// Adds one type to the tree. A group is pushed on the stack while its components are walked;
	/// a group that the factory hands out again comes back global and is added without its
	/// components, which its first place already holds.
	/// </summary>
	public static unsafe void ScanType(Dortalix.SchemaExport.TypeTreeScanner* scanner, ushort type, int min, int max) {
		void* db = (void*)*(int*)scanner;
		tagTypeInfo typeInfo;
		tagComponent component;
		GetTypeInfo(db, type, &typeInfo);
		if (*(int*)&typeInfo == 1) {
			AddScannerItem(scanner, type, min, max);
			return;
		}
		Dortalix.SchemaExport.Group group = (Dortalix.SchemaExport.Group)GetFactoryRoot((FactoryRoot*)((byte*)scanner + 24)).Create(db, type, min, max, 2);
		if (GetTypeRoot((TypeRoot*)((byte*)scanner + 12)) == null) {
			SetTypeRoot((TypeRoot*)((byte*)scanner + 12), group);
		}
		Dortalix.SchemaExport.Group parent = PeekScannerGroup(scanner);
		if (parent != null) {
			parent.Components.Add(group);
		}
		if (group.IsGlobal) {
			return;
		}
		Stack stack = GetStackRoot((StackRoot*)((byte*)scanner + 16));
		stack.Push(group);
		ushort count = GetComponentCount(db, type);
		for (ushort i = 0; i < count; i++) {
			GetComponent(db, type, i, &component);
			ScanType(scanner, (ushort)*(int*)&component, *(int*)((byte*)&component + 4), *(int*)((byte*)&component + 8));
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
		Dortalix.SchemaExport.TypeTreeScanner* scanner = (Dortalix.SchemaExport.TypeTreeScanner*)@new((uint)sizeof(Dortalix.SchemaExport.TypeTreeScanner));
		InitTypeRoot((TypeRoot*)((byte*)scanner + 12));
		InitStackRoot((StackRoot*)((byte*)scanner + 16));
		InitParserRoot((ParserRoot*)((byte*)scanner + 20));
		InitFactoryRoot((FactoryRoot*)((byte*)scanner + 24));
		SetWriterRoot(InitWriterRoot((WriterRoot*)((byte*)scanner + 28)), log);
		SetScannerTreeFile(scanner, ToCharPtr(args[0]));
		SetScannerRootName(scanner, ToCharPtr(args[1]));
		int result = 1;
		if (ScanTypeTree(scanner)) {
			Dortalix.SchemaExport.Type root = GetTypeRoot((TypeRoot*)((byte*)scanner + 12));
			PrintTypeTree(scanner, root, 0);
			Dortalix.SchemaExport.TypeTreeParser parser = new Dortalix.SchemaExport.TypeTreeParser(scanner);
			SetParserRoot((ParserRoot*)((byte*)scanner + 20), parser);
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
		DeleteScanner(scanner, 1u);
		log.Close();
		return result;
	}

	/// <summary>
	/// The copy is a new, independent handle to the same parser, so freeing source leaves root
	/// valid and each one has to be freed separately.
	/// </summary>
	public static unsafe ParserRoot* CopyParserRoot(ParserRoot* root, ParserRoot* source) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)source);
		GCHandle copy = GCHandle.Alloc(handle.Target);
		*(int*)root = (int)(IntPtr)copy;
		return root;
	}

	public static unsafe TypeRoot* CopyTypeRoot(TypeRoot* root, TypeRoot* source) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)source);
		GCHandle copy = GCHandle.Alloc(handle.Target);
		*(int*)root = (int)(IntPtr)copy;
		return root;
	}

	/// <summary>
	/// Zeroing the slot after Free marks it as released; it must go through InitTypeRoot again
	/// before any other call uses it.
	/// </summary>
	public static unsafe void FreeTypeRoot(TypeRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Free();
		*(int*)root = 0;
	}

	public static unsafe Dortalix.SchemaExport.Type GetTypeRoot(TypeRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Dortalix.SchemaExport.Type)handle.Target;
	}

	public static unsafe WriterRoot* SetWriterRoot(WriterRoot* root, StreamWriter target) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Target = target;
		return root;
	}

	/// <summary>
	/// Walks the sibling chain from the first subtype; for index 2 it returns the sibling of the
	/// sibling of the first subtype.
	/// </summary>
	public static unsafe ushort GetSubType(void* hDB, ushort type, ushort index) {
		ushort subType = GetFirstSubType(hDB, type);
		if (index == 0) {
			return subType;
		}
		do {
			subType = GetNextSiblingType(hDB, subType);
			// A zero handle means the chain ended before the index was reached, and that zero is
			// returned.
			if (subType == 0) {
				break;
			}
			index -= 1;
		}
		while (index != 0);
		return subType;
	}

	/// <summary>
	/// Returns the group at the top of the stack held at offset 16, or null when no stack has been
	/// set or the stack is empty.
	/// </summary>
	public static unsafe Dortalix.SchemaExport.Group PeekScannerGroup(Dortalix.SchemaExport.TypeTreeScanner* scanner) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)scanner + 16));
		if (handle.Target != null) {
			if (((Stack)handle.Target).Count != 0) {
				return (Dortalix.SchemaExport.Group)((Stack)handle.Target).Peek();
			}
		}
		return null;
	}

	/// <summary>
	/// Gets the Item for a type handle from the factory at offset 24 and makes it the tree root
	/// when no root exists yet. It then appends the item to the group currently on top of the
	/// stack.
	/// </summary>
	public static unsafe void AddScannerItem(Dortalix.SchemaExport.TypeTreeScanner* scanner, ushort type, int min, int max) {
		GCHandle factory = (GCHandle)new IntPtr(*(int*)((byte*)scanner + 24));
		// Type class 1 asks the factory for an Item. A handle the factory has already built
		// returns the same object, now marked global.
		Dortalix.SchemaExport.Item item = (Dortalix.SchemaExport.Item)((Dortalix.SchemaExport.TypeFactory)factory.Target).Create((void*)*(int*)scanner, type, min, max, 1);
		GCHandle root = (GCHandle)new IntPtr(*(int*)((byte*)scanner + 12));
		// Only the first item added while the root slot is empty becomes the root; later items
		// leave it unchanged.
		if (root.Target == null) {
			root.Target = item;
		}
		// With an empty stack the item is not attached to any group.
		Dortalix.SchemaExport.Group group = PeekScannerGroup(scanner);
		if (group != null) {
			group.Components.Add(item);
		}
	}

	/// <summary>
	/// Writes the tree depth-first to the console, two spaces per level. The checks use exact type
	/// equality, so subclasses of Group or Item are skipped.
	/// </summary>
	public static unsafe void PrintTypeTree(Dortalix.SchemaExport.TypeTreeScanner* scanner, Dortalix.SchemaExport.Type type, int level) {
		if (type.GetType().Equals(typeof(Dortalix.SchemaExport.Group))) {
			Dortalix.SchemaExport.Group group = (Dortalix.SchemaExport.Group)type;
			// The level goes up before indenting, so a call with level 0 prints the root with two
			// spaces and its direct children with four.
			level++;
			if (0 < level) {
				uint indent = (uint)level;
				do {
					Console.Write("  ");
					indent--;
				}
				while (indent > 0);
			}
			Console.WriteLine(group.TypeName);
			int index = 0;
			if (0 < group.Components.Count) {
				do {
					PrintTypeTree(scanner, (Dortalix.SchemaExport.Type)group.Components[index], level);
					index++;
				}
				while (index < group.Components.Count);
			}
		} else if (type.GetType().Equals(typeof(Dortalix.SchemaExport.Item))) {
			level++;
			if (0 < level) {
				uint indent = (uint)level;
				do {
					Console.Write("  ");
					indent--;
				}
				while (indent > 0);
			}
			Console.WriteLine(type.TypeName);
		}
	}

	/// <summary>
	/// Allocates a handle whose target is null, so GetParserRoot returns null until SetParserRoot
	/// is called.
	/// </summary>
	public static unsafe ParserRoot* InitParserRoot(ParserRoot* root) {
		GCHandle handle = GCHandle.Alloc(null);
		*(int*)root = (int)(IntPtr)handle;
		return root;
	}

	public static unsafe void FreeParserRoot(ParserRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Free();
		*(int*)root = 0;
	}

	public static unsafe ParserRoot* SetParserRoot(ParserRoot* root, Dortalix.SchemaExport.TypeTreeParser target) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Target = target;
		return root;
	}

	public static unsafe Dortalix.SchemaExport.TypeTreeParser GetParserRoot(ParserRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Dortalix.SchemaExport.TypeTreeParser)handle.Target;
	}

	/// <summary>
	/// Reads the same handle as GetParserRoot and behaves identically.
	/// </summary>
	public static unsafe Dortalix.SchemaExport.TypeTreeParser AccessParserRoot(ParserRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Dortalix.SchemaExport.TypeTreeParser)handle.Target;
	}

	public static unsafe TypeRoot* InitTypeRoot(TypeRoot* root) {
		GCHandle handle = GCHandle.Alloc(null);
		*(int*)root = (int)(IntPtr)handle;
		return root;
	}

	public static unsafe TypeRoot* SetTypeRoot(TypeRoot* root, Dortalix.SchemaExport.Type target) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Target = target;
		return root;
	}

	/// <summary>
	/// Follows the same Init/Set/Get/Free lifecycle as the parser and type slots, here holding the
	/// Stack that PeekScannerGroup reads.
	/// </summary>
	public static unsafe StackRoot* InitStackRoot(StackRoot* root) {
		GCHandle handle = GCHandle.Alloc(null);
		*(int*)root = (int)(IntPtr)handle;
		return root;
	}

	public static unsafe void FreeStackRoot(StackRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Free();
		*(int*)root = 0;
	}

	public static unsafe StackRoot* SetStackRoot(StackRoot* root, Stack target) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Target = target;
		return root;
	}

	public static unsafe Stack GetStackRoot(StackRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Stack)handle.Target;
	}

	public static unsafe Stack AccessStackRoot(StackRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Stack)handle.Target;
	}

	public static unsafe FactoryRoot* InitFactoryRoot(FactoryRoot* root) {
		GCHandle handle = GCHandle.Alloc(null);
		*(int*)root = (int)(IntPtr)handle;
		return root;
	}

	public static unsafe void FreeFactoryRoot(FactoryRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Free();
		*(int*)root = 0;
	}

	public static unsafe FactoryRoot* SetFactoryRoot(FactoryRoot* root, Dortalix.SchemaExport.TypeFactory target) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Target = target;
		return root;
	}

	public static unsafe Dortalix.SchemaExport.TypeFactory GetFactoryRoot(FactoryRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (Dortalix.SchemaExport.TypeFactory)handle.Target;
	}

	public static unsafe WriterRoot* InitWriterRoot(WriterRoot* root) {
		GCHandle handle = GCHandle.Alloc(null);
		*(int*)root = (int)(IntPtr)handle;
		return root;
	}

	public static unsafe void FreeWriterRoot(WriterRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		handle.Free();
		*(int*)root = 0;
	}

	public static unsafe StreamWriter GetWriterRoot(WriterRoot* root) {
		GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
		return (StreamWriter)handle.Target;
	}
}
