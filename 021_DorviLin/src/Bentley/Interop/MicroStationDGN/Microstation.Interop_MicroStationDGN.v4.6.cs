/*
 * Declares COM interop views of MicroStation's DGN object model: design files, their levels and
 * models, elements, selection, and locate-command callbacks, plus the enums and point struct those
 * calls pass. Each interface is ComImport with a fixed GUID and each method or accessor is
 * InternalCall, so calls go straight to the COM object the host supplies and nothing here has a
 * managed body. TypeIdentifier lets each type count as equivalent to a type with the same identity
 * declared in another assembly. A typical path goes from DesignFile to Models or
 * DefaultModelReference, then to elements by ID or through the selection enumerator.
 */
namespace Bentley.Interop.MicroStationDGN
{
	/// <summary>
	/// Collection returned by ModelReference.Attachments; only enumeration is declared, so its
	/// items come back typed as object and must be cast.
	/// </summary>
	[System.Runtime.InteropServices.Guid("E7EAE901-F6D3-4FFE-81A9-32618052BDA2")]
	[System.Runtime.InteropServices.ComImport]
	[System.Reflection.DefaultMember("Item")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Attachments : System.Collections.IEnumerable
	{
		/// <summary>
		/// DispId -4 is the standard COM new-enumerator id; the custom marshaler wraps the returned
		/// IEnumVARIANT as a .NET IEnumerator so foreach can walk the collection, and new hides
		/// IEnumerable.GetEnumerator with this COM-bound version.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		[System.Runtime.InteropServices.DispId(-4)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		new System.Collections.IEnumerator GetEnumerator();
	}

	/// <summary>
	/// Not IEnumerable, so foreach cannot be used; callers loop while MoveNext returns true and
	/// read Current on each pass.
	/// </summary>
	[System.Runtime.InteropServices.Guid("51186D1C-E7EE-11D4-A8DE-00508B4D8FED")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface ElementEnumerator
	{
		Element Current
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		bool MoveNext();
	}

	[System.Runtime.InteropServices.Guid("7743AC1C-62A1-42F0-B42D-01B67A6F2E9C")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface DesignFile
	{
		Levels Levels
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// The level name crosses to the host as a COM BSTR.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		Level AddNewLevel([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string LevelName);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Close();

		ModelReference DefaultModelReference
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// Indexed by position or by name; see the ModelReferences indexer.
		/// </summary>
		ModelReferences Models
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}
	}

	[System.Runtime.InteropServices.Guid("C9F8AC07-4FD2-496B-B9F0-EDD75A0551C0")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Element
	{
		/// <summary>
		/// Read and write; the setter passes the new value in only.
		/// </summary>
		bool IsLocked
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[param: System.Runtime.InteropServices.In]
			set;
		}

		/// <summary>
		/// The long type matches the parameter of ModelReference.GetElementByID64.
		/// </summary>
		long ID
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		bool IsGraphical
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}
	}

	/// <summary>
	/// Implemented on the managed side so the host can call back during a locate command; the host
	/// decides when each method runs.
	/// </summary>
	[System.Runtime.InteropServices.Guid("67CBDE4A-F073-11d4-A8E6-00508B4D8FED")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface ILocateCommandEvents
	{
		/// <summary>
		/// Point is a by-ref In/Out Point3d, so any change the handler makes to it is copied back
		/// to the caller.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Accept([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Element Element, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] ref Point3d Point, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] View View);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void LocateFailed();

		/// <summary>
		/// Accepted is also In/Out: the handler sets it to report whether Element passes the
		/// filter, and Point can be adjusted the same way.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void LocateFilter([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Element Element, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] ref Point3d Point, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] ref bool Accepted);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void LocateReset();

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Cleanup();

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Start();

		/// <summary>
		/// DrawMode arrives as a raw MsdDrawingMode value, so its numbering must agree with the
		/// host's.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Dynamics([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] ref Point3d Point, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] View View, [System.Runtime.InteropServices.In] MsdDrawingMode DrawMode);
	}

	[System.Runtime.InteropServices.Guid("51186D24-E7EE-11D4-A8DE-00508B4D8FED")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Level
	{
		/// <summary>
		/// Level IDs are int, unlike the 64-bit Element.ID.
		/// </summary>
		int ID
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}
	}

	[System.Runtime.InteropServices.Guid("A110FAE4-1C68-11D5-A919-00508B4D8FED")]
	[System.Runtime.InteropServices.ComImport]
	[System.Reflection.DefaultMember("Item")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Levels : System.Collections.IEnumerable
	{
		/// <summary>
		/// NamePattern crosses as a BSTR; PreviouslyFoundLevel is marked Optional, so callers may
		/// leave it out.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		Level Find([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string NamePattern, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Level PreviouslyFoundLevel);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Rewrite();
	}

	[System.Runtime.InteropServices.Guid("D0529229-7C2D-48E0-B87C-6DFA583F47D4")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface ModelReference
	{
		Attachments Attachments
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// DisplayAsSelected is marked Optional and may be omitted.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void SelectElement([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Element Element, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Optional] bool DisplayAsSelected);

		/// <summary>
		/// Returns an ElementEnumerator rather than an IEnumerable, so the result is stepped with
		/// MoveNext and Current.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		ElementEnumerator GetSelectedElements();

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Activate();

		/// <summary>
		/// Takes the same 64-bit value that Element.ID returns.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		Element GetElementByID64([System.Runtime.InteropServices.In] long ElementID64);
	}

	[System.Runtime.InteropServices.Guid("BEA0A0D6-ACF6-4965-8666-02DFC9E1911B")]
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface ModelReferences : System.Collections.IEnumerable
	{
		/// <summary>
		/// IndexOrName is marshaled as a VARIANT (UnmanagedType.Struct), so one indexer accepts
		/// either a numeric index or a model name boxed as object.
		/// </summary>
		ModelReference this[[System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object IndexOrName]
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}
	}

	/// <summary>
	/// Values are explicit and skip 5 because they travel to the host as raw integers; renumbering
	/// a member would send a different mode.
	/// </summary>
	[System.Serializable]
	[System.Runtime.InteropServices.TypeIdentifier("cf9f97bf-39f2-4b8e-835c-8be9e99daf5b", "Bentley.Interop.MicroStationDGN.MsdDrawingMode")]
	public enum MsdDrawingMode
	{
		Normal = 0,
		Erase = 1,
		Hilite = 2,
		Temporary = 3,
		TemporaryErase = 4,
		Xor = 6,
	}

	/// <summary>
	/// Explicit values with 2 skipped: Workmode is 3, not the next sequential number.
	/// </summary>
	[System.Serializable]
	[System.Runtime.InteropServices.TypeIdentifier("cf9f97bf-39f2-4b8e-835c-8be9e99daf5b", "Bentley.Interop.MicroStationDGN.MsdV7Action")]
	public enum MsdV7Action
	{
		AskUser = 0,
		UpgradeToV8 = 1,
		Workmode = 3,
	}

	/// <summary>
	/// Sequential layout with Pack=8 keeps X, Y and Z as three consecutive doubles, 24 bytes, so
	/// the struct can be passed by ref to the host; reordering or adding fields would change what
	/// the ILocateCommandEvents calls receive.
	/// </summary>
	[System.Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
	[System.Runtime.InteropServices.Guid("7B10D1D8-7A13-4AB2-8119-DFB0606C0C56")]
	[System.Runtime.InteropServices.TypeIdentifier("cf9f97bf-39f2-4b8e-835c-8be9e99daf5b", "Bentley.Interop.MicroStationDGN.Point3d")]
	public struct Point3d
	{
		public double X;
		public double Y;
		public double Z;
	}
}
