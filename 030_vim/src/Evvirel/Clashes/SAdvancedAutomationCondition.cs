/*
 * Encodes and decodes one automation condition. It holds two integer codes, LogicalOP and
 * AdvancedAutomationCondition, backed by private fields hidden from the debugger, plus a repeated
 * list of nested SSearchSetRef messages. Decoding follows the same pattern as the other messages
 * here: each entry point creates a struct and passes it by ref to one of three loops. The loops
 * stop at end of stream, at a varint length prefix, or at a length the caller gives. Serialize
 * always writes both integers, then writes each search set as its own length-prefixed entry.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
namespace Evvirel.Clashes
{
	public struct SAdvancedAutomationCondition
	{
		/// <summary>
		/// The backing fields are marked DebuggerBrowsable Never so the debugger shows only the
		/// properties and not each value twice.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int logicalOp;
		public int LogicalOP { get { return logicalOp; } set { logicalOp = value; } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int automationCondition;
		public int AdvancedAutomationCondition { get { return automationCondition; } set { automationCondition = value; } }

		/// <summary>
		/// A public field, not a property. It is null in a new struct and is set to an empty list
		/// by any Deserialize call. Copies of the struct share the same list.
		/// </summary>
		public List<SSearchSetRef> SearchSets;
		public static SAdvancedAutomationCondition Deserialize(Stream stream)
		{
			var instance = new SAdvancedAutomationCondition();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationCondition DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SAdvancedAutomationCondition();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationCondition DeserializeLength(Stream stream, int length)
		{
			var instance = new SAdvancedAutomationCondition();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SAdvancedAutomationCondition Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationCondition();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// The ref parameter lets the caller's own struct receive the fields; without it, only a
		/// copy would change.
		/// </summary>
		public static SAdvancedAutomationCondition Deserialize(byte[] buffer, ref SAdvancedAutomationCondition instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SAdvancedAutomationCondition Deserialize(Stream stream, ref SAdvancedAutomationCondition instance)
		{
			// Because the struct is passed by ref, this new list is stored in the caller's
			// variable, not in a copy.
			if (instance.SearchSets == null)
				instance.SearchSets = new List<SSearchSetRef>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					// Key 8 is field 1 and key 16 is field 2, both varints. The (int) cast keeps
					// the low 32 bits, so values written from negative ints round-trip.
					case 8:
					{instance.LogicalOP = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 16:
					{instance.AdvancedAutomationCondition = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					// Key 26 is field 3, length-delimited. Each occurrence decodes one
					// SSearchSetRef and appends it in stream order.
					case 26:
					{instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
					break;}
					default:
					{
						// Any other key is read in full and its value is skipped by wire type.
						// Field number 0 stops decoding with an IOException.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationCondition DeserializeLengthDelimited(Stream stream, ref SAdvancedAutomationCondition instance)
		{
			if (instance.SearchSets == null)
				instance.SearchSets = new List<SSearchSetRef>();
			// For example, a length of 20 read when the prefix ends at position 3 sets the limit
			// to 23.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				// Running out of bytes before the limit throws instead of returning a partial
				// condition.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 8:
					{instance.LogicalOP = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 16:
					{instance.AdvancedAutomationCondition = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 26:
					{instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
					break;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationCondition DeserializeLength(Stream stream, int length, ref SAdvancedAutomationCondition instance)
		{
			if (instance.SearchSets == null)
				instance.SearchSets = new List<SSearchSetRef>();
			// No prefix is read here; the caller passes the byte count.
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 8:
					{instance.LogicalOP = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 16:
					{instance.AdvancedAutomationCondition = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 26:
					{instance.SearchSets.Add(SSearchSetRef.DeserializeLengthDelimited(stream));
					break;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SAdvancedAutomationCondition instance)
		{
			// Both codes are written even when they are 0, so every encoded condition starts with
			// keys 8 and 16.
			stream.WriteByte((byte)8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.LogicalOP);
			stream.WriteByte((byte)16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.AdvancedAutomationCondition);
			if(instance.SearchSets != null)
			{
				foreach(var instanceElement in instance.SearchSets)
				{
					stream.WriteByte((byte)26);
					// A new scratch stream per element gives each search set its own length
					// prefix. Only Length bytes of GetBuffer are copied, because the buffer can be
					// larger than the data.
					using (var msSearchSets = new MemoryStream())
					{
						SSearchSetRef.Serialize(msSearchSets, instanceElement);
						uint lengthSearchSets = (uint)msSearchSets.Length;
						ProtocolParser.WriteUInt32(stream, lengthSearchSets);
						stream.Write(msSearchSets.GetBuffer(), 0, (int)lengthSearchSets);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(SAdvancedAutomationCondition instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
