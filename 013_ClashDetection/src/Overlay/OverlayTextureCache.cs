/*
 * Caches tile textures per sheet and tile ID in three tiers: a loaded texture, deflate-compressed
 * pixel bytes appended to one temporary file, and the caller's generator. GetTextureAsync tries
 * these tiers in that order and fills the higher tiers as data comes back. Every file read and
 * write goes through a single AsyncTaskQueue, because they share one stream and its Position. The
 * cache serves one sheet at a time. InitCache, project unload, and removal or body changes of that
 * sheet all drop the items, cancel pending I/O and delete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using Evvirel;
using UnityEngine;
using ralveto;

namespace Overlay
{
    public class OverlayTextureCache : ITilesTextureCache
    {
        // https://docs.microsoft.com/en-us/dotnet/api/system.io.compression.compressionmode?view=netcore-3.1#System_IO_Compression_CompressionMode_Compress
        // https://docs.microsoft.com/en-us/dotnet/api/system.io.compression.compressionmode?view=netcore-3.1#System_IO_Compression_CompressionMode_Decompress
        // https://docs.microsoft.com/en-us/dotnet/api/system.io.filestream.-ctor?view=netcore-3.1#System_IO_FileStream__ctor_System_String_System_IO_FileMode_System_IO_FileAccess_System_IO_FileShare_System_Int32_System_IO_FileOptions_
        // https://docs.microsoft.com/en-us/dotnet/api/system.io.filestream.-ctor?view=netcore-3.1#System_IO_FileStream__ctor_System_String_System_IO_FileMode_System_IO_FileAccess_System_IO_FileShare_

        private class CacheItem
        {
            /// <summary>
            /// Set while the generator runs, so concurrent requests for the same tile await one
            /// task. It is cleared when the generator returns null or after the write to the file
            /// finishes.
            /// </summary>
            public Task<byte[]> GeneratorTask;
            
            /// <summary>
            /// -1 means the bytes are not yet in the file. Position is the offset where the
            /// compressed block starts. Length is the uncompressed byte count that ReadDataAsync
            /// expects.
            /// </summary>
            public long Position { get; private set; } = -1L;
            public long Length { get; private set; }
            
            public LocalTexture LocalTexture { get; private set; }
            
            /// <summary>
            /// Set by UnloadTexture and cleared at the start of each GetTextureAsync. A request
            /// that was awaiting I/O when an unload happened then returns null instead of creating
            /// a texture.
            /// </summary>
            public bool ShouldUnload { get; set; }
            
            public bool IsLoaded => LocalTexture != null;
            public bool IsStored => Position >= 0;

            public void SetStorageRecord(long position, long length)
            {
                Position = position;
                Length = length;
            }

            /// <summary>
            /// If a texture is already held, the existing one is kept and this call does nothing.
            /// </summary>
            public void SetTexture(Texture2D texture)
            {
                if (LocalTexture != null)
                {
                    return;
                }
                
                LocalTexture = new LocalTexture(texture);
            }

            /// <summary>
            /// Disposes the texture but keeps the storage record, so a later request reloads the
            /// tile from the file instead of regenerating it.
            /// </summary>
            public void UnloadTexture()
            {
                LocalTexture?.Dispose();
                LocalTexture = null;

                ShouldUnload = true;
            }
        }

        /// <summary>
        /// Items stay here after their textures are unloaded, keeping their file positions until
        /// DropCache clears the map.
        /// </summary>
        private readonly Dictionary<TilesTextureCache.TileTextureKey, CacheItem> _cacheItems =
            new Dictionary<TilesTextureCache.TileTextureKey, CacheItem>();

        // This queue serializes access to the single shared FileStream object
        private readonly AsyncTaskQueue _asyncChain = new AsyncTaskQueue();

        /// <summary>
        /// Null when no cache path is available. A write then throws inside its try block and
        /// returns -1, so items are never marked stored and are regenerated on each request.
        /// </summary>
        private Stream _cacheStream;
        private string _cacheFileName;
        private string _sheetGuid;
        /// <summary>
        /// Replaced for each sheet. Cancelling it makes queued reads and writes for the old file
        /// return early.
        /// </summary>
        private CancellationTokenSource _cts;


        public OverlayTextureCache()
        {
            Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
            Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
            LoadedProject.OnProjectWillUnloaded += (_1, _2) => OnProjectUnloaded();
        }

        private async void OnProjectUnloaded() => await DropCache(null);

        #region Temporary file caching for textures

        /// <summary>
        /// Not awaited by its caller. The token is captured before queuing, so a DropCache that
        /// cancels this source still stops the write. GeneratorTask is cleared only after the
        /// write, so requests arriving in between still await the finished generator task.
        /// </summary>
        private async void StoreCached(CacheItem cacheItem, byte[] data)
        {
            var ct = _cts.Token;
            // The result is the start offset of the appended block, or -1 on cancellation or
            // error.
            var pos = await _asyncChain.EnqueueAsync(() => WriteDataAsync(data, ct));
            if (pos >= 0)
            {
                cacheItem.SetStorageRecord(pos, data.Length);
            }
            cacheItem.GeneratorTask = null;
        }

        private async Task<byte[]> ReadCachedAsync(CacheItem cacheItem)
        {
            var ct = _cts.Token;
            // Queued behind any pending write, so a read never seeks while another operation is
            // using the stream.
            return await _asyncChain.EnqueueAsync(() =>
                ReadDataAsync(cacheItem.Position, cacheItem.Length, ct));
        }

        #endregion

        #region Texture generator

        private Texture2D CreateTexture(byte[] data)
        {
            // The texture is 256 by 256, so the stored bytes must be raw pixel data in this
            // texture's format at that size.
            var texture = VectorDocumentProcessor.NewTextureCompatibleWithPDFRender(256, 256, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixelData(data, 0);
            // Uploads without mipmaps and makes the texture non-readable, which frees the CPU-side
            // copy of the pixels.
            texture.Apply(false, true);

            return texture;
        }

        #endregion

        /// <summary>
        /// Resolves one tile. It returns at once if a texture is loaded. Otherwise it reads from
        /// the file, joins a running generator, or starts the generator, then builds the texture.
        /// It returns null when the data is missing or the tile was unloaded while this call was
        /// waiting.
        /// </summary>
        public async Task<LocalTexture> GetTextureAsync(string sheetGuid, string tileID, Func<Task<byte[]>> generator)
        {
            var texture = new TilesTextureCache.TileTextureKey(sheetGuid, tileID);
            if (!_cacheItems.TryGetValue(texture, out var cacheItem))
            {
                cacheItem = new CacheItem();
                _cacheItems[texture] = cacheItem;
            }

            // A new request cancels any earlier unload mark for this tile.
            cacheItem.ShouldUnload = false;

            if (cacheItem.IsLoaded)
            {
                // Each caller gets its own LocalTexture built from the cached one.
                return new LocalTexture(cacheItem.LocalTexture);
            }

            byte[] data;
            if (cacheItem.IsStored)
            {
                data = await ReadCachedAsync(cacheItem);
            }
            else if (cacheItem.GeneratorTask != null)
            {
                data = await cacheItem.GeneratorTask;
            }
            else
            {
                var task = generator();
                cacheItem.GeneratorTask = task;

                data = await task;
                if (data != null)
                {
                    // Storing runs in the background, and texture creation below does not wait for
                    // the write.
                    StoreCached(cacheItem, data);
                }
                else
                {
                    cacheItem.GeneratorTask = null;
                }
            }

            // Checked after the awaits, because UnloadTexture may have run during them.
            if (cacheItem.ShouldUnload || data == null)
            {
                return null;
            }
            
            // Another call awaiting the same data may have set the texture first.
            if (!cacheItem.IsLoaded)
            {
                cacheItem.SetTexture(CreateTexture(data));
            }

            return new LocalTexture(cacheItem.LocalTexture);
        }

        public int GetLoadedTexturesCount() => _cacheItems.Values.Count(item => item.IsLoaded);
        
        /// <summary>
        /// Marks the tile for unloading even while a request for it is in flight. A tile with no
        /// record only logs a message.
        /// </summary>
        public void UnloadTexture(string sheetGuid, string tileID)
        {
            var texture = new TilesTextureCache.TileTextureKey(sheetGuid, tileID);
            if (!_cacheItems.TryGetValue(texture, out var cacheItem))
            {
                Log.Write("No record for texture to unload");
                return;
            }

            cacheItem.UnloadTexture();
        }

        /// <summary>
        /// Does nothing when the sheet is unchanged. Otherwise it drops the previous sheet's cache,
        /// then opens a new file and a new cancellation source for this sheet.
        /// </summary>
        public async void InitCache(string sheetGuid)
        {
            if (sheetGuid == _sheetGuid)
            {
                return;
            }
            
            await DropCache(_sheetGuid);
            
            _sheetGuid = sheetGuid;
            _cacheStream = CreateCacheStream(out _cacheFileName);
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Appends a directory separator when the last character is not one, so a path "a/b"
        /// becomes "a/b/". The path must not be empty.
        /// </summary>
        private static string EnsureFolderPathIsCorrect(string path)
        {
            if (path[path.Length - 1] != Path.DirectorySeparatorChar)
            {
                // Can be only in MacOS, when caching path inside a bundle - folder name ends with .app
                path += Path.DirectorySeparatorChar;
            }

            return path;
        }
        
        /// <summary>
        /// Opens a new, randomly named .tmp file under the platform cache path. CreateNew fails
        /// instead of reusing an existing file. Any failure is logged, and the method returns null
        /// with cacheFileName left null.
        /// </summary>
        private static Stream CreateCacheStream(out string cacheFileName)
        {
            cacheFileName = null;

            // In case of building with Unity Test launcher there would be no Platform object
            if (Singleton<Platform>.Instance == null || string.IsNullOrEmpty(Singleton<Platform>.Instance.CachePath))
            {
                return null;
            }

            Stream stream;
            var path = Path.Combine(Singleton<Platform>.Instance.CachePath, Guid.NewGuid() + ".tmp");
            try
            {
                stream = new FileStream(path,
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096,
                    FileOptions.Asynchronous | FileOptions.RandomAccess);
            }
            catch (Exception e)
            {
                Log.Write($"Error creating OverlayTextureCache temporary file: {e}");
                return null;
            }

            cacheFileName = path;
            return stream;
        }

        /// <summary>
        /// Unloads the texture of every item regardless of the argument, and keeps the file
        /// records.
        /// </summary>
        public void UnloadAllTextures(string sheetGuid)
        {
            foreach (var item in _cacheItems.Values)
            {
                item.UnloadTexture();
            }
        }

        /// <summary>
        /// Cancels first so that queued operations skip their work, then unloads textures and
        /// forgets all items. It waits for the queue to drain, so no operation is touching the
        /// stream when the file is closed and deleted.
        /// </summary>
        private async Task DropCache(string sheetGuid)
        {
            _cts?.Cancel();
            
            UnloadAllTextures(sheetGuid);
            
            _sheetGuid = null;
            _cacheItems.Clear();

            // The next await would also ensure fair queueing
            await _asyncChain.WaitAsync();
            DeleteCacheFile();
        }

        private async void HandleChangedDocuments(List<Project.DocumentChange> docChanges)
        {
            if (_sheetGuid == null)
            {
                return;
            }

            // Only the first entry for the current sheet is considered.
            var index = docChanges.FindIndex(d => d.doc.UUID == _sheetGuid);

            if (index < 0)
            {
                return;
            }
            
            // Needed for cases when sheets are being synchronized
            var bins = docChanges[index].fields;
            // Only changes to the body (the sheet's items) invalidate the cached tiles.
            if ((bins & Project.DocumentChange.Field.Body) != 0)
            {
                await DropCache(_sheetGuid);
            }
        }

        private async void HandleRemovedSheets(List<Project.IDocument> docChanges)
        {
            if (_sheetGuid == null)
            {
                return;
            }

            // Removing the current sheet drops its cache. Removing other sheets has no effect.
            if (docChanges.Exists(d => d.UUID == _sheetGuid))
            {
                await DropCache(_sheetGuid);
            }
        }

        private void DeleteCacheFile()
        {
            // Returns early when there is no stream, which also avoids deleting an unnamed file.
            if (_cacheStream == null) return;

            try
            {
                // The stream is closed before the delete, because this code opened the file
                // without FileShare.Delete.
                _cacheStream.Close();

                File.Delete(_cacheFileName);
            }
            catch (Exception e)
            {
                Log.Write($"Error deleting OverlayTextureCache temporary file: {e}");
            }

            // The fields are reset even when closing or deleting failed, so a later call does not
            // retry the same file.
            _cacheStream = null;
            _cacheFileName = null;
        }
        
        /// <summary>
        /// Runs only inside the queue. It seeks to the block and inflates until Length bytes are
        /// read or the stream ends. Cancellation and errors return null, and the caller then yields
        /// no texture.
        /// </summary>
        private async Task<byte[]> ReadDataAsync(long pos, long length, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            try
            {
                var buf = new byte[length];
                _cacheStream.Position = pos;

                // leaveOpen is true, so disposing the DeflateStream does not close the shared
                // cache stream.
                using (var decompressionStream = new DeflateStream(_cacheStream, CompressionMode.Decompress, true))
                {
                    var total = 0;
                    while (total < length)
                    {
                        // ReadAsync may return fewer bytes than requested, so the loop keeps
                        // reading until the buffer is full or a read returns 0.
                        var read = await decompressionStream.ReadAsync(buf, total, (int) length - total, ct);
                        if (read == 0)
                        {
                            break;
                        }
                        total += read;
                    }
                }

                return buf;
            }
            catch (Exception e)
            {
                Log.Write($"Error reading OverlayTextureCache temporary file: {e}");
                return null;
            }
        }
        
        /// <summary>
        /// Runs only inside the queue. It appends a compressed block at the current end of the
        /// stream and returns where the block starts.
        /// </summary>
        private async Task<long> WriteDataAsync(byte[] data, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return -1L;
            }

            try
            {
                // Append
                var pos = _cacheStream.Length;
                _cacheStream.Position = pos;

                // Disposing the DeflateStream flushes its final block into the file before the
                // position is returned. leaveOpen keeps the shared stream open.
                using (var compressionStream = new DeflateStream(_cacheStream, CompressionMode.Compress, true))
                {
                    await compressionStream.WriteAsync(data, 0, data.Length, ct);
                }

                return pos;
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
                return -1L;
            }
        }

        /// <summary>
        /// Creates the cache stream on first use when none exists, and records its file name.
        /// </summary>
        private Stream GetCacheStream()
        {
            if (_cacheStream != null)
                return _cacheStream;
            
            _cacheStream = CreateCacheStream(out _cacheFileName);
            return _cacheStream;
        }
    }
}
