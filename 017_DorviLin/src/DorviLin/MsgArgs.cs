/*
 * Reads and writes MsgArgs, a protocol buffer message whose only field is a repeated list of
 * nested MsgArg values under field 1. Each deserialize overload first makes sure the list exists,
 * then reads keys either to the end of the stream or up to a byte limit in ReadUntil, with
 * ReadField adding one MsgArg per key. Serialize writes each list entry with its own key and
 * length prefix.
 */
#pragma warning disable CS1591, CS0612
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
  public class MsgArgs
  {
    public List<MsgArg> arg { get; set; }

    public MsgArgs()
    {
    }

    public static MsgArgs Deserialize(Stream stream) => Deserialize(stream, new MsgArgs());

    public static MsgArgs DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new MsgArgs());

    public static MsgArgs DeserializeLength(Stream stream, int length) => DeserializeLength(stream, length, new MsgArgs());

    public static MsgArgs Deserialize(byte[] buffer) => Deserialize(buffer, new MsgArgs());

    public static MsgArgs Deserialize(byte[] buffer, MsgArgs instance)
    {
      using (MemoryStream input = new MemoryStream(buffer))
      {
        Deserialize((Stream)input, instance);
      }
      return instance;
    }

    public static MsgArgs Deserialize(Stream stream, MsgArgs instance)
    {
      // The list is created only when missing, so deserializing into an instance that already
      // holds entries appends to them rather than clearing them.
      if (instance.arg == null)
        instance.arg = new List<MsgArg>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }

    public static MsgArgs DeserializeLengthDelimited(Stream stream, MsgArgs instance)
    {
      if (instance.arg == null)
        instance.arg = new List<MsgArg>();
      // The limit is the varint length plus the position just after it; ReadUntil throws if
      // parsing ends anywhere else.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      return ReadUntil(stream, limit, instance);
    }

    public static MsgArgs DeserializeLength(Stream stream, int length, MsgArgs instance)
    {
      if (instance.arg == null)
        instance.arg = new List<MsgArg>();
      return ReadUntil(stream, stream.Position + length, instance);
    }

    private static MsgArgs ReadUntil(Stream stream, long limit, MsgArgs instance)
    {
      // Each pass consumes one complete field, so Position moves by whole fields.
      // EndOfStreamException means the stream ended before the declared length.
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        ReadField(stream, keyByte, instance);
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    private static void ReadField(Stream stream, int keyByte, MsgArgs instance)
    {
      if (keyByte == 10)
      {
        // Key 10 is field 1 with wire type 2. Each occurrence becomes one new list entry, in input
        // order, read with its own length prefix.
        instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
        return;
      }
      Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0u)
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      ProtocolParser.SkipKey(stream, key);
    }

    public static void Serialize(Stream stream, MsgArgs instance)
    {
      // A null list writes nothing, and that reads back as an empty list, since the deserializers
      // create one.
      if (instance.arg == null)
        return;
      foreach (MsgArg item in instance.arg)
      {
        stream.WriteByte(10);
        // Each entry is buffered so its byte length can be written as a varint before it; an entry
        // with no fields set still writes key 10 and a length of 0.
        using (MemoryStream buffer = new MemoryStream())
        {
          MsgArg.Serialize(buffer, item);
          uint length = (uint)buffer.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(buffer.GetBuffer(), 0, (int)length);
        }
      }
    }

    public static byte[] SerializeToBytes(MsgArgs instance)
    {
      using (MemoryStream output = new MemoryStream())
      {
        Serialize(output, instance);
        return output.ToArray();
      }
    }
  }
}

#pragma warning restore CS1591, CS0612
