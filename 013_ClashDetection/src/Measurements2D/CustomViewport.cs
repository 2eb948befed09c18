/*
 * Keeps one user-defined viewport on a sheet, with its name, its area as a normalized rectangle
 * and its scale settings, and converts it to and from the SUserViewPort record field by field.
 */
using aux;
using vim;

namespace Measurements2D
{
    public class CustomViewport
    {
        public string Name;
        
        public bool IsWholePage;
        
        private UnityEngine.Rect _uv;
        /// <summary>
        /// With IsWholePage set, reads return the full unit rectangle (0,0,1,1) while the stored
        /// rectangle is kept, so clearing the flag brings the earlier area back.
        /// </summary>
        public UnityEngine.Rect UV
        {
            get
            {
                if (IsWholePage == true)
                {
                    return new UnityEngine.Rect(0, 0, 1, 1);
                }
                else
                {
                    return _uv;
                }
            }
            set { _uv = value; }
        }
        
        public bool IsUsingPresetScale;
        public ePresetScale PresetScale;
        public CustomScale CustomScale;


        public CustomViewport()
        {
        }
        
        
        public CustomViewport(SUserViewPort vp)
        {
            Name = vp.name;
            IsWholePage = vp.isWholePage;
            UV = new UnityEngine.Rect(vp.uvPos.x, vp.uvPos.y, vp.uvSize.x, vp.uvSize.y);
            IsUsingPresetScale = vp.isUsingPresetScale;
            PresetScale = vp.presetScale.FromInt(ePresetScale.OneTo10);
            this.CustomScale = new CustomScale
            {
                PageValue = vp.customScalePageValue,
                PageUnits = vp.customScalePageUnits.FromInt(ePageUnits.Millimeters),
                SceneValue = vp.customScaleSceneValue,
                SceneUnits = vp.customScaleSceneUnits.FromInt(eSceneUnits.Millimeters),
            };
        }
        
        
        public SUserViewPort Convert2VimUserViewport()
        {
            // Enums are written as ints, matching the FromInt reads in the constructor, and the
            // position comes from UV, so a whole-page viewport is saved with position 0,0 and size
            // 1,1.
            SUserViewPort vim = new SUserViewPort
            {
                name = Name,
                isWholePage = IsWholePage,
                uvPos = new Vector2
                {
                    x = UV.min.x,
                    y = UV.min.y,
                },
                uvSize = new Vector2
                {
                    x = UV.width,
                    y = UV.height,
                },
                isUsingPresetScale = IsUsingPresetScale,
                presetScale = (int)PresetScale,
                customScalePageValue = CustomScale.PageValue,
                customScalePageUnits = (int)CustomScale.PageUnits,
                customScaleSceneValue = CustomScale.SceneValue,
                customScaleSceneUnits = (int)CustomScale.SceneUnits,
            };
            return vim;
        }
        
        
        public void ApplyCalibrationData(CalibrationData data)
        {
            // Only the scale fields change; the name and area are left as they are.
            IsUsingPresetScale = data.UsePreset;
            PresetScale = data.PresetScale;
            CustomScale = data.CustomScale;
        }
    }
}
