/*
 * Bridges managed code to the native type-database, map-file and C runtime libraries, and runs an
 * external schema export process. The helpers turn managed strings into calloc'd single-byte
 * buffers. They also read and write 32-bit slots at fixed byte offsets inside a native scanner
 * structure, and manage GCHandle values stored in native memory so that native structures can
 * reach managed log streams and handlers. Handle slots are used in order: Init allocates, Assign
 * sets the target, Get or Dereference reads it, and Free releases it once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;

internal class Module
{
    [DllImport("CLUtility.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetStringFromID", SetLastError = false)]
    public static extern unsafe void GetStringFromID([InAttribute()] [OutAttribute()] sbyte* StringID, [InAttribute()] [Out()] ushort* StringValue);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetTypeName", SetLastError = false)]
    public static extern unsafe sbyte* GetTypeName([InAttribute()] void* hDB,[In()] ushort hType,[InAttribute()] [Out()] sbyte* lpszTypeName,[In()] ushort wLen);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetReversePathName", SetLastError = false)]
    public static extern unsafe sbyte* GetReversePathName([InAttribute()] void* hDB,[In()] ushort hType,[InAttribute()] [Out()] sbyte* lpszTypeName,[In()] ushort wLen);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetTypeHandle", SetLastError = false)]
    public static extern unsafe ushort GetTypeHandle([InAttribute()] void* hDB,[InAttribute()] [Out()] sbyte* lpszPathName);

    /// <summary>
    /// The void* returned here is the hDB handle that the other type-database functions take until
    /// CloseTypeDB is called with it.
    /// </summary>
    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "OpenTypeDB", SetLastError = false)]
    public static extern unsafe void* OpenTypeDB([InAttribute()] [OutAttribute()] sbyte* lpszDBPath, byte byOpenFlags);

    [DllImport("mapsdb32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "CloseMapFile", SetLastError = false)]
    public static extern unsafe int CloseMapFile([InAttribute()] void* hMSF);

    [DllImport("mapsdb32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "SaveMapFile", SetLastError = false)]
    public static extern unsafe int SaveMapFile([InAttribute()] void* hMSF,[InAttribute()] [Out()] sbyte* lpszFileName, short nBackup);

    [DllImport("mapimp.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "ImportMap", SetLastError = false)]
    public static extern unsafe void* ImportMap([InAttribute()][Out()] sbyte* lpszMMXFileName);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetTypeStringEx", SetLastError = false)]
    public static extern unsafe short GetTypeStringEx([InAttribute()] void* hDB,[In()] ushort hType,[In()] ushort wString, [InAttribute()] [Out()] ushort* lpszString,[In()] ushort wLen);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetPathName", SetLastError = false)]
    public static extern unsafe sbyte* GetPathName([In()][Out()] void* hDB,[In()] ushort hType,[InAttribute()][Out()] sbyte* lpszPathName,[In()] ushort wLen);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetTypeInfo", SetLastError = false)]
    public static extern unsafe int GetTypeInfo([InAttribute()] void* hDB,[In()] ushort hType, IBM.Dortalix.TypesDB.tagTypeInfo* typeInfo);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetRelativeTypeName", SetLastError = false)]
    public static extern unsafe int GetRelativeTypeName([InAttribute()] void* hDB,[In()] ushort hType,[In()] ushort hRelativeType,[InAttribute()] [Out()] byte* lpbyOutBuf,[InAttribute()] [Out()] ushort* lpwOutBufLen);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetWhereUsed", SetLastError = false)]
    public static extern unsafe int GetWhereUsed([InAttribute()] void* hDB,[In()] ushort hType,[InAttribute()][Out()] IBM.Dortalix.TypesDB.tagWhereUsed* lpWU, byte byFlags);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetComponent", SetLastError = false)]
    public static extern unsafe int GetComponent([InAttribute()] void* hDB,[In()] ushort hType,[In()] ushort wIndex,[InAttribute()][Out()] IBM.Dortalix.TypesDB.tagComponent* lpComponent);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetComponentCount", SetLastError = false)]
    public static extern unsafe ushort GetComponentCount([InAttribute()] void* hDB,[In()] ushort hType);

    [DllImport("typesd32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "CloseTypeDB", SetLastError = false)]
    public static extern unsafe int CloseTypeDB([InAttribute()] void* hDB);

    /// <summary>
    /// These are C runtime functions bound from msvcr80d.dll; ToCharPtr relies on calloc
    /// zero-filling its buffer to get a terminator.
    /// </summary>
    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "calloc")]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* calloc(uint count, uint size);

    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "??2@YAPAXI@Z")]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* @new(uint size);

    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "??3@YAXPAX@Z")]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void delete(void* pointer);

    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "atoi")]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int atoi(sbyte* text);

    [DllImport("msvcr80d.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "strrchr")]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe sbyte* strrchr(sbyte* text, int c);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int __CxxQueryExceptionSize();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern uint _wmainCRTStartup();


    /// <summary>
    /// Allocates Length + 1 zeroed bytes, so the last byte stays zero and ends the string. Each
    /// char is narrowed to its low byte, so only single-byte characters come through unchanged.
    /// Example: "ab" gives a 3-byte buffer holding a, b, 0. Null or empty input returns null, not
    /// an empty C string, and the buffer is not freed here.
    /// </summary>
    public static unsafe sbyte* ToCharPtr(string input)
    {
        sbyte* cursor;
        System.Collections.IEnumerator enumerator;
        sbyte* buffer = null;
        if (null != input && 0 != input.Length)
        {
            buffer = (sbyte*)calloc((uint)(input.Length + 1), 1);
            enumerator = input.GetEnumerator();
            if (enumerator.MoveNext())
            {
                cursor = buffer;
                do
                {
                    *cursor = (sbyte)(char)enumerator.Current;
                    cursor++;
                } while (enumerator.MoveNext());
            }
        }
        return buffer;
    }

    /// <summary>
    /// Reads the 32-bit GCHandle value at byte offset 32 of the scanner and retargets that handle
    /// at logStream. The handle must already be allocated; the slot itself is not changed.
    /// </summary>
    public static unsafe void SetScannerLogStream(IBM.Dortalix.TypeTreeScanner* scanner, System.IO.StreamWriter logStream)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)(((int)scanner) + 32));
        handle.Target = logStream;
    }
    
    /// <summary>
    /// Returns the scanner's first 32-bit field as a pointer.
    /// </summary>
    public static unsafe void* GetScannerDB(IBM.Dortalix.TypeTreeScanner* scanner) {
        return (void*)*(int*)scanner;
    }
    
    /// <summary>
    /// Only the pointer is stored at offset 4, so the buffer must stay alive while the scanner uses
    /// it.
    /// </summary>
    public static unsafe void SetScannerTreeFile(IBM.Dortalix.TypeTreeScanner* scanner, sbyte* value) {
        *(int*)(((int)scanner) + 4) = (int)value;
    }
    
    /// <summary>
    /// Reads offset 8, the slot that SetScannerTypePath writes.
    /// </summary>
    public static unsafe sbyte* GetScannerTypePath(IBM.Dortalix.TypeTreeScanner* scanner) {
        return (sbyte*)*(int*)(((int)scanner) + 8);
    }
    
    /// <summary>
    /// Retargets the handle whose value is stored at root. Init must run first, because converting
    /// a zero slot to a GCHandle throws.
    /// </summary>
    public static unsafe System.IntPtr* AssignLogStreamRoot(System.IntPtr* root, System.IO.StreamWriter log) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Target = log;
        return root;
    }
    
    /// <summary>
    /// Allocates a new handle to the object that source's handle targets and stores it in root.
    /// Both slots then refer to one object, but each handle must be freed on its own.
    /// </summary>
    public static unsafe System.IntPtr* CopyHandlerRoot(System.IntPtr* root, System.IntPtr* source) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)source);
        GCHandle copy = GCHandle.Alloc(handle.Target);
        *(int*)root = ((IntPtr)copy).ToInt32();
        return root;
    }
    
    /// <summary>
    /// Allocates a normal handle with a null target and stores its 32-bit value at root. Later
    /// Assign calls can then retarget it without allocating again, and nothing is kept alive until
    /// a target is assigned.
    /// </summary>
    public static unsafe System.IntPtr* InitLogStreamRoot(System.IntPtr* root) {
        GCHandle handle = GCHandle.Alloc(null);
        *(int*)root = ((IntPtr)handle).ToInt32();
        return root;
    }
    
    /// <summary>
    /// Frees the handle and zeroes the slot, so a second call throws when it converts zero to a
    /// GCHandle.
    /// </summary>
    public static unsafe void FreeLogStreamRoot(System.IntPtr* root) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Free();
        *(int*)root = 0;
    }
    
    /// <summary>
    /// A null target returns null; a target that is not a StreamWriter makes the cast throw
    /// InvalidCastException.
    /// </summary>
    public static unsafe System.IO.StreamWriter GetLogStreamRootTarget(System.IntPtr* root) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        return (System.IO.StreamWriter)handle.Target;
    }
    
    public static unsafe void SetScannerTypePath(IBM.Dortalix.TypeTreeScanner* scanner, sbyte* value) {
        *(int*)(((int)scanner) + 8) = (int)value;
    }

    /// <summary>
    /// Allocates the same way as InitLogStreamRoot; only the target type used by the paired Assign
    /// and Get methods differs.
    /// </summary>
    public static unsafe System.IntPtr* InitHandlerRoot(System.IntPtr* root) {
        GCHandle handle = GCHandle.Alloc(null);
        *(int*)root = ((IntPtr)handle).ToInt32();
        return root;
    }

    public static unsafe void FreeHandlerRoot(System.IntPtr* root) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Free();
        *(int*)root = 0;
    }

    public static unsafe System.IntPtr* AssignHandlerRoot(System.IntPtr* root, IBM.Dortalix.TypeTreeHandler handler) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Target = handler;
        return root;
    }
   
    public static unsafe IBM.Dortalix.TypeTreeHandler GetHandlerRootTarget(System.IntPtr* root) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        return (IBM.Dortalix.TypeTreeHandler)handle.Target;
    }

    /// <summary>
    /// Reads exactly as GetHandlerRootTarget does.
    /// </summary>
    public static unsafe IBM.Dortalix.TypeTreeHandler DereferenceHandlerRoot(System.IntPtr* root) {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        return (IBM.Dortalix.TypeTreeHandler)handle.Target;
    }

    /// <summary>
    /// Opens the tree file named at offset 4 into offset 0 and reports the type named at offset 8
    /// to the handler at offset 12: StartTypeTree, the walk from that type with range 1..1, then
    /// EndTypeTree. A type that can't be found is written to the log stream at offset 32 instead.
    /// </summary>
    public static unsafe void ScanTypeTree(IBM.Dortalix.TypeTreeScanner* scanner) {
        sbyte* treeFile = (sbyte*)*(int*)(((int)scanner) + 4);
        void* db = OpenTypeDB(treeFile, 0);
        *(int*)scanner = (int)db;
        ushort root = GetTypeHandle(db, GetScannerTypePath(scanner));
        if (0 == root) {
            GetLogStreamRootTarget((System.IntPtr*)(((int)scanner) + 32)).WriteLine("The type {0} can't be found in the type tree file {1}.", new string(GetScannerTypePath(scanner)), new string(treeFile));
        } else {
            IBM.Dortalix.TypeTreeHandler handler = GetHandlerRootTarget((System.IntPtr*)(((int)scanner) + 12));
            handler.StartTypeTree();
            ScanType(handler, db, root, 1, 1);
            handler.EndTypeTree();
        }
        CloseTypeDB(db);
    }

    /// <summary>
    /// An item is started and ended; a group is started, its components are walked, and it is
    /// ended.
    /// </summary>
    private static unsafe void ScanType(IBM.Dortalix.TypeTreeHandler handler, void* db, ushort type, int min, int max) {
        IBM.Dortalix.TypesDB.tagTypeInfo typeInfo;
        IBM.Dortalix.TypesDB.tagComponent component;
        GetTypeInfo(db, type, &typeInfo);
        if (1 == *(int*)&typeInfo) {
            IBM.Dortalix.Item item = new IBM.Dortalix.Item(db, type, min, max);
            handler.StartItem(item);
            handler.EndItem(item);
            return;
        }
        IBM.Dortalix.Group group = new IBM.Dortalix.Group(db, type, min, max);
        handler.StartGroup(group);
        ushort count = GetComponentCount(db, type);
        for (ushort i = 0; i < count; i++) {
            GetComponent(db, type, i, &component);
            ScanType(handler, db, (ushort)*(int*)&component, *(int*)((byte*)&component + 4), *(int*)((byte*)&component + 8));
        }
        handler.EndGroup(group);
    }

    /// <summary>
    /// Dortalix map mapFile mapName inputTree inputType inputFile outputTree outputType outputFile
    /// logFile scans the output type through a MapBuilder, which leaves the map source in mapFile.
    /// Dortalix export treeFile typePath schemaFile logFile runs the schema exporter and prints
    /// its result, which is also the exit code.
    /// </summary>
    public static unsafe int Main(string[] args) {
        if (10 == args.Length && "map" == args[0]) {
            System.IO.StreamWriter log = new System.IO.StreamWriter(args[9]);
            IBM.Dortalix.MapBuilder builder = new IBM.Dortalix.MapBuilder(args[2], args[1]);
            builder.SetInputTreeFile(args[3]);
            builder.SetInputRootPath(args[4]);
            builder.SetInputFile(args[5]);
            builder.SetOutputTreeFile(args[6]);
            builder.SetOutputFile(args[8]);
            builder.SetLogStream(log);
            SetScannerTypePath(builder.Scanner, ToCharPtr(args[7]));
            ScanTypeTree(builder.Scanner);
            log.Close();
            return 0;
        }
        if (5 == args.Length && "export" == args[0]) {
            int result = RunExportAsSchema(args[1], args[2], args[3], args[4]);
            Console.WriteLine(result);
            return result;
        }
        Console.WriteLine("usage: Dortalix map <mapFile> <mapName> <inputTree> <inputType> <inputFile> <outputTree> <outputType> <outputFile> <logFile>");
        Console.WriteLine("       Dortalix export <treeFile> <typePath> <schemaFile> <logFile>");
        return 1;
    }

    /// <summary>
    /// Runs the export executable hidden and without the shell, then blocks until it exits. The
    /// result comes only from the log file: 1 when it exists and is non-empty, otherwise 0. The
    /// process exit code plays no part.
    /// </summary>
    public static int RunExportAsSchema(string treeFile, string typePath, string schemaFile, string logFile) {
        StringBuilder commandLine = new StringBuilder();
        // Each argument is escaped and wrapped in quotes, so a path with spaces stays one
        // argument; a null argument formats as empty quotes.
        commandLine.AppendFormat("\"{0}\" \"{1}\" \"{2}\" ", EscapeArgument(treeFile), EscapeArgument(typePath), EscapeArgument(schemaFile));
        commandLine.AppendFormat("\"{0}\"", EscapeArgument(logFile));
            
        System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo("dtxxsdexport.exe", commandLine.ToString());
        processStartInfo.CreateNoWindow = true;
        processStartInfo.UseShellExecute = false;
       
        using System.Diagnostics.Process exporter = new System.Diagnostics.Process();
        exporter.EnableRaisingEvents = false;
        exporter.StartInfo = processStartInfo;                        
        // Start throws if the executable cannot be found by name, and nothing here catches that.
        exporter.Start();        
        exporter.WaitForExit();

        // FileInfo is created after the process exits, so Exists and Length show the file as the
        // tool left it.
        System.IO.FileInfo logFileInfo = new System.IO.FileInfo(logFile);
        if(logFileInfo.Exists && 0 != logFileInfo.Length) {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Follows the Windows command-line rules for an argument that the caller wraps in double
    /// quotes. The first pattern doubles any backslashes just before a quote and escapes the quote,
    /// so a\"b becomes a\\\"b. The second doubles a trailing run of backslashes so it cannot escape
    /// the closing quote: C:\dir\ becomes C:\dir\\. Null is returned unchanged.
    /// </summary>
    private static string EscapeArgument(string value) {
        if (null == value) {
            return value;
        }
        string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
        return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
    }
}
