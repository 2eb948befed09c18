/*
 * Tracks how much memory the scene builder spends and manages the loading of each texture.
 * MemReserve adds a requested byte count to the shared strategy counters under lock_mem. It calls
 * back once the current total is below red_mem or no fragments remain, and polls through the Unity
 * dispatcher until then. TextureMem estimates a texture's video memory from its size and format,
 * reads its stored bytes into a cycle buffer, and Update later turns that buffer into a Texture2D,
 * moving the counters at each stage. The remaining types hold visual-state change flags with a
 * scope that batches their dispatch, selection histories that merge repeated Add and Remove steps,
 * and visual operations whose colors are packed into an int.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using FTS.Core;
using iGUI;
using messagesqueue;
using settings;
using vim;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;

public sealed unsafe partial class SceneBuilder
{
  public partial class MemReserve : IDisposable
  {
    /// <summary>
    /// The callback is cleared before it is invoked, so it fires at most once even when both the
    /// constructor and the poller find the reserve ready.
    /// </summary>
    private void doAnswer()
    {
      var on_answer = answer;
      answer = null;
      on_answer?.Invoke(this);
    }

    /// <summary>
    /// Holds the reserve through a WeakReference so a pending poll does not keep it alive. Each
    /// pass stops if the reserve was collected or disposed, and otherwise reschedules itself
    /// through UnityDispatcher.BeginInvoke until the reserve reports Ready.
    /// </summary>
    private class Updater
    {
      private readonly WeakReference weak;

      public void update() {
        var reserve = weak.Target as MemReserve;
        if (reserve == null || reserve.IsDisposed)
          return;
        reserve.update();
        if (!reserve.Ready)
          UnityDispatcher.BeginInvoke(this.update);
      }

      public Updater(MemReserve reserve) {
        weak = new WeakReference(reserve);
      }
    }

    /// <summary>
    /// Readiness is recomputed under lock_mem. It is granted when cur_mem is below red_mem, or,
    /// failing that, when cur_mem_fragments has reached zero, even if memory is still above the
    /// threshold.
    /// </summary>
    private void update() {
      if (!IsDisposed) {
        lock (sb.strategy.lock_mem) {
          ready = sb.strategy.cur_mem < sb.strategy.red_mem;
          if (!ready)
            ready = sb.strategy.cur_mem_fragments == 0;
        }
        if (ready)
          doAnswer();
      }
    }

    /// <summary>
    /// A negative request is clamped to 0. The bytes are added to cur_mem_reserve, cur_mem and
    /// min_frustum_mem together. Example: with cur_mem at 900 MB and red_mem at 1000 MB, a 50 MB
    /// request gives 950 MB, which is ready, and the answer runs synchronously inside this
    /// constructor. A 200 MB request gives 1100 MB, which is not ready, so polling starts instead.
    /// </summary>
    public MemReserve(long memSizeBytes, Action<MemReserve> answer) {
      this.answer = answer;
      if (memSizeBytes < 0)
        memSizeBytes = 0;

      sb = SceneBuilder.Instance;
      memSize = memSizeBytes;
      lock (sb.strategy.lock_mem) {
        sb.strategy.cur_mem_reserve += memSizeBytes;
        sb.strategy.cur_mem += memSizeBytes;
        sb.strategy.min_frustum_mem += memSizeBytes;
        ready = sb.strategy.cur_mem < sb.strategy.red_mem;
      }
      if (ready)
        doAnswer();
      else {
        // Wakes the builder thread before the main-thread poll is queued.
        sb.thread._wakeup();
        UnityDispatcher.BeginInvoke(new Updater(this).update);
      }
    }

    /// <summary>
    /// Reserves nothing and leaves the counters untouched. RequestMB uses it when there is no
    /// SceneBuilder instance.
    /// </summary>
    public MemReserve(Action<MemReserve> answer) {
      this.answer = answer;
    }

    /// <summary>
    /// With no SceneBuilder instance, the callback runs at once with a ready, empty reserve.
    /// Otherwise the size in MB is scaled by MB into bytes.
    /// </summary>
    public static MemReserve RequestMB(int mb, Action<MemReserve> answer) {
      if (SceneBuilder.Instance == null) {
        var reserve = new SceneBuilder.MemReserve(answer);
        reserve.ready = true;
        reserve.doAnswer();
        return reserve;
      } else {
        return new SceneBuilder.MemReserve(mb * MB, answer);
      }
    }
  }
  
  /// <summary>
  /// State checks the file-handle budget before RAM, and a max value of zero or less disables that
  /// check. Example: with db_nofiles 900 and max_nofiles 1024, the total 100+50+900+50 = 1100
  /// exceeds 1024, so State returns OutOfNoFiles.
  /// </summary>
  public struct AproximateUseResources
  {
    public const int socket_nofiles = 100;
    public const int reserv_nofiles = 50;
    public const int min_mmap_nofiles = 50;

    public enum StateEnum
    {
      Ok = 0,
      OutOfMemory = 1,
      OutOfNoFiles = 2
    }

    public int db_nofiles;
    public int max_nofiles;
    
    public long ram;
    public long max_ram;

    public StateEnum State {
      get {
        if (max_nofiles > 0) {
          if (socket_nofiles + reserv_nofiles + db_nofiles + min_mmap_nofiles > max_nofiles)
            return StateEnum.OutOfNoFiles;
        }
        if (max_ram > 0) {
          if (ram > max_ram)
            return StateEnum.OutOfMemory;
        }
        return StateEnum.Ok;
      }
    }
  }

  /// <summary>
  /// Holds one texture definition through its life. Load fills buffer, native formats then wait for
  /// a native handle, Update creates the Texture2D and releases the buffer, and RemoveUnUsed
  /// destroys the texture once useCounter is zero.
  /// </summary>
  private class TextureMem
  {
    vim.Texture3Def def;
    int memSize;
    Texture2D instance;
    public byte[] buffer;
    internal int useCounter;
    int strategy_tick;
    bool instanceCreated;

    public long VideoMemSize => memSize;
    public bool error;

    /// <summary>
    /// Cached after the first read: the size of the definition struct plus 16 bytes and seven ints.
    /// </summary>
    static int _SIZEOF = 0;
    public static int SIZEOF {
      get {
        if (_SIZEOF == 0) {
          _SIZEOF = sizeof(vim.Texture3Def) + 8*2 + sizeof(int)*6 + sizeof(int);
        }
        return _SIZEOF;
      }
    }

    public bool InstanceCreated {
      get {
        return instanceCreated;
      }
    }

    public Texture2D Instance {
      get {
        return instance;
      }
    }

    /// <summary>
    /// Any format other than Jpeg or Png takes the native-handle path. The two image formats are
    /// decoded by Unity instead.
    /// </summary>
    public bool IsNative {
      get {
        return def.storage.format != (int)vim.Storage3Def.Format.Jpeg && def.storage.format != (int)vim.Storage3Def.Format.Png;
      }
    }

    /// <summary>
    /// Adds memSize at most once per strategy tick, so a texture reached many times in one tick is
    /// counted once. ClearStrategyTick resets the stamp so the next tick counts it again.
    /// </summary>
    public void MemCheckFrustum() {
      if (strategy_tick != THIS.strategy.cur_tick) {
        strategy_tick = THIS.strategy.cur_tick;
        THIS.strategy.cur_check_frustum_mem += memSize;
      }
    }

    public void ClearStrategyTick() {
      strategy_tick = 0;
    }

    /// <summary>
    /// Counts the texture only when exactly one user holds it.
    /// </summary>
    public void MemCheckGC() {
      if (useCounter == 1)
        THIS.strategy.cur_check_frustum_mem += memSize;
    }

    /// <summary>
    /// Moves the estimated video size in the texture and total counters together under lock_mem.
    /// Every increase must be matched by one decrease with the same memSize.
    /// </summary>
    private void MemInc(bool bInc) {
      var inc = (bInc ? memSize : -memSize);
      lock (THIS.strategy.lock_mem) {
        THIS.strategy.cur_mem_textures += inc;
        THIS.strategy.cur_mem += inc;
      }
    }

    /// <summary>
    /// cur_mem_real is raised only when Update actually creates a texture, and lowered in
    /// RemoveUnUsed.
    /// </summary>
    private void MemRealInc(bool bInc) {
      var inc = (bInc ? memSize : -memSize);
      lock (THIS.strategy.lock_mem) {
        THIS.strategy.cur_mem_real += inc;
      }
    }

    /// <summary>
    /// Tracks the raw stored byte length held in the cycle buffer, separate from the estimated
    /// video size.
    /// </summary>
    public void MemBufInc(bool bInc) {
      lock (THIS.strategy.lock_mem) {
        THIS.strategy.cur_mem_buf += bInc ? (int)def.storage.lenght : -(int)def.storage.lenght;
      }
    }

    public void UnUse() {
      --useCounter;
    }

    public void Use() {
      ++useCounter;
    }

    /// <summary>
    /// Acts only on a created texture. It destroys the Unity object, frees any native handle, and
    /// reverses both the MemInc and MemRealInc that Load and Update added.
    /// </summary>
    public void RemoveUnUsed() {
      if (useCounter == 0) {
        if (instanceCreated) {
          UnityEngine.Object.Destroy(instance);
          instance = null;
          instanceCreated = false;
          if (native != IntPtr.Zero) {
            SceneBuilder_DeleteTexture(native);
            native = IntPtr.Zero;
          }
          MemInc(false);
          MemRealInc(false);
        }
      }
    }

    /// <summary>
    /// Returns true when no retry is needed: already created, buffered, holding a native handle,
    /// failed, or empty. It returns false only when CycleBuf cannot allocate, so the caller can try
    /// again later. The counters are raised before the read, so after a failed read error stays set
    /// and Update later frees the buffer and reverts MemInc.
    /// </summary>
    public bool Load(CadPart cadPart) {
      if (instanceCreated || buffer != null || native != IntPtr.Zero || error)
        return true;
      if (def.storage.lenght == 0) {
        error = true;
        return true;
      }

      if (!CycleBuf.AllocTextureBuf(this, (int)def.storage.lenght))
        return false;

      MemBufInc(true);
      MemInc(true);
      try
      {
        // The entry stream is cast to FileStream because its OS handle, offset and length go to
        // the native loader. The loader writes into buffer, which is wrapped in a GC handle whose
        // address is passed and freed right after the call.
        using (Stream s = cadPart.storage.OpenEntry(cadPart.getBlobPath(def.storage.blob_index)))
        {
          var gch = GCHandleAlloc(new LoadTextureArgs
          {
            buf = buffer
          });
          var rv = SceneBuilder_LoadTexture((s as System.IO.FileStream).Handle,
              def.storage.offset, (int)def.storage.lenght, GCHandleAddr(gch));
          gch.Free();
          if (!rv)
            throw new Exception(string.Format("Error reading texture from file {0}", cadPart.getBlobPath(def.storage.blob_index)));
        }
      }
      catch (Exception e)
      {
        Log.Write("SceneBuilder thread: {0}", e.ToString());
        error = true;
      }
      // Only native formats are queued for the builder thread to create a native handle. Jpeg and
      // Png wait for Update to decode them.
      if (IsNative && !error)
        THIS.threadAddForLoadNativeTexture(this);
      return true;
    }

    /// <summary>
    /// Drops a texture judged too big. If a buffer was loaded, it is freed and both counters are
    /// reversed. A warning is logged and posted to the message queue, and error is set so later
    /// Load calls return at once.
    /// </summary>
    public void SkipLoad(CadPart cadPart) {
      if (instanceCreated || native != IntPtr.Zero || error)
        return;
      if (buffer != null) {
        MemBufInc(false);
        CycleBuf.FreeTextureBuf(this);
        MemInc(false);
        buffer = null;
      }
      Log.Write(string.Format("SceneBuilder Skip load big texture: {0} Mb (format:{1})", memMB(def.storage.lenght), (vim.Storage3Def.Format)def.storage.format));
      LSingleton<MessagesQueue>.Instance.AddSimpleMessage(Severity.Warning, UserText.OpeningScene, string.Format("Skip load big texture: {0} Mb (format:{1})", memMB(def.storage.lenght), (vim.Storage3Def.Format)def.storage.format));
      error = true;
    }

    /// <summary>
    /// True while the buffer is loaded but the native handle is still pending and no error has
    /// occurred.
    /// </summary>
    public bool IsNativeCreating() {
      if (IsNative && !instanceCreated) {
        if (buffer != null && native == IntPtr.Zero && !error)
          return true;
      }
      return false;
    }

    /// <summary>
    /// True once a native-format buffer has a handle or an error, meaning Update can finish it.
    /// </summary>
    public bool IsNativeCreated() {
      if (IsNative && !instanceCreated) {
        if (buffer != null) {
          if (native != IntPtr.Zero || error)
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Handle produced by the native loader. It is deleted through SceneBuilder_DeleteTexture when
    /// the texture is released.
    /// </summary>
    public IntPtr native = IntPtr.Zero;
    public int nativeIndex = -1;

    /// <summary>
    /// Runs on the main thread. It returns true when the texture is finished, whether created or
    /// failed, and false while it still waits for a buffer or a native handle. On an earlier error
    /// it only releases the buffer and reverts MemInc.
    /// </summary>
    public bool Update(CadPart cadPart) {
      if (instanceCreated)
        return true;
      if (error) {
        if (buffer != null) {
          MemBufInc(false);
          CycleBuf.FreeTextureBuf(this);
          MemInc(false);
          buffer = null;
        }
        return true;
      }
      if (buffer == null)
        return false;
      if (IsNative) {
        if (native != IntPtr.Zero) {
          // Any storage format not listed in the switch keeps the DXT1 default.
          var format = TextureFormat.DXT1;
          switch (def.storage.format) {
          case (int)vim.Storage3Def.Format.ETC2_RGBA8: format = TextureFormat.DXT1; break;
          case (int)vim.Storage3Def.Format.DXT5_RGBA: format = TextureFormat.DXT5; break;
          case (int)vim.Storage3Def.Format.PVRTC4_RGBA: format = TextureFormat.PVRTC_RGBA4; break;
          case (int)vim.Storage3Def.Format.PVRTC2_RGBA: format = TextureFormat.PVRTC_RGBA2; break;
          case (int)vim.Storage3Def.Format.PVRTC4_RGB: format = TextureFormat.PVRTC_RGB4; break;
          case (int)vim.Storage3Def.Format.PVRTC2_RGB: format = TextureFormat.PVRTC_RGB2; break;
          }
          // The texture wraps the existing native handle with a mip chain and linear color, so no
          // pixel data is copied here.
          instance = Texture2D.CreateExternalTexture(def.width, def.height, format, true, true, native);
          if (instance == null) {
            Log.Write("Can't create external texture, blob: {0}", cadPart.getBlobPath(def.storage.blob_index));
            error = true;
          }
          if (!error)
            instance.filterMode = FilterMode.Trilinear;
          instanceCreated = true;
        } else {
          return false;
        }
      } else {
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image. Apply(true, true) builds mipmaps and drops the CPU-side copy.
        instance = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(instance, buffer)) {
          Log.Write("Can't load image for texture, blob: {0}", cadPart.getBlobPath(def.storage.blob_index));
          error = true;
        } else {
          this.instance.filterMode = FilterMode.Trilinear;
          instance.Apply(true, true);
          instanceCreated = true;
        }
      }
      // On both paths the cycle buffer is always returned. A failure reverts MemInc, while success
      // commits the same size to cur_mem_real.
      MemBufInc(false);
      CycleBuf.FreeTextureBuf(this);
      buffer = null;
      if (error) {
        if (instance != null) {
          UnityEngine.Object.Destroy(instance);
          if (native != IntPtr.Zero) {
            SceneBuilder_DeleteTexture(native);
            native = IntPtr.Zero;
          }
          instance = null;
        }
        MemInc(false);
      } else {
        MemRealInc(true);
      }
      return true;
    }
    /// <summary>
    /// Drops the buffer reference and forces the use count to zero, so RemoveUnUsed releases any
    /// created instance and its counters.
    /// </summary>
    public void delete(CadPart cadPart) {
      buffer = null;
      useCounter = 0;
      RemoveUnUsed();
    }
    /// <summary>
    /// memSize estimates GPU bytes, with a 4/3 factor for the extra third a full mip chain adds.
    /// For a 1024x1024 texture, Jpeg, Png or an unknown format at 4 bytes per pixel gives
    /// 5,592,405. DXT5 at 16 bytes per 4x4 block gives 256*256*16*4/3 = 1,398,101. The ETC2 branch
    /// at 8 bytes per block gives 699,050.
    /// </summary>
    public TextureMem(vim.Texture3Def def) {
      this.def = def;
      switch (def.storage.format) {
        case (int)vim.Storage3Def.Format.Jpeg:
        case (int)vim.Storage3Def.Format.Png:
        default:
          memSize = (int)((double)(def.width * def.height * 4 * 4) / 3);
          break;
        case (int)vim.Storage3Def.Format.ETC2_RGBA8:
          memSize = (int)((double)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 2 * 4 * 4) / 3);
          break;
        case (int)vim.Storage3Def.Format.DXT5_RGBA:
          memSize = (int)((double)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 4 * 4 * 4) / 3);
          break;
        // PVRTC2 counts width/8 by height/4 blocks, with at least 2 each way, at 32*2/8 = 8 bytes
        // per block. For 1024x1024 that is 128*256*8 = 262,144, giving 349,525 after the 4/3
        // factor.
        case (int)vim.Storage3Def.Format.PVRTC2_RGB:
        case (int)vim.Storage3Def.Format.PVRTC2_RGBA:
        {
          int bitPerPixel = 32;
          int w = def.width / 8;
          int h = def.height / 4;
          int blobsPerPixel = 2;
          if (w < 2) w = 2;
          if (h < 2) h = 2;
          int blobs = w * h;
          int buffSize = blobs * (bitPerPixel * blobsPerPixel / 8);
          memSize = (int)((double)(buffSize * 4) / 3);
        }
        break;
        // PVRTC4 counts width/4 by height/4 blocks, with at least 2 each way, at 16*4/8 = 8 bytes
        // per block. For 1024x1024 that is 256*256*8 = 524,288, giving 699,050.
        case (int)vim.Storage3Def.Format.PVRTC4_RGB:
        case (int)vim.Storage3Def.Format.PVRTC4_RGBA:
        {
          int bitPerPixel = 16;
          int w = def.width / 4;
          int h = def.height / 4;
          int blobsPerPixel = 4;
          if (w < 2) w = 2;
          if (h < 2) h = 2;
          int blobs = w * h;
          int buffSize = blobs * (bitPerPixel * blobsPerPixel / 8);
          memSize = (int)((double)(buffSize * 4) / 3);
        }
        break;
      }
    }

    /// <summary>
    /// Picks one texture set. The standard set is used by default. The hires set replaces it when
    /// the GPU allows 8192-pixel textures and that set is non-empty. When DXT is supported, a
    /// non-empty DXT set overrides both, and the DXT hires set overrides that when hires is
    /// allowed.
    /// </summary>
    public static TextureMem[] CreateAll(CadPart cadPart) {
      var view3d = cadPart.sceneDef.textures;
      bool bHires = SystemInfo.maxTextureSize >= 8192;
      if (bHires && cadPart.sceneDef.textures_hires != null && cadPart.sceneDef.textures_hires.Count > 0) {
        view3d = cadPart.sceneDef.textures_hires;
      }

      var format = supportedTextureFormat;
      if (format == SupportedTextureFormat.DXT) {
        if (cadPart.sceneDef.textures_dxt != null && cadPart.sceneDef.textures_dxt.Count > 0) {
          view3d = cadPart.sceneDef.textures_dxt;
        }
        if (bHires && cadPart.sceneDef.textures_dxt_hires != null && cadPart.sceneDef.textures_dxt_hires.Count > 0) {
          view3d = cadPart.sceneDef.textures_dxt_hires;
        }
      }

      if (view3d != null && view3d.Count > 0) {
        if (view3d == cadPart.sceneDef.textures) Log.Write("use standart textures");
        else if (view3d == cadPart.sceneDef.textures_dxt) Log.Write("use textures_dxt");
        else if (view3d == cadPart.sceneDef.textures_pvrtc) Log.Write("use textures_pvrtc");
        else if (view3d == cadPart.sceneDef.textures_hires) Log.Write("use textures_hires");
        else if (view3d == cadPart.sceneDef.textures_dxt_hires) Log.Write("use textures_dxt_hires");
      }

      // The array index runs across all storages in order, so this count must equal the sum of
      // their items_count.
      var texturesCount = cadPart.getStorageItemsCount(view3d);

      var arr = new TextureMem[texturesCount];
      if (texturesCount > 0) {
        int icurr = 0;
        // Each storage points at a mapped file holding items_count consecutive Texture3Def records
        // from its offset, read one marshalled size at a time.
        foreach (var storage in view3d) {
          var full_block_name = cadPart.getEntryFullFileName(storage.blob_index);
          var fm = THIS.fileMapManager.Use(full_block_name);

          var def = new vim.Texture3Def();
          int defSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(vim.Texture3Def));
          for (int i = 0; i < storage.items_count; i++) {
            // def is reused as the read target on the stack. Each TextureMem receives its own copy
            // of the struct before the next read overwrites it.
            fm.Read(storage.offset + i * defSize, new IntPtr(&def), defSize);
            arr[icurr] = new TextureMem(def);
            ++icurr;
          }
          // Releases the mapping taken by Use for this block.
          fm.UnUse(false);
        }
      }
      return arr;
    }
  }
  
  /// <summary>
  /// Merge only ORs flags in, so flags accumulate until the owner sends and resets them. ToString
  /// joins the set names with ", " and returns an empty string when none are set.
  /// </summary>
  public struct ChangedVisualState {
    public bool Selection;
    public bool PostSelection;
    public bool Hidden;
    public bool Color;
    public bool Transparency;
    public bool Require;
    public bool LastInteracted;
    public bool SelectionHeads;

    public override string ToString()
    {
      var sb = new StringBuilder();
      var append = new Action<string>(str =>
      {
        if (sb.Length > 0)
          sb.Append(", ");
        sb.Append(str);
      });
      if (Selection)
        append("Selection");
      if (PostSelection)
        append("PostSelection");
      if (Hidden)
        append("Hidden");
      if (Color)
        append("Color");
      if (Transparency)
        append("Transparency");
      if (Require)
        append("Require");
      if (LastInteracted)
        append("LastInteracted");
      if (SelectionHeads)
        append("SelectionHeads");
      return sb.ToString();
    }

    public bool IsEmpty => !(Selection || PostSelection || Hidden || Color || Transparency || Require || LastInteracted || SelectionHeads);
    public void Merge(ChangedVisualState other) {
      Selection |= other.Selection;
      PostSelection |= other.PostSelection;
      Hidden |= other.Hidden;
      Color |= other.Color;
      Transparency |= other.Transparency;
      Require |= other.Require;
      LastInteracted |= other.LastInteracted;
      SelectionHeads |= other.SelectionHeads;
    }
  }

  /// <summary>
  /// Raises the builder's lock counter in the constructor and lowers it in Dispose. Only the
  /// Dispose that brings the count back to zero sends the accumulated changes and refreshes
  /// rendering, so nested scopes batch into one send. Sending is skipped when
  /// onlyBlockUpdateAndEvents is set or when Instance has been replaced since construction.
  /// </summary>
  public class CollectChangedVisualState : IDisposable
  {
    SceneBuilder THIS;
    bool onlyBlockUpdateAndEvents;
    public CollectChangedVisualState(bool onlyBlockUpdateAndEvents = false)
    {
      this.THIS = SceneBuilder.Instance;
      this.onlyBlockUpdateAndEvents = onlyBlockUpdateAndEvents;
      if (this.THIS == null)
        return;
      lock (this.THIS)
      {
        this.THIS.changedVisualStateCacheLockCounter++;
      }
    }

    public void Dispose()
    {
      if (this.THIS == null)
        return;
      int locksLeft = 0;
      lock (this.THIS)
      {
        this.THIS.changedVisualStateCacheLockCounter--;
        locksLeft = this.THIS.changedVisualStateCacheLockCounter;
      }
      if (locksLeft == 0 && this.onlyBlockUpdateAndEvents == false && this.THIS == Instance)
      {
        // A selection change may also correct the post-selected set, and in that case
        // PostSelection is flagged so both are sent together.
        if (this.THIS.changedVisualStateCache.Selection && (this.THIS.TreeModel as TreeModelScene).CorrectPostSelectedFromSelected())
          this.THIS.changedVisualStateCache.PostSelection = true;
        this.THIS.sendChangedVisualState();
        RefreshRender(false);
      }
    }
  }

  public class SmartSelection : SmartSelectionCondition {
    /// <summary>
    /// Replaces all items. Only SelectionCondition entries are cloned when asked, and any other
    /// condition is shared with the source.
    /// </summary>
    public void internalSet(SmartSelectionCondition other, bool cloneSelectionCondition) {
      Items.Clear();
      foreach (var c in other.Items) {
        if (cloneSelectionCondition && c is SelectionCondition) {
          Items.Add((c as SelectionCondition).Clone());
        } else {
          Items.Add(c);
        }
      }
      Mode = other.Mode;
      ExecLinkFoundStatus = other.ExecLinkFoundStatus;
    }

    /// <summary>
    /// The source is never changed. The extra ids are appended as one Add and then one Remove
    /// condition over copies of the given lists. The final Clone gives the result its own
    /// SelectionCondition objects.
    /// </summary>
    public SmartSelection Copy(List<EntityID> addSelected, List<EntityID> addUnSelected) {
      SmartSelectionRW copy = new SmartSelectionRW();
      copy.internalSet(this, false);
      if (addSelected != null && addSelected.Count > 0) {
        copy.Items.Add(new SelectionCondition(SelectionCondition.OperationEnum.Add, new List<EntityID>(addSelected)));
      }
      if (addUnSelected != null && addUnSelected.Count > 0) {
        copy.Items.Add(new SelectionCondition(SelectionCondition.OperationEnum.Remove, new List<EntityID>(addUnSelected)));
      }
      return copy.Clone();
    }
    public SmartSelection(vim.SearchProto.SmartSelectionCondition s) : base(s)
    {
    }
    protected SmartSelection() : base()
    {
    }
    public SmartSelection(SmartSelectionCondition.ModeEnum mode, List<Condition> items) : base(mode, items)
    {
    }
  }

  class SmartSelectionRW : SmartSelection {
    public void Reset() {
      Items.Clear();
    }
    /// <summary>
    /// Keeps the history short. If the last Add already holds the id, nothing changes. If the id
    /// sits in the Remove step just before that Add, or in a Remove step that is itself last, it is
    /// taken out of that step, which is dropped when emptied. Otherwise the id joins the trailing
    /// Add, or a new Add step is appended. Example: Select(b) on [Add{a}, Remove{b}] leaves
    /// [Add{a}].
    /// </summary>
    public void Select(EntityID entityId) {
      SelectionCondition last = null;
      if (Items.Count > 0)
        last = Items[Items.Count - 1] as SelectionCondition;
      if (last != null && last.Operation == SelectionCondition.OperationEnum.Add) {
        if (last.Contains(entityId))
          return;
        else if (Items.Count > 1) {
          var c = Items[Items.Count - 2] as SelectionCondition;
          if (c != null && c.Operation == SelectionCondition.OperationEnum.Remove && c.Remove(entityId)) {
            if (c.Count == 0)
              Items.RemoveAt(Items.Count - 2);
            return;
          }
        }
      } else if (Items.Count > 0) {
        var c = Items[Items.Count - 1] as SelectionCondition;
        if (c != null && c.Operation == SelectionCondition.OperationEnum.Remove && c.Remove(entityId)) {
          if (c.Count == 0)
            Items.RemoveAt(Items.Count - 1);
          return;
        }
      }

      if (last == null || last.Operation != SelectionCondition.OperationEnum.Add) {
        last = new SelectionCondition(SelectionCondition.OperationEnum.Add, new List<EntityID>());
        Items.Add(last);
      }
      last.Add(entityId);
    }

    /// <summary>
    /// Mirrors Select with the roles of Add and Remove swapped. An empty history is left unchanged.
    /// </summary>
    public void Unselect(EntityID entityId) {
      if (Items.Count == 0)
        return;
      SelectionCondition last = null;
      if (Items.Count > 0)
        last = Items[Items.Count - 1] as SelectionCondition;
      if (last != null && last.Operation == SelectionCondition.OperationEnum.Remove) {
        if (last.Contains(entityId))
          return;
        else if (Items.Count > 1) {
          var c = Items[Items.Count - 2] as SelectionCondition;
          if (c != null && c.Operation == SelectionCondition.OperationEnum.Add && c.Remove(entityId)) {
            if (c.Count == 0)
              Items.RemoveAt(Items.Count - 2);
            return;
          }
        }
      } else if (Items.Count > 0) {
        var c = Items[Items.Count - 1] as SelectionCondition;
        if (c != null && c.Operation == SelectionCondition.OperationEnum.Add && c.Remove(entityId)) {
          if (c.Count == 0)
            Items.RemoveAt(Items.Count - 1);
          return;
        }
      }

      if (last == null || last.Operation != SelectionCondition.OperationEnum.Remove) {
        last = new SelectionCondition(SelectionCondition.OperationEnum.Remove, new List<EntityID>());
        Items.Add(last);
      }
      last.Add(entityId);
    }

    /// <summary>
    /// ExecLinkFoundStatus and Mode are carried over, SelectionCondition entries are cloned, and
    /// other conditions are shared.
    /// </summary>
    public SmartSelection Clone() {
      var newItems = new List<Condition>(this.Items.Count);
      foreach (var c in this.Items)
      {
        if (c is SelectionCondition)
          newItems.Add((c as SelectionCondition).Clone());
        else
          newItems.Add(c);
      }
      return new SmartSelection(Mode, newItems) { ExecLinkFoundStatus = ExecLinkFoundStatus };
    }

    public SmartSelectionRW() {
      Items = new List<Condition>();
    }

    /// <summary>
    /// Puts the condition into the history slot index (a clash's selection replaces the one made for it);
    /// an index past the end appends it.
    /// </summary>
    public void setHistory(int index, Condition condition) {
      // A negative index also falls through to the append branch.
      if (index >= 0 && index < Items.Count)
        Items[index] = condition;
      else
        Items.Add(condition);
    }
  }
  /// <summary>
  /// The color is packed as RGBA with r in the top byte, and the constructor unpacks the same
  /// layout. Example: Color32(255,128,0,64) becomes 0xFF800040. The two serializers differ only in
  /// how the selection is written.
  /// </summary>
  public class VisualOperation {
    public VisualOperationEnum Op { get; private set; }
    public Color32 Color { get; private set; }
    public SmartSelection Selection { get; private set; }

    public vim.SearchProto.VisualOperation createForAppearSet() {
      return new vim.SearchProto.VisualOperation {
        op = (int) Op,
        color = (Color.r << 24 | Color.g << 16 | Color.b << 8 | Color.a),
        selection = Selection?.createForAppearSet()
      };
    }

    public vim.SearchProto.VisualOperation create() {
      return new vim.SearchProto.VisualOperation {
        op = (int) Op,
        color = (Color.r << 24 | Color.g << 16 | Color.b << 8 | Color.a),
        selection = Selection?.create(false)
      };
    }
    public VisualOperation(vim.SearchProto.VisualOperation s) {
      Op = (VisualOperationEnum)s.op;
      Color = new Color32((byte)((s.color>>24)&0xFF), (byte)((s.color >> 16) & 0xFF), (byte)((s.color >> 8) & 0xFF), (byte)((s.color) & 0xFF));
      if(s.selection!=null)
        Selection = new SmartSelection(s.selection);
    }

    private VisualOperation(VisualOperationEnum op, SmartSelection Selection, Color32 Color) {
      Op = op;
      this.Color = Color;
      this.Selection = Selection;
    }

    public static VisualOperation CreateNone(SmartSelection smartSelection) {
      return new VisualOperation(VisualOperationEnum.None, smartSelection, default(Color32));
    }
    
    public static VisualOperation UnsafeCreate(VisualOperationEnum op, SmartSelection Selection, Color32 Color) {
      return new VisualOperation(op, Selection, Color);
    }

    /// <summary>
    /// An operation listed in globalVisualOpertaions gets its selection removed with a logged
    /// error. UnsafeCreate skips this check.
    /// </summary>
    public static VisualOperation SafeCreate(SmartSelection Selection, VisualOpData data) {
      if (globalVisualOpertaions.Contains(data.op) && Selection != null) {
        UnityEngine.Debug.LogError("creation global operation with selection!");
        Selection = null;
      }
      return new VisualOperation(data.op, Selection, data.color);
    }

    public VisualOperation CopyWithOtherSelection(SmartSelection Selection)
    {
      return new VisualOperation(Op, Selection, Color);
    }
  }
  
  public struct VisualOpData {
    public readonly VisualOperationEnum op;
    public readonly Color32 color;

    VisualOpData(VisualOperationEnum op, Color32 color) {
      this.op = op;
      this.color = color;
    }

    public static VisualOpData CreateFromOP(VisualOperation vop) {
      return new VisualOpData(vop.Op, vop.Color);
    }

    public static VisualOpData CreateTransparency(TransparencyV5.Level level) {
      return new VisualOpData(VisualOperationEnum.Transparent, TransparencyV5.Level2Color(level));
    }

    public static VisualOpData CreateColor(UnityEngine.Color32 color) {
      return new VisualOpData(VisualOperationEnum.Color, color);
    }

    public static VisualOpData CreateIsolateInTransparency(TransparencyV5.Level level) {
      return new VisualOpData(VisualOperationEnum.IsolateInTransparency, TransparencyV5.Level2Color(level));
    }

    public static VisualOpData DefaultIsolateInTransparency() {
      return CreateIsolateInTransparency(TransparencyV5.Level.T_75);
    }

    /// <summary>
    /// Operations that need a parameter still get a value after the logged error. None and Color
    /// get the default color, while Transparent and IsolateInTransparency get the T_75 transparency
    /// color.
    /// </summary>
    public static VisualOpData CreateParametless(VisualOperationEnum op) {
      switch (op) {
      case VisualOperationEnum.None:
      case VisualOperationEnum.Color:
        UnityEngine.Debug.LogError("Exception: use specific constructor for " +op);
        return new VisualOpData(op, default);
      case VisualOperationEnum.Transparent:
      case VisualOperationEnum.IsolateInTransparency:
        UnityEngine.Debug.LogError("Exception: use specific constructor for " + op);
        return new VisualOpData(op, TransparencyV5.Level2Color(TransparencyV5.Level.T_75));
      default:
        return new VisualOpData(op, default);
      }
    }

    public static VisualOpData NONE => new VisualOpData(VisualOperationEnum.None, default);
  }
  
  class ThreadCombineSlot
  {
    public FragmentCombine fragmentCombine;
    public int verticesCount;
    public int indicesCount;
  }
}
