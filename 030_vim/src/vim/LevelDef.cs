// New in the build: written from its callers (vim.scenedef levels, ralveto.db.LevelGridData, Project.TransactionsAndScene.cs; 013, 017).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// A building level of a CAD model: its id, name and elevation, and its offsets to the project base point and
	/// to the survey point.
	/// </summary>
	public class LevelDef
	{
		/// <summary>
		/// The id of the viewer's pseudo-level "Current" (the level the camera is at), which no model level has.
		/// </summary>
		public const string CurrentLevelId = "current";

		public string id { get; set; }
		public string name { get; set; }
		/// <summary>
		/// The three floats are fields 3 to 5 with the fixed32 wire type: keys 29, 37 and 45 (3 * 8
		/// + 5 and so on), each followed by four little-endian bytes. They are written every time,
		/// even when zero.
		/// </summary>
		public float elevation { get; set; }
		public float offsetToBase { get; set; }
		public float offsetToSurvey { get; set; }

		public static LevelDef DeserializeLengthDelimited(System.IO.Stream stream){ LevelDef instance = new LevelDef(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static LevelDef DeserializeLengthDelimited(System.IO.Stream stream, LevelDef instance)
		{
			// The message starts with its byte length as a varint, and adding the current Position
			// turns that length into an absolute end offset, so the stream must support Position.
			// If the prefix is 20 and the varint ends at position 101, reading stops at 121.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the prefix promised more data than
				// the stream holds.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 2:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 3:
						// A new BinaryReader is made for each field and is not disposed; disposing
						// a BinaryReader closes the stream beneath it.
						instance.elevation = new System.IO.BinaryReader(stream).ReadSingle();
						continue;
					case 4:
						instance.offsetToBase = new System.IO.BinaryReader(stream).ReadSingle();
						continue;
					case 5:
						instance.offsetToSurvey = new System.IO.BinaryReader(stream).ReadSingle();
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// A field whose data ran past the end offset leaves Position beyond limit, and that
			// case is rejected rather than accepted.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, LevelDef instance)
		{
			// For example, id "a" with a null name encodes to 18 bytes: key, length and character
			// for the id, then 5 bytes for each float.
			if (instance.id != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.id);
			}
			if (instance.name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
			}
			stream.WriteByte(29);
			new System.IO.BinaryWriter(stream).Write(instance.elevation);
			stream.WriteByte(37);
			new System.IO.BinaryWriter(stream).Write(instance.offsetToBase);
			stream.WriteByte(45);
			new System.IO.BinaryWriter(stream).Write(instance.offsetToSurvey);
		}
	}

	/// <summary>
	/// The levels of a CAD model, stored as one blob in LevelGridData.
	/// </summary>
	public class LevelDefCollection
	{
		public List<LevelDef> levels { get; set; }

		/// <summary>
		/// Reads until the buffer ends. Each field 1 is one length-prefixed LevelDef, appended in
		/// stream order, and an empty buffer leaves levels null.
		/// </summary>
		public static LevelDefCollection Deserialize(byte[] buffer){ LevelDefCollection instance = new LevelDefCollection(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static LevelDefCollection Deserialize(System.IO.Stream stream, LevelDefCollection instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						if (instance.levels == null)
							instance.levels = new List<LevelDef>();
						instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, LevelDefCollection instance)
		{
			if (instance.levels != null)
				foreach (var i in instance.levels)
				{
					// Key 10 is field 1 with the length-delimited wire type (1 * 8 + 2). Each
					// level is encoded into a scratch stream so that its length can be written
					// first.
					stream.WriteByte(10);
					using (var ms = new System.IO.MemoryStream())
					{
						LevelDef.Serialize(ms, i);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						// Copies only Length bytes, because GetBuffer can return a larger internal
						// array.
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
		}
		public static byte[] SerializeToBytes(LevelDefCollection instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
