/*
 * Caches tile textures by sheet and tile ID and merges concurrent requests for the same tile into
 * one load. GetTexture looks up or creates a request record. If a strong texture or a still-alive
 * weak reference exists, the callback fires at once; otherwise the callback is queued and a
 * RequestSheetTile load starts, unless one is already running. When the bytes arrive, the texture
 * is built and stored both strongly and weakly, and each queued callback receives its own
 * LocalTexture wrapper. Unloading disposes the strong texture but keeps the record while the weak
 * reference still has holders, and it defers removal of in-flight loads through IsRemoved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using aux;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;

public class TilesTextureCache : ITilesTextureCache
{
    public static TilesTextureCache Instance => LSingleton<TilesTextureCache>.Instance;
    /// <summary>
    /// Turns on the OnGUI overlay with the request counters.
    /// </summary>
    private bool debug;

    private readonly Dictionary<TileTextureKey, TextureRequest> requestsById = new Dictionary<TileTextureKey, TextureRequest>();

    public static TileTextureKey MakeKey(string sheetGuid, string tileID)
    {
        return new TileTextureKey(sheetGuid, tileID);
    }

    public void InitCache(string sheetGuid)
    {
        CleanupWeakLocalTextures();
    }

    /// <summary>
    /// Drops records that are neither loaded nor loading, are marked removed and whose weak texture
    /// has no remaining holders.
    /// </summary>
    private void CleanupWeakLocalTextures()
    {
        // The entries are copied to an array so that records can be removed from the dictionary
        // during the loop.
        foreach (var pair in requestsById.ToArray())
        {
            TileTextureKey key = pair.Key;
            TextureRequest request = pair.Value;
            if (!request.IsLoaded && !request.IsLoading && !request.WeakLocalTexture.HasRefs && request.IsRemoved)
            {
                requestsById.Remove(key);
            }
        }
    }

    private bool IsRequestValid(TileTextureKey key)
    {
        return requestsById.ContainsKey(key);
    }

    private void WithdrawRequest(TileTextureKey key)
    {
        requestsById.Remove(key);
    }

    /// <summary>
    /// Completion handler for RequestSheetTile. Null data withdraws the whole record, so its queued
    /// callbacks never fire. A key that is no longer present makes the bytes be ignored without a
    /// texture being built.
    /// </summary>
    private void RasterTileTextureCallback(TileTextureKey key, byte[] data)
    {
        if (data == null)
        {
            Debug.Log("Tiles GetTexture: Data is null");
            WithdrawRequest(key);
            return;
        }

        if (!IsRequestValid(key))
        {
            Debug.Log("Tiles GetTexture: Request is withdrawn");
            return;
        }

        // The texture is made non-readable with a mip chain, linear colour, bilinear filtering and
        // clamped wrapping.
        Texture2D texture =  TextureHelper.CreateFromBytes(
            data,
            nameof(TilesTextureCache) + " GetTexture",
            markNonReadable: true,
            mipChain: true,
            linear: true,
            FilterMode.Bilinear,
            TextureWrapMode.Clamp);

        FinishedLoadingTexture(key, texture);
    }

    /// <summary>
    /// Returning true tells GetTexture not to start a load. That happens when the callback was
    /// served from a loaded or weakly alive texture, or when a load is already in flight and the
    /// callback was queued. Returning false means the callback is queued and nothing is loading, so
    /// the caller must start the load.
    /// </summary>
    private bool GetFromCache(TileTextureKey key, Action<LocalTexture> callback, out TextureRequest request)
    {
        if (!requestsById.TryGetValue(key, out request))
        {
            request = new TextureRequest();
            requestsById.Add(key, request);
        }

        if (request.IsLoaded)
        {
            // Every caller gets its own wrapper around the shared Texture2D.
            callback(new LocalTexture(request.LocalTexture.texture));
            return true;
        }

        if (request.WeakLocalTexture != null)
        {
            if (request.WeakLocalTexture.TryGet(out var result))
            {
                // Restoring the strong reference makes IsLoaded true again without reloading.
                request.LocalTexture = result;
                callback(new LocalTexture(result.texture));
                return true;
            }
            else
            {
                // A weak reference whose target is gone is cleared, so the code falls through to a
                // fresh load.
                request.WeakLocalTexture = null;
            }
        }

        request.Callbacks.Add(callback);
        // A new request cancels a pending deferred removal, so a load that was unloaded and then
        // requested again is kept when it finishes.
        request.IsRemoved = false;
        return request.IsLoading;
    }

    public void GetTexture(TiledImage tiledImageDescriptor, string sheetGuid, string tileID, Action<LocalTexture> callback)
    {
        TileTextureKey key = MakeKey(sheetGuid, tileID);
        if (GetFromCache(key, callback, out TextureRequest request))
            return;

        // This is set before the request is sent, so a second GetTexture for the same key made
        // before the data returns only queues its callback.
        request.IsLoading = true;

        tiledImageDescriptor.RequestSheetTile(tileID, data => RasterTileTextureCallback(key, data));
    }

    private void FinishedLoadingTexture(TileTextureKey key, Texture2D texture)
    {
        if (!requestsById.TryGetValue(key, out TextureRequest request))
        {
            Debug.LogError("FinishedLoadingTexture for deleted request!");
            return;
        }
        request.IsLoading = false;
        // The tile was unloaded while it was loading. The fresh texture is destroyed, and because
        // IsLoading is now false the removal below takes its normal path; queued callbacks are not
        // invoked.
        if (request.IsRemoved)
        {
            TextureHelper.DestroyTexture(texture);
            RemoveTileTextureFromCache(key);
            return;
        }

        // The strong and weak references wrap the same object. After an unload disposes the strong
        // one, the weak one lets a later GetTexture revive the record as long as other wrappers
        // still hold the texture.
        LocalTexture texture2D = new LocalTexture(texture);
        request.LocalTexture = texture2D;
        request.WeakLocalTexture = new LocalTexture.WeakRef(texture2D);
        List<Action<LocalTexture>> callbacks = request.Callbacks;
        foreach (Action<LocalTexture> callback in callbacks)
        {
            callback(new LocalTexture(texture));
        }
        // The list is cleared after the loop so that these callbacks never fire a second time.
        callbacks.Clear();
    }

    public void UnloadTexture(string sheetGuid, string tileID)
    {
        RemoveTileTextureFromCache(MakeKey(sheetGuid, tileID));
    }

    public void UnloadAllTextures(string sheetGuid)
    {
        // The matching keys are copied first, because RemoveTileTextureFromCache removes entries
        // from the dictionary.
        foreach (TileTextureKey key in requestsById.Keys.Where(k => k.Value1 == sheetGuid).ToArray())
        {
            RemoveTileTextureFromCache(key);
        }
        CleanupWeakLocalTextures();
    }

    /// <summary>
    /// Removes or releases one record, depending on its state; an unknown key is ignored.
    /// </summary>
    private void RemoveTileTextureFromCache(TileTextureKey key)
    {
        if (!requestsById.TryGetValue(key, out TextureRequest request))
        {
            return;
        }

        // A load in flight cannot be cancelled, so it is only marked, and FinishedLoadingTexture
        // destroys the result when it arrives.
        if (request.IsLoading)
        {
            request.IsRemoved = true;
            return;
        }

        if (request.IsLoaded)
        {
            request.LocalTexture.Dispose();
            request.LocalTexture = null;
        }

        // If the weak reference still has holders, the record stays without its strong texture so
        // that GetTexture can revive it.
        if (request.WeakLocalTexture == null || !request.WeakLocalTexture.HasRefs)
        {
            requestsById.Remove(key);
            request.WeakLocalTexture = null;
        }
    }

    public int GetLoadedTexturesCount()
    {
        // Counts only the records that hold a strong texture; weakly held ones are not counted.
        return requestsById.Values.Count(item => item.IsLoaded);
    }

    private void OnGUI()
    {
        if (!debug)
            return;
        GUILayout.BeginArea(new Rect(0f, 0f, Screen.width, Screen.height));
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();
        int texturesForLateRemovalCount = 0;
        int loadedTexturesCount = 0;
        foreach (var item in requestsById.Values)
        {
            if (item.IsLoaded) loadedTexturesCount++;
            if (item.IsRemoved) texturesForLateRemovalCount++;
        }
        GUILayout.Label(" loadedTextures " + loadedTexturesCount);
        GUILayout.Label(" texturesForLateRemoval " + texturesForLateRemovalCount);
        GUILayout.Label(" requestsByIdCount " + requestsById.Count);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Per-key state. Callbacks collects the callers that are waiting until the texture loads.
    /// </summary>
    private class TextureRequest
    {
        public LocalTexture LocalTexture { get; set; }
        public LocalTexture.WeakRef WeakLocalTexture { get; set; }
        public bool IsLoaded => LocalTexture != null;
        public bool IsRemoved { get; set; }
        public bool IsLoading { get; set; }
        public List<Action<LocalTexture>> Callbacks { get; } = new List<Action<LocalTexture>>();
    }
    
    /// <summary>
    /// Value1 is the sheet GUID and Value2 is the tile ID, as built by MakeKey. Both must be
    /// non-null, because GetHashCode calls GetHashCode on each of them.
    /// </summary>
    public readonly struct TileTextureKey : IEquatable<TileTextureKey>
    {
        public readonly string Value1;
        public readonly string Value2;

        public TileTextureKey(string value1, string value2)
        {
            Value1 = value1;
            Value2 = value2;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked arithmetic lets the hash wrap on overflow instead of throwing.
                return ((17 * 31) + Value1.GetHashCode()) * 31 + Value2.GetHashCode();
            }
        }

        public bool Equals(TileTextureKey other)
        {
            return Value1 == other.Value1 && Value2 == other.Value2;
        }

        [SuppressMessage("ReSharper", "ImpureMethodCallOnReadonlyValueField")]
        public override bool Equals(object other)
        {
            return other is TileTextureKey key && this.Equals(key);
        }
    }
}
