// New in the build: written from its callers (013 ClashesAPI tests' editors, ClashAccessRightsPopup, ProjectMember,
// AccessRightsFieldController).
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A member of a clash test: Email (field 1) and Permission (field 2, PermissionEnum).
	/// </summary>
	public struct SClashesTestEditor
	{
		public enum PermissionEnum
		{
			Admin = 0,
			Edit = 1,
			View = 2,
		}

		public string Email;
		public int Permission;

		/// <summary>
		/// Same members with the same permissions; emails compare ignoring case. With isIgnoreOrder
		/// the lists may hold them in any order.
		/// </summary>
		public static bool IsEquals(List<SClashesTestEditor> l0, List<SClashesTestEditor> l1, bool isIgnoreOrder)
		{
			int n0 = l0?.Count ?? 0, n1 = l1?.Count ?? 0;
			if (n0 != n1) return false;
			for (int i = 0; i < n0; ++i)
			{
				var e = l0[i];
				Predicate<SClashesTestEditor> same = o => o.Permission == e.Permission && string.Equals(o.Email, e.Email, StringComparison.InvariantCultureIgnoreCase);
				if (isIgnoreOrder ? !l1.Exists(same) : !same(l1[i])) return false;
			}
			return true;
		}

		public static SClashesTestEditor DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesTestEditor();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Email = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.Permission = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SClashesTestEditor instance)
		{
			if (instance.Email != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Email));
			}
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Permission);
		}
	}
}
