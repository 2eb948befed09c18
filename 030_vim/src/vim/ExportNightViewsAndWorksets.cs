/*
 * Reads and writes a protocol buffers message that holds a repeated ExportWorkset in field 1
 * (views), another in field 2 (worksets) and an optional ExportWorkset in field 3 (current_view).
 * The three stream readers differ only in where the message ends: at the end of the stream, after
 * a varint length prefix read from the stream, or after a byte count the caller gives. The other
 * overloads create an instance or wrap a byte array, then call one of those readers. Each nested
 * ExportWorkset has its own length-delimited reader and writer. Serialize writes fields 1, 2 and 3
 * in that order, and SerializeToBytes collects its output.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ExportNightViewsAndWorksets
	{
		/// <summary>
		/// Filled from every field 1 entry in stream order. The readers create the list only when
		/// it is null and otherwise append, so reading into an instance that already has items
		/// keeps the old items first.
		/// </summary>
		public List<ExportWorkset> views { get; set; }

		public List<ExportWorkset> worksets { get; set; }

		/// <summary>
		/// Field 3. It stays null when the data has no field 3, and Serialize leaves it out when it
		/// is null.
		/// </summary>
		public ExportWorkset current_view { get; set; }

		/// <summary>
		/// Reads a whole top-level message and consumes the stream up to its end.
		/// </summary>
		public static ExportNightViewsAndWorksets Deserialize(Stream stream)
		{
			var instance = new ExportNightViewsAndWorksets();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects the message's byte size as a varint before its body, which is the form it takes
		/// when nested in another message.
		/// </summary>
		public static ExportNightViewsAndWorksets DeserializeLengthDelimited(Stream stream)
		{
			ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// For callers that already know the body size, so no prefix is read from the stream.
		/// </summary>
		public static ExportNightViewsAndWorksets DeserializeLength(Stream stream, int length)
		{
			ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The buffer must hold exactly one message with no length prefix, because reading stops
		/// only at the end of the buffer.
		/// </summary>
		public static ExportNightViewsAndWorksets Deserialize(byte[] buffer)
		{
			var instance = new ExportNightViewsAndWorksets();
		    using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges the data into the given instance instead of replacing it.
		/// </summary>
		public static ExportNightViewsAndWorksets Deserialize(byte[] buffer, ExportNightViewsAndWorksets instance)
		{
		    using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportNightViewsAndWorksets Deserialize(Stream stream, ExportNightViewsAndWorksets instance)
		{
            // The lists are created up front, so callers get empty lists rather than null when the
            // data has no field 1 or field 2.
            if (instance.views == null)
                instance.views = new List<ExportWorkset>();
            if (instance.worksets == null)
                instance.worksets = new List<ExportWorkset>();
            // The loop stops only when ReadByte returns -1, so any bytes after the message are
            // read as more fields.
            while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
                // Each key byte is the field number shifted left by three, ORed with the wire
                // type. So 10 is field 1, 18 is field 2 and 26 is field 3, all with wire type 2,
                // and the nested reader takes the varint length and then the body.
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 18:
                        {
                            instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 26:
                        {
                            // When field 3 appears again, it merges into the existing current_view
                            // instead of replacing it, as protocol buffers defines for embedded
                            // messages.
                            if (instance.current_view == null)
                                instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
                            else
                                ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                            continue;
                        }
                    default:
                        {
                            // Keys outside the three direct cases may span several bytes, so
                            // ReadKey continues the varint from the byte already read.
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    // Field number 0 is never valid in protocol buffers, so a zero
                                    // here means the reader has lost its place in the stream.
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    // Unknown fields are skipped according to their wire type, so
                                    // data that carries extra fields can still be read.
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                }
            }
			return instance;
		}
		
		public static ExportNightViewsAndWorksets DeserializeLengthDelimited(Stream stream, ExportNightViewsAndWorksets instance)
		{
            if (instance.views == null)
                instance.views = new List<ExportWorkset>();
            if (instance.worksets == null)
                instance.worksets = new List<ExportWorkset>();
            // The limit is an absolute position, so the stream must support Position. For example,
            // a prefix of 40 that leaves Position at 5 gives a limit of 45.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of data before the limit means the message was cut short, unlike the
				// normal end-of-stream exit in Deserialize.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 18:
                        {
                            instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 26:
                        {
                            if (instance.current_view == null)
                                instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
                            else
                                ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                            continue;
                        }
                    default:
                        {
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                }
            }
            // A nested entry whose own length ran past the limit leaves Position beyond it, and
            // that is caught here after the loop.
            if (stream.Position > limit)
                throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static ExportNightViewsAndWorksets DeserializeLength(Stream stream, int length, ExportNightViewsAndWorksets instance)
		{
            if (instance.views == null)
                instance.views = new List<ExportWorkset>();
            if (instance.worksets == null)
                instance.worksets = new List<ExportWorkset>();
            // The length counts from the current position and no prefix is read. A length of 0
            // returns the instance with only its lists set.
            long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
                switch (keyByte)
                {
                    case 10:
                        {
                            instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 18:
                        {
                            instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        }
                    case 26:
                        {
                            if (instance.current_view == null)
                                instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
                            else
                                ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                            continue;
                        }
                    default:
                        {
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                        }
                }
            }
            if (stream.Position > limit)
                throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static void Serialize(Stream stream, ExportNightViewsAndWorksets instance)
		{
            if (instance.views != null) 
            {
                foreach (var element in instance.views) 
                {
                    // Each element gets its own key and length prefix. An empty views list writes
                    // nothing for field 1.
                    stream.WriteByte(10);
                    // The element is written to a scratch stream first, because its length has to
                    // be written before its bytes.
                    using (var ms = new MemoryStream())
                    {
                        ExportWorkset.Serialize(ms, element);
                        uint msLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, msLength);
                        // GetBuffer can return an array larger than the data, so only msLength
                        // bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)msLength);
                    }
                }
            }
            // A null list is treated like an empty one, so after a round trip it reads back as an
            // empty list, not null.
            if (instance.worksets != null)
            {
                foreach (var element in instance.worksets)
                {
                    stream.WriteByte(18);
                    using (var ms = new MemoryStream())
                    {
                        ExportWorkset.Serialize(ms, element);
                        uint msLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, msLength);
                        stream.Write(ms.GetBuffer(), 0, (int)msLength);
                    }
                }
            }
            if (instance.current_view != null)
            {
                stream.WriteByte(26);
                using (var ms = new MemoryStream())
                {
                    ExportWorkset.Serialize(ms, instance.current_view);
                    uint msLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, msLength);
                    stream.Write(ms.GetBuffer(), 0, (int)msLength);
                }
            }
		}
		
		public static byte[] SerializeToBytes(ExportNightViewsAndWorksets instance)
		{
		    using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray copies only the bytes that were written.
				return ms.ToArray();
			}
		}
	}
}
