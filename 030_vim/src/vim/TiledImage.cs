/*
 * Describes an image cut into tiles across mip levels and serves the tile bytes from a zip
 * archive. The top-level fields and the nested Mip and Row types map to protocol buffer messages
 * read and written through ProtocolParser: an image holds mips, a mip holds rows, and a row holds
 * tile id strings. Open reads the description from the archive's "tilesDesc" entry and keeps the
 * archive open. It shares one instance per archive name through a weak-reference cache and a
 * reference count that Close decrements. Tiles are read on the thread pool, and RequestSheetTile
 * merges repeated requests for a pending tile.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace vim
{
	public partial class TiledImage
	{
		#region Properties
		
		/// <summary>
		/// Field 1, a varint. The wire value is a ulong and is cast to int on read.
		/// </summary>
		public int width { get; set; }
		
		public int height { get; set; }
		
		public int tileSize { get; set; }
		
		public int borderSize { get; set; }
		
		/// <summary>
		/// Field 5, where each mip is written as a length-prefixed nested message.
		/// </summary>
		public List<Mip> mip { get; set; }
		
		/// <summary>
		/// Field 6, a varint carried through as-is; nothing in this class computes it.
		/// </summary>
		public ulong hash { get; set; }
		
		#endregion
		#region Standard methods
		
		/// <summary>
		/// Reads until the stream ends, so use it only when the stream holds just this message.
		/// </summary>
		public static TiledImage Deserialize(Stream stream)
		{
			TiledImage instance = new TiledImage();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Read a length delimited object from stream, auto detection length field size
		/// </summary>
		public static TiledImage DeserializeLengthDelimited(Stream stream)
		{
			TiledImage instance = new TiledImage();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Read a length delimited object from stream using supplided length. For fixed length fields or reading the provided length field.
		/// </summary>
		public static TiledImage DeserializeLength(Stream stream, int length)
		{
			TiledImage instance = new TiledImage();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		/// <summary>
		/// Wraps the buffer in a MemoryStream and reads all of it as one message.
		/// </summary>
		public static TiledImage Deserialize(byte[] buffer)
		{
			TiledImage instance = new TiledImage();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fills an existing instance, and mips are appended to any already in its list.
		/// </summary>
		public static TiledImage Deserialize(byte[] buffer, TiledImage instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Keys are the protocol buffer byte field &lt;&lt; 3 | wire type. Bytes 8, 16, 24 and 32
		/// are fields 1 to 4 as varints, 42 is field 5 length-delimited, and 48 is field 6 as a
		/// varint. Unrecognised keys are decoded by ReadKey and skipped, except field 0, which
		/// throws.
		/// </summary>
		public static TiledImage Deserialize(Stream stream, TiledImage instance)
		{
			if(instance.mip == null)
				instance.mip = new List<Mip>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch(keyByte)
				{
					case 8:
						// The cast keeps only the low 32 bits, so a value written from a negative
						// int comes back as that same int.
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						// Each mip carries its own length prefix, so exactly that many bytes are
						// read and the stream is left at the next key.
						instance.mip.Add(Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// The prefix is relative, and adding Position turns it into an absolute end offset; this
		/// needs a stream that reports Position.
		/// </summary>
		public static TiledImage DeserializeLengthDelimited(Stream stream, TiledImage instance)
		{
			if(instance.mip == null)
				instance.mip = new List<Mip>();
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.mip.Add(Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Overrunning the end, for example when a nested field's length reaches past it, ends
			// in this exception.
			if(stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static TiledImage DeserializeLength(Stream stream, int length, TiledImage instance)
		{
			if(instance.mip == null)
				instance.mip = new List<Mip>();
			// The caller supplies the byte count, for example after reading a length itself.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.mip.Add(Mip.DeserializeLengthDelimited(stream));
						continue;
					case 48:
						instance.hash = ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Every scalar is written even when it is zero, so the output always contains fields 1 to
		/// 4 and field 6.
		/// </summary>
		public static void Serialize(Stream stream, TiledImage instance)
		{
			stream.WriteByte(8);
			// A negative value becomes a large ulong varint by sign extension, and the int cast on
			// read undoes it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.width);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.height);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.tileSize);
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.borderSize);
			if(instance.mip != null)
				foreach(var instanceItem in instance.mip)
				{
					stream.WriteByte(42);
					// The mip is first written to a scratch stream because its length has to be
					// written before its bytes.
					using(var ms = new MemoryStream())
					{
						TiledImage.Mip.Serialize(ms, instanceItem);
						uint size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						// GetBuffer can return an array longer than the data, so only size bytes
						// are copied.
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, instance.hash);
		}
		
		/// <summary>
		/// Returns an array sized exactly to the bytes written.
		/// </summary>
		public static byte[] SerializeToBytes(TiledImage instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}	
		#endregion
		/// <summary>
		/// One row of a mip level, holding its tile ids as repeated field 1 strings.
		/// </summary>
		public class Row
		{
			#region Properties
			
			public List<string> tileId { get; set; }
			#endregion
			#region Standard methods
			
			public static Row Deserialize(Stream stream)
			{
				Row instance = new Row();
				Deserialize(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Read a length delimited object from stream, auto detection length field size
			/// </summary>
			public static Row DeserializeLengthDelimited(Stream stream)
			{
				Row instance = new Row();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Read a length delimited object from stream using supplided length. For fixed length fields or reading the provided length field.
			/// </summary>
			public static Row DeserializeLength(Stream stream, int length)
			{
				Row instance = new Row();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static Row Deserialize(byte[] buffer)
			{
				Row instance = new Row();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Row Deserialize(byte[] buffer, Row instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Key 10 is field 1 length-delimited, and each occurrence adds one id in stream order.
			/// </summary>
			public static Row Deserialize(Stream stream, Row instance)
			{
				if(instance.tileId == null)
					instance.tileId = new List<string>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch(keyByte)
					{
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static Row DeserializeLengthDelimited(Stream stream, Row instance)
			{
				if(instance.tileId == null)
					instance.tileId = new List<string>();
				long length = ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while(stream.Position < length)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			public static Row DeserializeLength(Stream stream, int length, Row instance)
			{
				if(instance.tileId == null)
					instance.tileId = new List<string>();
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.tileId.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// A null or empty list writes nothing, so such a row serializes to zero bytes.
			/// </summary>
			public static void Serialize(Stream stream, Row instance)
			{
				if(instance.tileId != null)
					foreach(var instanceItem in instance.tileId)
					{
						stream.WriteByte(10);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instanceItem));
					}
			}
			
			public static byte[] SerializeToBytes(Row instance)
			{
				using(var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}	
			#endregion
		}
		
		/// <summary>
		/// One mip level, holding its rows as repeated field 1, each a length-prefixed Row message.
		/// </summary>
		public class Mip
		{
			#region Properties
			
			public List<Row> row { get; set; }
			#endregion
			#region Standard methods
			
			public static Mip Deserialize(Stream stream)
			{
				Mip instance = new Mip();
				Deserialize(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Read a length delimited object from stream, auto detection length field size
			/// </summary>
			public static Mip DeserializeLengthDelimited(Stream stream)
			{
				Mip instance = new Mip();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Read a length delimited object from stream using supplided length. For fixed length fields or reading the provided length field.
			/// </summary>
			public static Mip DeserializeLength(Stream stream, int length)
			{
				Mip instance = new Mip();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static Mip Deserialize(byte[] buffer)
			{
				Mip instance = new Mip();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Mip Deserialize(byte[] buffer, Mip instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Mip Deserialize(Stream stream, Mip instance)
			{
				if(instance.row == null)
					instance.row = new List<Row>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch(keyByte)
					{
						case 10:
							// Rows are nested messages, so the length-delimited reader bounds each
							// one and stops at its end.
							instance.row.Add(Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static Mip DeserializeLengthDelimited(Stream stream, Mip instance)
			{
				if(instance.row == null)
					instance.row = new List<Row>();
				long length = ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while(stream.Position < length)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.row.Add(Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Caller-supplied byte count version, with the same end-position check as the prefix
			/// form.
			/// </summary>
			public static Mip DeserializeLength(Stream stream, int length, Mip instance)
			{
				if(instance.row == null)
					instance.row = new List<Row>();
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.row.Add(Row.DeserializeLengthDelimited(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			public static void Serialize(Stream stream, Mip instance)
			{
				if(instance.row != null)
					foreach(var instanceItem in instance.row)
					{
						stream.WriteByte(10);
						using(var ms = new MemoryStream())
						{
							// Uses a scratch stream to learn the row's size before writing it, as
							// TiledImage.Serialize does for mips.
							TiledImage.Row.Serialize(ms, instanceItem);
							uint size = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, size);
							stream.Write(ms.GetBuffer(), 0, (int)size);
						}
					}
			}
			
			public static byte[] SerializeToBytes(Mip instance)
			{
				using(var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}	
			#endregion
		}
    #region MoreMethods

    /// <summary>
    /// This cache is shared by all instances and keyed by archive name. Weak references let an
    /// unused picture be collected even while its entry is still here. Every access locks the
    /// dictionary itself.
    /// </summary>
    static readonly Dictionary<string, WeakReference<TiledImage>> openedEntities = new Dictionary<string, WeakReference<TiledImage>>();

    /// <summary>
    /// The open archive the tiles come from. It is null before Open and after Close, which GetTile
    /// checks under the read lock.
    /// </summary>
    ZipFile Storage { get; set; }
    /// <summary>
    /// Calls Close with finalize set, which skips the reference count so the archive is closed and
    /// the cache entry dropped whatever the count is. It then disposes the lock.
    /// </summary>
    ~TiledImage()
    {
      Close(true);
      if(locker != null)
        locker.Dispose();
    }

    /// <summary>
    /// Counts the Open calls that returned this instance. Each Close without finalize removes one,
    /// and only the last one really closes.
    /// </summary>
    int RefValue { get; set; }

    /// <summary>
    /// A name is a zip arhive name given at the Open method.
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// User data is a field to store user information.
    /// </summary>
    public object UserData { get; private set; }
    /// <summary>
    /// Closes opened file and any internal streams.
    /// </summary>
    /// <param name="finalize">If it true then method called from destructor and it will detach from container.</param>
    public void Close(bool finalize = false)
    {
      // Example: an instance opened twice drops to 1 on its first Close and returns; its second
      // Close drops it to 0 and goes on to close the archive.
      if(!finalize)
        if(--RefValue > 0)
          return;

      if(Storage != null)
      {
        // The write lock waits for any GetTile holding the read lock, so the archive is not closed
        // in the middle of a read.
        locker.EnterWriteLock();
        try
        {
          Storage.Close();
        }
        finally
        {
          // Cleared in finally, so a Close that throws still leaves GetTile seeing a closed
          // archive.
          Storage = null;
          locker.ExitWriteLock();
        }
      }
      if(!string.IsNullOrEmpty(Name))
        lock(openedEntities)
        {
          WeakReference<TiledImage> wr;
          TiledImage current;
          // Removes the entry only if its target is gone or is this instance, so a newer instance
          // opened under the same name keeps its entry.
          if(openedEntities.TryGetValue(Name, out wr) && (!wr.TryGetTarget(out current) || current == this))
            openedEntities.Remove(Name);
        }
    }

    /// <summary>
    /// Guards Storage: GetTile reads under the read lock and Close closes under the write lock.
    /// </summary>
    readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

    /// <summary>
    /// Returns the tile's bytes, or null when the archive is closed or when locating or reading the
    /// entry throws. Errors are logged, not rethrown.
    /// </summary>
    byte[] GetTile(string tileId)
    {
      MemoryStream result = null;
      locker.EnterReadLock();
      try
      {
        try
        {
          if(Storage == null)
          {
            amazon.lib.Log.Write("GetTile returns null, zip source is disposed");
            return null;
          }

          // The entry name is the tile id with SSheet.IMAGE_EXT appended.
          var entryTile = Storage.GetEntry(tileId + SSheet.IMAGE_EXT);
          result = new MemoryStream();
          using(var str = Storage.GetInputStream(entryTile))
          {
            byte[] buffer = new byte[4096 * 4];
            // Copies the whole entry into memory with a 16 KB buffer while the lock is held, so
            // the returned bytes no longer depend on the archive.
            StreamUtils.Copy(str, result, buffer);
          }
        }
        catch(Exception e)
        {
          amazon.lib.Log.Write("GetTile : {0}", e);
          return null;
        }
      }
      finally
      {
        locker.ExitReadLock();
      }
      result.Position = 0;
      return result.ToArray();
    }

    /// <summary>
    /// Runs GetTile on a thread pool thread and passes its result, which may be null, to answer on
    /// that same thread. Exceptions from answer are logged.
    /// </summary>
    void AsyncRequestTile(string tileId, Action<byte[]> answer)
    {
      ThreadPool.QueueUserWorkItem(state =>
      {
        try
        {
          if(answer != null)
            answer(GetTile(tileId));
        }
        catch(Exception e)
        {
          amazon.lib.Log.Write("AsyncRequestTile : {0}", e);
        }
      });
    }

    /// <summary>
    /// Returns the cached instance for name with its count raised. Otherwise it opens the archive,
    /// or returns null when the file, the zip or the "tilesDesc" entry cannot be read.
    /// </summary>
    public static TiledImage Open(string name)
    {
      WeakReference<TiledImage> wr;
      TiledImage ti;

      // A cache entry whose target has been collected falls through and reopens the archive, and
      // the new instance then replaces that entry.
      lock(openedEntities)
      if(openedEntities.TryGetValue(name, out wr) && wr.TryGetTarget(out ti))
      {
        // The count is raised while the cache lock is still held.
        ++ti.RefValue;
        return ti;
      }

      FileStream fs = null;
      try
      {
        // On success the file stream stays open as the zip's source; it is closed here only when
        // something fails.
        fs = File.OpenRead(name);
        ZipFile zip = new ZipFile(fs);
        ZipEntry ze = zip.GetEntry("tilesDesc");

        // The description is the whole tilesDesc entry, read as one unbounded message.
        using(Stream stream = zip.GetInputStream(ze))
          ti = Deserialize(stream);
        // Starts at 1 for this first caller.
        ++ti.RefValue;
        ti.Storage = zip;
        ti.Name = name;
        lock(openedEntities)
          openedEntities[name] = new WeakReference<TiledImage>(ti);
        return ti;
      }
      catch(Exception e)
      {
        if(fs != null)
          fs.Close();
        amazon.lib.Log.Write("Exception at GetTiledImage : {0}", e.Message);
      }
      return null;
    }

    /// <summary>
    /// Maps a tile id to the callbacks waiting for it. An id stays present from its first request
    /// until its result is delivered.
    /// </summary>
    readonly Dictionary<string, List<Action<byte[]>>> requestsTile = new Dictionary<string, List<Action<byte[]>>>();
    public void RequestSheetTile(string tileId, Action<byte[]> answer)
    {
      List<Action<byte[]>> requests;
      // A load is already pending for this id, so the callback is only queued and no second read
      // starts.
      if(requestsTile.TryGetValue(tileId, out requests))
        requests.Add(answer);
      else
      {
        requests = new List<Action<byte[]>>() { answer };
        requestsTile.Add(tileId, requests);
        AsyncRequestTile(tileId, data =>
        {
          // Delivery is queued through MainThreadActions.Add instead of running on the pool
          // thread.
          MainThreadActions.Add(() =>
          {
            // Takes the list and removes the id, so every callback queued up to now receives this
            // data and a later request starts a new load.
            requests = requestsTile[tileId];
            requestsTile.Remove(tileId);
            foreach(var r in requests)
            {
              try
              {
                // Each callback runs in its own try, so one that throws does not stop the rest.
                // Data is null when the load failed.
                r(data);
              }
              catch(Exception e)
              {
                amazon.lib.Log.Write("RequestTile : answer {0}", e);
              }
            }
          });
        });
      }
    }
    #endregion
  }
}
