/*
 * Wraps one scene material. It builds up to three Unity material variants, one per shader
 * category, from a material definition. It forwards use counts, memory checks, loading and
 * deletion to at most two textures, main and bump, looked up by index in the owning CadPart's
 * texture array. Untextured definitions whose quantized properties hash alike are merged into one
 * shared instance, while textured ones get their own. Fragments drive it: Use/UnUse keep
 * useCounter, Load and UpdateTextures prepare textures, Update(cadPart, true) binds them once, and
 * Update(cadPart, false) unbinds them and removes unused textures after the last user is gone.
 */
using RTL;
using System;
using System.Xml.Serialization;
using UnityEngine;
using iGUI;
using vim;
using System.Security.Cryptography;
using amazon.lib;
using Color = UnityEngine.Color;

public sealed partial class SceneBuilder
{
    private partial class MaterialMem
    {
        /// <summary>
        /// Picked in the constructor from the definition's type, flags, bump map and emission, in
        /// the order described there.
        /// </summary>
        public ralveto.ShaderType shaderType;

        /// <summary>
        /// Number of current users: Use adds one and UnUse subtracts one. Update(cadPart, false)
        /// only unbinds and frees textures when this is back at zero.
        /// </summary>
        internal int useCounter = 0;
        /// <summary>
        /// Last strategy tick for which MemCheckFrustum ran. While it equals
        /// THIS.strategy.cur_tick, repeat calls do nothing, and 0 forces the next call to run.
        /// </summary>
        private int strategy_tick = 0;

        /// <summary>
        /// Taken from globalUniqueIndex when the instance is built, so a merged material keeps one
        /// index for every definition that maps to it.
        /// </summary>
        public int uniqueIndex = 0;
        /// <summary>
        /// Indexed by (int)ShaderCategory; a slot stays null when the builder returns no material
        /// for that category.
        /// </summary>
        Material[] instance = new Material[3];        

        /// <summary>
        /// Indices into the owning CadPart's textures array; -1 or any out-of-range value means no
        /// texture of that kind.
        /// </summary>
        internal int mainTextureIndx = -1;
        internal int bumpTextureIndx = -1;

        /// <summary>
        /// Set after Update(cadPart, true) binds textures so binding happens once, and cleared
        /// again when Update(cadPart, false) unbinds them.
        /// </summary>
        internal bool texturesAssigned = false;

        /// <summary>
        /// Filled in lazily on first read and cached; later reads return the stored value.
        /// </summary>
        public static int SIZEOF
        {
            get
            {
                if (_SIZEOF == 0)
                {
                    _SIZEOF = 57;
                }

                return _SIZEOF;
            }
        }

        /// <summary>
        /// Falls back to the Normal slot when the requested category was not built; the result is
        /// still null if Normal was not built either.
        /// </summary>
        public Material Instance(ralveto.MaterialBuilder.ShaderCategory category)
        {
            Material m = instance[(int)category];
            if (m == null)
            {
                m = instance[(int)ralveto.MaterialBuilder.ShaderCategory.Normal];
            }
            return m;
        }

        public UnityEngine.Color32 duffuseColor32;

        /// <summary>
        /// Matches the two slots textureMem can resolve: 0 for main, 1 for bump.
        /// </summary>
        private const int texturesCount = 2; // only 2

        /// <summary>
        /// Bounds-checked against this part's array, so -1 or a stale index yields null instead of
        /// throwing.
        /// </summary>
        private TextureMem mainTextureMem(CadPart cadPart)
        {
            if (mainTextureIndx >= 0 && mainTextureIndx < cadPart.textures.Length)
            {
                return cadPart.textures[mainTextureIndx];
            }
            return null;
        }

        private TextureMem bumpTextureMem(CadPart cadPart)
        {
            if (bumpTextureIndx >= 0 && bumpTextureIndx < cadPart.textures.Length)
            {
                return cadPart.textures[bumpTextureIndx];
            }
            return null;
        }

        /// <summary>
        /// Maps loop index 0 to the main texture and 1 to the bump texture; every other index gives
        /// null.
        /// </summary>
        private TextureMem textureMem(CadPart cadPart, int indx)
        {
            switch (indx)
            {
                case 0: return mainTextureMem(cadPart);
                case 1: return bumpTextureMem(cadPart);
            }
            return null;
        }

        /// <summary>
        /// Each slot is cleared before the material is announced as destroyed and then destroyed,
        /// so a second call finds only nulls and does nothing.
        /// </summary>
        public void delete()
        {
            if (instance != null)
            {
                for (int i = 0; i < instance.Length; ++i)
                {
                    Material m = instance[i];
                    if (m != null)
                    {
                        instance[i] = null;
                        sendUnityMaterialDestroyed(m);
                        UnityEngine.Object.Destroy(m);
                    }
                }
            }
        }

        /// <summary>
        /// The tick guard counts each texture at most once per strategy tick, even when many
        /// fragments sharing this material call in during the same pass.
        /// </summary>
        public void MemCheckFrustum(CadPart cadPart)
        {
            if (strategy_tick != THIS.strategy.cur_tick)
            {
                strategy_tick = THIS.strategy.cur_tick;
                for (int i = 0; i < texturesCount; ++i)
                {
                    TextureMem t = textureMem(cadPart, i);
                    if (t != null)
                    {
                        t.MemCheckFrustum();
                    }
                }
            }
        }

        /// <summary>
        /// No tick guard here, so every call reaches the textures.
        /// </summary>
        public void MemCheckGC(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.MemCheckGC();
                }
            }
        }

        /// <summary>
        /// Resetting to 0 lets the next MemCheckFrustum run again; each texture resets its own tick
        /// too.
        /// </summary>
        public void ClearStrategyTick(CadPart cadPart)
        {
            strategy_tick = 0;
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.ClearStrategyTick();
                }
            }
        }

        /// <summary>
        /// Mirror of Use: textures are released first, then this material's own count drops.
        /// </summary>
        public void UnUse(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.UnUse();
                }
            }
            useCounter--;
        }

        public void Use(CadPart cadPart)
        {
            useCounter++;
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.Use();
                }
            }
        }

        /// <summary>
        /// Stops at the first texture whose Load fails and returns false, so the bump texture is
        /// not tried after the main one fails. Returns true when there are no textures.
        /// </summary>
        public bool Load(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    if (!t.Load(cadPart))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public void SkipLoad(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.SkipLoad(cadPart);
                }
            }
        }

        /// <summary>
        /// Short-circuits like Load: returns false as soon as one texture is not ready.
        /// FragmentMem.Update uses that to stay in LoadingThread.
        /// </summary>
        public bool UpdateTextures(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null && !t.Update(cadPart))
                {
                    return false;
                }
            }
            return true;
        }

        public void deleteTextures(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null)
                {
                    t.delete(cadPart);
                }
            }
        }

        public bool ExistNativeCreating(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null && t.IsNativeCreating())
                {
                    return true;
                }
            }
            return false;
        }

        public bool ExistNativeCreated(CadPart cadPart)
        {
            for (int i = 0; i < texturesCount; ++i)
            {
                TextureMem t = textureMem(cadPart, i);
                if (t != null && t.IsNativeCreated())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With load true, binds ready textures into every built variant the first time after they
        /// were unbound. With load false and no users left, unbinds them and asks each texture to
        /// drop what is unused. A load-false call while users remain does nothing.
        /// </summary>
        public void Update(CadPart cadPart, bool load)
        {
            if (load)
            {
                if (!texturesAssigned)
                {
                    // Diagnostic only; binding still proceeds when the count is zero.
                    if (useCounter == 0)
                        Log.Write("OOPS: Update material useCounter == 0");
                    for (int j = 0; j < instance.Length; ++j) // j - Material Categoty
                    {
                        Material m = instance[j];
                        if (m != null)
                        {
                            TextureMem t = mainTextureMem(cadPart);
                            // Only textures whose instance already exists are bound;
                            // FragmentMem.Update calls UpdateTextures before this, so they are
                            // ready by then.
                            if (t != null && t.InstanceCreated)
                            {
                                m.mainTexture = t.Instance;
                            }
                            t = bumpTextureMem(cadPart);
                            if (t != null && t.InstanceCreated)
                            {
                                m.SetTexture("_BumpMap", t.Instance);
                            }
                        }
                    }

                    texturesAssigned = true;
                }
            }
            else
            {
                if (useCounter == 0)
                {
                    if (texturesAssigned)
                    {
                        for (int j = 0; j < instance.Length; ++j) // j - Material Categoty
                        {
                            Material m = instance[j];
                            if (m != null)
                            {
                                TextureMem t = mainTextureMem(cadPart);
                                // The same InstanceCreated test picks which slots are cleared, so
                                // only slots that binding could have filled are reset.
                                if (t != null && t.InstanceCreated)
                                {
                                    m.mainTexture = null;
                                }
                                t = bumpTextureMem(cadPart);
                                if (t != null && t.InstanceCreated)
                                {
                                    m.SetTexture("_BumpMap", null);
                                }
                            }
                        }
                        texturesAssigned = false;
                    }
                    // Runs whenever the last user is gone, whether or not textures were bound.
                    for (int i = 0; i < texturesCount; ++i)
                    {
                        TextureMem t = textureMem(cadPart, i);
                        if (t != null)
                        {
                            t.RemoveUnUsed();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps 0..1 to 0..255 with rounding: 0.5 gives 255*0.5+0.5 = 128, and 1.0 gives 255.5,
        /// cast to 255.
        /// </summary>
        private static byte quantize(float f) { return (byte)(255.0f * f + 0.5f); }

        /// <summary>
        /// Zero means do not merge. Otherwise the hash covers type, flags and 12 quantized colour
        /// and scalar values written into the first 14 bytes of the static def_hash_array, so
        /// definitions whose values round to the same bytes share one material.
        /// </summary>
        private static ulong def_hash(vim.Material3Def def)
        {
            if (def.diffuseMap_index >= 0 || def.normalMap_index >= 0)
            {
                // if material have textures unique hash set to 0 always
                return 0;
            }
            int i = 0;
            def_hash_array[i++] = (byte)def.materialType;
            def_hash_array[i++] = (byte)def.flags;
            def_hash_array[i++] = quantize(def.diffuse.r);
            def_hash_array[i++] = quantize(def.diffuse.g);
            def_hash_array[i++] = quantize(def.diffuse.b);
            def_hash_array[i++] = quantize(def.transparency);
            def_hash_array[i++] = quantize(def.specular.r);
            def_hash_array[i++] = quantize(def.specular.g);
            def_hash_array[i++] = quantize(def.specular.b);
            def_hash_array[i++] = quantize(def.specular.a);
            def_hash_array[i++] = quantize(def.glossness);
            def_hash_array[i++] = quantize(def.alphaTestValue);
            def_hash_array[i++] = quantize(def.angle);
            def_hash_array[i++] = quantize(def.emission);

            return Hash.Long(def_hash_array);
        }

        private MaterialMem(Material3Def def, int indx)
        {
            this.uniqueIndex = indx;

            mainTextureIndx = def.diffuseMap_index;
            bumpTextureIndx = def.normalMap_index;
            // Order matters: the Mesh and PhongMesh types win first, then flag bit 1 (transparent)
            // over bit 2 (alpha test), then bump presence. For a non-mesh type, flags 3 gives
            // Transperant, flags 2 gives AlphaTest, and flags 0 with bumpTextureIndx 4 gives
            // BumpedSpecular.
            shaderType = def.materialType == (int)Material3Def.MaterialType.Mesh
                ? ralveto.ShaderType.Mesh
                : def.materialType == (int)Material3Def.MaterialType.PhongMesh
                    ? ralveto.ShaderType.PhongMesh
                    : (def.flags & 1) == 1
                        ? ralveto.ShaderType.Transperant
                        : (def.flags & 2) == 2
                            ? ralveto.ShaderType.AlphaTest
                            : bumpTextureIndx >= 0 ? ralveto.ShaderType.BumpedSpecular : ralveto.ShaderType.Specular;

            // Emission above 1 overrides every choice above, including Mesh and PhongMesh.
            if (def.emission > 1f)
            {
                shaderType = ralveto.ShaderType.SelfIluminated;
            }

            for (int i = 0; i < instance.Length; ++i) // i - Material Categoty
            {
                Material m = ralveto.MaterialBuilder.Instance.Build(shaderType, (ralveto.MaterialBuilder.ShaderCategory)i);
                if (m != null)
                {
                    instance[i] = m;
                    m.setMaterialType(def.materialType);
                    // Alpha is the inverse of transparency: a transparency of 0.25 gives alpha
                    // 0.75.
                    m.color = new Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, 1.0f - def.transparency);
                    m.SetColor("_ColorCoding", Color_None);
                    m.SetColor("_SpecColor", def.specular.toUnity2());
                    m.SetFloat("_Shininess", 0.8f);
                    m.SetFloat("_Glossness", def.glossness);
                    m.SetFloat("_Emission", def.emission);
                    m.SetFloat("_Angle", def.angle);
                    m.SetVector("_OffsetScale", new Vector4(def.offset.x, def.offset.y, def.scale.x, def.scale.y));
                    if (shaderType == ralveto.ShaderType.BumpedSpecular)
                        m.SetFloat("_BumpAmount", def.bumpAmount);
                    
                    if (shaderType == ralveto.ShaderType.AlphaTest)
                    {
                        m.SetFloat("_Cutoff", def.alphaTestValue);
                    }

                    m.SetInt("_DoubleSided", (int)def.CullMode);                    

                    sendUnityMaterialCreated(m);
                }
            }
            // Set even when no variant was built, using the same diffuse colour and alpha as the
            // materials.
            duffuseColor32 = new Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, 1.0f - def.transparency);
        }

        /// <summary>
        /// globalCount rises on every call, while globalUniqueIndex rises only when a new instance
        /// is built. Textured definitions (hash 0) get a fresh instance. Untextured ones are shared
        /// through THIS.materialsMerged, so the returned object's useCounter and tick cover all of
        /// their users.
        /// </summary>
        private static MaterialMem NewMaterialMem(Material3Def def)
        {
            globalCount++;
            ulong hash = def_hash(def);

            if (hash == 0)
            {
                return new MaterialMem(def, globalUniqueIndex++);
            }

            MaterialMem mm;
            if (THIS.materialsMerged.TryGetValue(hash, out mm))
            {
                return mm;
            }

            mm = new MaterialMem(def, globalUniqueIndex++);
            THIS.materialsMerged.Add(hash, mm);
            return mm;
        }

        /// <summary>
        /// Turns this instance into a point-cloud material. Both texture indices become -1, so
        /// every texture loop finds nothing, and each slot takes whatever the builder returns,
        /// including null.
        /// </summary>
        public void CreatePointCloid()
        {
            mainTextureIndx = -1;
            bumpTextureIndx = -1;

            shaderType = ralveto.ShaderType.PointCloud;

            for (int i = 0; i < instance.Length; ++i) // i - Material Categoty
            {
                Material m = ralveto.MaterialBuilder.Instance.Build(shaderType, (ralveto.MaterialBuilder.ShaderCategory)i);
                instance[i] = m;
            }
        }

        /// <summary>
        /// Leaves every slot null and both texture indices at -1; CreatePointCloid can fill the
        /// slots afterwards.
        /// </summary>
        public MaterialMem()
        {
        }
    }
}
