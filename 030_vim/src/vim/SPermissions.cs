/*
 * Holds one user's rights per operation and decides whether that user may perform an operation on
 * a marker. Role works out whether the stored email is the marker's author, its assignee or a
 * plain user. IsEnable then checks that combined role against the entry for the operation. The
 * entries travel as protocol buffer messages, one per operation, in index order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// The project rights of the current user: ops is indexed by Marker.OP and says, per operation,
	/// whether the author, the assignee or any user of a marker may do it. email is the user they
	/// were given to.
	/// </summary>
	public class SPermissions
	{
		public List<SPermission> ops { get; set; }

		public string email { get; set; }

		public bool IsEnable(Marker.PermissionRole role, Marker.OP op)
		{
			// The operation's value is the list index, so ops must keep the order it was written
			// in. A missing list or an index outside it denies the operation.
			int i = (int)op;
			if (ops == null || i < 0 || i >= ops.Count)
				return false;
			var p = ops[i];
			// Roles combine as flags, and any one role that is allowed is enough. With role
			// User|Author and an entry where only author is true, the result is true.
			return ((role & Marker.PermissionRole.Author) != 0 && p.author)
				|| ((role & Marker.PermissionRole.Assigned) != 0 && p.assigned)
				|| ((role & Marker.PermissionRole.User) != 0 && p.user);
		}

		public Marker.PermissionRole Role(SMarker m)
		{
			return Role(m.reporter, m.assigned);
		}

		public Marker.PermissionRole Role(Marker m)
		{
			return Role(m.Reporter, m.Assigned);
		}

		Marker.PermissionRole Role(string reporter, string assigned)
		{
			// Every caller is at least User. Author and Assigned are added independently, so a
			// marker reported by and assigned to the same user gives all three roles.
			var role = Marker.PermissionRole.User;
			if (UserInfo.IsUserEmailSame(reporter, email))
				role |= Marker.PermissionRole.Author;
			if (UserInfo.IsUserEmailSame(assigned, email))
				role |= Marker.PermissionRole.Assigned;
			return role;
		}

		public static SPermissions Deserialize(byte[] buffer)
		{
			SPermissions instance = new SPermissions();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// An existing ops list is kept and appended to, so reading into a filled instance adds
		/// entries after the old ones. Each break only leaves the switch; the loop ends when the
		/// stream runs out.
		/// </summary>
		public static SPermissions Deserialize(Stream stream, SPermissions instance)
		{
			if (instance.ops == null)
				instance.ops = new List<SPermission>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Field 1: each operation as a length-delimited SPermission.
					case 10:
						instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
						break;
					case 18:
						instance.email = ProtocolParser.ReadString(stream);
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SPermissions instance)
		{
			if (instance.ops != null)
			{
				foreach (var op in instance.ops)
				{
					stream.WriteByte(10);
					using (var ms = new MemoryStream())
					{
						SPermission.Serialize(ms, op);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
			if (instance.email != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.email);
			}
		}

		public static byte[] SerializeToBytes(SPermissions instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
