/*
 * Native records of the type database and the scanner. Their fields are read and written at byte
 * offsets, as Module reads the scanner; every slot is 4 bytes.
 * tagTypeInfo: 0 type class (1 item, 2 group), 4 subclass (ItemSubClasses or GroupSubClasses).
 * tagComponent: 0 type handle, 4 min, 8 max (0 means unbounded).
 * tagMember: 0 the value, zero-terminated text.
 * TypeTreeScanner: 0 database handle, 4 tree file, 8 root name, 12 TypeRoot, 16 StackRoot,
 * 20 ParserRoot, 24 FactoryRoot, 28 WriterRoot.
 * Each *Root holds one GCHandle value.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct tagTypeInfo {
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
public struct tagComponent {
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
public struct tagMember {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct tagTextAttrib {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct tagNumberAttrib {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct tagDateTimeAttrib {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct TypeRoot {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct ParserRoot {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct StackRoot {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct FactoryRoot {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct WriterRoot {
}

namespace Dortalix.SchemaExport {
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	public struct TypeTreeScanner {
	}
}
