/*
 * Keeps the scene's drawing state in step with the model. It covers a per-tick memory bookkeeping
 * step, a resource estimate for a list of heads, cached texture-format detection, and many small
 * routines that rewrite packed colour words. Each packed word carries red, green and blue in bits
 * 24, 16 and 8, and a low byte that colour writes keep. Point-cloud instances are edited through
 * one visible_color, regular instances through the visible_colors array, whose index i maps to an
 * entity through dbc.objectToEntityMap[i]. Clash colouring keeps the earlier RGB in the saveR/G/B
 * arrays so resetting clashes can restore it. The rest sets up camera, sun light, skybox, ambient
 * light, fog and watermark, and the sun field and sunSettings must exist before lighting is
 * applied.
 */
using amazon;
using amazon.lib;
using aux;
using FTS.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using LitJson;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Tick-by-tick adjust stategy knobs
    /// </summary>
    bool strategyUpdate()
    {
        // Counts calls so other strategy code can tell ticks apart; the method returns true when
        // any tracked memory figure moved this tick, or when strategyCheckAppMem reports a change.
        strategy.cur_tick++;
        bool changed = false;

        // Look: memory
        {
            // The lock keeps the read-delta-store sequence atomic against other users of lock_mem,
            // so two updates cannot both apply the same delta to the running totals.
            lock (strategy.lock_mem)
            {
                // Memory: texture cache memory change
                var TextureCache_GetCacheMemoryUsage = TextureCache.GetCacheMemoryUsage();
                // Only the change since the last reading is applied, so the three running totals
                // stay correct without being recomputed; e.g. a last reading of 40 MB and a new
                // one of 45 MB adds +5 MB to cur_mem, cur_mem_real and min_frustum_mem.
                var delta_TextureCache_GetCacheMemoryUsage = TextureCache_GetCacheMemoryUsage - strategy.cur_mem_texture_cache;
                // Storing the new reading makes the next tick's delta relative to this one;
                // without it the same growth would be added again every tick.
                strategy.cur_mem_texture_cache = TextureCache_GetCacheMemoryUsage;
                strategy.cur_mem += delta_TextureCache_GetCacheMemoryUsage;
                strategy.cur_mem_real += delta_TextureCache_GetCacheMemoryUsage;
                strategy.min_frustum_mem += delta_TextureCache_GetCacheMemoryUsage;
                changed = changed || delta_TextureCache_GetCacheMemoryUsage != 0;

                // Memory: TextureHelper memory change
                var TextureHelper_GetTextureMemoryUsage = TextureHelper.GetTextureMemoryUsage();
                // Same delta scheme as the texture cache above, applied to the second memory
                // source with its own last-seen value in cur_mem_texture_tracker.
                var delta_TextureHelper_GetTextureMemoryUsage = TextureHelper_GetTextureMemoryUsage - strategy.cur_mem_texture_tracker;
                strategy.cur_mem_texture_tracker = TextureHelper_GetTextureMemoryUsage;
                strategy.cur_mem += delta_TextureHelper_GetTextureMemoryUsage;
                strategy.cur_mem_real += delta_TextureHelper_GetTextureMemoryUsage;
                strategy.min_frustum_mem += delta_TextureHelper_GetTextureMemoryUsage;
                changed = changed || delta_TextureHelper_GetTextureMemoryUsage != 0;
            }
        }

        // Called outside the memory lock, after both deltas are folded in, so the
        // application-memory check sees the updated totals.
        if (strategyCheckAppMem(false))
        {
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Builds an estimate of file count and RAM for the given heads; the max fields stay at -1 here
    /// and are only logged, while State is read from the struct as it is.
    /// </summary>
    AproximateUseResources GetAproximateUseResources(List<EntityID> heads)
    {
        AproximateUseResources R = default(AproximateUseResources);
        R.max_nofiles = -1;
        R.max_ram = -1;
        // Base file count: three per tree item, so 10 items start at 30 files before per-part
        // additions.
        R.db_nofiles = treeModelSceneImpl.items.Count * 3; //header + rectangle + string

        // Heads whose instance is missing, or whose instance has no base part, add nothing; an
        // empty list leaves ram at 0 and only the base file count.
        foreach (var head in heads)
        {
            var InstanceCadPart = this.treeModelSceneImpl.GetInstanceCadPart(head);
            var main = InstanceCadPart != null ? InstanceCadPart.CadPartBase : null;
            if (main != null)
            {
                var cpm = main;
                // RAM adds the shared base part's usage and the instance's own usage; a base part
                // reached through several heads is added once per head.
                R.ram += cpm.memUsage.all;
                R.ram += InstanceCadPart.memUsage.all;
                // Only regular CAD parts carry project scene properties, so other part kinds add
                // RAM but no extra files.
                cpm = main as CadPartRegular;
                if (cpm != null)
                {
                    var prj_part = cpm.prj_cad_part;
                    // Scene props cost two files and user props one, so a part with both adds 3 to
                    // the count.
                    if (prj_part.scene_props != null)
                    {
                        R.db_nofiles += 2;
                    }

                    if (prj_part.scene_user_props != null)
                    {
                        R.db_nofiles++;
                    }
                }
            }
        }

        Log.Write("AproximateUseResources: files {0}/{1}, mem {2:0.00}/{3:0.00} state:{4}", R.db_nofiles, R.max_nofiles, memMB(R.ram), memMB(R.max_ram), R.State);
        return R;
    }

    /// <summary>
    /// Lazily detects the texture format once and logs it with the maximum texture size; UNKNOWN is
    /// the "not yet detected" marker, so a detection that itself returns UNKNOWN is repeated on
    /// every access.
    /// </summary>
    static private SupportedTextureFormat supportedTextureFormat
    {
        get
        {
            if (_supportedTextureFormat == SupportedTextureFormat.UNKNOWN)
            {
                _supportedTextureFormat = SceneBuilder_GetSupportedTextureFormat();
                Log.Write("SupportedTextureFormat: {0}, maxTextureSize: {1}", _supportedTextureFormat.ToString(), SystemInfo.maxTextureSize);
            }
            return _supportedTextureFormat;
        }
    }

    /// <summary>
    /// Not efficient, use only for initialization
    /// </summary>
    static public Amazon.Util.NativeTextureFormat GetNativeTextureFormat()
    {
        // PVRTC and DXT map to their native formats; every other detected value, including
        // UNKNOWN, falls back to the ETC format.
        switch (supportedTextureFormat)
        {
            case SupportedTextureFormat.PVRTC:
                return Amazon.Util.NativeTextureFormat.PVRTCTeture;
            case SupportedTextureFormat.DXT:
                return Amazon.Util.NativeTextureFormat.DXTTeture;
            default:
                return Amazon.Util.NativeTextureFormat.ETCTeture4;
        }
    }

#region ST2

    /// <summary>
    /// Both properties expose the same treeModelSceneImpl object through different interfaces, so
    /// changes made through one are seen through the other.
    /// </summary>
    public ITreeModel TreeModel { get { return treeModelSceneImpl; } }

    /// <summary>
    /// acces to "switchback" methods, which exist for undo/redo functionality, don't use it without good reason...
    /// </summary>
    public ITreeModelSwitchback TreeModelSwitchback { get { return treeModelSceneImpl; } }

#endregion
// ST4 ==================================================================================
#region ST4

    void updatePartSelected(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        // Only point-cloud instances react here; regular instances get their per-object selection
        // through updateObjectsSelected instead.
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                instancePointCloud.visible_color |= VisibleFlagBits.Marked;
            }
            else
            {
                instancePointCloud.visible_color &= ~VisibleFlagBits.Marked;
            }
        }
    }

    void updateObjectsSelected(InstanceCadPart instanceCadPart)
    {
        // Regular instances that cannot be drawn are skipped, so their visible_colors array is
        // never touched until they become drawable.
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }

        // The states are the hierarchy-aware selection bits, so an object is marked when it or an
        // enclosing entity is selected.
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            // Each object's Marked bit is set or cleared from its entity's state, so repeated
            // calls converge to the current selection rather than adding to it.
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
                instanceRegularCadPart.visible_colors[i] |= VisibleFlagBits.Marked;
            else
                instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Marked;
        }
        RefreshRender(false); // WE SEE RESULT IMMEDIATELY!!!
    }

    void setPartAllSelected(InstanceCadPart instanceCadPart)
    {
        // Marks the whole point cloud unconditionally; it never clears the mark, which
        // updatePartSelected does.
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            instancePointCloud.visible_color |= VisibleFlagBits.Marked;
        }
    }

    void setObjectsAllSelected(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Every object is marked regardless of the stored selection states.
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        { 
            instanceRegularCadPart.visible_colors[i] |= VisibleFlagBits.Marked;
        }
        RefreshRender(false); // WE SEE RESULT IMMEDIATELY!!!
    }

    void updatePartHide(InstanceCadPart instanceCadPart, bool partIsHidden)
    {
        // For point clouds the Hidden bit follows the flag passed in; any other instance kind only
        // gets visibleChanged raised.
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsHidden)
            {
                instancePointCloud.visible_color |= VisibleFlagBits.Hidden;
            }
            else
            {
                instancePointCloud.visible_color &= ~VisibleFlagBits.Hidden;
            }
        }
        // Raised even when nothing changed, so visibility consumers refresh after every call.
        env.visibleChanged = true;
    }

    void updateObjectsHide(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var states = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        // Starts true so that an instance with no objects counts as fully hidden.
        var all = true;
        var count = instanceRegularCadPart.visible_colors.Length;
        // Tracks whether every object is hidden; the first visible object sets all to false.
        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                instanceRegularCadPart.visible_colors[i] |= VisibleFlagBits.Hidden;
            }
            else
            {
                all = false;
                instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Hidden;
            }
        }
        // The instance-level Hidden bit is a summary: set only when every object is hidden, e.g. 3
        // of 3 hidden sets it, 2 of 3 clears it.
        if (all)
        {
            instanceCadPart.visible_color |= VisibleFlagBits.Hidden; // all is hidden, indicate it in visible_color too
        }
        else
        {
            instanceCadPart.visible_color &= ~VisibleFlagBits.Hidden; // all are not hidden, indicate it in visible_color too
        }

        env.visibleChanged = true;
    }

    void updatePartHideAndTransparency(InstanceCadPart instanceCadPart, bool partIsHidden)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            // Hiding also clears the transparency bits, so a hidden cloud carries no leftover
            // transparency when it is later shown.
            if (partIsHidden)
            {
                instancePointCloud.visible_color |= VisibleFlagBits.Hidden;   
                instancePointCloud.visible_color &= ~VisibleFlagBits.Transparency;
            }
            else
            {
                // Showing clears both Hidden and transparency in one mask, leaving the cloud
                // opaque.
                instancePointCloud.visible_color &= ~(VisibleFlagBits.Transparency | VisibleFlagBits.Hidden);
            }
        }
        env.visibleChanged = true;
    }

    void updateObjectsHideAndTransparency(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var states = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        bool all = true;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                // Hidden objects get Hidden set and transparency removed in one write.
                var t = instanceRegularCadPart.visible_colors[i] | VisibleFlagBits.Hidden;
                instanceRegularCadPart.visible_colors[i] = t & ~VisibleFlagBits.Transparency;
            }
            else
            {
                all = false;
                // Visible objects lose both Hidden and transparency, so this routine also resets
                // transparency for everything not hidden.
                instanceRegularCadPart.visible_colors[i] &= ~(VisibleFlagBits.Transparency | VisibleFlagBits.Hidden);
            }
        }
        // Same rule as updateObjectsHide: the instance-level Hidden bit is set only when no object
        // stayed visible, including when there are no objects at all.
        if (all)
        {
            instanceCadPart.visible_color |= VisibleFlagBits.Hidden; // all is hidden, indicate it in visible_color too
        }
        else
        {
            instanceCadPart.visible_color &= ~VisibleFlagBits.Hidden; // all are not hidden, indicate it in visible_color too
        }

        env.visibleChanged = true;
    }

    void updateObjectsRequire(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        ArrayStates states = instanceCadPart.dbc.IsRequiredStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        // Starts false, the opposite of the hide routines: one required object is enough to flag
        // the whole instance, and an empty array leaves the flag cleared.
        bool all = false;

        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                // Despite the name, all means "at least one"; e.g. 1 required of 5 objects still
                // sets the instance-level Required bit.
                all = true; // mark at least one is marked
                instanceRegularCadPart.visible_colors[i] |= VisibleFlagBits.Required;
            }
            else
            {
                instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Required;
            }
        }
        if (all)
        {
            instanceCadPart.visible_color |= VisibleFlagBits.Required; // all is required at least for one included object, indicate it in visible_color too
        }
        else
        {
            instanceCadPart.visible_color &= ~VisibleFlagBits.Required; // all are not required, indicate it in visible_color too
        }

        env.visibleChanged = true;
    }

    void updatePartSelectedColor(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                // Builds the colour word with Colored set and red's lowest bit cleared (& 0xFE);
                // e.g. r=201 is stored as 200.
                var t = VisibleFlagBits.Colored | ((color.r & 0xFE) << 24) | (color.g << 16) | (color.b << 8);
                // Keeps the low byte of the old word and replaces the RGB bytes; unselected clouds
                // are left unchanged.
                instancePointCloud.visible_color = (instancePointCloud.visible_color & 0xFF) | t;
            }
        }
    }

    void updateObjectsSelectedColor(InstanceCadPart instanceCadPart, Color32 color)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        // Packs the requested colour once outside the loop, with Colored set, for reuse on every
        // selected object.
        var newcolor = VisibleFlagBits.Colored | (color.r << 24) | (color.g << 16) | (color.b << 8);
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                // Objects showing a clash keep their clash colour on screen; the requested colour
                // goes into the save arrays, so it appears when updateObjectsResetClashes restores
                // them.
                if (VisibleColor.Clash(instanceRegularCadPart.visible_colors[i]))
                {
                    // save clashes
                    instanceRegularCadPart.visible_colors[i] |= VisibleFlagBits.Colored;

                    instanceRegularCadPart.saveR_colors[i] = color.r;
                    instanceRegularCadPart.saveG_colors[i] = color.g;
                    instanceRegularCadPart.saveB_colors[i] = color.b;
                }
                else
                {
                    // Non-clash objects get the new RGB bytes while the low byte of the old word
                    // is kept.
                    instanceRegularCadPart.visible_colors[i] = (instanceRegularCadPart.visible_colors[i] & 0xFF) | newcolor;
                }
            }
        }
    }

    void setPartAllUntransparent(InstanceCadPart instanceCadPart)
    {
        // Removes transparency from the whole cloud regardless of selection.
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            instancePointCloud.visible_color &= ~VisibleFlagBits.Transparency;
        }
    }

    void setObjectsAllUntransparent(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart  = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Clears transparency on every object of a drawable regular instance, ignoring selection.
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Transparency;
        }
    }

    void updatePartSelectedIsolateInTransparency(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                // Isolate mode: the selected cloud turns opaque and an unselected one gets the
                // transparency from the given colour, so only the selection stands out.
                instancePointCloud.visible_color &= ~VisibleFlagBits.Transparency;
            }
            else
            {
                // Old transparency bits are cleared before the new ones are ORed in, so values
                // never mix.
                instancePointCloud.visible_color = (instancePointCloud.visible_color & ~VisibleFlagBits.Transparency) | TransparencyV5.Color2Bits(color);
            }
        }
    }

    void updateObjectsSelectedIsolateInTransparency(InstanceCadPart instanceCadPart, Color32 color)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // The transparency bits come from the colour once and are reused for every unselected
        // object.
        var t = TransparencyV5.Color2Bits(color);
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            // Selected objects are made opaque and all others get the transparency bits, so the
            // result depends only on the current selection, not on previous state.
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                // was selected 
                instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Transparency;
            }
            else
            {
                // was unselected
                instanceRegularCadPart.visible_colors[i] = (instanceRegularCadPart.visible_colors[i] & ~VisibleFlagBits.Transparency) | t;
            }
        }
    }

    void updatePartSelectedTransparent(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                // Only a selected cloud becomes transparent; an unselected one is left as it is.
                instancePointCloud.visible_color = (instancePointCloud.visible_color & ~VisibleFlagBits.Transparency) | TransparencyV5.Color2Bits(color);
            }
        }
    }

    void updateObjectsSelectedTransparent(InstanceCadPart instanceCadPart, Color32 color)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Unlike the isolate routine, unselected objects are untouched here; only selected ones
        // get the new transparency.
        var t = TransparencyV5.Color2Bits(color);
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                instanceRegularCadPart.visible_colors[i] = (instanceRegularCadPart.visible_colors[i] & ~VisibleFlagBits.Transparency) | t;
            }
        }
    }

    void updatePartSelectedResetColor(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                // Clearing with 0xFF & ~Colored drops the RGB bytes and the Colored flag together
                // and keeps the rest of the low byte.
                instancePointCloud.visible_color &= 0xFF & ~VisibleFlagBits.Colored;
            }
        }
    }

    void updateObjectsSelectedResetColor(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        // nocolorbits keeps only the low byte without Colored, so ANDing with it zeroes the colour
        // and clears the flag in one step.
        const int nocolorbits = 0xFF & ~VisibleFlagBits.Colored;
        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                // For clash objects the clash colour stays visible and only Colored is cleared;
                // zeroing the save arrays means a later clash reset restores black RGB with
                // Colored already off.
                if (VisibleColor.Clash( instanceRegularCadPart.visible_colors[i]))
                {
                    instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Colored;
                    instanceRegularCadPart.saveR_colors[i] = 0;
                    instanceRegularCadPart.saveG_colors[i] = 0;
                    instanceRegularCadPart.saveB_colors[i] = 0;
                }
                else
                {
                    instanceRegularCadPart.visible_colors[i] &= nocolorbits;
                }
            }
        }
    }

    void updatePartSelectedResetTransparency(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            if (partIsSelected)
            {
                instancePointCloud.visible_color &= ~VisibleFlagBits.Transparency;
            }
        }
    }

    void updateObjectsSelectedResetTransparency(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        // notranspbits removes every transparency bit and keeps all others.
        const int notranspbits = ~VisibleFlagBits.Transparency;
        for (var i = 0; i < count; i++)
        {
            // Only selected objects are reset; unselected ones keep their transparency.
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                instanceRegularCadPart.visible_colors[i] &= notranspbits;
            }
        }
    }

    void updatePartResetColor(InstanceCadPart instanceCadPart)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            instancePointCloud.visible_color &= 0xFF & ~VisibleFlagBits.Colored;
        }
    }

    void updateObjectsResetColor(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Resets colour on every object, not just selected ones, with the same clash handling as
        // updateObjectsSelectedResetColor.
        const int nocolorbits = 0xFF & ~VisibleFlagBits.Colored;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            if (VisibleColor.Clash(instanceRegularCadPart.visible_colors[i]))
            {
                instanceRegularCadPart.visible_colors[i] &= ~VisibleFlagBits.Colored;
                instanceRegularCadPart.saveR_colors[i] = 0;
                instanceRegularCadPart.saveG_colors[i] = 0;
                instanceRegularCadPart.saveB_colors[i] = 0;
            }
            else
            {
                instanceRegularCadPart.visible_colors[i] &= nocolorbits;
            }
        }
    }

    void updatePartResetTransparency(InstanceCadPart instanceCadPart)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            instancePointCloud.visible_color &= ~VisibleFlagBits.Transparency;
        }
    }

    void updateObjectsResetTransparency(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Clears transparency on all objects of a drawable regular instance.
        const int notranspbits = ~VisibleFlagBits.Transparency;
        var count = instanceRegularCadPart.visible_colors.Length;
        for (var i = 0; i < count; i++)
        {
            instanceRegularCadPart.visible_colors[i] &= notranspbits;
        }
    }

    void updatePartAllHideRequireSelect(InstanceCadPart instanceCadPart, bool partIsSelected, bool partIsHidden)
    {
        var instancePointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloud != null)
        {
            // Point-cloud counterpart of the combined update: sets Marked from partIsSelected and
            // Hidden from partIsHidden in one call.
            if (partIsSelected)
            {
                instancePointCloud.visible_color |= VisibleFlagBits.Marked;
            }
            else
            {
                instancePointCloud.visible_color &= ~VisibleFlagBits.Marked;
            }
            // add hidden bit to visible_color field if needed
            var h = (instancePointCloud.visible_color & VisibleFlagBits.Hidden) != 0;
            if (partIsHidden != (h))
            {
                env.visibleChanged = true;

            }

            if (partIsHidden)
            {
                instancePointCloud.visible_color |= VisibleFlagBits.Hidden;
            }
            else
            {
                instancePointCloud.visible_color &= ~VisibleFlagBits.Hidden;
            }
        }
    }

    void updateObjectsAllHideRequireSelect(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        // Combines the selection, hide and require updates into one pass over the objects, reading
        // each word once and writing it back once at the end of the iteration.
        ArrayStates states_select = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        ArrayStates states_hidden = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        ArrayStates states_require = instanceCadPart.dbc.IsRequiredStatesInHierarchy;

        var count = instanceRegularCadPart.visible_colors.Length;
        bool hideall = true;
        bool requireall = false;
        // The buffer wraps the selection states and is queried for every object in the loop below,
        // including the hidden and required lookups.
        ArrayStates.IsSetBuffer issetselectBuffer = new ArrayStates.IsSetBuffer(states_select);
        for (var i = 0; i < count; i++)
        {
            // Works on a local copy so the three flag changes land in a single array write.
            var visible_color = instanceRegularCadPart.visible_colors[i];
            var id = instanceCadPart.dbc.objectToEntityMap[i];

            // select bit
            if (issetselectBuffer.IsSet(id))
            {
                visible_color |= VisibleFlagBits.Marked;
            }
            else
            {
                visible_color &= ~VisibleFlagBits.Marked;
            }

            // hidden bit

            var new_is_hidden = issetselectBuffer.IsSet(states_hidden);
            var was_hidden = (visible_color & VisibleFlagBits.Hidden) != 0;
            // Unlike updateObjectsHide, visibleChanged is raised only when an object's hidden
            // state differs from what was stored.
            if (new_is_hidden != was_hidden)
            {
                env.visibleChanged = true;
            }

            if (new_is_hidden)
            {
                visible_color |= VisibleFlagBits.Hidden;
            }
            else
            {
                hideall = false; // we have at least one visible item
                visible_color &= ~VisibleFlagBits.Hidden;
            }

            // required bit

            var is_required = issetselectBuffer.IsSet(states_require);
            var was_required = (visible_color & VisibleFlagBits.Required) != 0;
            if (is_required != was_required)
            {
                env.visibleChanged = true;
            }

            if (is_required)
            {
                requireall = true; // we have at least one required
                visible_color |= VisibleFlagBits.Required;
            }
            else
            {
                visible_color &= ~VisibleFlagBits.Required;
            }

            instanceRegularCadPart.visible_colors[i] = visible_color;
        }

        // Instance-level summaries follow the same rules as the separate routines: Required if any
        // object is required, Hidden only if none is visible, and an empty array ends up Hidden
        // and not Required.
        if (requireall)
        {
            instanceCadPart.visible_color |= VisibleFlagBits.Required; // all is required at least for one included object, indicate it in visible_color too
        }
        else
        {
            instanceCadPart.visible_color &= ~VisibleFlagBits.Required; // all are not required, indicate it in visible_color too
        }

        if (hideall)
        {
            instanceCadPart.visible_color |= VisibleFlagBits.Hidden; // all is hidden, indicate it in visible_color too
        }
        else
        {
            instanceCadPart.visible_color &= ~VisibleFlagBits.Hidden; // all are not hidden, indicate it in visible_color too
        }
    }

    void updateObjectsSetClashes(InstanceCadPart instanceCadPart, bool IsOpaque, Color32 color)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;

        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        ArrayStates states = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        // With IsOpaque the solid flag bit is ORed into red's lowest bit, which is first cleared
        // by & 0xFE below.
        byte mask = 0;
        if (IsOpaque) mask = VisibleColor.C8_SolidFlagBit;

        for (var i = 0; i < count; i++)
        {
            if (states.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                var icolor = instanceRegularCadPart.visible_colors[i];
                // RGB is saved only for objects not yet in clash, so calling this twice keeps the
                // first, pre-clash colour and not the clash colour.
                if (!VisibleColor.Clash(icolor))
                {
                    // Bytes 3, 2 and 1 of the word are the RGB written back later by
                    // updateObjectsResetClashes.
                    instanceRegularCadPart.saveR_colors[i] = (byte)((icolor >> 24) & 0xFF);
                    instanceRegularCadPart.saveG_colors[i] = (byte)((icolor >> 16) & 0xFF);
                    instanceRegularCadPart.saveB_colors[i] = (byte)((icolor >> 8) & 0xFF);
                }
                // The clash colour replaces the RGB bytes while the old low byte is kept with the
                // Clash bit ORed in; e.g. r=255 with IsOpaque false stores 254 as red.
                instanceRegularCadPart.visible_colors[i] = (((color.r & 0xFE) | mask) << 24) | (color.g << 16) | (color.b << 8) | ((icolor | (int)VisibleColor.Bit.Clash) & 0xFF);
            }
        }
    }

    /// <summary>
    /// Collects one colour per selected entity into the caller's map; entries already present, from
    /// this or an earlier instance, are kept, so the first object met wins.
    /// </summary>
    void getColors(InstanceCadPart instanceCadPart, Dictionary<EntityID, Color32> map)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart == null || !instanceRegularCadPart.AccessibleDraw)
        {
            return;
        }
        var cadPart = instanceRegularCadPart.cadPart;
        // Two state sets are used: the hierarchy-aware set decides whether an object is affected,
        // and the direct set locates the entity that holds the selection.
        var states_selected = instanceCadPart.dbc.IsSelectedStates;
        var states_include_selected = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        var count = instanceRegularCadPart.visible_colors.Length;
        var factoryId = instanceCadPart.dbc.EntitiesFactoryId;

        for (var i = 0; i < count; i++)
        {
            var localid = instanceRegularCadPart.dbc.objectToEntityMap[i];
            if (states_include_selected.IsSet(localid))
            {
                // A negative result means no matching selected entity exists, and the object is
                // skipped.
                localid = states_selected.PreviousSetBit(localid); // it is parent id if accessible, < 0 if it isn't accessible
                if (localid >= 0)
                {
                    var id = new EntityID(factoryId, localid, 0); // it is parent id ! - ONLY PARENTS WAS KEPT IN STATES
                    if (!map.ContainsKey(id))
                    {
                        var c = instanceRegularCadPart.visible_colors[i];

                        Color32 c32 = new Color32();
                        // Coloured clash objects report the saved colour, which is the colour they
                        // will show after the clash reset; other coloured objects report their
                        // current RGB; both use alpha 255.
                        if (VisibleColor.Colored(c))
                        {
                            if (VisibleColor.Clash(c))
                            {
                                c32 = new Color32(instanceRegularCadPart.saveR_colors[i], instanceRegularCadPart.saveG_colors[i], instanceRegularCadPart.saveB_colors[i], 255);
                            }
                            else
                            {
                                c32 = VisibleColor.Color32(c);
                                c32.a = 255;
                            }
                        }
                        else
                        {
                            // Uncoloured objects fall back to their material's diffuse colour
                            // through the object's fragment.
                            var objectMem = cadPart.getObject(i);
                            var fragment = cadPart.fragments[objectMem.fragment_index] as FragmentMem;
                            c32 = cadPart.materials[fragment.MaterialIndex].duffuseColor32;
                            // Alpha 0 marks a colour the user never set, so callers can tell it
                            // apart from an explicit colour, which carries alpha 255.
                            c32.a = 0;      // color: bits not set
                        }

                        map.Add(id, c32);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Regular instances are processed without the AccessibleDraw check the other routines use, and
    /// the method returns once that branch is done.
    /// </summary>
    void updateObjectsResetClashes(InstanceCadPart instanceCadPart)
    {
        var instanceRegularCadPart = instanceCadPart as InstanceCadPartRegular;
        if (instanceRegularCadPart != null)
        {
            var count = instanceRegularCadPart.visible_colors.Length;
            // mask_clash keeps every bit except Clash; combined with & 0xFF it keeps the rest of
            // the low byte.
            const int mask_clash = ~(int)VisibleColor.Bit.Clash;

            for (var i = 0; i < count; i++)
            {
                // Only words with the Clash bit get the saved RGB back; other objects keep their
                // current colour.
                if ((instanceRegularCadPart.visible_colors[i] & (int)VisibleColor.Bit.Clash) != 0)
                {
                    instanceRegularCadPart.visible_colors[i] =
                        (instanceRegularCadPart.saveR_colors[i] << 24) |
                        (instanceRegularCadPart.saveG_colors[i] << 16) |
                        (instanceRegularCadPart.saveB_colors[i] << 8) |

                        ((instanceRegularCadPart.visible_colors[i] & mask_clash) & 0xFF);
                }
            }
            return; // done
        }

        var instancePointCloudPart = instanceCadPart as InstanceCadPartPointCloud;
        if (instancePointCloudPart != null)
        {
            // Point clouds have no saved colours: the highlight level is reset and every per-point
            // colour word is zeroed.
            instancePointCloudPart.HighlightLevel = -1;

            var count = instancePointCloudPart.visible_colors.Length;
            for (var i = 0; i < count; i++)
            {
                instancePointCloudPart.visible_colors[i] = 0;
            }
        }
    }

    Camera getMainCamera()
    {
        return UnityHelpers.Camera3d;
    }

    Transform cameraTransform
    {
        get
        {
            // Caches the first non-null transform; while the camera is missing it returns null and
            // looks again on the next access.
            if (_cameraTransform != null)
            {
                return _cameraTransform;
            }

            _cameraTransform = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d.transform : null;

            return _cameraTransform;
        }
    }

    Light Sun
    {
        get
        {
            // The sun object is found by name on every access, and a new one with a Light is
            // created under the scene root when none exists.
            var sun = GameObject.Find(sunName);
            if (sun == null)
            {
                // create a new GameObject and attach it to the root transform
                var obj = new GameObject(sunName, typeof(Light));
                obj.transform.parent = Scene.vimRoot.transform;
                sun = obj;
            }
            return sun.GetComponent<Light>();
        }
    }

    /// <summary>
    /// Set by setUnityLighting from sunSettings and replaced by Vector3.down on the day and
    /// custom-colour background paths.
    /// </summary>
    public Vector3 ToSun { get; set; }

    static string GetWatermarkPath(Project project)
    {
        // Returns null when the project has no scene settings or the path is absent; a missing
        // "settings" key falls back to an empty object, so the lookup below finds nothing.
        var settingsj = project.Prj4_EditorSceneSettingsJson();
        if (settingsj == null)
            return null;
        LitJson.JsonData settingsData;
        if (!settingsj.TryGetValue("settings", out settingsData))
            settingsData = new LitJson.JsonData();
        string watermarkPath;
        if (settingsData.TryGetValue("watermarkPath", out watermarkPath))
            return watermarkPath;
        return null;
    }

    public void ApplyWatermark(Project project)
    {
        if (project == null)
            return;
        string watermarkPath = GetWatermarkPath(project);
        // A null or empty path removes any watermark that is shown, so switching projects never
        // leaves a stale one behind.
        if (!string.IsNullOrEmpty(watermarkPath))
        {
            var watermarkTexture = TextureOperations.LoadTexture(watermarkPath, true);
            Singleton<Watermark>.Instance.PlaceWatermark(watermarkTexture);
        }
        else
        {
            Singleton<Watermark>.Instance.RemoveWatermark();
        }
    }

    public void setSkyboxColor(skyBoxColorType colorType)
    {
        // Both branches set the sun position, push it to the lights and tint the skybox; only the
        // night branch leaves ToSun as computed by setUnityLighting.
        if (colorType == skyBoxColorType.NIGHT)
        {
            sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0f);
            setUnityLighting();
            setSkyboxTint();
            sunSettings.calculateSkyBox(false, Color.white);
        }
        else
        {
            // The day skybox is built from this first sun setting, then the sun is reset and the
            // lights reapplied without rebuilding the skybox, so sky and lights come from
            // different settings.
            sunSettings.SetAstronomic(55, 8, 19, 20f, 0f);
            setUnityLighting();
            setSkyboxTint();
            sunSettings.calculateSkyBox(false, Color.white);

            sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0f);
            setUnityLighting();
            // Replaces the ToSun value written by setUnityLighting just above.
            this.ToSun = Vector3.down;
        }
    }

    public void setSkyboxColor(Color color)
    {
        // A custom background colour uses the same sun setting as the lights elsewhere and passes
        // the colour to the skybox build with the flag set to true.
        sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0f);
        setUnityLighting();
        setSkyboxTint();
        sunSettings.calculateSkyBox(true, color);
        this.ToSun = Vector3.down;
    }

    void setSkyboxTint()
    {
        // Only the tint property the current skybox material has is set; a material with neither
        // property, or no skybox at all, is left unchanged.
        if (RenderSettings.skybox != null)
        {
            if (RenderSettings.skybox.HasProperty("_Tint")) // Standard skybox shader
            {
                RenderSettings.skybox.SetColor("_Tint", Color.gray);
            }
            else if (RenderSettings.skybox.HasProperty("_SkyTint")) // Old skybox shader
            {
                RenderSettings.skybox.SetColor("_SkyTint", Color.gray * sunSettings.Diffuse);
            }
        }
    }

    void setUnityLighting()
    {
        // Uses the sun field and sunSettings without null checks, so applyEnvironment must have
        // set both before any background is applied.
        sun.color = sunSettings.Color;
        sun.intensity = sunSettings.Bright * 0.6f;
        sun.transform.rotation = Quaternion.LookRotation(sunSettings.FromLight); // FromSun;
        this.ToSun = sunSettings.ToSun;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        // Ambient colour scales with diffuse; e.g. Diffuse 1 gives about (0.448, 0.504, 0.546).
        RenderSettings.ambientLight = new Color(0.32f, 0.36f, 0.39f) * 1.4f * sunSettings.Diffuse;
        RenderSettings.ambientIntensity = sunSettings.Diffuse;
    }

    void applyEnvironment(Project project)
    {
        #region Watermark
        ApplyWatermark(project);
        #endregion

        #region Camera setup

        // do not focus
        var pos0 = new Vector3(0, 0, 0);

        // The camera starts at the origin looking along +X with +Y up; the transform is not
        // applied at once, and the initialisation event still fires with the same vectors.
        var dir = new Vector3(1, 0, 0);
        var top = new Vector3(0, 1, 0);
        UnityHelpers.SetCameraTransformation(pos0, dir, top, false); // do not use immediate transformation
        UnityHelpers.FierOnCameraWasInitialized(pos0, dir, top);

        #endregion

        // Caches the light in the sun field that setUnityLighting uses; if it cannot be obtained,
        // lighting, background and camera depth setup are all skipped.
        sun = Sun;
        if (sun == null)
        {
            Debug.LogWarning("SceneBuilder: Can't find/create sun light!");
            return;
        }
        sun.type = LightType.Directional;

        // light
        if (sunSettings == null) sunSettings = new weather.Sun();

        // Runs after the sun and sunSettings exist, since every background path goes through
        // setUnityLighting.
        ApplyBackground();

        var camera = getMainCamera();
        // Adds depth texture output to the camera without dropping any modes it already has.
        camera.depthTextureMode |= DepthTextureMode.Depth; // for SSAO highlighting
        SettingsService.Instance.CurrentSettings.RefreshRealTimeShadows();
    }

    public void ApplyBackground()
    {
        // HorizonDay and HorizonNight pick the horizon sky; any other background type uses the
        // stored ARGB colour.
        if (SettingsService.Instance.CurrentSettings.BackgroundType.Value == settings.BackgroundTypeEnum.HorizonDay)
        {
            setSkyboxColor(skyBoxColorType.DAY);
        }
        else if (SettingsService.Instance.CurrentSettings.BackgroundType.Value == settings.BackgroundTypeEnum.HorizonNight)
        {
            setSkyboxColor(skyBoxColorType.NIGHT);
        }
        else
        {
            setSkyboxColor(UnityHelpers.argb2color(SettingsService.Instance.CurrentSettings.BackgroundColor.Value));
        }
    }

    void applyFog(UnityEngine.Texture2D[] textures)
    {
        // Only textures at indices 0, 1, 4 and 5 are read, so the array must have at least six
        // entries; null entries are skipped.
        int[] idsToUse = { 0, 1, 4, 5 };
        Color bottomColour = new Color(0, 0, 0, 0);
        for (int i = 0; i < idsToUse.Length; i++)
        {
            if (textures[idsToUse[i]] != null)
            {
                Color[] bottomBorder = textures[idsToUse[i]].GetPixels();
                Color bottomTmp = new Color(0, 0, 0, 0);
                // Index of the first pixel in the middle row (height / 2); e.g. width 4 and height
                // 8 gives 16, so pixels 16 to 19 are averaged.
                int bottomPixelX = (textures[idsToUse[i]].height / 2) * textures[idsToUse[i]].width;
                for (int j = 0; j < textures[idsToUse[i]].width; j++)
                {
                    bottomTmp += bottomBorder[bottomPixelX + j];
                }
                bottomTmp /= textures[idsToUse[i]].width;
                bottomColour += bottomTmp;
            }
        }
        // The sum is divided by the four chosen indices, and the averaged colour becomes the fog
        // colour.
        bottomColour /= idsToUse.Length;
        RenderSettings.fogColor = bottomColour;

    }
#endregion
}
