/*
 * Registers the native sqlite3IcuInit and sqlite3CarrayInit extensions on each connection passed
 * to Init, and on the first call also hands the IcuTransliterator singleton to Search.
 */
using System.Runtime.InteropServices;
using SQLite;
using static ralveto.Project.Props5;

public static class SQLiteIcu
{
	[DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
	private static extern int sqlite3IcuInit(System.IntPtr db);

	[DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
	private static extern int sqlite3CarrayInit(System.IntPtr db);

	/// <summary>
	/// Wraps Init as a delegate for code that takes a connection callback.
	/// </summary>
	public static System.Action<SQLiteConnection> ActionInit = (sqlc) => { Init(sqlc);};

	private static bool icuTransliteratorInited = false;

	public static void Init(SQLiteConnection connection)
	{
		sqlite3IcuInit(connection.Handle.DangerousGetHandle());
		sqlite3CarrayInit(connection.Handle.DangerousGetHandle());
		
		if(!icuTransliteratorInited)
		{
			icuTransliteratorInited = true;
			Search.InitIcuTransliterator(IcuTransliterator.Instance);
		}
	}
}
