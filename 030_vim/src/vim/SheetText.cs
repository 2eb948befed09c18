/*
 * Stores a block of UTF-8 text as a small protocol-buffer message with two fields: a storage mode
 * (field 1, varint) and the raw or deflated bytes (field 2, length-delimited). StoreToFile picks
 * the mode, wraps the bytes in a SheetText and writes it with Serialize. LoadFromFile reads the
 * message back with Deserialize and inflates Data when the mode is not Uncompressed. The
 * Deserialize overloads differ only in how far they read: to the end of the stream, to a varint
 * length prefix, or to a length the caller gives. Both file methods log failures instead of
 * throwing them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
    /// <summary>
    /// Holds one message. Data stays null when the stream had no field 2 and when it was never set.
    /// </summary>
    public class SheetText
    {
        /// <summary>
        /// These numbers are the values written as field 1, so changing them would misread files
        /// that were already written.
        /// </summary>
        public enum SheetTextStorageType
        {
           Uncompressed = 0, Deflate = 1
        }
        public SheetTextStorageType SheetTextStorage { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// Reads until the stream reports end of data, so the stream must hold only this message
        /// from its current position onward.
        /// </summary>
        public static vim.SheetText Deserialize(System.IO.Stream stream)
        {
            vim.SheetText instance = new vim.SheetText();
            Deserialize(stream, instance);
            return instance;
        }

        public static vim.SheetText DeserializeLengthDelimited(System.IO.Stream stream)
        {
            vim.SheetText instance = new vim.SheetText();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static vim.SheetText DeserializeLength(System.IO.Stream stream, int length)
        {
            vim.SheetText instance = new vim.SheetText();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static vim.SheetText Deserialize(byte[] buffer)
        {
            vim.SheetText instance = new vim.SheetText();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance. Only SheetTextStorage is reset first, so Data keeps its
        /// previous value when the buffer has no field 2.
        /// </summary>
        public static vim.SheetText Deserialize(byte[] buffer, vim.SheetText instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }


        public static vim.SheetText Deserialize(System.IO.Stream stream, vim.SheetText instance)
        {
            // Field 1 may be missing, so the mode starts at Uncompressed. Data is not reset here.
            instance.SheetTextStorage = vim.SheetText.SheetTextStorageType.Uncompressed;
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    // Key 8 is field 1 with wire type 0 (varint). The number is cast straight to
                    // the enum, so a value outside its members is stored as it is.
                    case 8:
                        instance.SheetTextStorage = (vim.SheetText.SheetTextStorageType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 18 is field 2 with wire type 2: a varint length followed by that many
                    // bytes.
                    case 18:
                        instance.Data = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        // Other keys, including multi-byte keys for field numbers above 15, are
                        // decoded and their values skipped, so unknown fields do not stop the
                        // read.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        
			var field = key.Field;
			// Field number 0 never occurs in a valid message, so it points to a misaligned or
			// corrupt stream.
			if (field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			continue;
                }
            }
            
            return instance;
        }

        public static vim.SheetText DeserializeLengthDelimited(System.IO.Stream stream, vim.SheetText instance)
        {
            instance.SheetTextStorage = vim.SheetText.SheetTextStorageType.Uncompressed;
            // The prefix is a varint byte count, and adding the position after it gives the
            // absolute end. For example, a prefix of 12 read from offset 40 leaves Position at 41,
            // so limit is 53. The stream must support Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.SheetTextStorage = (vim.SheetText.SheetTextStorageType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Data = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        
			var field = key.Field;
			if (field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			continue;
                }
            }
            // A field whose value ran past the limit leaves Position beyond it, and that is
            // reported here.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        public static vim.SheetText DeserializeLength(System.IO.Stream stream, int length, vim.SheetText instance)
        {
            instance.SheetTextStorage = vim.SheetText.SheetTextStorageType.Uncompressed;
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.SheetTextStorage = (vim.SheetText.SheetTextStorageType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Data = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        
			var field = key.Field;
			if (field == 0)
				throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			
			SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			continue;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, vim.SheetText instance)
        {
            // The mode is written even when it is Uncompressed, so output from this method always
            // contains field 1.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.SheetTextStorage);
            // A null Data writes no field 2, and reading such a message back leaves Data null.
            if(instance.Data != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Data);
            }
        }
        public static byte[] SerializeToBytes(vim.SheetText instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.SheetText.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        public static void StoreToFile(string path, byte[] textUtf8Bytes)
        {
            try
            {
                SheetText sht;
                // Texts under 1024 bytes are stored raw without trying compression; an 800-byte
                // text goes straight to Uncompressed.
                if (textUtf8Bytes.Length < 1024)
                    sht = new SheetText() { Data = textUtf8Bytes, SheetTextStorage = SheetTextStorageType.Uncompressed };
                else
                {
                    // For example, 5000 bytes of repetitive text that deflate to 900 are stored as
                    // Deflate, while 1500 bytes that deflate to 1520 stay Uncompressed.
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen is true so that ms survives the disposal of the DeflateStream.
                        // That disposal flushes the last compressed block, which is why ms.Length
                        // is read only after this statement.
                        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                            ds.Write(textUtf8Bytes, 0, textUtf8Bytes.Length);

                        //if compression does not shrink the data (ms.length >= textUtf8Bytes.length) => store as text
                        sht = (ms.Length < textUtf8Bytes.Length) ?
                            new SheetText() { Data = ms.ToArray(), SheetTextStorage = SheetTextStorageType.Deflate } :
                            new SheetText() { Data = textUtf8Bytes, SheetTextStorage = SheetTextStorageType.Uncompressed };
                    }
                }
                // FileMode.Create replaces any existing file at path.
                using (var fs = new FileStream(path, FileMode.Create))
                    Serialize(fs, sht);
            }
            catch (Exception ex)
            {
                // Any failure, including a null textUtf8Bytes or a path that cannot be written, is
                // only logged. The caller gets no sign that nothing was stored.
                amazon.lib.Log.Write(ex.ToString());
            }
        }

        public static void LoadFromFile(string path, out byte[] textUtf8Bytes)
        {
            try
            {
                SheetText sht;
                // FileMode.Open needs the file to exist; a missing file ends in the catch below.
                using (FileStream fs = new FileStream(path, FileMode.Open))
                    sht = Deserialize(fs);

                //text is only deflated, there is no other method atm.
                if (sht.SheetTextStorage == SheetTextStorageType.Uncompressed)
                    textUtf8Bytes = sht.Data;
                else
                {
                    // Any mode other than Uncompressed is inflated. A null Data makes the
                    // MemoryStream constructor throw, and the catch turns that into a null result.
                    using (var ms = new MemoryStream(sht.Data))
                    using (var msDeflated = new MemoryStream())
                    {
                        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress, true))
                            ds.CopyTo(msDeflated);

                        textUtf8Bytes = msDeflated.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                // Callers can detect failure only by the null result. An Uncompressed file without
                // field 2 also yields null, and nothing is logged for it.
                textUtf8Bytes = null;
            }
        }
        
    }
}
