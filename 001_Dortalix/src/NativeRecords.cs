/*
 * Native records of the type database and the scanner. Their fields are read and written at byte
 * offsets, as Module reads the scanner; every slot is 4 bytes.
 * tagTypeInfo: 0 type class (1 item, 2 group), 4 subclass (ItemSubClasses or GroupSubClasses).
 * tagComponent: 0 type handle, 4 min, 8 max (0 means unbounded).
 * TypeTreeScanner: 0 database handle, 4 tree file, 8 type path, 12 handler, 32 log stream.
 */
using System.Runtime.InteropServices;

namespace IBM.Dortalix
{
    [StructLayout(LayoutKind.Sequential, Size = 36)]
    public struct TypeTreeScanner
    {
    }
}

namespace IBM.Dortalix.TypesDB
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct tagTypeInfo
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    public struct tagComponent
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct tagWhereUsed
    {
    }
}
