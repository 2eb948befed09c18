// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// The clash rule of a clash test: the test type and which element pairs are tested or skipped.
	/// </summary>
	public struct SClashesTestRule
	{
		/// <summary>
		/// Kept as int, so an unknown test type number survives a read and a write.
		/// </summary>
		public int TestType { get; set; }
		/// <summary>
		/// The eight flags from here to IgnoreDublicates are fields 2 to 9 of the message, in this
		/// order.
		/// </summary>
		public bool IsCollideInFirstObject { get; set; }
		public bool IsCollideAsFirstObject { get; set; }
		public bool NotCollideInSameModel { get; set; }
		public bool NotCollideRooms { get; set; }
		public bool NotCollideAreas { get; set; }
		public bool NotCollideSpaces { get; set; }
		public bool NotCollideZones { get; set; }
		public bool IgnoreDublicates { get; set; }
		/// <summary>Tolerance of the test type in feet: x (and z) horizontal, y vertical.</summary>
		public vim.Vector3 Tolerance;
		public SurfaceType SurfaceType { get; set; }
		/// <summary>Option flags of the test that the viewer adds to the test type (no message field holds them).</summary>
		public TestRuleFlags testRuleOptions;

		/// <summary>
		/// Reads fields 1 to 11 by field number until the length prefix is used up, and skips any
		/// other field. The stream never carries testRuleOptions, so it keeps whatever the given
		/// instance held.
		/// </summary>
		public static SClashesTestRule DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestRule instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						// Truncating the 64-bit varint to int restores a negative value that
						// Serialize wrote, for example -1.
						instance.TestType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.IsCollideInFirstObject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 3:
						instance.IsCollideAsFirstObject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 4:
						instance.NotCollideInSameModel = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 5:
						instance.NotCollideRooms = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 6:
						instance.NotCollideAreas = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 7:
						instance.NotCollideSpaces = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 8:
						instance.NotCollideZones = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 9:
						instance.IgnoreDublicates = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 10:
						// Tolerance is a nested message with its own length prefix, read into the
						// instance's field by ref.
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Tolerance);
						continue;
					case 11:
						// The number is cast to SurfaceType without checking that it is a defined
						// member.
						instance.SurfaceType = (SurfaceType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Every field is written on each call, false and zero included, in field order 1 to 11.
		/// Keys are field &lt;&lt; 3 | wire type, so the flags take keys 16 to 72 in steps of 8.
		/// Tolerance is 10*8+2 = 82 as a length-delimited message, and SurfaceType is 11*8 = 88. No
		/// length prefix for the rule itself is written.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SClashesTestRule instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.TestType);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsCollideInFirstObject);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsCollideAsFirstObject);
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.NotCollideInSameModel);
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.NotCollideRooms);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.NotCollideAreas);
			stream.WriteByte(56);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.NotCollideSpaces);
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.NotCollideZones);
			stream.WriteByte(72);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IgnoreDublicates);
			stream.WriteByte(82);
			// Tolerance is serialized into memory first, so its length can be written before its
			// bytes.
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3.Serialize(ms, instance.Tolerance);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
				stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
			}
			stream.WriteByte(88);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.SurfaceType);
		}
	}
}
