// New in the build: written from its callers (ralveto/Project.DBConnection.Entities.cs BCF component ids; 002 vPos_component).
using System;

namespace Ifc
{
	/// <summary>
	/// The compressed 22-character form of a GUID used by IFC: the 128 bits, read in the order of
	/// the GUID's text form, written as base-64 digits from "0-9A-Za-z_$", the first digit
	/// holding the top 2 bits.
	/// </summary>
	public static class IfcGuid
	{
		const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

		public static string ToIfcGuid(Guid guid)
		{
			var b = guid.ToByteArray();
			// Guid.ToByteArray stores the first three groups little-endian.
			ulong hi = ((ulong)b[3] << 56) | ((ulong)b[2] << 48) | ((ulong)b[1] << 40) | ((ulong)b[0] << 32) | ((ulong)b[5] << 24) | ((ulong)b[4] << 16) | ((ulong)b[7] << 8) | b[6];
			ulong lo = 0;
			for (int i = 8; i < 16; i++) lo = (lo << 8) | b[i];
			var chars = new char[22];
			for (int i = 21; i >= 0; i--)
			{
				chars[i] = Digits[(int)(lo & 63)];
				lo = (lo >> 6) | ((hi & 63) << 58);
				hi >>= 6;
			}
			return new string(chars);
		}

		public static Guid FromIfcGuid(string ifcGuid)
		{
			if (ifcGuid == null || ifcGuid.Length != 22)
				throw new ArgumentException("An IFC GUID has 22 characters", nameof(ifcGuid));
			ulong hi = 0, lo = 0;
			foreach (var c in ifcGuid)
			{
				int d = Digits.IndexOf(c);
				if (d < 0)
					throw new ArgumentException("Invalid IFC GUID character: " + c, nameof(ifcGuid));
				hi = (hi << 6) | (lo >> 58);
				lo = (lo << 6) | (uint)d;
			}
			var b = new byte[16];
			b[3] = (byte)(hi >> 56); b[2] = (byte)(hi >> 48); b[1] = (byte)(hi >> 40); b[0] = (byte)(hi >> 32);
			b[5] = (byte)(hi >> 24); b[4] = (byte)(hi >> 16); b[7] = (byte)(hi >> 8); b[6] = (byte)hi;
			for (int i = 15; i >= 8; i--) { b[i] = (byte)lo; lo >>= 8; }
			return new Guid(b);
		}
	}
}
