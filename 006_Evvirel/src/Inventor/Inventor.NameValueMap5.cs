/*
 * Declares an enumerable COM dispatch interface that maps string names to variant values through
 * one indexer, whose get and set accessors share a single dispatch id.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
namespace Inventor
{
	[ComImportAttribute()]
	[GuidAttribute("6BA435DD-BBD6-11D4-8DE6-0010B541CAA8")]
	[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifierAttribute()]
	public interface NameValueMap : IEnumerable
	{
		[DispId(50351106)]
		[IndexerName("Value")]
		object this[[In()] [MarshalAs(UnmanagedType.BStr)] string Name]
		{
			[MethodImplAttribute(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
			[DispId(50351106)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImplAttribute(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
			[DispId(50351106)]
			[param: In()]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}
	}
}
