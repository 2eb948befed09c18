/*
 * Runs strings through seven native functions of the sqliteicu library, one public method per
 * function, each rewriting a UTF-16 copy of the input in place. Every method copies the string
 * into unmanaged memory and calls its function with the buffer's capacity in characters. It then
 * reads the result back up to the first null and frees the memory. Each method holds its own lock,
 * so calls to one native function are serialised while different methods can run at once. The
 * single object is reached through Instance, since the constructor is private.
 */
using System;
using System.Runtime.InteropServices;
using SQLite;

public sealed class IcuTransliterator : IIcuTransliterator
{
    public const string sqliteicu = "sqliteicu";

    /// <summary>
    /// All seven imports share one signature: a pointer to a null-terminated UTF-16 buffer and its
    /// capacity in characters, with no return value, so results come back only through the buffer.
    /// </summary>
    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorC(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorD(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorW(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorCD(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorCDW(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorCW(System.IntPtr str, int capacity);

    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    static extern void sqlite3IcuTransliteratorDW(System.IntPtr str, int capacity);

    /// <summary>
    /// One lock object per native function; a method locks only its own, so C and D, for example,
    /// never wait on each other.
    /// </summary>
    object C_access = new object();
    object D_access = new object();
    object W_access = new object();
    object CD_access = new object();
    object CDW_access = new object();
    object CW_access = new object();
    object DW_access = new object();

    public string C(string from)
    {
        lock (C_access)
        {
            // from must not be null, because its Length sizes the capacity. The copy holds
            // from.Length characters plus a terminating null, which is what the capacity counts:
            // "abc" gives a capacity of 4.
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorC(mem_str, from.Length + 1);
            // Reading stops at the first null character, so the result can be no longer than the
            // buffer allows; the memory is freed only after this copy is made.
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string D(string from)
    {
        lock (D_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorD(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string W(string from)
    {
        lock (W_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorW(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string CD(string from)
    {
        lock (CD_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorCD(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string CDW(string from)
    {
        lock (CDW_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorCDW(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string CW(string from)
    {
        lock (CW_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorCW(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }
    public string DW(string from)
    {
        lock (DW_access)
        {
            IntPtr mem_str = Marshal.StringToHGlobalUni(from);
            sqlite3IcuTransliteratorDW(mem_str, from.Length + 1);
            string str = Marshal.PtrToStringUni(mem_str);
            Marshal.FreeHGlobal(mem_str);
            return str;
        }
    }

    /// <summary>
    /// Created on the first read of Instance and returned by every later read.
    /// </summary>
    public static IcuTransliterator instance = null;
    public static IcuTransliterator Instance
    {
        get
        {
            if (instance == null)
            { 
                instance = new IcuTransliterator();
            }
            return instance;
        }
    }

    private IcuTransliterator() { }
}
