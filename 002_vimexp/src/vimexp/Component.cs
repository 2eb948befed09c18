/*
 * Converts one component record to and from the Protocol Buffers wire format. The record holds an
 * identity, a type, materials, a transform, property entries, light settings and model references.
 * The byte-array and stream entry points all feed one of three readers, which differ only in where
 * the message ends: at the end of the stream, after a varint length prefix read first, or after a
 * length the caller passes. Each reader first resets type and light_type to their defaults and
 * makes sure the three lists exist, then fills fields as keys arrive. Serialize writes the fields
 * in ascending field-number order, and SerializeToBytes wraps it to return an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;
namespace vimexp
{
	public class Component
	{
		/// <summary>
		/// Written as field 1 on every Serialize call. A reader overwrites it only when field 1
		/// appears, so an instance that is deserialized into again keeps its old id otherwise.
		/// </summary>
		public Guid id;

		/// <summary>
		/// Field 2 is read as a varint and cast straight to ComponentType. Each reader sets it to
		/// PROPS before parsing, so PROPS is the result when field 2 is absent.
		/// </summary>
		public ComponentType type { get; set; }

		public string phase { get; set; }

		/// <summary>
		/// Repeated field 3, where each occurrence appends one Guid. Readers create the list only
		/// when it is null, so parsing into a reused instance appends to the entries already there.
		/// </summary>
		public List<Guid> materials;

		/// <summary>
		/// Fields 5, 6 and 7 (rotation, position, scale) are written on every Serialize call, even
		/// when they hold default values.
		/// </summary>
		public Matrix3x3 rotation;

		public Vector3d position;

		public Vector3 scale;

		public Guid parent_id;

		public Guid prop_id;

		/// <summary>
		/// Repeated field 10, where each occurrence appends one entry, following the same
		/// append-on-reuse rule as materials.
		/// </summary>
		public List<EntryUIntUInt> props { get; set; }

		/// <summary>
		/// Stored on the wire as the field 11 varint. Readers cast the number without checking it
		/// against these three members.
		/// </summary>
		public enum LightType
		{
			POINT = 0,
			DIRECTIONAL = 1,
			SPOT = 2
		}


		public LightType light_type { get; set; }

		public Vector3 color;

		/// <summary>
		/// Fields 14 and 15 (intensity, range) and field 16 (spot_angle) are fixed32 values, stored
		/// as 4-byte little-endian floats.
		/// </summary>
		public float intensity { get; set; }

		public float range { get; set; }

		public float spot_angle { get; set; }

		public Vector3 light_source_pos;

		public Guid props_id;

		public string authoring_tool_id { get; set; }

		/// <summary>
		/// Field 20 is a varint. Readers truncate the 64-bit value to int.
		/// </summary>
		public int color_temperature { get; set; }

		public List<Guid> model_id;

		/// <summary>
		/// Field 22 is the only nested message that Serialize omits when it is null. Readers
		/// allocate it only when it is first seen and otherwise fill the existing object.
		/// </summary>
		public Matrix3x3d rotationD { get; set; }

		/// <summary>
		/// Creates a fresh instance and parses until the stream runs out, so the stream must
		/// contain this message and nothing after it.
		/// </summary>
		public static Component Deserialize(System.IO.Stream stream)
		{
			var instance = new Component();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads a varint byte count first and stops there, which allows several messages to follow
		/// one another in one stream.
		/// </summary>
		public static Component DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Component();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Component DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Component();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the array in a MemoryStream, so the whole array is parsed as one message.
		/// </summary>
		public static Component Deserialize(byte[] buffer)
		{
			var instance = new Component();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Component Deserialize(byte[] buffer, Component instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Component Deserialize(System.IO.Stream stream, Component instance)
		{
			// Reads only the fixed32 floats and shares the stream position with the ProtocolParser
			// calls. It is not disposed, because disposing a BinaryReader closes the stream it
			// wraps.
			BinaryReader br = new BinaryReader(stream);
			// Defaults are reset on every call, but other scalar fields are not, so values missing
			// from the data keep what the instance already held.
			instance.type = ComponentType.PROPS;
			if(instance.materials == null)
				instance.materials = new List<Guid>();
			if(instance.props == null)
				instance.props = new List<EntryUIntUInt>();
			instance.light_type = LightType.POINT;
			if(instance.model_id == null)
				instance.model_id = new List<Guid>();
			while (true)
			{
				// Reaching the end of the stream between fields is the normal end of the message
				// here. The length-bounded readers treat it as an error instead.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Single-byte keys are matched directly as (field << 3) | wire type. For example,
				// 10 is field 1 length-delimited, 16 is field 2 varint and 117 is field 14
				// fixed32. A field from 1 to 15 sent with a different wire type fails these
				// matches and is skipped further down.
				if(keyByte == 10) {
					// Passing the field by ref lets the helper fill it in place.
					Guid.DeserializeLengthDelimited(stream, ref instance.id);
					continue;
				}
				if(keyByte == 16) {
					instance.type = (ComponentType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 26) {
					instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 34) {
					instance.phase = ProtocolParser.ReadString(stream);
					continue;
				}
				if(keyByte == 42) {
					Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
					continue;
				}
				if(keyByte == 50) {
					Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
				}
				if(keyByte == 58) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
					continue;
				}
				if(keyByte == 66) {
					Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
					continue;
				}
				if(keyByte == 74) {
					Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
					continue;
				}
				if(keyByte == 82) {
					instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 88) {
					instance.light_type = (LightType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 106) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.color);
					continue;
				}
				if(keyByte == 117) {
					instance.intensity = br.ReadSingle();
					continue;
				}
				if(keyByte == 125) {
					instance.range = br.ReadSingle();
					continue;
				}
				// Any other byte starts a key that these matches do not cover. ReadKey decodes the
				// rest of the varint from this first byte, so field 16 as fixed32 arrives as bytes
				// 133, 1 and yields Field 16 with WireType Fixed32.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					// Field number 0 is never valid, so it signals that the read position is
					// misaligned.
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						// A known field with an unexpected wire type leaves the switch and its
						// value is skipped below.
						if(key.WireType != Wire.Fixed32)
							break;
						instance.spot_angle = br.ReadSingle();
						continue;
					case 17:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
						continue;
					case 18:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
						continue;
					case 19:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.authoring_tool_id = ProtocolParser.ReadString(stream);
						continue;
					case 20:
						if(key.WireType != Wire.Varint)
							break;
						instance.color_temperature = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
						continue;
					case 22:
						if(key.WireType != Wire.LengthDelimited)
							break;
						// Reuses an existing matrix object rather than replacing it, in line with
						// how the list fields are reused.
						if(instance.rotationD == null)
							instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
						else
							Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
						continue;
				}
				// Reached for unknown fields and for known fields whose wire type did not match.
				// The value is consumed according to its wire type, so parsing resumes at the next
				// key.
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		/// <summary>
		/// Same field handling as the stream reader, but bounded by a varint length prefix. The
		/// stream must support Position.
		/// </summary>
		public static Component DeserializeLengthDelimited(Stream stream, Component instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.type = ComponentType.PROPS;
			if(instance.materials == null)
				instance.materials = new List<Guid>();
			if(instance.props == null)
				instance.props = new List<EntryUIntUInt>();
			instance.light_type = LightType.POINT;
			if(instance.model_id == null)
				instance.model_id = new List<Guid>();
			// The prefix counts only body bytes, so the current position is added after the prefix
			// is read. For example, a prefix of 20 that ends at position 5 gives limit 25.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly at limit ends the message. Landing past it means a value ran
				// across the boundary, which is reported as an error.
				if(stream.Position >= limit) {
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// The data ended before the declared length was reached.
				if (keyByte == -1)
					throw new EndOfStreamException();
				if(keyByte == 10) {
					Guid.DeserializeLengthDelimited(stream, ref instance.id);
					continue;
				}
				if(keyByte == 16) {
					instance.type = (ComponentType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 26) {
					instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 34) {
					instance.phase = ProtocolParser.ReadString(stream);
					continue;
				}
				if(keyByte == 42) {
					Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
					continue;
				}
				if(keyByte == 50) {
					Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
				}
				if(keyByte == 58) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
					continue;
				}
				if(keyByte == 66) {
					Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
					continue;
				}
				if(keyByte == 74) {
					Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
					continue;
				}
				if(keyByte == 82) {
					instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 88) {
					instance.light_type = (LightType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 106) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.color);
					continue;
				}
				if(keyByte == 117) {
					instance.intensity = br.ReadSingle();
					continue;
				}
				if(keyByte == 125) {
					instance.range = br.ReadSingle();
					continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType != Wire.Fixed32)
							break;
						instance.spot_angle = br.ReadSingle();
						continue;
					case 17:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
						continue;
					case 18:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
						continue;
					case 19:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.authoring_tool_id = ProtocolParser.ReadString(stream);
						continue;
					case 20:
						if(key.WireType != Wire.Varint)
							break;
						instance.color_temperature = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
						continue;
					case 22:
						if(key.WireType != Wire.LengthDelimited)
							break;
						if(instance.rotationD == null)
							instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
						else
							Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
						continue;
				}
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the byte count and no
		/// prefix is read from the stream.
		/// </summary>
		public static Component DeserializeLength(Stream stream, int length, Component instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.type = ComponentType.PROPS;
			if(instance.materials == null)
				instance.materials = new List<Guid>();
			if(instance.props == null)
				instance.props = new List<EntryUIntUInt>();
			instance.light_type = LightType.POINT;
			if(instance.model_id == null)
				instance.model_id = new List<Guid>();
			// The limit is absolute, so the count is measured from wherever the stream currently
			// stands.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit) {
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				if(keyByte == 10) {
					Guid.DeserializeLengthDelimited(stream, ref instance.id);
					continue;
				}
				if(keyByte == 16) {
					instance.type = (ComponentType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 26) {
					instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 34) {
					instance.phase = ProtocolParser.ReadString(stream);
					continue;
				}
				if(keyByte == 42) {
					Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
					continue;
				}
				if(keyByte == 50) {
					Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
				}
				if(keyByte == 58) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
					continue;
				}
				if(keyByte == 66) {
					Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
					continue;
				}
				if(keyByte == 74) {
					Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
					continue;
				}
				if(keyByte == 82) {
					instance.props.Add(EntryUIntUInt.DeserializeLengthDelimited(stream));
					continue;
				}
				if(keyByte == 88) {
					instance.light_type = (LightType)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 106) {
					Vector3.DeserializeLengthDelimited(stream, ref instance.color);
					continue;
				}
				if(keyByte == 117) {
					instance.intensity = br.ReadSingle();
					continue;
				}
				if(keyByte == 125) {
					instance.range = br.ReadSingle();
					continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType != Wire.Fixed32)
							break;
						instance.spot_angle = br.ReadSingle();
						continue;
					case 17:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Vector3.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
						continue;
					case 18:
						if(key.WireType != Wire.LengthDelimited)
							break;
						Guid.DeserializeLengthDelimited(stream, ref instance.props_id);
						continue;
					case 19:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.authoring_tool_id = ProtocolParser.ReadString(stream);
						continue;
					case 20:
						if(key.WireType != Wire.Varint)
							break;
						instance.color_temperature = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						if(key.WireType != Wire.LengthDelimited)
							break;
						instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
						continue;
					case 22:
						if(key.WireType != Wire.LengthDelimited)
							break;
						if(instance.rotationD == null)
							instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
						else
							Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
						continue;
				}
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		/// <summary>
		/// Fields 1, 2, 5 to 9, 11, 13 to 18 and 20 are written on every call. Materials, phase,
		/// props, authoring_tool_id, model_id and rotationD are omitted when null, and an empty
		/// list writes nothing.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Component instance)
		{
			// Used only for the float fields. Like the reader, it is left undisposed so that the
			// caller's stream stays open.
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(10);
			// Each nested message is first written to a scratch MemoryStream, so that its byte
			// count is known for the varint length prefix that must come before it.
			using (var msi = new MemoryStream()) {
				Guid.Serialize(msi, instance.id);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				// GetBuffer returns the whole internal array, which can be longer than the data,
				// so only pos_msi bytes are copied.
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			if(instance.materials != null)
				foreach(var element in instance.materials)
					{
				stream.WriteByte(26);
				using (var msi = new MemoryStream()) {
					Guid.Serialize(msi, element);
					uint pos_msi=(uint)msi.Length;
					ProtocolParser.WriteUInt32(stream, pos_msi);
					stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
				}
			}
			// A null phase is left out, while an empty string is written as a zero-length UTF-8
			// value.
			if(instance.phase != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.phase));
			}
			stream.WriteByte(42);
			using (var msi = new MemoryStream()) {
				Matrix3x3.Serialize(msi, instance.rotation);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(50);
			using (var msi = new MemoryStream()) {
				Vector3d.Serialize(msi, instance.position);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(58);
			using (var msi = new MemoryStream()) {
				Vector3.Serialize(msi, instance.scale);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(66);
			using (var msi = new MemoryStream()) {
				Guid.Serialize(msi, instance.parent_id);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(74);
			using (var msi = new MemoryStream()) {
				Guid.Serialize(msi, instance.prop_id);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			if(instance.props != null)
				foreach(var element in instance.props)
					{
				stream.WriteByte(82);
				using (var msi = new MemoryStream()) {
					EntryUIntUInt.Serialize(msi, element);
					uint pos_msi=(uint)msi.Length;
					ProtocolParser.WriteUInt32(stream, pos_msi);
					stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
				}
			}
			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.light_type);
			stream.WriteByte(106);
			using (var msi = new MemoryStream()) {
				Vector3.Serialize(msi, instance.color);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			stream.WriteByte(117);
			// Written as 4 raw little-endian bytes straight after its key byte, matching what
			// br.ReadSingle expects on the read side.
			bw.Write(instance.intensity);
			stream.WriteByte(125);
			bw.Write(instance.range);
				// Field numbers from 16 up need a two-byte varint key. For example, (16 << 3) | 5
				// = 133 encodes as 0x85 0x01, which is the bytes 133, 1. The later pairs follow
				// the same rule with wire type 2 or 0.
				stream.Write(new byte[]{133,1}, 0, 2);
			bw.Write(instance.spot_angle);
				stream.Write(new byte[]{138,1}, 0, 2);
			using (var msi = new MemoryStream()) {
				Vector3.Serialize(msi, instance.light_source_pos);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
				stream.Write(new byte[]{146,1}, 0, 2);
			using (var msi = new MemoryStream()) {
				Guid.Serialize(msi, instance.props_id);
				uint pos_msi=(uint)msi.Length;
				ProtocolParser.WriteUInt32(stream, pos_msi);
				stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
			}
			if(instance.authoring_tool_id != null)
			{
				stream.Write(new byte[]{154,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id));
			}
				stream.Write(new byte[]{160,1}, 0, 2);
			// A negative int sign-extends to a large ulong and is written as a ten-byte varint.
			// The reader's cast to int recovers the original value.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.color_temperature);
			if(instance.model_id != null)
				foreach(var element in instance.model_id)
					{
				stream.Write(new byte[]{170,1}, 0, 2);
				using (var msi = new MemoryStream()) {
					Guid.Serialize(msi, element);
					uint pos_msi=(uint)msi.Length;
					ProtocolParser.WriteUInt32(stream, pos_msi);
					stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
				}
			}
			// Written only when the matrix is set, which matches the reader's lazy allocation of
			// this field.
			if(instance.rotationD != null)
			{
				stream.Write(new byte[]{178,1}, 0, 2);
				using (var msi = new MemoryStream()) {
					Matrix3x3d.Serialize(msi, instance.rotationD);
					uint pos_msi=(uint)msi.Length;
					ProtocolParser.WriteUInt32(stream, pos_msi);
					stream.Write(msi.GetBuffer(), 0, (int)pos_msi);
				}
			}
		}
		/// <summary>
		/// ToArray copies only the bytes that were written, unlike GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(Component instance)
		{
			using (var ms = new MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
