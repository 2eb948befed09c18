/*
 * Holds scene metadata: a project location, a positioning type, a flag for the applied location,
 * current and previous sync-clashes options, presets and a state guid. It reads and writes this
 * data as protocol buffer bytes in the same hand-written pattern as the other messages.
 * ApplyProjectLocationAsFarOffset uses project_location to rewrite a transform's origin and axes
 * in place. The three reading loops share one key switch and reset only positioning, to
 * SharedCoordinates, before reading. Nested messages are read through their own length-delimited
 * readers and written through a temporary buffer so each length can go before its body.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Additional metadata of the scene published from GSP
	/// </summary>
	public class SceneDescContent
	{
		/// <summary>
		/// Project location for this scene from the Model document's private storage
		/// </summary>
		public SProjectLocation project_location { get; set; }
		/// <summary>
		/// Information of how does current document (that published the scene) related to the scene it published
		/// </summary>
		public PositioningType positioning { get; set; }
		/// <summary>
		/// Flag describing if project location has been applied or not
		/// </summary>
		public bool apply_project_location{ get; set; }
		/// <summary>
		/// If any document should be aligned each other, contains the last aligned options
		/// </summary>
		public SyncClashesOptions sync_clashes_options { get; set; }
		/// <summary>
		/// Previous selected alignment options in case of undoing alignment operations
		/// </summary>
		public SyncClashesOptions prev_sync_clashes_options { get; set; }
		/// <summary>
		/// Data about user-defined alignment presets
		/// </summary>
		public SyncClashesPresets sync_clashes_presets { get; set; }
		/// <summary>
		/// Guid of State3d describing the scene
		/// </summary>
		public string scene3d_state_guid { get; set; }

		/// <summary>
		/// Custom method that moves a given transform described in model coordinate system
		/// to its proper position in viewer's coordinate system
		/// through the far offset
		/// </summary>
		public void ApplyProjectLocationAsFarOffset(Transform_d transform, bool fromWorld = true)
		{
			// The origin is converted with ConvertToNavis, shifted through project_location, then
			// converted back with ConvertToViewer and stored. The caller's transform is changed in
			// place and nothing is returned.
			Vector3d pos = Vector3d.ConvertToNavis(transform.Orig);
			// fromWorld, true by default, picks ConvertLocationFromWorld, and false picks
			// ConvertLocationToWorld; both update pos through ref rather than returning a value.
			if (fromWorld)
			{
				ralveto.Utils.ConvertLocationFromWorld(project_location, ref pos);
			}
			else
			{
				ralveto.Utils.ConvertLocationToWorld(project_location, ref pos);
			}
			transform.Orig = Vector3d.ConvertToViewer(pos);
			// Each basis vector goes through the direction conversion instead of the location
			// methods, receiving the same fromWorld flag, and is wrapped in the same pair of
			// ConvertToNavis and ConvertToViewer calls as the origin.
			transform.BasisX = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisX), fromWorld));
			transform.BasisY = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisY), fromWorld));
			transform.BasisZ = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisZ), fromWorld));
		}



		#region Standard Binary Protocol Buffer Serialization

		/// <summary>
		/// Parses the whole stream into a new instance, reading until the stream reports its end.
		/// </summary>
		public static SceneDescContent Deserialize(Stream stream)
		{
			var instance = new SceneDescContent();
			Deserialize(stream, instance);
			return instance;
		}

		public static SceneDescContent DeserializeLengthDelimited(Stream stream)
		{
			SceneDescContent instance = new SceneDescContent();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SceneDescContent DeserializeLength(Stream stream, int length)
		{
			SceneDescContent instance = new SceneDescContent();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SceneDescContent Deserialize(byte[] buffer)
		{
			SceneDescContent instance = new SceneDescContent();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing instance: positioning is reset to SharedCoordinates first, and
		/// every other field keeps its value unless its key appears in the buffer.
		/// </summary>
		public static SceneDescContent Deserialize(byte[] buffer, SceneDescContent instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneDescContent Deserialize(Stream stream, SceneDescContent instance)
		{
			// This is the value positioning keeps when key 16 is absent, so a message without it
			// reads the same as one that wrote SharedCoordinates explicitly.
			instance.positioning = PositioningType.SharedCoordinates;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				
				// Keys 16 and 24 are fields 2 and 3 as varints; 10, 34, 42, 50 and 58 are fields
				// 1, 4, 5, 6 and 7 with the length-delimited wire type.
				switch(keyByte)
				{
					case 10:
						// A missing project location is created from the data; an existing one
						// goes to the overload that reads into it instead of being replaced by a
						// new object.
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 16:
						// The varint is truncated to int and cast; a number with no matching
						// PositioningType member is stored as that raw value.
						instance.positioning = (PositioningType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.apply_project_location = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						if(instance.sync_clashes_options == null)
							instance.sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.sync_clashes_options);
						continue;
					case 42:
						// prev_sync_clashes_options uses the same type and reader as
						// sync_clashes_options; only the key, 42 rather than 34, tells them apart,
						// so swapping the keys would swap the two option sets.
						if(instance.prev_sync_clashes_options == null)
							instance.prev_sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.prev_sync_clashes_options);
						continue;
					case 50:
						if(instance.sync_clashes_presets == null)
							instance.sync_clashes_presets = SyncClashesPresets.DeserializeLengthDelimited(stream);
						else
							SyncClashesPresets.DeserializeLengthDelimited(stream, instance.sync_clashes_presets);
						continue;
					case 58:
						// The guid is read as a plain string; nothing here checks its format.
						instance.scene3d_state_guid = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Multi-byte keys and unknown fields are decoded and skipped, and a
						// decoded field number 0 is treated as corrupt data.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			

			

			return instance;
		}

		public static SceneDescContent DeserializeLengthDelimited(Stream stream, SceneDescContent instance)
		{
			instance.positioning = PositioningType.SharedCoordinates;
			// The length prefix plus the current Position gives an absolute limit: a prefix of 30
			// read so that Position is 200 afterwards stops the loop at 230.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// A stream ending before the limit means the message was cut short, so this throws
				// instead of returning a partial instance.
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 16:
						instance.positioning = (PositioningType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.apply_project_location = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						if(instance.sync_clashes_options == null)
							instance.sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.sync_clashes_options);
						continue;
					case 42:
						if(instance.prev_sync_clashes_options == null)
							instance.prev_sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.prev_sync_clashes_options);
						continue;
					case 50:
						if(instance.sync_clashes_presets == null)
							instance.sync_clashes_presets = SyncClashesPresets.DeserializeLengthDelimited(stream);
						else
							SyncClashesPresets.DeserializeLengthDelimited(stream, instance.sync_clashes_presets);
						continue;
					case 58:
						instance.scene3d_state_guid = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A nested reader or skip that ran past the limit leaves Position beyond it and is
			// reported here.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static SceneDescContent DeserializeLength(Stream stream, int length, SceneDescContent instance)
		{
			instance.positioning = PositioningType.SharedCoordinates;
			// The caller supplies the byte count instead of it being read from the stream; the
			// rest matches the length-delimited reader.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						if(instance.project_location == null)
							instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 16:
						instance.positioning = (PositioningType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.apply_project_location = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						if(instance.sync_clashes_options == null)
							instance.sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.sync_clashes_options);
						continue;
					case 42:
						if(instance.prev_sync_clashes_options == null)
							instance.prev_sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.prev_sync_clashes_options);
						continue;
					case 50:
						if(instance.sync_clashes_presets == null)
							instance.sync_clashes_presets = SyncClashesPresets.DeserializeLengthDelimited(stream);
						else
							SyncClashesPresets.DeserializeLengthDelimited(stream, instance.sync_clashes_presets);
						continue;
					case 58:
						instance.scene3d_state_guid = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static void Serialize(Stream stream, SceneDescContent instance)
		{
			// Null project location is left out, so readers keep null or, when merging, the old
			// value.
			if(instance.project_location != null)
			{
				stream.WriteByte(10);
				// The nested message is written into a temporary buffer first so its byte length
				// can be written before it; only size bytes of GetBuffer are copied.
				using (var ms = new MemoryStream())
				{
					SProjectLocationSerializer.Serialize(ms, instance.project_location);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			// positioning is written every time, even when it equals SharedCoordinates, so the
			// value is explicit on the wire.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.positioning);
		
			// The flag has no null state and is written even when false.
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.apply_project_location);
			if(instance.sync_clashes_options != null)
			{
				stream.WriteByte(34);
				using (var ms = new MemoryStream())
				{
					SyncClashesOptions.Serialize(ms, instance.sync_clashes_options);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			// The previous options are written only when present, under key 42 so they do not
			// overwrite the current options on reading.
			if(instance.prev_sync_clashes_options != null)
			{
				stream.WriteByte(42);
				using (var ms = new MemoryStream())
				{
					SyncClashesOptions.Serialize(ms, instance.prev_sync_clashes_options);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			if(instance.sync_clashes_presets != null)
			{
				stream.WriteByte(50);
				using (var ms = new MemoryStream())
				{
					SyncClashesPresets.Serialize(ms, instance.sync_clashes_presets);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			// The guid is written as UTF-8 bytes only when non-null; an empty string is still
			// written.
			if(instance.scene3d_state_guid != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.scene3d_state_guid));
			}
		}

		public static byte[] SerializeToBytes(SceneDescContent instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray returns only the bytes Serialize wrote, not the stream's spare buffer
				// capacity.
				return ms.ToArray();				
			}
		}

		#endregion

	}

}
