using System.Collections.Generic;
using UnityEngine;

namespace ralveto
{
    /// <summary>
    /// Material builder for create materials and change shaders for materials
    /// </summary>
    internal sealed class MaterialBuilder
    {
        /// <summary>
        /// Created lazily on first access to Instance; the constructor's shader lookups therefore
        /// run at that first access, not at load.
        /// </summary>
        private static MaterialBuilder instance;

        /// <summary>
        /// Helper branch for select category
        /// </summary>
        public enum ShaderCategory
        {
            Normal,
            Alphablend,
            Selected,
            /// <summary>
            /// Count marker, not a category; Build treats it like Normal because the switch has no
            /// case for it.
            /// </summary>
            SIZE
        }

        // shaders for dynamics materials (normal, "_alphablend" and selection variants)
        private IDictionary<ShaderType, Shader> shaderCache =
            new Dictionary<ShaderType, Shader>();
        /// <summary>
        /// Filled with the "&lt;id&gt;_alphablend" shader for every type cached through
        /// CacheShader, so each of those types gets three lookups.
        /// </summary>
        private IDictionary<ShaderType, Shader> shaderCache_alphablend =
            new Dictionary<ShaderType, Shader>();
        /// <summary>
        /// Types cached without an explicit selection shader all share "Daltalia/Selected" here.
        /// </summary>
        private IDictionary<ShaderType, Shader> shaderCache_selected =
            new Dictionary<ShaderType, Shader>();
        // shaders for common materials (use "Shader_name" only)
        private IDictionary<ShaderType, Shader> shaderCommonCache =
            new Dictionary<ShaderType, Shader>();
        /// <summary>
        /// Holds shared materials handed out by GetCommon; callers receive the same instance, so
        /// edits to it affect every user.
        /// </summary>
        private IDictionary<ShaderType, Material> materialCommonCache =
            new Dictionary<ShaderType, Material>();

        /// <summary>
        /// Get instance of MaterialBuilder.
        /// If instance not created - in case created new one
        /// </summary>
        public static MaterialBuilder Instance
        {
            get
            {
                if (instance == null)
                    return instance = new MaterialBuilder();
                else
                    return instance;
            }
        }

        /// <summary>
        /// Private
        /// 
        /// For use if instace not created only
        /// </summary>
        private MaterialBuilder()
        {
            // Only types listed here can be built; a shader that Shader.Find cannot locate is
            // silently left out of its dictionary.
            CacheShader(ShaderType.Default, "Diffuse");
            CacheShader(ShaderType.Specular, "Daltalia/Specular");
            CacheShader(ShaderType.BumpedSpecular, "Daltalia/Bumped/Specular");
            CacheShader(ShaderType.TransparecySpecular, "Daltalia/Transparency/Specular", "Daltalia/Transparency/Specular_select");
            CacheShader(ShaderType.AlphaTest, "Daltalia/Alphatest");
            CacheShader(ShaderType.Skybox, "RenderFX/Skybox");
            CacheShader(ShaderType.SelfIluminated, "Daltalia/SelfIlluminatedSpecular");
            CacheShader(ShaderType.Billboard, "Daltalia/Billboard", "Daltalia/Billboard_select");
            CacheShader(ShaderType.Billboard16, "Daltalia/Billboard_16", "Daltalia/Billboard_16_select");
            CacheShader(ShaderType.PointCloud, "Daltalia/PointCloud", "Daltalia/PointCloud_select");
            // Clash and depth shaders go only into the common cache, so Build and Change cannot
            // find them; use GetCommon for these types.
            cacheShader(shaderCommonCache, ShaderType.ClashOpaque, "Daltalia/ClashOpaque");
            cacheShader(shaderCommonCache, ShaderType.ClashOpaque_select, "Daltalia/ClashOpaque_select");
            cacheShader(shaderCommonCache, ShaderType.ClashTransparent, "Daltalia/ClashTransparent");
            cacheShader(shaderCommonCache, ShaderType.ClashTransparent_select, "Daltalia/ClashTransparent_select");
            cacheShader(shaderCommonCache, ShaderType.PointCloudClashOpaque, "Daltalia/PointCloudClashOpaque");
            cacheShader(shaderCommonCache, ShaderType.PointCloudClashOpaque_select, "Daltalia/PointCloudClashOpaque_select");
            cacheShader(shaderCommonCache, ShaderType.PointCloudClashTransparent, "Daltalia/PointCloudClashTransparent");
            cacheShader(shaderCommonCache, ShaderType.PointCloudClashTransparent_select, "Daltalia/PointCloudClashTransparent_select");
            cacheShader(shaderCommonCache, ShaderType.WriteDepth, "Daltalia/WriteDepth");
        }

        /// <summary>
        /// Build material of the specifed type
        /// </summary>
        /// <param name="type">shader type</param>
        /// <param name="category">category for shader (normal, alpha or selection)</param>
        /// <returns>new material or null</returns>
        public Material Build(ShaderType type, ShaderCategory category)
        {
            // Normal and any unmatched category search the plain shader cache.
            var cacheToSearch = shaderCache;
            switch (category)
            {
                case ShaderCategory.Alphablend:
                    cacheToSearch = shaderCache_alphablend;
                    break;

                case ShaderCategory.Selected:
                    cacheToSearch = shaderCache_selected;
                    break;
            }

            // Missing alphablend or selected variants return null without logging, since many
            // types have no such variant; only a missing Normal shader is reported.
            if (!cacheToSearch.TryGetValue(type, out var shader) || shader == null)
            {
                if (category == ShaderCategory.Normal)
                    Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);

                return null;
            }

            // HideAndDontSave keeps the material out of the scene and unloading, so the caller
            // must destroy it when done.
            return new Material(shader)
            {
                name = type.ToString(),
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        /// <summary>
        /// Get "common" material to overriding in another material (ClashSystem as example)
        /// </summary>
        /// <param name="type">type of shader</param>
        /// <returns>cached material or null</returns>
        public Material GetCommon(ShaderType type)
        {
            Material material;
            // The first call creates and stores the material; later calls return that same object.
            if (materialCommonCache.TryGetValue(type, out material))
            {
                return material;
            }
            else
            {
                Shader shader;
                if (!shaderCommonCache.TryGetValue(type, out shader) || shader == null)
                {
                    Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
                    return null;
                }
                
                material = new Material(shader)
                {
                    name = type.ToString(),
                    hideFlags = HideFlags.HideAndDontSave
                };

                // Only the two transparent clash types get intersection highlighting switched on;
                // the paired keywords are toggled together so exactly one is active.
                if (type == ShaderType.ClashTransparent || type == ShaderType.ClashTransparent_select)
                {
                    material.EnableKeyword("HIGHLIGHT_INTERSECTION");
                    material.DisableKeyword("HIGHLIGHT_INTERSECTION_OFF");
                }

                // Add is safe here because TryGetValue just failed for this key.
                materialCommonCache.Add(type, material);
                return material;
            }
        }

        /// <summary>
        /// Change shader in material for the new
        /// </summary>
        /// <param name="instance">source material, which will be modified directly</param>
        /// <param name="type">shader type</param>
        /// <returns>modified material</returns>
        public Material Change(Material instance, ShaderType type)
        {
            Shader shader = null;
            // Only the normal shader cache is searched; on a miss the material is returned
            // unchanged after logging.
            if (!shaderCache.TryGetValue(type, out shader) || shader == null)
            {
                Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
            }
            else if (instance.shader != shader)
                instance.shader = shader;

            return instance;
        }

        /// <summary>
        /// Cache shader for access to all instance of material by material name
        /// </summary>
        /// <param name="cache">dictionary like cache</param>
        /// <param name="type">shader type</param>
        /// <param name="id">shader identifier in the material system</param>
        private void cacheShader(IDictionary<ShaderType, Shader> cache, ShaderType type, string id)
        {
            try
            {
                Shader shader = Shader.Find(id);
                // A missing shader is expected for optional variants, so nothing is logged and the
                // key stays absent.
                if (shader == null)
                {
                    return;
                }

                // Add throws if the type was already cached; the catch logs that rather than
                // letting the constructor fail.
                cache.Add(type, shader);
            }
            catch (System.Exception ex)
            {
                Debug.LogErrorFormat("Build shader, id: {0}, type: {1}.\n{2}", id, type, ex);
            }
        }

        /// <summary>
        /// Cache shader for material use only
        /// </summary>
        /// <param name="type">type of shader</param>
        /// <param name="id">shader name, like in material dropdown menu</param>
        /// <param name="select_id">second shader name for selection material</param>
        private void CacheShader(ShaderType type, string id, string select_id = "Daltalia/Selected")
        {
            cacheShader(shaderCache, type, id);

            // Example: "Daltalia/Specular" is looked up as "Daltalia/Specular_alphablend".
            cacheShader(shaderCache_alphablend, type, id + "_alphablend");

            cacheShader(shaderCache_selected, type, select_id);
        }
    }
}
