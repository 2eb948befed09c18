/*
 * Encodes and decodes a sheet link record in the protocol-buffer wire format through the
 * SilentOrbit ProtocolParser helpers. The record holds a sheet number, a detail number, a repeated
 * list of Line2 values, a symbol kind and a discipline. The Deserialize overloads lead into three
 * readers that share one field switch: one reads until the stream ends, one stops after a varint
 * length prefix, and one stops after a length given by the caller. Serialize writes the fields in
 * field-number order, SerializeToBytes gathers that output into an array, and SViewPort calls the
 * length-delimited forms for its repeated links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
  public class SheetLink {
    /// <summary>
    /// Carried as a varint in field 4. The alias members share numbers with the originals, so a
    /// decoded 1 compares equal to both ElevationMarker and Elevation. Only SectionElevation adds a
    /// new number.
    /// </summary>
    public enum SymbolType {
      Callout = 0,
      ElevationMarker = 1,
      RectangleArea = 2,
      Level = 3,
      // the Revit plug-in's names, and a section's head
      Elevation = ElevationMarker,
      Rectangle = RectangleArea,
      LevelHead = Level,
      SectionElevation = 4,
    }

    public string sheetNumber { get; set; }

    public string detailNumber { get; set; }

    /// <summary>
    /// Repeated field 3. The readers create the list when it is null and append one Line2 per
    /// occurrence without clearing existing entries.
    /// </summary>
    public List<Line2> lines { get; set; }

    /// <summary>
    /// The readers preset this to Callout, value 0, before parsing, so an omitted field decodes as
    /// Callout.
    /// </summary>
    public SheetLink.SymbolType symbol { get; set; }

    /// <summary>
    /// Field 5, a varint. The readers preset it to SSheet.SheetDiscipline.None, which stays in
    /// place when the input omits it.
    /// </summary>
    public SSheet.SheetDiscipline discipline { get; set; }

    /// <summary>
    /// Deserialize the instance from the stream.
    /// </summary>
    public static SheetLink Deserialize(System.IO.Stream stream) {
      // Reads until the stream ends, so every remaining byte is treated as part of this one link.
      var instance = new SheetLink();
      Deserialize(stream, instance);
      return instance;
    }

    public static SheetLink DeserializeLengthDelimited(System.IO.Stream stream) {
      SheetLink instance = new SheetLink();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SheetLink DeserializeLength(System.IO.Stream stream, int length) {
      SheetLink instance = new SheetLink();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// An empty buffer yields a link with an empty lines list, symbol Callout and discipline None.
    /// </summary>
    public static SheetLink Deserialize(byte[] buffer) {
      var instance = new SheetLink();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance, so sheetNumber and detailNumber keep their old values when the
    /// buffer omits them.
    /// </summary>
    public static SheetLink Deserialize(byte[] buffer, SheetLink instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Read the instance from the stream
    /// </summary>
    public static SheetLink Deserialize(System.IO.Stream stream, SheetLink instance) {
      // Only lines, symbol and discipline are prepared before reading. The two strings are left as
      // they are.
      if (instance.lines == null)
        instance.lines = new List<Line2>();
      instance.symbol = SymbolType.Callout;
      instance.discipline = SSheet.SheetDiscipline.None;
      while (true) {
        int b = stream.ReadByte();
        // The stream's end is the only normal exit from this unbounded loop.
        if (b == -1)
          break;
        switch (b) {
          // Key bytes are (field << 3) | wire type: 10 is field 1 length-delimited, 18 is field 2,
          // 26 is field 3, 32 is field 4 varint, and 40 is field 5 varint.
          case 10:
            instance.sheetNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
            continue;
          case 32:
            // The 64-bit varint is cast straight to the enum with no range check, so an unlisted
            // number such as 9 is kept as is.
            instance.symbol = (SheetLink.SymbolType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.discipline = (SSheet.SheetDiscipline) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            // Any other byte is parsed as the start of a full key, which may span several bytes,
            // and its value is skipped by wire type. Field number 0 is rejected.
            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
            if (key.Field == 0U) {
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            }
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static SheetLink DeserializeLengthDelimited(System.IO.Stream stream, SheetLink instance) {
      if (instance.lines == null)
        instance.lines = new List<Line2>();
      instance.symbol = SymbolType.Callout;
      instance.discipline = SSheet.SheetDiscipline.None;
      // Example: a prefix of 12, read so that Position becomes 40, sets the limit to 52. Reading
      // has to land exactly on 52. Going past it throws InvalidOperationException, and reaching
      // the stream's end first throws EndOfStreamException.
      long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      long limit = length + position;
      while (true) {
        if (stream.Position < limit) {
          int b = stream.ReadByte();
          if (b == -1)
            throw new EndOfStreamException();
          switch (b) {
            case 10:
              instance.sheetNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 26:
              instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
              continue;
            case 32:
              instance.symbol = (SheetLink.SymbolType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 40:
              instance.discipline = (SSheet.SheetDiscipline) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
              if (key.Field == 0U) {
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              }
              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
          }
        } else if (stream.Position == limit)
          break;
        else
          throw new InvalidOperationException("Read past max limit");
      }
      return instance;
    }

    public static SheetLink DeserializeLength(System.IO.Stream stream, int length, SheetLink instance) {
      if (instance.lines == null)
        instance.lines = new List<Line2>();
      instance.symbol = SymbolType.Callout;
      instance.discipline = SSheet.SheetDiscipline.None;
      // No prefix is read here. A length of 0 returns at once with only the preset values applied.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position < limit) {
          int b = stream.ReadByte();
          if (b == -1)
            throw new EndOfStreamException();
          switch (b) {
            case 10:
              instance.sheetNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 26:
              instance.lines.Add(vim.Line2.DeserializeLengthDelimited(stream));
              continue;
            case 32:
              instance.symbol = (SheetLink.SymbolType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 40:
              instance.discipline = (SSheet.SheetDiscipline) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
              if (key.Field == 0U) {
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              }
              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
          }
        } else if (stream.Position == limit)
          break;
        else
          throw new InvalidOperationException("Read past max limit");
      }
      return instance;
    }

    /// <summary>
    /// Strings and lines are written only when non-null. symbol and discipline are always written,
    /// so the output ends with keys 32 and 40 even when both hold their defaults.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SheetLink instance) {
      string sheetNumber = instance.sheetNumber;
      if (sheetNumber != null) {
        stream.WriteByte((byte)10);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(sheetNumber));
      }
      string detailNumber = instance.detailNumber;
      if (detailNumber != null) {
        stream.WriteByte((byte)18);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(detailNumber));
      }
      if (instance.lines != null) {
        foreach (Line2 line2 in instance.lines) {
          stream.WriteByte((byte)26);
          // Each Line2 is written to a scratch stream first so its length can come before its
          // bytes. GetBuffer may be longer than Length, which is why the byte count is given
          // explicitly.
          using (MemoryStream memoryStream = new MemoryStream()) {
            vim.Line2.Serialize(memoryStream, line2);
            uint value = (uint)memoryStream.Length;
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
            stream.Write(memoryStream.GetBuffer(), 0, (int)value);
          }
        }
      }
      stream.WriteByte((byte)32);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.symbol);
      stream.WriteByte((byte)40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
    }

    /// <summary>
    /// Helper: Serialize to a byte array
    /// </summary>
    public static byte[] SerializeToBytes(vim.SheetLink instance) {
      // The try/finally does what a using block would: the stream is disposed after ToArray has
      // copied out the written bytes.
      MemoryStream memoryStream = new MemoryStream();
      try {
        vim.SheetLink.Serialize(memoryStream, instance);
        return memoryStream.ToArray();
      } finally {
        if (memoryStream != null)
          ((IDisposable)memoryStream).Dispose();
      }
    }
  }
}
