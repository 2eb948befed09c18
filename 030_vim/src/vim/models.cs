/*
 * Encodes and decodes three message types in the protocol buffer wire format through the
 * ProtocolParser helpers: a marker filter preset operation, a batch of such operations, and a date
 * offset made of a unit and a count. Each type offers three read modes that share one
 * field-dispatch loop: read to the end of the stream, read a varint length prefix and stop after
 * that many bytes, or stop after a length the caller already knows. Nested messages are always
 * read through their own length-delimited reader. They are written by serializing into a scratch
 * MemoryStream first, so their byte length can be written before them. The batch type nests the
 * operation type under field 1, and the operation type nests presets and order items under fields
 * 2 to 5.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
	/// <summary>
	/// Carries one request about marker filter presets: a code that picks the kind of operation,
	/// plus input and output lists of presets and order items. The serializer and the readers below
	/// handle the code and the four lists.
	/// </summary>
	public class MarkerFilterPresetOperation
	{
		/// <summary>
		/// Values are written as a varint under field 1. GetAll is 0, so it is also what every
		/// reader leaves when field 1 is missing from the data.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5
		}

		/// <summary>
		/// On reading, any integer from the stream is cast straight to this enum, so numbers
		/// outside 0 to 5 are kept as unnamed enum values rather than rejected.
		/// </summary>
		public MarkerFilterPresetOperation.Code code { get;set; }

		public long db_request_id;

		/// <summary>
		/// Filled from field 2 (key byte 18). Each element is its own length-delimited
		/// MarkerFilterPreset message.
		/// </summary>
		public List<vim.MarkerFilterPreset> in_presets { get;set; }

		/// <summary>
		/// Filled from field 3 (key byte 26). Each element is a length-delimited
		/// MarkerFilterPresetsOrder.Item message.
		/// </summary>
		public List<vim.MarkerFilterPresetsOrder.Item> in_orders { get;set; }

		public ralveto.ProjectReference projectReference;

		/// <summary>
		/// Filled from field 4 (key byte 34), in the same element format as in_presets.
		/// </summary>
		public List<vim.MarkerFilterPreset> out_presets { get;set; }

		/// <summary>
		/// Filled from field 5 (key byte 42), in the same element format as in_orders.
		/// </summary>
		public List<vim.MarkerFilterPresetsOrder.Item> out_orders { get;set; }

		/// <summary>
		/// Deserialize the instance from the stream.
		/// </summary>
		public static MarkerFilterPresetOperation Deserialize(Stream stream)
		{
			// Each factory builds a fresh instance, so all four lists start null and are created
			// by the reader it delegates to.
			var instance = new MarkerFilterPresetOperation();
			Deserialize(stream, instance);
			return instance;
		}

        /// <summary>
        /// Deserialize a length delimited stream into the given instance.
        /// </summary>
        public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream)
        {
            // The stream must be positioned at the varint length prefix, not at a key byte. This
            // is the form in which the batch type stores each operation.
            var instance = new MarkerFilterPresetOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Deserialize exactly length bytes from the stream into the given instance.
        /// </summary>
        public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length)
        {
            // For a length known from outside the message, such as an enclosing framing, so no
            // prefix is read here.
            var instance = new MarkerFilterPresetOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream, so the whole array is read as one message that ends
        /// at the buffer's end.
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPresetOperation();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the caller's instance. The reader only creates lists that are null, so elements
        /// already in them stay and decoded ones are appended after them.
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(byte[] buffer, MarkerFilterPresetOperation instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Read fields from the steam and fill in the values for the suplied instance
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(Stream stream, MarkerFilterPresetOperation instance)
        {
            // Resetting code first means a message without field 1 decodes as GetAll, even if the
            // instance held another code. Lists are not cleared, only created when null, so
            // repeated calls on one instance accumulate elements.
            instance.code = MarkerFilterPresetOperation.Code.GetAll;
            if(instance.in_presets == null)
                instance.in_presets = new List<vim.MarkerFilterPreset>();
            if(instance.in_orders == null)
                instance.in_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            if(instance.out_presets == null)
                instance.out_presets = new List<vim.MarkerFilterPreset>();
            if(instance.out_orders == null)
                instance.out_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            // This mode has no length bound: it reads keys until ReadByte returns -1. The stream
            // must therefore hold exactly this one message and nothing after it.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // Each case value is a single-byte key: the field number shifted left by three,
                // plus the wire type. 8 is field 1 as a varint (type 0), and 18, 26, 34 and 42 are
                // fields 2 to 5 as length-delimited values (type 2), e.g. 34 = 4 << 3 | 2.
                switch (keyByte)
                {
                    case 8:
                        instance.code = (MarkerFilterPresetOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // The nested reader consumes its own length prefix and stops at the end of
                        // that element, leaving the stream at the next key of this message.
                        instance.in_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.in_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.out_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.out_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other byte starts a key that ReadKey finishes decoding, which may
                        // take more bytes for large field numbers. Field number 0 cannot occur in
                        // valid data and aborts the read. Otherwise SkipKey passes over the value
                        // according to its wire type, so unknown fields are ignored.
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

        public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream, MarkerFilterPresetOperation instance)
        {
            instance.code = MarkerFilterPresetOperation.Code.GetAll;
            if(instance.in_presets == null)
                instance.in_presets = new List<vim.MarkerFilterPreset>();
            if(instance.in_orders == null)
                instance.in_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            if(instance.out_presets == null)
                instance.out_presets = new List<vim.MarkerFilterPreset>();
            if(instance.out_orders == null)
                instance.out_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            // The length prefix is a varint counted from just after itself. For example, reading
            // prefix 5 from position 0 leaves Position at 1, so limit is 6 and bytes 1 to 5 form
            // the message. Position is read here, so the stream must support it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of data inside the declared length is an error here. In the
                // unbounded reader, by contrast, end of stream is the normal stop.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (MarkerFilterPresetOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.in_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.in_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.out_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.out_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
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

            // The loop checks the bound only between keys, so a nested value or a skipped field
            // can run past the limit. Ending anywhere but exactly on the limit means the prefix
            // and the content disagree.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length, MarkerFilterPresetOperation instance)
        {
            instance.code = MarkerFilterPresetOperation.Code.GetAll;
            if(instance.in_presets == null)
                instance.in_presets = new List<vim.MarkerFilterPreset>();
            if(instance.in_orders == null)
                instance.in_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            if(instance.out_presets == null)
                instance.out_presets = new List<vim.MarkerFilterPreset>();
            if(instance.out_orders == null)
                instance.out_orders = new List<vim.MarkerFilterPresetsOrder.Item>();
            // The caller has already consumed whatever gave the length, so the bound starts at the
            // current position. Apart from the bound, reading works as in the length-delimited
            // reader.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (MarkerFilterPresetOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.in_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.in_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.out_presets.Add(vim.MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.out_orders.Add(vim.MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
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

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

		public static void Serialize(Stream stream, MarkerFilterPresetOperation instance)
		{
			// Field 1 is written unconditionally, even for GetAll, so every serialized operation
			// starts with key byte 8 and a varint code.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			// Null lists and empty lists both write nothing, and the readers return empty lists in
			// either case, so null does not survive a round trip.
			if(instance.in_presets != null)
			{
				foreach(var element in instance.in_presets)
				{
					stream.WriteByte(18);
					// The element is serialized into a scratch stream first because its length
					// must be written before its bytes. The outer key byte has already been
					// written above.
					using (var msElement = new MemoryStream())
					{
						vim.MarkerFilterPreset.Serialize(msElement, element);
						var buffer = msElement.ToArray();
						// The length is written as a varint, then exactly that many bytes are
						// copied. This matches what the element's DeserializeLengthDelimited reads
						// back.
						uint bufferLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, bufferLength);
						stream.Write(buffer, 0, (int)bufferLength);
					}
				}
			}
			if(instance.in_orders != null)
			{
				foreach(var element in instance.in_orders)
				{
					stream.WriteByte(26);
					using (var msElement = new MemoryStream())
					{
						vim.MarkerFilterPresetsOrder.Item.Serialize(msElement, element);
						var buffer = msElement.ToArray();
						uint bufferLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, bufferLength);
						stream.Write(buffer, 0, (int)bufferLength);
					}
				}
			}
			if(instance.out_presets != null)
			{
				foreach(var element in instance.out_presets)
				{
					stream.WriteByte(34);
					using (var msElement = new MemoryStream())
					{
						vim.MarkerFilterPreset.Serialize(msElement, element);
						var buffer = msElement.ToArray();
						uint bufferLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, bufferLength);
						stream.Write(buffer, 0, (int)bufferLength);
					}
				}
			}
			if(instance.out_orders != null)
			{
				foreach(var element in instance.out_orders)
				{
					stream.WriteByte(42);
					using (var msElement = new MemoryStream())
					{
						vim.MarkerFilterPresetsOrder.Item.Serialize(msElement, element);
						var buffer = msElement.ToArray();
						uint bufferLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, bufferLength);
						stream.Write(buffer, 0, (int)bufferLength);
					}
				}
			}
		}

		/// <summary>
		/// Serializes into a MemoryStream and returns its contents. The result has no length
		/// prefix, so it pairs with Deserialize(byte[]) rather than the length-delimited readers.
		/// </summary>
		public static byte[] SerializeToBytes(vim.MarkerFilterPresetOperation instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
                vim.MarkerFilterPresetOperation.Serialize(ms, instance);
                return ms.ToArray();
			}
		}
	}
}
namespace vim
{
	/// <summary>
	/// Wraps a list of operations as repeated field 1, each element being one length-delimited
	/// MarkerFilterPresetOperation.
	/// </summary>
	public class MarkerFilterPresetOperations
	{
		/// <summary>
		/// The readers create this list only if it is null and then append to it, so decoding into
		/// a reused instance adds to what it already holds.
		/// </summary>
		public List<vim.MarkerFilterPresetOperation> operations { get;set; }

		/// <summary>
		/// Deserialize the instance from the stream.
		/// </summary>
		public static MarkerFilterPresetOperations Deserialize(Stream stream)
		{
			var instance = new vim.MarkerFilterPresetOperations();
			Deserialize(stream, instance);
			return instance;
		}

        /// <summary>
        /// Deserialize a length delimited stream into the given instance.
        /// </summary>
        public static MarkerFilterPresetOperations DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPresetOperations();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Deserialize exactly length bytes from the stream into the given instance.
        /// </summary>
        public static MarkerFilterPresetOperations DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPresetOperations();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerFilterPresetOperations Deserialize(byte[] buffer)
        {
            var instance = new vim.MarkerFilterPresetOperations();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerFilterPresetOperations Deserialize(byte[] buffer, MarkerFilterPresetOperations instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Read fields from the steam and fill in the values for the suplied instance
        /// </summary>
        public static MarkerFilterPresetOperations Deserialize(Stream stream, vim.MarkerFilterPresetOperations instance)
        {
            if(instance.operations == null)
                instance.operations = new List<vim.MarkerFilterPresetOperation>();
            // Uses the same stop rule as the operation's unbounded reader: end of stream ends the
            // message.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // The switch has only a default branch, and key byte 10 (field 1, wire type 2) is
                // tested inside it. The break there leaves only the switch, so the while loop goes
                // on to the next key.
                switch (keyByte)
                {
                    default:
                        if (keyByte == 10)
                        {
                            // Each operation's own reader consumes the length prefix written by
                            // Serialize below, and it resets that operation's code before reading.
                            instance.operations.Add(vim.MarkerFilterPresetOperation.DeserializeLengthDelimited(stream));
                        }
                        else
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                            ProtocolParser.SkipKey(stream, key);
                        }
                        break;
                }
            }

            return instance;
        }

        public static MarkerFilterPresetOperations DeserializeLengthDelimited(Stream stream, vim.MarkerFilterPresetOperations instance)
        {
            if(instance.operations == null)
                instance.operations = new List<vim.MarkerFilterPresetOperation>();
            // Uses the same bound arithmetic as the operation type: the varint length plus the
            // position just after it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    default:
                        if (keyByte == 10)
                        {
                            instance.operations.Add(vim.MarkerFilterPresetOperation.DeserializeLengthDelimited(stream));
                        }
                        else
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                            ProtocolParser.SkipKey(stream, key);
                        }
                        break;
                }
            }

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static MarkerFilterPresetOperations DeserializeLength(Stream stream, int length, vim.MarkerFilterPresetOperations instance)
        {
            if(instance.operations == null)
                instance.operations = new List<vim.MarkerFilterPresetOperation>();
            // The bound comes from the caller's length rather than a prefix. Data ending before
            // the bound throws EndOfStreamException, and overshooting it throws
            // InvalidOperationException.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    default:
                        if (keyByte == 10)
                        {
                            instance.operations.Add(vim.MarkerFilterPresetOperation.DeserializeLengthDelimited(stream));
                        }
                        else
                        {
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            
                            ProtocolParser.SkipKey(stream, key);
                        }
                        break;
                }
            }

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

		public static void Serialize(Stream stream, vim.MarkerFilterPresetOperations instance)
		{
			if(instance.operations != null)
			{
				foreach(var element in instance.operations)
				{
					// Key byte 10 precedes every element. A null operations list writes zero
					// bytes, which decodes back as an empty list.
					stream.WriteByte(10);
					using (var msElement = new MemoryStream())
					{
						vim.MarkerFilterPresetOperation.Serialize(msElement, element);
						var buffer = msElement.ToArray();
						uint bufferLength = (uint)msElement.Length;
						ProtocolParser.WriteUInt32(stream, bufferLength);
						stream.Write(buffer, 0, (int)bufferLength);
					}
				}
			}
		}

        /// <summary>
        /// Produces the message body with no outer length prefix, for use with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(vim.MarkerFilterPresetOperations instance)
        {
            using(var ms = new System.IO.MemoryStream())
            {
                vim.MarkerFilterPresetOperations.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
}
namespace vim
{
	/// <summary>
	/// Holds a signed count and a unit code, read and written as varints under fields 1 and 2.
	/// </summary>
	public class SDateOffset
	{
		/// <summary>
		/// Names the values expected in units: 0 is days, 1 is weeks and 2 is months. Since units
		/// is a plain int, other numbers pass through reading and writing unchanged.
		/// </summary>
		public enum Units
		{
			Days = 0,
			Weeks = 1,
			Months = 2
		}

		/// <summary>
		/// Written as (ulong)units, which sign-extends a negative int to 64 bits. It is read back
		/// with a cast to int that keeps the low 32 bits, so negative values round-trip.
		/// </summary>
		public int units { get;set; }

		/// <summary>
		/// A negative value such as -1 becomes ulong 0xFFFFFFFFFFFFFFFF when written, a ten-byte
		/// varint. The cast back to long on reading restores -1.
		/// </summary>
		public long value { get;set; }

		/// <summary>
		/// Deserialize the instance from the stream.
		/// </summary>
		public static SDateOffset Deserialize(Stream stream)
		{
			var instance = new SDateOffset();
			Deserialize(stream, instance);
			return instance;
		}

        /// <summary>
        /// Deserialize a length delimited stream into the given instance.
        /// </summary>
        public static SDateOffset DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SDateOffset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Deserialize exactly length bytes from the stream into the given instance.
        /// </summary>
        public static SDateOffset DeserializeLength(Stream stream, int length)
        {
            var instance = new SDateOffset();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SDateOffset Deserialize(byte[] buffer)
        {
            var instance = new SDateOffset();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SDateOffset Deserialize(byte[] buffer, SDateOffset instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Read fields from the steam and fill in the values for the suplied instance
        /// </summary>
        public static SDateOffset Deserialize(Stream stream, SDateOffset instance)
        {
            // Unlike the operation type, no field is reset before reading. A field missing from
            // the stream keeps whatever the instance already held, which is 0 on a fresh instance.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                // 8 is field 1 and 16 is field 2, both of the varint wire type (16 = 2 << 3 | 0).
                switch (keyByte)
                {
                    case 8:
                        instance.units = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.value = (long)ProtocolParser.ReadUInt64(stream);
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

            return instance;
        }

        public static SDateOffset DeserializeLengthDelimited(Stream stream, SDateOffset instance)
        {
            // Works as in the other types: the limit is the varint prefix plus the position after
            // it. Fields absent within that range keep their previous values.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.units = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.value = (long)ProtocolParser.ReadUInt64(stream);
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

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static SDateOffset DeserializeLength(Stream stream, int length, SDateOffset instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.units = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.value = (long)ProtocolParser.ReadUInt64(stream);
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

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

		/// <summary>
		/// Both fields are always written, zeros included. The output is therefore at least four
		/// bytes: two key bytes and two varints of at least one byte each.
		/// </summary>
		public static void Serialize(Stream stream, SDateOffset instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.value);
		}

		public static byte[] SerializeToBytes(vim.SDateOffset instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
                vim.SDateOffset.Serialize(ms, instance);
                return ms.ToArray();
			}
		}

        /// <summary>
        /// Reference equality is checked first, which covers the same object and both arguments
        /// null. If exactly one is null they differ; otherwise units and value must both match.
        /// </summary>
        public static bool IsEquals(vim.SDateOffset l0, vim.SDateOffset l1)
        {
            if(l0 == l1)
                return true;
            if(l0 == null || l1 == null)
                return false;
            return l0.units == l1.units
                && l0.value == l1.value;
        }

        /// <summary>
        /// Copies both fields into a new instance, and a null source yields null rather than an
        /// empty offset. Both fields are value types, so the clone shares no state with the source.
        /// </summary>
        public static vim.SDateOffset New(vim.SDateOffset other)
        {
            if(other == null)
                return null;
            var clone = new vim.SDateOffset();
            {
                clone.units = other.units;
                clone.value = other.value;
            }
            return clone;
        }
	}
}
