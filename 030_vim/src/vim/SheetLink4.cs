/*
 * Reads and writes a sheet reference made of two strings, a list of Line2 segments and a
 * SymbolType, in protocol buffer wire format as fields 1 to 4. Each Deserialize overload first
 * resets symbol to Callout and makes sure lines exists, then fills fields key by key. Every lines
 * entry is parsed through Line2.DeserializeLengthDelimited, so the Line2 format sits nested inside
 * this one. Serialize writes the strings as UTF-8, writes each segment through Line2.Serialize
 * behind a length prefix, and writes symbol last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SheetLink4
	{
		/// <summary>
		/// Values travel on the wire as varints. Callout is 0, so it is what a message without
		/// field 4 produces.
		/// </summary>
		public enum SymbolType : int
		{
			Callout = 0,
			ElevationMarker = 1,
			RectangleArea = 2,
			Level = 3,
		}
		public string sheetNumber {get;set;}
		public string detailNumber {get;set;}
		/// <summary>
		/// Stays null until a Deserialize call or the caller sets it, and Serialize skips it while
		/// it is null.
		/// </summary>
		public List<vim.Line2> lines {get ; set;}
		public vim.SheetLink4.SymbolType symbol {get;set;}
		public static vim.SheetLink4 Deserialize(Stream stream)
		{
			vim.SheetLink4 instance = new vim.SheetLink4();
			Deserialize(stream, instance);
			return instance;
		}
		public static vim.SheetLink4 DeserializeLengthDelimited(Stream stream)
		{
			vim.SheetLink4 instance = new vim.SheetLink4();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static vim.SheetLink4 DeserializeLength(Stream stream, int length)
		{
			vim.SheetLink4 instance = new vim.SheetLink4();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static vim.SheetLink4 Deserialize(byte[] buffer)
		{
			var instance = new vim.SheetLink4();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static vim.SheetLink4 Deserialize(byte[] buffer, vim.SheetLink4 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// An existing list is kept, so reading into an instance that already holds lines appends
		/// to them. sheetNumber and detailNumber are not reset and keep their old values when their
		/// fields are absent.
		/// </summary>
		public static vim.SheetLink4 Deserialize(Stream stream, vim.SheetLink4 instance)
		{
			if (instance.lines == null)
				instance.lines = new List<vim.Line2>();
			// Symbol is reset because a missing field 4 has to mean the default, Callout, and not
			// whatever the instance held before.
			instance.symbol = vim.SheetLink4.SymbolType.Callout;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.sheetNumber = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.detailNumber = ProtocolParser.ReadString(stream);
						continue;
					// Key 26 is field 3, length-delimited. Each occurrence adds one segment, so
					// repeated entries build the list in stream order.
					case 26:
						instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						// Key 32 is field 4 with varint wire type. The number is cast without a
						// range check, so a value such as 7 gives an enum value that has no named
						// member.
						instance.symbol = (vim.SheetLink4.SymbolType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Unknown keys are decoded in full and skipped, and only field 0 aborts
						// the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static vim.SheetLink4 DeserializeLengthDelimited(Stream stream, vim.SheetLink4 instance)
		{
			if (instance.lines == null)
				instance.lines = new List<vim.Line2>();
			instance.symbol = vim.SheetLink4.SymbolType.Callout;
			// Defaults are applied before the prefix is read. The limit marks where this message's
			// bytes end, and nested Line2 reads have to finish within it.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.sheetNumber = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.detailNumber = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.symbol = (vim.SheetLink4.SymbolType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A Position past the limit means a nested field ran over the declared length.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static vim.SheetLink4 DeserializeLength(Stream stream, int length, vim.SheetLink4 instance)
		{
			if (instance.lines == null)
				instance.lines = new List<vim.Line2>();
			instance.symbol = vim.SheetLink4.SymbolType.Callout;
			// The caller gives the length, so the limit starts at the current Position with no
			// prefix read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.sheetNumber = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.detailNumber = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.symbol = (vim.SheetLink4.SymbolType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, vim.SheetLink4 instance)
		{
			// A null string is left out entirely instead of being written as empty, so reading the
			// bytes back into a new instance keeps it null.
			if (instance.sheetNumber != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sheetNumber));
			}
			if (instance.detailNumber != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.detailNumber));
			}
			if (instance.lines != null)
			{
				foreach (vim.Line2 lines in instance.lines)
				{
					stream.WriteByte(26);
					// Each segment is buffered so its length can be written ahead of it. An empty
					// list writes nothing for field 3.
					using (MemoryStream memoryStream = new MemoryStream())
					{
						Line2.Serialize(memoryStream, lines);
						uint length = (uint)memoryStream.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(memoryStream.GetBuffer(), 0, (int)length);
					}
				}
			}
			// Symbol is written every time, even when it is Callout, unlike the optional fields
			// above.
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.symbol);
		}
		public static byte[] SerializeToBytes(vim.SheetLink4 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
