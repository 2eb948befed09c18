/*
 * Declares a COM dispatch interface that maps string names to values and can be enumerated; the
 * runtime supplies its members, and calls go through IDispatch by dispatch ID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
namespace Inventor
{
	/// <summary>
	/// The Guid and TypeIdentifier let this locally declared interface be treated as equivalent to
	/// other declarations with the same identity.
	/// </summary>
	[ComImport]
	[TypeIdentifier()]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("6BA435DD-BBD6-11D4-8DE6-0010B541CAA8")]
	public interface NameValueMap : IEnumerable
	{
		/// <summary>
		/// Get and set share one DispId, so both reach the same dispatch property; the name travels
		/// as a BSTR and the value as a VARIANT.
		/// </summary>
		[IndexerName("Value")]
		[DispId(50351106)]
		object this [
			[In, MarshalAs(UnmanagedType.BStr)] string Name]
		{
			[return: MarshalAs(UnmanagedType.Struct)]
			[DispId(50351106)]
			[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
			get;
			[DispId(50351106)]
			[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}
	}
}
