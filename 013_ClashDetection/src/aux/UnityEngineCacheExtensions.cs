/*
 * Reference-counted texture caching. TextureCache maps request ids to entries that keep encoded
 * image bytes in one shared append-only stream (a temp file, or memory when no file can be
 * opened). It decodes them into a Texture2D only while at least one use is outstanding. Requests
 * for the same id share one entry, and callbacks for an entry still loading are queued and flushed
 * when its bytes arrive; each texture handed to a callback counts as a use to return with UnUse.
 * At zero uses the texture passes to LocalTextureCache, whose own per-texture count destroys it on
 * the main thread, with other threads deferred to Update. CacheTexture and LocalTexture each hold
 * one such reference, SnapshotAndPreview encodes a texture plus a small preview, and
 * TextureFactory creates textures, downscaling images with a side above 4096.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using amazon.lib;
using MindTouch.IO;
using StbImage;
using UnityEngine;
using UnityEngine.UI;
using Texture = UnityEngine.Texture;

namespace aux
{
    /// <summary>
    /// Gives any Texture a texture.UnUse() shortcut; it returns false when the texture is null or
    /// is not currently decoded by TextureCache.
    /// </summary>
    public static class TextureCacheExtension
    {
        public static bool UnUse(this Texture texture)
        {
            return TextureCache.UnUse(texture);
        }
    }
    /// <summary>
    /// Keeps one shared counter per Texture2D and destroys the texture when its count drops to
    /// zero; the dictionary is changed by UnUse only on the registered main thread.
    /// </summary>
    public static class LocalTextureCache
    {
        /// <summary>
        /// One entry per live texture; the entry is removed at the moment its count reaches zero
        /// and the texture is destroyed.
        /// </summary>
        private static readonly Dictionary<Texture2D, RefCountContainer> texture2Usage = new Dictionary<Texture2D, RefCountContainer>();
        /// <summary>
        /// Releases requested off the main thread wait here, guarded by a lock on the list itself,
        /// until Update applies them.
        /// </summary>
        private static readonly List<Texture2D> texturesToUnuseInMainThread = new List<Texture2D>();

        /// <summary>
        /// Shared by the cache, LocalTexture and WeakRef, so all of them see the same count;
        /// Texture is cleared when the count reaches zero.
        /// </summary>
        public class RefCountContainer
        {
            public int RefCount;
            public Texture2D Texture;

            public bool HasRefs => RefCount > 0;
        }

        /// <summary>
        /// Until SetMainThread has been called this stays null and every UnUse call is queued
        /// instead of being applied.
        /// </summary>
        private static Thread mainThread;

        public static void SetMainThread(Thread mainThread)
        {
            LocalTextureCache.mainThread = mainThread;
        }
        
        /// <summary>
        /// The first call for a texture creates a counter at 0 and raises it to 1; later calls
        /// raise the same container, so two Use calls followed by one UnUse leave a count of 1.
        /// </summary>
        public static RefCountContainer Use(Texture2D texture)
        {                        
            if (!texture2Usage.TryGetValue(texture, out var refs))
            {
                refs = new RefCountContainer { Texture = texture };
                texture2Usage[texture] = refs;                
            }
            refs.RefCount++;
            return refs;
        }

        /// <summary>
        /// Diagnostic only: it reports an untracked texture and changes no counts.
        /// </summary>
        public static void LogErrorIfNotUsed(Texture2D texture)
        {
            if (!texture2Usage.ContainsKey(texture))
            {
                Debug.LogError("texture is not used");
            }
        }

        public static void UnUse(Texture2D texture)
        {                        
            // Any call from another thread, or any call made before a main thread is registered,
            // only records the texture; the count changes later, when Update runs.
            if (mainThread == null || Thread.CurrentThread != mainThread)
            {
                lock (texturesToUnuseInMainThread)
                {
                    texturesToUnuseInMainThread.Add(texture);
                }
                return;
            }

            if (texture2Usage.TryGetValue(texture, out var refs))
            {     
                // A count of 2 drops to 1 and the texture stays; a count of 1 drops to 0, so the
                // entry is cleared and removed and the texture destroyed.
                refs.RefCount--;
                if (!refs.HasRefs)
                {
                    refs.Texture = null;
                    texture2Usage.Remove(texture);
                    TextureHelper.DestroyTexture(texture);
                }
            }
            else
            {
                // A texture with no entry is still destroyed, so an extra release of an untracked
                // texture ends its life anyway.
                Debug.LogError("can't find texture, unused called more theu used, destroying");
                TextureHelper.DestroyTexture(texture);
            }
        }

        public static void Update()
        {
            // The unlocked Count check only skips the lock when the list looks empty; each call
            // applies at most one queued release, taking the most recently added one.
            if (texturesToUnuseInMainThread.Count > 0)
            {
                lock (texturesToUnuseInMainThread)
                {
                    var index = texturesToUnuseInMainThread.Count - 1;
                    var last = texturesToUnuseInMainThread[index];
                    texturesToUnuseInMainThread.RemoveAt(index);

                    UnUse(last);
                }                
            }
        }
    }

    /// <summary>
    /// One instance per request id. It holds where the encoded bytes are stored, the decoded
    /// texture while it is in use, and the callbacks waiting for the bytes.
    /// </summary>
    public class TextureCache
    {
        /// <summary>
        /// map finds the entry for a texture that is currently decoded; idMap finds the entry for a
        /// request id and is emptied only by Remove(string).
        /// </summary>
        static private System.Collections.Generic.IDictionary<Texture, TextureCache> map = new System.Collections.Generic.Dictionary<Texture, TextureCache>();
        static private System.Collections.Generic.IDictionary<string, TextureCache> idMap = new System.Collections.Generic.Dictionary<string, TextureCache>();

        /// <summary>
        /// Number of outstanding uses. The texture is decoded when the count goes from 0 to 1 and
        /// released when it returns to 0.
        /// </summary>
        private int useTextureCounter = 0;
        private Texture2D texture;
        private bool noLongerReadable;
        private FilterMode filterMode;
        /// <summary>
        /// When set, use and getData read this file directly instead of a slice of the shared
        /// stream.
        /// </summary>
        private string permanentFileName = null;

        /// <summary>
        /// Offset and byte count of this entry's slice in the shared stream; pos stays -1 while
        /// nothing is stored there.
        /// </summary>
        private long pos;
        private long lenght;

        /// <summary>
        /// Callbacks waiting for the bytes. The list is set to null once they are flushed, and it
        /// is never created for entries that load synchronously from a local path.
        /// </summary>
        private System.Collections.Generic.List<RequestAction> requests = null;

        /// <summary>
        /// A request fills one of these slots, and response calls every slot that is not null.
        /// </summary>
        private struct RequestAction
        {
            public System.Action<Texture> texture;
            public System.Action<byte[]> data;
            public System.Action<Texture, byte[]> texture_data;
        }

        /// <summary>
        /// Clearing image after the release makes a second call a no-op instead of a second
        /// decrement.
        /// </summary>
        public static void UnuseTexture(iGUI.iGUIImage imgContent)
        {
            if (imgContent != null && imgContent.image != null)
            {
                imgContent.image.UnUse();
                imgContent.image = null;                
            }
        }

        /// <summary>
        /// The caller hands over a texture it has already used. Without a target image that use is
        /// returned at once; otherwise the old image is released before the new one is shown. A
        /// default texture is later passed to UnUse like any other, and for a texture the cache
        /// does not track that call just returns false.
        /// </summary>
        public static void RefreshGameObjectTexture(iGUI.iGUIImage imgContent, Texture texture, Texture defaulTexture = null)
        {
            if (imgContent == null)
            {
                if (texture != null)
                {
                    texture.UnUse();
                }
                return;
            }

            TextureCache.UnuseTexture(imgContent);
            imgContent.image = texture != null ? texture : defaulTexture;
        }

        /// <summary>
        /// Releases the use held by the sprite's texture and detaches the sprite from the image.
        /// </summary>
        public static void UnuseOverrideSpriteTexture(Image image)
        {
            if (image != null && image.overrideSprite != null)
            {
                var texture2D = image.overrideSprite.texture;
                if (texture2D != null)
                {
                    texture2D.UnUse();
                }
                image.overrideSprite = null;
            }
        }
        
        /// <summary>
        /// Releases the use held by the RawImage's texture and clears it, so a second call finds
        /// nothing to release.
        /// </summary>
        public static void UnuseOverrideSpriteTexture(RawImage image)
        {
            if (image != null)
            {
                var tex = image.texture;
                if (tex != null)
                {
                    tex.UnUse();
                }

                image.texture = null;
            }
        }

        /// <summary>
        /// A null texture clears the image. A texture that is not a Texture2D, or that has no image
        /// to go to, is released because nothing will hold it. Otherwise the old sprite's texture
        /// is released first and a sprite built from the new one replaces it.
        /// </summary>
        public static void RefreshOverrideSprite(Image image, Texture texture)
        {
            if (texture == null)
            {
                UnuseOverrideSpriteTexture(image);                
                return;
            }

            var texture2D = texture as Texture2D;
            if (texture2D == null || image == null)
            {
                texture.UnUse();                
                return;
            }
            
            UnuseOverrideSpriteTexture(image);
            image.overrideSprite = texture2D.CreateSprite();
        }
        
        /// <summary>
        /// Same ownership rules as the Image overload, but the texture is assigned directly, so any
        /// Texture type is accepted.
        /// </summary>
        public static void RefreshOverrideSprite(RawImage image, Texture texture)
        {
            if (texture == null)
            {
                UnuseOverrideSpriteTexture(image);                
                return;
            }

            if (image == null)
            {
                texture.UnUse();                
                return;
            }
            
            UnuseOverrideSpriteTexture(image);
            image.texture = texture;
        }
        
        /// <summary>
        /// Set once the bytes are available, either in the shared stream or as a permanent file.
        /// </summary>
        private bool downloaded
        {
            get;
            set;
        }

        /// <summary>
        /// Set when loading failed; callbacks are still answered, and because pos stays -1 they get
        /// null texture and data.
        /// </summary>
        private bool error
        {
            get;
            set;
        }

        /// <summary>
        /// Shared by all entries and only appended to; cacheFileName is null while the stream lives
        /// in memory.
        /// </summary>
        private static Stream _cache = null;
        private static string cacheFileName = null;
        /// <summary>
        /// Created on first use. It tries the names tmptexturescache0.tmp through
        /// tmptexturescache9.tmp in the platform cache path, deleting any old file first, and keeps
        /// the first one that opens for read/write. FileShare.Read lets other handles read the file
        /// but not write to it. With no cache path, or when all ten fail, it falls back to an
        /// in-memory chunked stream.
        /// </summary>
        private static Stream getCacheStream()
        {
            if (_cache == null)
            {                
                if (Platform.Instance != null && !String.IsNullOrEmpty(Platform.Instance.CachePath))
                {
                    string cachePath = Platform.Instance.CachePath;
                    if (cachePath[cachePath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                    {
                        cachePath += System.IO.Path.DirectorySeparatorChar;
                    }

                    for (int i = 0; i < 10; ++i)
                    {
                        cacheFileName = System.IO.Path.Combine(cachePath, "tmptexturescache" + i + ".tmp");
                        try
                        {
                            // The delete is best effort and its errors are ignored; if the Open
                            // below then fails, the loop moves on to the next index.
                            if (System.IO.File.Exists(cacheFileName))
                            {
                                System.IO.File.Delete(cacheFileName);
                            }
                        }
                        catch { }

                        try
                        {
                            _cache = System.IO.File.Open(cacheFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                        }
                        catch { continue; }

                        if (_cache != null)
                            break;
                    }
                }

                if (_cache == null)
                {
                    cacheFileName = null;
                    _cache = new MindTouch.IO.ChunkedMemoryStream();
                }
            }

            return _cache;
        }

        /// <summary>
        /// Acts only on the file-backed stream: it closes and deletes the file and resets both
        /// fields, so the next getCacheStream call starts over. An in-memory stream is left as it
        /// is.
        /// </summary>
        private static void deleteCacheFile()
        {
            if (_cache != null && !String.IsNullOrEmpty(cacheFileName))
            {
                try
                {
                    _cache.Close();
                    System.IO.File.Delete(cacheFileName);
                }
                catch { }
                _cache = null;
                cacheFileName = null;
            }                
        }

        /// <summary>
        /// Returns a new array on each call. A permanent file takes precedence over the shared
        /// stream, an entry with pos -1 yields null, and any exception is logged and also yields
        /// null.
        /// </summary>
        private byte[] getData() 
        {     
            try
            {
                if (permanentFileName != null) return System.IO.File.ReadAllBytes(permanentFileName);
                if (pos >= 0)
                {
                    Stream cache = getCacheStream();
                    if (cache != null)
                    {
                        byte[] buf = new byte[lenght];
                        cache.Position = pos;
                        cache.Read(buf, 0, (int)lenght);
                        return buf;
                    }
                }
            }
            catch (System.Exception e)
            {
                DebugConsole.LogError("{0}", e);
            }

            return null;
        }

        /// <summary>
        /// Only the 0-to-1 transition decodes the bytes and registers the texture in map and
        /// LocalTextureCache; later calls return the same texture. Two calls put the counter at 2,
        /// and it takes two unUse calls to release the texture.
        /// </summary>
        private Texture2D use()
        {
            if(useTextureCounter == 0){
                if (pos != -1 || permanentFileName != null)
                {
                    if (getCacheStream() != null)
                    {
                        try
                        {
                            byte[] buf = getData();                            
                            if (buf != null)
                            {
                                texture = TextureHelper.CreateFromBytes(buf, "TextureCache.cs",
                               false, true, noLongerReadable, filterMode, TextureWrapMode.Repeat);
                            }
                        }
                        catch (Exception e)
                        {
                            // If decoding produced a texture before throwing, forcing the counter
                            // to 1 lets unUse bring it to zero and release that texture.
                            if (texture != null)
                            {
                                useTextureCounter = 1;
                                unUse();
                            }

                            DebugConsole.LogError("{0}", e);
                        }
                    }

                    if (texture != null)
                    {
                        map.Add(texture, this);
                        LocalTextureCache.Use(texture);
                    }
                }                
            }
            // The counter rises even when no texture could be decoded.
            ++useTextureCounter;
            return texture;
        }

        /// <summary>
        /// Drops every outstanding use at once by setting the counter to 1 before a single unUse;
        /// it returns false when nothing was in use.
        /// </summary>
        private bool remove()
        {
            if (useTextureCounter > 0)
            {
                useTextureCounter = 1;
                return this.unUse();
            }
            return false;
        }

        /// <summary>
        /// Returns true only on the call that brings the counter to zero.
        /// </summary>
        private bool unUse()
        {            
            if (useTextureCounter > 0)
            {
                --useTextureCounter;
                if (useTextureCounter == 0)
                {  
                    if(texture != null){
                        // The map entry is removed first, so lookups stop at once even when
                        // LocalTextureCache defers the destroy to the main thread.
                        map.Remove(texture);
                        LocalTextureCache.UnUse(texture);
                        texture = null;
                    }                    
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// memUsage totals the bytes appended to the in-memory stream; file-backed writes are not
        /// counted, and nothing here ever lowers it.
        /// </summary>
        static private object memLock = new object();
        static private long memUsage = 0;

        /// <summary>
        /// Appends at the end of the stream and records the slice. With a stream length of 1000 and
        /// 250 bytes of data, pos becomes 1000, lenght 250 and the stream 1250, so earlier slices
        /// are never overwritten.
        /// </summary>
        private void setData(byte[] data)
        {
            try
            {
                Stream cache = getCacheStream();
                if (cache != null)
                {
                    long offset = cache.Length;
                    cache.Position = offset;
                    cache.Write(data, 0, data.Length);
                    
                    pos = offset;
                    lenght = data.Length;
                    if (String.IsNullOrEmpty(cacheFileName))
                    {
                        lock (memLock)
                        {
                            memUsage += lenght;
                        }                            
                    }                        
                }
                
            }
            catch (System.Exception e)
            {
                DebugConsole.LogError("{0}", e);
            }            
        }

        /// <summary>
        /// pos starts at -1 (nothing stored); passing data stores it and marks the entry loaded
        /// straight away, which is the path Add uses.
        /// </summary>
        private TextureCache(byte[] data, FilterMode filterMode, bool noLongerReadable)
        {
            this.filterMode = filterMode;
            this.noLongerReadable = noLongerReadable;
            pos = -1;
            if(data != null){                
                this.setData(data);
                this.downloaded = true;
            }
        }

        /// <summary>
        /// Each texture slot takes its own use(), so every receiver owns one reference to return
        /// with UnUse; texture_data gets a use plus a fresh copy of the bytes.
        /// </summary>
        private void response(RequestAction actions)
        {
            if (actions.texture != null)
            {                
                actions.texture(use());
            }

            if (actions.data != null)
            {
                actions.data(getData());
            }

            if (actions.texture_data != null)
            {                
                actions.texture_data(use(), getData());
            }
        }

        static private void Request(string url, bool noLongerReadable, FilterMode filterMode, RequestAction actions)
        {
            bool isUrl = ProjectHelper.IsUri(url);
            if (isUrl){
                url = TypeHelper.Escape(url);
            }
            
            // The id is the text before any '?' plus "nr" or "r" for the readability flag. Query
            // variants of one address therefore share an entry, while the readable and
            // non-readable forms stay separate.
            int query = url.IndexOf('?');
            string id = (query == -1 ? url : url.Remove(query)) + (noLongerReadable ? "nr" : "r");

            // A known id is answered at once if it failed or has finished loading; otherwise the
            // callbacks join the waiting list.
            if (idMap.ContainsKey(id))
            {
                TextureCache texture = idMap[id];
                if(texture.error){
                    texture.response(actions);
                    return;
                }

                if (texture.downloaded)
                {
                    texture.response(actions);
                }
                else
                {
                    texture.requests.Add(actions);
                }
                return;
            }

            // A local path loads synchronously, and its callbacks run before Request returns.
            if (!isUrl)
            {
                TextureCache texture = new TextureCache(null, filterMode, noLongerReadable);
                idMap.Add(id, texture);
                // Paths containing ".markers_cache" (after the first character) are not copied
                // into the shared stream; their file is read again on each use.
                if (url.IndexOf(".markers_cache", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                             texture.permanentFileName = url;
                             texture.downloaded = true;
                }
                else
                {
                    var res = ralveto.Utils.TryIO(() =>
                    {
                        byte[] data = File.ReadAllBytes(url);

                        texture.setData(data);
                        texture.downloaded = true;
                    }, "TextureCache.Request");
                    // On failure reported by TryIO the entry is marked errored, and the callbacks
                    // below still run with null results.
                    if (!res.IsOk)
                    {
                        texture.error = true;
                    }
                }
                texture.response(actions);
            }
            else
            {
                // The entry and its waiting list are registered before the download starts, so
                // later requests for the same id queue on it instead of starting a second
                // download.
                TextureCache texture = new TextureCache(null, filterMode, noLongerReadable);
                idMap.Add(id, texture);
                texture.requests = new System.Collections.Generic.List<RequestAction>();
                texture.requests.Add(actions);
                Web.RequestCachedDowloadUrl(url, (res, path) =>
                {
                    if (res != Result.Ok){
                        texture.error = true;
                        UnityEngine.Debug.LogError(res.ToString() + ", url: " + url);
                    }
                    else
                    {
                        try
                        {
                            byte[] data = File.ReadAllBytes(path);
                            texture.setData(data);
                            texture.downloaded = true;
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogError("file: " + url + " Error: " + e);
                            texture.error = true;
                        }                        
                    }

                    // The list is detached before the flush. A callback that requests the same id
                    // again then sees the downloaded or error state and is answered directly,
                    // without touching the list being iterated.
                    if (texture.requests != null)
                    {
                        var deferred = texture.requests;
                        texture.requests = null;
                        foreach (var r in deferred)
                        {                            
                            texture.response(r);
                        }
                    }
                }, false);
            }
        }

        /// <summary>
        /// Only attaches to an entry that already exists under exactly this key; it returns false
        /// without starting any load.
        /// </summary>
        static public bool Request(string path, System.Action<Texture> callback)
        {            
            RequestAction actions = new RequestAction();
            actions.texture = callback;
            TextureCache texture;
            if (idMap.TryGetValue(path, out texture))
            {
                if(texture.error){
                    texture.response(actions);
                    return true;
                }

                if (texture.downloaded)
                {
                    texture.response(actions);
                }
                else
                {
                    texture.requests.Add(actions);
                }
                return true;    
            }

            return false;
        }

        /// <summary>
        /// The entries are registered on the calling thread under the raw path (no readability
        /// suffix). A single action that reads the files is then given to method, which decides
        /// where and when it runs. Null paths are skipped, and if every path is already loaded,
        /// method is not called.
        /// </summary>
        static public void RequestWithMethod(System.Action<System.Action> method, FilterMode filterMode, bool noLongerReadable, params string[] paths)
        {
            var workItems = new System.Collections.Generic.List<string>();
            foreach (var path in paths)
            {
                if (path == null)
                {
                    continue;
                }
                TextureCache texture = null;
                
                // An existing entry that is not loaded, including one that failed earlier, is
                // reused and read again.
                if (!idMap.TryGetValue(path, out texture) || !texture.downloaded)
                {
                    if (texture == null)
                    {
                        texture = new TextureCache(null, filterMode, noLongerReadable);
                        texture.requests = new System.Collections.Generic.List<RequestAction>();                        
                        idMap.Add(path, texture);
                    }                                            
                    workItems.Add(path);
                }
            }

            if (workItems.Count == 0)
            {
                return;
            }
            
            // The file reads, setData and the queued callbacks all run wherever method runs this
            // action.
            method(() =>
            {
                foreach (var work in workItems)
                {
                    TextureCache texture = null;                                   

                    // The check repeats here, so a path listed twice is read only once: its second
                    // occurrence finds the entry already loaded.
                    if (idMap.TryGetValue(work, out texture) && !texture.downloaded)
                    {                        
                        try
                        {
                            byte[] data = File.ReadAllBytes(work);
                            texture.setData(data);
                            texture.downloaded = true;
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogError("file: " + work + " Error: " + e);
                            texture.error = true;
                        }

                        if (texture.requests != null)
                        {
                            var deferred = texture.requests;
                            texture.requests = null;
                            foreach (var r in deferred)
                            {
                                texture.response(r);
                            }
                        }                        
                    }
                }
            });            
        }

        /// <summary>
        /// These three overloads differ only in which callback slot of RequestAction they fill.
        /// </summary>
        static public void Request(string url, bool noLongerReadable, FilterMode filterMode, System.Action<Texture> action)
        {
            TextureCache.Request(url, noLongerReadable, filterMode, new RequestAction { texture = action });
        }

        static public void Request(string url, bool noLongerReadable, FilterMode filterMode, System.Action<byte[]> action)
        {
            TextureCache.Request(url, noLongerReadable, filterMode, new RequestAction { data = action });
        }

        static public void Request(string url, bool noLongerReadable, FilterMode filterMode, System.Action<Texture, byte[]> action)
        {
            TextureCache.Request(url, noLongerReadable, filterMode, new RequestAction { texture_data = action });
        }

        /// <summary>
        /// The first Add for an id wins; later calls with the same id are ignored and their data is
        /// not stored.
        /// </summary>
        static public void Add(string id, byte[] data, FilterMode filterMode, bool noLongerReadable)
        {
            if (!idMap.ContainsKey(id))
            {
                TextureCache texture = new TextureCache(data, filterMode, noLongerReadable);
                idMap.Add(id, texture);
            }
        }

        /// <summary>
        /// Releases all uses of the decoded texture and forgets the id, so a later request loads
        /// from scratch; the old bytes stay in the shared stream.
        /// </summary>
        static public void Remove(string id)
        {
            if (id != null)
            {
                TextureCache texture;
                if (idMap.TryGetValue(id, out texture))
                {
                    Remove(texture.texture);
                    idMap.Remove(id);
                }
            }
        }

        /// <summary>
        /// Drops all outstanding uses of the entry at once, whatever the count, but keeps its id
        /// mapping, so a later Use decodes the texture again.
        /// </summary>
        static public bool Remove(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }

            TextureCache tex;
            if (map.TryGetValue(texture, out tex))
            {
                tex.remove(); //useTextureCounter return to initial state
                return true;
            }

            return false;
        }

        static public bool Contains(string id)
        {
            return idMap.ContainsKey(id) && idMap[id].downloaded;
        }

        /// <summary>
        /// Each successful call adds one use that must be returned with UnUse; null means the id is
        /// unknown or still loading.
        /// </summary>
        static public Texture Use(string id)
        {
            if (idMap.ContainsKey(id))
            {
                TextureCache texture = idMap[id];
                if (texture.downloaded)
                {
                    return texture.use();
                }
            }
            return null;
        }

        /// <summary>
        /// Adds another use to a texture that is already decoded; it returns false for null or for
        /// a texture the cache does not track.
        /// </summary>
        static public bool Use(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }

            TextureCache cach;
            return map.TryGetValue(texture, out cach) && cach.use() != null;
        }

        /// <summary>
        /// Returns true whenever the texture is tracked, even when this call does not bring its
        /// count to zero.
        /// </summary>
        static public bool UnUse(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }

            TextureCache tex;
            if (map.TryGetValue(texture, out tex))
            {
                tex.unUse();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a fresh copy from storage on each call and does not change the use count.
        /// </summary>
        static public byte[] Raw(string id)
        {
            if (idMap.ContainsKey(id))
            {
                TextureCache texture = idMap[id];
                if (texture.downloaded)
                {
                    return texture.getData(); //data dublicate
                }
            }
            return null;
        }

        static public void OnAppQuit()
        {
            deleteCacheFile();
        }
        
        /// <summary>
        /// Read under the same lock as the writes in setData.
        /// </summary>
        static public long GetCacheMemoryUsage()
        {
            lock (memLock)
            {
                return memUsage;
            }                
        }
    }

    /// <summary>
    /// Owns one cache use of its texture and returns it on Dispose or finalization. When finalized,
    /// the release reaches LocalTextureCache off the main thread, which queues the destroy for
    /// Update.
    /// </summary>
    public class CacheTexture : ITextureObject, IDisposable
    {
        public Texture2D texture { get; private set; }

        public CacheTexture(Texture2D texture)
        {
            this.texture = texture;
            // A null texture is only logged, and the object then holds nothing to release.
            if (texture == null)
            {
                Debug.LogError("not supported");
            }
        }

        public void Dispose()
        {
            Unuse();
        }

        ~CacheTexture()
        {
            this.Unuse();
        }

        void Unuse()
        {
            if (texture != null)
            {
                TextureCache.UnUse(texture);
                // Clearing the field makes later Dispose or finalizer calls do nothing.
                texture = null;
            }
        }
    }
    
    /// <summary>
    /// Each instance adds one count in LocalTextureCache and removes it once, on Dispose or
    /// finalization.
    /// </summary>
    public class LocalTexture : ITextureObject, IDisposable
    {
        /// <summary>
        /// Holds the shared counter rather than the texture, so it can tell whether the texture
        /// still has owners without keeping it alive itself.
        /// </summary>
        public class WeakRef
        {
            private readonly LocalTextureCache.RefCountContainer _refCountContainer;

            public WeakRef(LocalTexture localTexture)
            {
                _refCountContainer = localTexture._refCountContainer;
            }

            public bool HasRefs => _refCountContainer.HasRefs;

            public bool TryGet(out LocalTexture localTexture)
            {
                if (HasRefs)
                {
                    // The new LocalTexture calls Use on the same texture; while the entry is still
                    // tracked, that increments this very container.
                    localTexture = new LocalTexture(_refCountContainer.Texture);
                    return true;
                }

                localTexture = null;
                return false;
            }
        }
        
        private LocalTextureCache.RefCountContainer _refCountContainer;
        /// <summary>
        /// Null after Dispose, or when the object was built from a null texture.
        /// </summary>
        public Texture2D texture => _refCountContainer?.Texture;

        public LocalTexture(Texture2D texture)
        {
            if (texture == null)
            {
                Debug.LogError("not supported");
                return;
            }

            _refCountContainer = LocalTextureCache.Use(texture); ;
        }
        
        /// <summary>
        /// Gives the copy its own count, so the copy and the original must each be disposed.
        /// </summary>
        public LocalTexture(LocalTexture localTexture)
        {
            if (localTexture.texture == null)
            {
                Debug.LogError("not supported");
                return;
            }

            _refCountContainer = LocalTextureCache.Use(localTexture.texture);
        }
        
        public void Dispose()
        {
            Unuse();
            // Suppressing finalization keeps the finalizer from releasing a second time; when the
            // finalizer does run, the release is queued for the main thread.
            GC.SuppressFinalize(this);            
        }

        ~LocalTexture()
        {
            Dispose();
        }

        void Unuse()
        {
            if (texture != null)
            {
                LocalTextureCache.UnUse(texture);
            }
            // Clearing the container makes a repeated Dispose a no-op.
            _refCountContainer = null;
        }
    }

    /// <summary>
    /// Holds an encoded snapshot and a 231x174 preview, both JPEG or both PNG.
    /// </summary>
    public class SnapshotAndPreview
    {
        public const int PreviewWidth = 231;
        public const int PreviewHeight = 174;
        
        public byte[] Snapshot;
        public byte[] Preview;
        private readonly bool isJpg;

        /// <summary>
        /// Picks entry 1 of BaseAttachmentComment.Mime for JPEG data and entry 2 otherwise; it is
        /// null when there is no snapshot.
        /// </summary>
        public string MimeType
        {
            get
            {
                if (Snapshot == null)
                {
                    return null;
                }

                var index = isJpg ? 1 : 2;
                return vim.Marker.BaseAttachmentComment.Mime[index];
            }
        }
        
        public SnapshotAndPreview(byte[] snapshot, byte[] preview, bool isJpg = false)
        {
            this.Snapshot = snapshot;
            this.Preview = preview;
            this.isJpg = isJpg;
        }

        /// <summary>
        /// The wrapper keeps ownership of its texture, so this path never destroys it.
        /// </summary>
        public SnapshotAndPreview(ITextureObject textureObj, bool toJpg = false) : this(textureObj.texture, false, toJpg) { }

        /// <summary>
        /// Encodes the full texture, then encodes and destroys a temporary cropped and resized
        /// copy. With destroyTexture true the source texture is destroyed as well.
        /// </summary>
        public SnapshotAndPreview(Texture2D snapshotTexture, bool destroyTexture, bool toJpg = false)
        {
            // Without a texture both arrays are null, and MimeType then returns null.
            if (snapshotTexture == null)
            {
                Debug.LogError("issueScreenshot == null");
                Snapshot = null;
                Preview = null;
                isJpg = false;
                return;
            }

            Snapshot = toJpg ? snapshotTexture.EncodeToJPG() : snapshotTexture.EncodeToPNG();
            var tmpTexture = snapshotTexture.CropAndResize(PreviewWidth, PreviewHeight);
            Preview = toJpg ? tmpTexture.EncodeToJPG() : tmpTexture.EncodeToPNG();
            isJpg = toJpg;
            tmpTexture.DestroyTexture();
            
            if (destroyTexture)
            {
                snapshotTexture.DestroyTexture();
            }
        }
    }

    public class TextureFactory
    {
        /// <summary>
        /// Largest width or height loaded as is; anything larger goes through the downscaling path.
        /// </summary>
        private const int MAX_SUPPORTED_SIZE = 4096;
        
        public Texture2D Create(
            byte[] encodedBytes, 
            string name, 
            bool mipmap, 
            bool applyImmediately, 
            bool noLongerReadable, 
            FilterMode mode, 
            TextureWrapMode wrapMode)
        {
            Texture2D texture;
            // The header is read first so that oversized images can be resampled before a texture
            // of that size is created; unreadable bytes give null.
            var info = ImageInfo.FromCompressedBytes(encodedBytes);
            if (info == null)
            {
                Debug.LogError("[TextureFactory] Failed to load texture - no info!");
                return null;
            }
            
            if (info.Width > MAX_SUPPORTED_SIZE || info.Height > MAX_SUPPORTED_SIZE)
            {
                texture = GetDownsizedTextureFromEncodedBytes(encodedBytes, info, mipmap);
            }
            else
            {
                texture = GetTextureFromEncodedBytes(encodedBytes, mipmap);
            }

            if (texture == null)
            {
                return null;
            }

            texture.filterMode = mode;
            texture.wrapMode = wrapMode;

            // Apply uploads the pixels; with noLongerReadable true, Unity frees the CPU copy, so
            // scripts can no longer read or change the texture.
            if(applyImmediately)
            {
                texture.Apply(mipmap, noLongerReadable);
            }

            return texture;
        }

        public Texture2D Create(
            Color[] pixels, 
            string name, 
            int width, 
            int height, 
            TextureFormat format, 
            bool mipmap, 
            bool applyImmediately, 
            bool noLongerReadable,
            FilterMode mode)
        {
            // pixels must hold width*height colors, in Unity's SetPixels row order starting
            // bottom-left.
            Texture2D texture = new Texture2D(width, height, format, mipmap);
            texture.SetPixels(pixels);
            texture.filterMode = mode;
            if (applyImmediately)
            {
                texture.Apply(mipmap, noLongerReadable);
            }
            return texture;
        }

        public Texture2D Create(
            string name, 
            int width, 
            int height, 
            TextureFormat format, 
            bool mipmap, 
            bool linear)
        {
            return new Texture2D(width, height, format, mipmap, linear);
        }
        
        public RenderTexture CreateRT(
            string name, 
            bool isTemporary,
            int width,
            int height,
            int depthBuffer,
            RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, 
            int antiAliasing = 1,
            RenderTextureMemoryless memorylessMode = RenderTextureMemoryless.None,
            VRTextureUsage vrUsage = VRTextureUsage.None)
        {
            RenderTexture texture;
            // Temporary textures come from Unity's pool and must go back through ReleaseRT with
            // isTemporary true; the others are created directly and destroyed there.
            if (isTemporary)
            {
                texture = RenderTexture.GetTemporary(width, height, depthBuffer, format, readWrite, antiAliasing, memorylessMode, vrUsage);    
            }
            else
            {
                texture = new RenderTexture(width, height, depthBuffer, format, readWrite)
                {
                    antiAliasing = antiAliasing,
                    memorylessMode = memorylessMode,
                    vrUsage = vrUsage
                };
            }

            texture.name = name;
            return texture;
        }

        /// <summary>
        /// isTemporary must match the value used in CreateRT, since pooled textures are returned to
        /// the pool rather than destroyed.
        /// </summary>
        public void ReleaseRT(RenderTexture texture, bool isTemporary)
        {
            if (isTemporary)
            {
                RenderTexture.ReleaseTemporary(texture);
            }
            else
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
        }

        public void Destroy(Texture2D texture)
        {
            UnityEngine.Object.Destroy(texture);
        }

        public void DestroyImmediate(Texture2D texture, bool allowDestroyAssets)
        {
            UnityEngine.Object.DestroyImmediate(texture, allowDestroyAssets);
        }

        #region Helpers
        
        private Texture2D GetTextureFromEncodedBytes(byte[] encodedBytes, bool mipmap)
        {
            // The 2x2 RGB24 size is only a placeholder; LoadImage replaces the size and format
            // with those of the decoded image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, mipmap);
            bool success = texture.LoadImage(encodedBytes);
            if (!success)
            {
                Texture2D.Destroy(texture);
                return null;
            }

            return texture;
        }
        
        private Texture2D GetDownsizedTextureFromEncodedBytes(byte[] encodedBytes, ImageInfo stbInfo, bool mipmap)
        {
            ImageLoader stbImage;
            byte[] imageBytes;

            // Keeps the aspect ratio while clamping each side to 4096. For 8000x2000 (ratio 4) the
            // width becomes 4096 and the height 1024. For 6000x5000 (ratio 1.2) it becomes 4096
            // and 3413, since Convert.ToInt32 rounds 3413.33.
            var ratio = 1.0f * stbInfo.Width / stbInfo.Height;
            var width = stbInfo.Width;
            var height = stbInfo.Height;
            
            if (width > MAX_SUPPORTED_SIZE)
            {
                width = MAX_SUPPORTED_SIZE;
                height = Convert.ToInt32(width / ratio);
            }

            // Runs after the width step, so it only fires if the height is still too large. For
            // 2000x8000 (ratio 0.25) it sets 4096 for the height and 1024 for the width.
            if (height > MAX_SUPPORTED_SIZE)
            {
                height = MAX_SUPPORTED_SIZE;
                width = Convert.ToInt32(ratio * height);
            }

            // It asks for 3 components only when the image has exactly 3 channels and 4 otherwise,
            // matching the RGB24 or RGBA32 format chosen below.
            using (stbImage = ImageLoader.FromCompressedBytes(encodedBytes, stbInfo.Channels == 3 ? 3 : 4))
            {
                imageBytes = ImageResizer.ResizeFromSource(stbImage, width, height);    
            }
                
            Texture2D texture = new Texture2D(
                width,
                height,
                stbInfo.Channels == 3 ? TextureFormat.RGB24 : TextureFormat.RGBA32,
                mipmap);
                
            // Fills the texture without uploading it; Create uploads only when applyImmediately is
            // true.
            texture.LoadRawTextureData(imageBytes);

            return texture;
        }
        #endregion
    }
}
