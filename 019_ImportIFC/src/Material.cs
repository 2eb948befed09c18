/*
 * Builds a scene material either from an IFC material struct or from a colour palette keyed on the
 * IFC type name. The IFC constructor takes one of two branches: one particular ambientColor value
 * sends it to UseDefaultSettings, and any other value takes diffuse, transparency and gloss from
 * the struct. Both constructors call CalculateId only after every data field they touch has been
 * set.
 */
using System;
using amazon.lib;
using vim;
using vim.Vimexp2;
using vimexp;
using Vector3 = vim.Vector3;
using Vector3d = vimexp.Vector3d;

namespace ImportIFC {
  /// <summary>
  /// Material definition
  /// </summary>
  internal class Material : SceneMaterial {
    /// <summary>
    /// Load material from Evvirel IFC format
    /// </summary>
    /// <param name="ifcmat"></param>
    public Material(STRUCT_MATERIAL ifcmat, string ifcType) {
      // if default material
      if (ifcmat.ambientColor == 180882175) {
        UseDefaultSettings(ifcType);
      }
      else {
        // A positive ambientColor selects the ambient RGB channels. Zero or a negative value
        // selects the diffuse channels instead, so ambientColor 0 gives diffuse colour.
        data.diffuse_color = ifcmat.ambientColor > 0
          ? new Vector3 { x = ifcmat.ambient.R, y = ifcmat.ambient.G, z = ifcmat.ambient.B }
          : new Vector3 { x = ifcmat.diffuse.R, y = ifcmat.diffuse.G, z = ifcmat.diffuse.B };
        // The type check ignores case. Spaces take the configured room transparency, and the
        // struct's own transparency value is not used for them.
        if (ifcType.ToLower() == "ifcspace") {
          data.transparency = ralveto.Utils.GlobalConfig.SettingsInstance.RevitRoomTransparency;
        }
        else {
          // A negative struct transparency is clamped to 0.
          data.transparency = ifcmat.transparency >= 0 ? (float)ifcmat.transparency : 0f;

        }

        // When transparency is still 0, it falls back to 1 minus the ambient alpha, for example
        // alpha 0.25 gives 0.75. This also applies to spaces whenever the configured room
        // transparency is 0.
        if (data.transparency == 0f) {
          data.transparency = (float)(1.0 - ifcmat.ambient.A);
        }

        // A shininess in (0, 1] is used directly. Otherwise, a positive specularColor gives the
        // specular RGB length divided by 2.5, so specular (1,1,1) gives sqrt(3)/2.5 ≈ 0.69. If
        // neither holds, glossness keeps its base value.
        if (ifcmat.shininess > 0 && ifcmat.shininess <= 1) {
          data.glossness = (float)ifcmat.shininess;
        }
        else if (ifcmat.specularColor > 0) {
          data.glossness =
            (float)Math.Sqrt(new Vector3d { x = ifcmat.specular.R, y = ifcmat.specular.G, z = ifcmat.specular.B }.LenghtSquared) / 2.5f;
        }
      }

      CalculateId();
    }

    /// <summary>
    /// Gives plain white diffuse, and every other field keeps its base default.
    /// </summary>
    public Material() {
      data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
      CalculateId();
    }

    /// <summary>
    /// Leaves data untouched for a null or empty type. Otherwise the first substring that matches
    /// wins, so the order of the checks decides the colour: "ifcwallstandardcase" matches "wall"
    /// and gets (0.98, 0.92, 0.74). Only the window, space, curtainwall/plate and openingelement
    /// branches set transparency.
    /// </summary>
    private void UseDefaultSettings(string ifcType) {
      if (String.IsNullOrEmpty(ifcType)) {
        return;
      }

      ifcType = ifcType.ToLower();
      if (ifcType.Contains("wall")) {
        data.diffuse_color = new Vector3 { x = 0.98f, y = 0.92f, z = 0.74f };
      }
      else if (ifcType.Contains("site")) {
        data.diffuse_color = new Vector3 { x = 0.0f, y = 0.9f, z = 0.0f };
      }
      else if (ifcType.Contains("roof")) {
        data.diffuse_color = new Vector3 { x = 0.28f, y = 0.24f, z = 0.55f };
      }
      else if (ifcType.Contains("beam")) {
        data.diffuse_color = new Vector3 { x = 0f, y = 0f, z = 0.55f };
      }
      else if (ifcType.Contains("buildingelementproxy")) {
        data.diffuse_color = new Vector3 { x = 0.95f, y = 0.94f, z = 0.74f };
      }
      else if (ifcType.Contains("column")) {
        data.diffuse_color = new Vector3 { x = 0f, y = 0f, z = 0.55f };
      }
      else if (ifcType.Contains("slab")) {
        data.diffuse_color = new Vector3 { x = 0.47f, y = 0.53f, z = 0.6f };
      }
      else if (ifcType.Contains("window")) {
        data.diffuse_color = new Vector3 { x = 0.68f, y = 0.85f, z = 0.9f };
        data.transparency = 0.7f;
      }
      else if (ifcType.Contains("space")) {
        data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
        data.transparency = ralveto.Utils.GlobalConfig.SettingsInstance.RevitRoomTransparency;
      }
      else if (ifcType.Contains("curtainwall") || ifcType.Contains("plate")) {
        data.diffuse_color = new Vector3 { x = 0.68f, y = 0.85f, z = 0.9f };
        data.transparency = 0.4f;
      }
      else if (ifcType.Contains("door")) {
        data.diffuse_color = new Vector3 { x = 0.97f, y = 0.61f, z = 0.2f };
      }
      else if (ifcType.Contains("openingelement")) {
        data.diffuse_color = new Vector3 { x = 0.2f, y = 0.2f, z = 0.8f };
        data.transparency = 0.2f;
      }
      else if (ifcType.Contains("member")) {
        data.diffuse_color = new Vector3 { x = 0.34f, y = 0.34f, z = 0.34f };
      }
      else if (ifcType.Contains("distributionelement")) {
        data.diffuse_color = new Vector3 { x = 0f, y = 0f, z = 0.55f };
      }
      else if (ifcType.Contains("electricalelement")) {
        data.diffuse_color = new Vector3 { x = 0f, y = 0.9f, z = 0.1f };
      }
      else if (ifcType.Contains("furnishingelement")) {
        data.diffuse_color = new Vector3 { x = 1f, y = 0f, z = 0f };
      }
      else if (ifcType.Contains("featureelementsubtraction")) {
        data.diffuse_color = new Vector3 { x = 1f, y = 1f, z = 1f };
      }
      else if (ifcType.Contains("flowterminal") || ifcType.Contains("distributionflowelement") ||
               ifcType.Contains("ifcflowfitting") || ifcType.Contains("ifcrailing")) {
        data.diffuse_color = new Vector3 { x = 0.95f, y = 0.94f, z = 0.74f };
      }
      else {
        data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
      }
    }
  }
}
