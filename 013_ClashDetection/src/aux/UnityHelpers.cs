/*
 * Static helpers for the viewer. They locate and cache the main 3D camera, its transform and its
 * parent head, and they position the camera rig from a received pose. They convert points between
 * native screen pixels, DPI-scaled UI units and the camera's render-texture pixels. They cast rays
 * through the scene builder or Unity physics, and they offer colour packing, RTL text conversion,
 * directory copying, and opening help or log folders. The camera, head, canvas and sun caches are
 * filled on the first successful lookup and reused afterwards, so the render-texture conversions
 * depend on which camera that first lookup found.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

namespace aux
{
    public static class UnityHelpers
    {
        /// <summary>
        /// Filled lazily by the matching properties below from each canvas's Instance; a null value
        /// triggers another lookup on the next read.
        /// </summary>
        private static CameraShareSlaveVRCanvas _cameraShareSlaveCanvas;
        private static ArrowsSlaveVRCanves _arrowsShareSlaveCanvas;
        
        /// <summary>
        /// Cache for Camera3d. Unity's overloaded null check also treats a destroyed camera as
        /// null, so the search runs again once the cached camera object is destroyed.
        /// </summary>
        private static Camera _camera3d = null;
        public static Camera Camera3d
        {
            get
            {
                if (null != _camera3d)
                {
                    return _camera3d;
                }

                // Scans every loaded Camera and keeps the first whose GameObject is named
                // "MainCamera" or "MainCamera (eye)". When none matches, null is returned without
                // caching, so each later read scans again.
                UnityEngine.Object[] allCamera = UnityEngine.Object.FindObjectsOfType(typeof(Camera));
                foreach (Camera c in allCamera)
                {
                    if (c.gameObject.name == "MainCamera" || c.gameObject.name == "MainCamera (eye)")
                    {
                        _camera3d = c;
                        return _camera3d;
                    }
                }

                return null;
            }
        }

        public static Ray GetRayFromMouse()
        {
            
            // Uses the mouse position rescaled to the camera's render texture, so the ray matches
            // the picture when the camera renders at a size other than the screen's.
            return UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        }

        public static Ray? GetCameraForwardRay()
        {
            // Returns null instead of a ray when no 3D camera exists, so callers must check
            // HasValue.
            var camera = CameraTransform;
            if (null != camera)
            {
                return new Ray(camera.position, camera.forward);
            }
            return null;
        }

        /// <summary>
        /// Cached from Camera3d.transform on the first read after the camera is found.
        /// </summary>
        private static Transform _CameraTransform = null;
        public static Transform CameraTransform
        {
            get
            {
                if (null != _CameraTransform)
                {
                    return _CameraTransform;
                }

                if (null != Camera3d)
                {
                    _CameraTransform = UnityHelpers.Camera3d.transform;
                    return _CameraTransform;
                }

                return null;
            }
        }

        private static Transform _CameraHead = null;
        public static Transform CameraHead
        {
            get
            {
                if (null != _CameraHead)
                {
                    return _CameraHead;
                }

                if (null != Camera3d)
                {
                    // The head is the camera's parent transform; SetCameraTransformation reads its
                    // local position and scale to work out where the rig root goes.
                    _CameraHead = UnityHelpers.Camera3d.transform.parent;
                    return _CameraHead;
                }

                return null;
            }
        }
        
        public static CameraShareSlaveVRCanvas cameraShareSlaveCanvas
        {
            get
            {
                // Taken lazily from the canvas singleton; while Instance is null the getter
                // returns null and tries again on the next read.
                if (_cameraShareSlaveCanvas == null)
                {
                    _cameraShareSlaveCanvas = CameraShareSlaveVRCanvas.Instance;
                }

                return _cameraShareSlaveCanvas;
            }
        }

        public static ArrowsSlaveVRCanves arrowsShareSlaveCanvas
        {
            get
            {
                if (_arrowsShareSlaveCanvas == null)
                {
                    _arrowsShareSlaveCanvas = ArrowsSlaveVRCanves.Instance;
                }

                return _arrowsShareSlaveCanvas;
            }
        }

        public static void FillCameraTransform(vim.CameraTransform5 data)
        {
            // Leaves data untouched when it is null or when no 3D camera exists.
            if (data == null) return;
            
            var camera3d = Camera3d;
            if (camera3d == null) return;
            
            var cam_tr = camera3d.transform;
            
            Vector3 position = cam_tr.position;
            Vector3 forward = cam_tr.forward;
            Vector3 up = cam_tr.up;
            float fov = camera3d.fieldOfView;
            
            FillCameraTransform(data, position, forward, up, fov);
        }

        public static void FillCameraTransform(vim.CameraTransform5 data, Vector3 position, Vector3 forward, Vector3 up, float fov)
        {
            if (data == null) return;
            
            // Position goes through ToVimVector3d, while both direction vectors use ToVimVector3.
            data.position = TypeHelper.ToVimVector3d(position);
            data.forward = TypeHelper.ToVimVector3(forward);
            data.up = TypeHelper.ToVimVector3(up);
            data.fov = fov;
        }

        public static void SetCameraTransformation(vim.CameraTransform data)
        {
            if (data == null) return;
            
            // The converted vectors go to the overload below with recievedFromCameraShare left
            // false, so this path takes the AdvancedCamera branch.
            Vector3 position = data.Position.toUnity2();
            Vector3 forward = data.Forward.toUnity2();
            Vector3 up = data.Up.toUnity2();

            SetCameraTransformation(position, forward, up);
        }

        /// <summary>
        /// Raised only through FierOnCameraWasInitialized, with position, forward and up in that
        /// order.
        /// </summary>
        public static event Action<Vector3, Vector3, Vector3> OnCameraWasInitialized;

        public static void FierOnCameraWasInitialized(Vector3 position, Vector3 forward, Vector3 up)
        {
            // With no subscribers, the null-conditional call does nothing.
            OnCameraWasInitialized?.Invoke(position, forward, up);
        }
        
        /// <summary>
        /// Nudges a camera that looks almost exactly down or up off the vertical by one degree
        /// about Cross(forward, up), turning up with it so the pair stays perpendicular, then
        /// normalizes both in place. For example, forward (0, -1, 0) has y within 0.001 of -1 and
        /// is tilted, while forward (0, -0.5, 0.87) is only normalized.
        /// </summary>
        public static void PrepareCameraForViewer(ref Vector3 forward, ref Vector3 up)
        {
            if (Mathf.Abs(forward.y + 1) < 0.001)
            {
                // camera looks straight down
                Vector3 rotationAxis = Vector3.Cross(forward, up).normalized;
                Quaternion rotation = Quaternion.AngleAxis(1.0f, rotationAxis); // 1 degree
                    
                forward = rotation * forward;
                up = rotation * up;
            }
            else if (Mathf.Abs(forward.y - 1) < 0.001)
            {
                // camera looks straight up
                Vector3 rotationAxis = Vector3.Cross(forward, up).normalized;
                Quaternion rotation = Quaternion.AngleAxis(-1.0f, rotationAxis); // 1 degree
                    
                forward = rotation * forward;
                up = rotation * up;
            }
            
            forward.Normalize();
            up.Normalize();
        }


        public static void SetCameraTransformation(Vector3 position, Quaternion rt)
        {
            // Rotating the unit forward and up axes by rt gives the camera's basis vectors; the
            // identity rotation yields (0,0,1) and (0,1,0).
            Vector3 forward = rt * Vector3.forward;
            Vector3 up = rt * Vector3.up;

            SetCameraTransformation(position, forward, up);
        }

        public static void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up, bool recievedFromCameraShare = false)
        {
            // A NaN or infinite x coordinate makes the call log an error and return before any
            // rotation, canvas or rig position changes.
            if (float.IsNaN(position.x) || float.IsInfinity(position.x))
            {
                Debug.LogError("Exception: camera position contains NAN");
                return;
            }

            if (recievedFromCameraShare && VRManager.VRForced)
            {
                // AdvancedCamera mustn't affected by cameraShare, because AdvancedCamera manage another camera, not camera from StandardAssets
                // In this case we update our own canvas with SetCameraTransformation position and rotation
                forward.Normalize();
                up.Normalize();

                // The canvas returns a world position, which is projected to screen space so the
                // arrows canvas can place itself along the received forward.
                Vector3 pos = cameraShareSlaveCanvas.UpdatePos(position, forward);
                Vector3 pos3d = UnityHelpers.Camera3d.WorldToScreenPoint(pos);
                arrowsShareSlaveCanvas.UpdatePosition(pos3d, forward);
            }
            else
            {
                AdvancedCamera.SetCameraRotation(forward, up);
            }
            
            // shift is the eye's offset from the rig root: the head's local position plus the
            // camera's local position scaled by the head's x scale. For example, a head at
            // (0,1.5,0), a camera at (0,0.1,0) and a head scale of 1 give (0,1.6,0).
            Vector3 shift = (Vector3)CameraHead.localPosition + (Vector3)Camera3d.transform.localPosition * CameraHead.localScale.x;
            CameraCursorController cursorController = CameraCursorController.Instance;
            // Without a cursor controller instance, only the rotation or canvas update above takes
            // effect.
            if (cursorController == null)
                return;

            // Moves the rig root so that the eye lands on position: shift is rotated by the root's
            // local rotation, scaled by its local scale and subtracted. With identity rotation,
            // unit scale and shift (0,1.6,0), a target of (10,2,5) puts the root at (10,0.4,5).
            cursorController.gameObject.transform.position = position - Vector3.Scale(cursorController.transform.localRotation * shift, cursorController.gameObject.transform.localScale);
        }
        
        /// <summary>
        /// Reuses one static RectOffset, so each call overwrites the object returned by the
        /// previous call; copy the values out before calling again. The edges are truncated to int
        /// from xMin, xMax, yMin and yMax.
        /// </summary>
        public static RectOffset rect2rectOffset(Rect rect)
        {
            _tmpRectOffset.left = (int)rect.xMin;
            _tmpRectOffset.right = (int)rect.xMax;
            _tmpRectOffset.top = (int)rect.yMin;
            _tmpRectOffset.bottom = (int)rect.yMax;
            return _tmpRectOffset;
        }

        private static RectOffset _tmpRectOffset = new RectOffset();

        public static Camera UICamera
        {
            get
            {
                // Null outside forced VR; in VR the 3D camera also serves the UI.
                if (!VRManager.VRForced)
                    return null;

                return UnityHelpers.Camera3d;
            }
        }

        public static int Width3d
        {
            get
            {
                // When the 3D camera renders into a texture, the 3D viewport size is that
                // texture's size rather than the screen's.
                if (null != Camera3d && null != Camera3d.targetTexture)
                {
                    return Camera3d.targetTexture.width;
                }
                return NativeScreenWidth;
            }
        }

        public static int Height3d
        {
            get
            {
                if (null != Camera3d && null != Camera3d.targetTexture)
                {
                    return Camera3d.targetTexture.height;
                }
                return NativeScreenHeight;
            }
        }
        
        public static int ui3ScreenWidth
        {
            get
            {
                // Native pixels are divided by the DPI scale and truncated; 2880 wide at scale 2
                // gives 1440. A scale of approximately 1 returns the native width unchanged.
                if (!Mathf.Approximately(RetinaSupport.uiDPIScale, 1f))
                {
                    return (int)(NativeScreenWidth / RetinaSupport.uiDPIScale);
                }
                return NativeScreenWidth;
            }
        }
        
        public static int ui3ScreenHeight
        {
            get
            {
                if (!Mathf.Approximately(RetinaSupport.uiDPIScale, 1f))
                {
                    return (int)(NativeScreenHeight / RetinaSupport.uiDPIScale);
                }
                return NativeScreenHeight;
            }
        }

        
        public static int NativeScreenWidth
        {
            get
            {
                // A full-screen player reports the display's current resolution, while windowed
                // mode and the editor use Screen.width.
                if (Screen.fullScreen && !Application.isEditor)
                {
                    return Screen.currentResolution.width;
                }
                return Screen.width;
            }
        }

        public static int NativeScreenHeight
        {
            get
            {
                if (Screen.fullScreen && !Application.isEditor)
                {
                    return Screen.currentResolution.height;
                }
                return Screen.height;
            }
        }

        public static Vector2 screen2ui3(Vector3 mousePos)
        {
            // Flips y between Unity's bottom-left screen origin and the top-left ui3 origin using
            // the DPI-scaled height; a height of 900 and y of 100 give 800. The z value is
            // dropped.
            mousePos.y = ui3ScreenHeight - mousePos.y;
            return (Vector2)mousePos;
        }
        
        public static Vector2 screen2ui3(this Vector2 mousePos)
        {
            mousePos.y = ui3ScreenHeight - mousePos.y;
            return (Vector2)mousePos;
        }

        public static Vector3 uiMousePosition
        {
            get
            {
                // Divides the raw mouse position by the DPI scale without flipping y, so the
                // origin stays bottom-left.
                var scale = ui3Scale;
                if (!Mathf.Approximately(scale, 1.0f))
                {
                    return UnityHelpers.screenMousePosition / scale;
                }
                return UnityHelpers.screenMousePosition;
            }
        }

        public static Vector2 ui3MousePosition
        {
            get
            {
                // Flips y against the native height first, then scales; a native height of 1800,
                // scale 2 and mouse y of 300 give (1800-300)/2 = 750.
                var scale = ui3Scale;
                if (!Mathf.Approximately(scale, 1.0f))
                {
                    return UnityHelpers.ui3ScreenMousePosition / scale;
                }
                return UnityHelpers.ui3ScreenMousePosition;
            }
        }
        
        public static Vector2 ui3ScreenMousePosition
        {
            get
            {
                Vector3 res = UnityHelpers.screenMousePosition;
                res.y = NativeScreenHeight - res.y;
                
                return res;
            }
        }
        
        public static Vector3 screenMousePosition
        {
            get
            {
                return Input.mousePosition;
            }
        }

        public static Vector3 camera3dMousePosition
        {
            get
            {
                return UnityHelpers.AdoptScreenToCamera(UnityHelpers.screenMousePosition);
            }
        }

        public static Vector3 AdoptScreenToCamera(Vector3 screenPoint)
        {
            // Without a render texture, screen and camera pixels coincide and the point is
            // returned unchanged.
            var cam = Camera3d?.targetTexture;
            if (null == cam)
            {
                return screenPoint;
            }

            // Scales screen pixels to render-texture pixels per axis; a 1920×1080 screen with a
            // 960×540 texture maps x 800 to 400. The z value is kept.
            float xScale = (float)cam.width / UnityHelpers.NativeScreenWidth;
            float yScale = (float)cam.height / UnityHelpers.NativeScreenHeight;
            screenPoint.x = screenPoint.x * xScale;
            screenPoint.y = screenPoint.y * yScale;
            
            return screenPoint;
        }

        public static float ui3Scale => RetinaSupport.uiDPIScale; 

        public static Vector2 AdoptScreenToUI(this Vector2 point)
        {
            var scale = ui3Scale;
            if (Mathf.Approximately(scale, 1))
            {
                return point;
            }
            return point / scale;
        }

        public static Vector2 AdoptCameraToScreen(Vector2 cameraPoint)
        {
            var cam = Camera3d?.targetTexture;
            if (null == cam)
            {
                return cameraPoint;
            }

            // Inverse of AdoptScreenToCamera: texture pixels are multiplied by screen size over
            // texture size.
            float xScale = (float)UnityHelpers.NativeScreenWidth / cam.width;
            float yScale = (float)UnityHelpers.NativeScreenHeight / cam.height;
            cameraPoint.x = cameraPoint.x * xScale;
            cameraPoint.y = cameraPoint.y * yScale;
            
            return cameraPoint;
        }
        
        public static Vector2 AdoptCameraToUI(this Vector2 cameraPoint)
        {
            // Camera pixels become screen pixels, which are then divided by the DPI scale.
            cameraPoint = UnityHelpers.AdoptCameraToScreen(cameraPoint);
            return UnityHelpers.AdoptScreenToUI(cameraPoint);
        }

        public static Vector2 AdoptUIToCamera(this Vector2 point)
        {
            // Multiplying by the DPI scale reaches screen pixels, which are then rescaled to the
            // render texture; the Vector3 result is narrowed back to Vector2, dropping z.
            point = UnityHelpers.AdoptUIToScreen(point);
            return UnityHelpers.AdoptScreenToCamera(point);
        }

        public static Vector2 AdoptUIToScreen(this Vector2 point)
        {
            var scale = ui3Scale;
            if (Mathf.Approximately(scale, 1))
                return point;

            return point * scale;
        }

        public static Rect GetScreenWithMarginsApplied(RectOffset margins)
        {
            if (null == margins)
            {
                // A null margins value is replaced by zero margins after logging an error, so the
                // whole UI screen is returned.
                margins = new RectOffset();
                Debug.LogError("Excpetion: margins is null");
            }
            Rect screenRect = new Rect(0f, 0f, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
            // RectOffset.Remove shrinks the rect by each margin on its own side.
            return margins.Remove(screenRect);
        }

        public static Rect GetScreenWithMarginsApplied5(RectOffset margins)
        {
            if (null == margins)
            {
                margins = new RectOffset();
                Debug.LogError("Excpetion: margins is null");
            }
            // Builds the rect with a bottom-left origin: x starts after the left margin and y
            // after the bottom margin.
            return new Rect
            {
                x = margins.left,
                y = margins.bottom,
                width = ui3ScreenWidth - margins.left - margins.right, // for if screenRect.width = 1000, margins.left = 173, margins.right = 92, then: 1000 - 173 - 92
                height = ui3ScreenHeight - margins.bottom - margins.top
            };
        }

        public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance, int layerMask, bool ignoreTransparent)
        {
            Vector3 normal;
            bool backface;
            // Convenience overload that discards normal and backface.
            return Raycast(ray, out hitPoint, out normal, out backface, distance, layerMask, ignoreTransparent);
        }

        public static bool Raycast(Ray ray, out Vector3 hitPoint, out Vector3 normal, out bool backface, float distance, int layerMask, bool ignoreTransparent)
        {
            // Out values are zeroed first so they are defined on a miss. Results come from
            // SceneBuilder when its instance exists and from Unity physics otherwise, and backface
            // is only ever set on the SceneBuilder path.
            hitPoint = Vector3.zero;
            normal = Vector3.zero;
            backface = false;
            
            bool success = false;
            if (SceneBuilder.Instance != null)
            {
                SceneBuilder.RaycastHitObj hit;
                success = SceneBuilder.Instance.Raycast(ray, out hit, distance, layerMask, true, ignoreTransparent);
                hitPoint = hit.point;
                normal = hit.normal;
                backface = hit.backface;
            }
            else
            {
                RaycastHit hit;
                success = Physics.Raycast(ray, out hit, distance, layerMask);

                // A first hit on an object named "InteractiveCamera" is skipped once. A second
                // cast starts 0.1 past it with the remaining range, so a hit at 4 within 100
                // restarts at 4.1 for 95.9. If that cast also hits such an object, the result is a
                // miss.
                if (success && "InteractiveCamera".Equals(hit.transform.gameObject.name))
                {
                    float newDistance = hit.distance + 0.1f;

                    Ray ray2 = ray;
                    ray2.origin = ray.GetPoint(newDistance);

                    success = Physics.Raycast(ray2, out hit, distance - newDistance, layerMask);
                    if (success && "InteractiveCamera".Equals(hit.transform.gameObject.name))
                    {
                        success = false;
                    }
                }

                // Point and normal come from the last cast made, so after a skip they describe the
                // second cast.
                hitPoint = hit.point;
                normal = hit.normal;
            }

            return success;
        }
        
        /// <summary>
        /// On the physics path this variant casts with unlimited range and default layers. From
        /// SceneBuilder only point and distance are copied into hit, so its other fields, including
        /// transform, stay default.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent)
        {
            bool success = false;
            hit = new RaycastHit();
            
            if (SceneBuilder.Instance != null)
            {
                SceneBuilder.RaycastHitObj tmpHit;
                
                success = SceneBuilder.Instance.Raycast(ray, out tmpHit, ignoreTransparent);
                
                hit.point = tmpHit.point;
                hit.distance = tmpHit.distance;
            }
            else
            {
                success = UnityEngine.Physics.Raycast(ray, out hit);

                if (success && "InteractiveCamera".Equals(hit.transform.gameObject.name))
                {
                    float newDistance = hit.distance + 0.1f;

                    Ray ray2 = ray;
                    ray2.origin = ray.GetPoint(newDistance);
                    ray2.direction = ray.direction;

                    success = UnityEngine.Physics.Raycast(ray2, out hit);
                    if (success && "InteractiveCamera".Equals(hit.transform.gameObject.name))
                    {
                        success = false;
                    }
                }
            }

            return success;
        }

        public static bool OpenURL(string url)
        {
            try
            {
                // An exception from Application.OpenURL is turned into a false return.
                Application.OpenURL(url);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsRTLEnabled =>
            SettingsService.Instance != null && SettingsService.Instance.CurrentSettings.IsRTLEnabled;

        public static string RTLConvert(string value)
        {
            // Returns the input unchanged when it is null or empty, or when RTL is disabled in the
            // current settings.
            if (string.IsNullOrEmpty(value)) return value;
            if (!IsRTLEnabled) return value;

            value = RTL.RTLService.Convert(value);

            return value;
        }

        public static string RTLConvert(string value, float width, RTL.UnityFontInfo fontInfo = null)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (!IsRTLEnabled) return value;

            // With font info, the wrap width grows by the visualizer's correction for that font;
            // without it, the width is used as given.
            float wrapCorrection = fontInfo == null ? 0f : ui.text.Visualizer.GetWrapCorrection(fontInfo.Font);

            value = RTL.RTLService.ConvertWordWrap(value, width + wrapCorrection, fontInfo);
            value = RemoveUnnecessaryWrap(value);

            return value;
        }

        /// <summary>
        /// Shared by every RemoveUnnecessaryWrap call, so those calls must not overlap; 2048 is
        /// only the starting capacity.
        /// </summary>
        private static StringBuilder visualTextBuffer = new StringBuilder(2048);
        /// <summary>
        /// RTL lib uses different wrap that unity ui so in some cases we have redundant wraps that should be fixed
        /// </summary>
        private static string RemoveUnnecessaryWrap(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Setting the length to zero reuses the buffer without reallocating.
            visualTextBuffer.Length = 0;
            visualTextBuffer.Append(text);


            visualTextBuffer.Replace("\r", string.Empty);
            // Drops one space before each line break, then at most one trailing break; "ab \ncd\n"
            // becomes "ab\ncd". Two spaces before a break leave one.
            visualTextBuffer.Replace(" \n", "\n");


            if (visualTextBuffer.Length > 0 && visualTextBuffer[visualTextBuffer.Length - 1] == '\n')
            {
                visualTextBuffer.Length -= 1;
            }

            return visualTextBuffer.ToString();
        }


        private const string sunName = "Sun";

        private static UnityEngine.Light _sun;

        public static UnityEngine.Light Sun
        {
            get
            {
                // Cached after the first successful lookup or creation.
                if (_sun != null) return _sun;

                // An existing GameObject named "Sun" is preferred. A new one carrying a Light is
                // created under the scene root only when none exists and the root is present;
                // without a root the getter returns null and retries next time.
                var sun = GameObject.Find(sunName);
                if (sun == null)
                {
                    if (Scene.vimRoot == null)
                    {
                        return null;
                    }
                    sun = new GameObject(sunName, typeof(Light));
                    sun.transform.parent = Scene.vimRoot.transform;
                }

                // If a found "Sun" has no Light, _sun stays null and the lookup repeats on later
                // reads.
                _sun = sun.GetComponent<Light>();
                return _sun;
            }
        }

        public static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }

        public static string FullName(this UnityEngine.Component element)
        {
            return UIHelper.FullName(element);
        }

        public static string FullName(this Transform element)
        {
            return UIHelper.FullName(element);
        }

        public static Color WithAlpha(this Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        public static Color Darker(this Color color, float darknessPercentage)
        {
            // Scales r, g and b by 1 - darknessPercentage and keeps alpha; 0.25 turns 0.8 into
            // 0.6.
            float factor = 1.0f - darknessPercentage;
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }

        public static Color Lighter(this Color color, float lightness)
        {
            // Scales by 1 + lightness and caps each channel at 1; r of 0.8 with lightness 0.5
            // gives 1.2, capped to 1.
            float factor = 1.0f + lightness;
            return new Color(Mathf.Min(color.r * factor, 1.0f), Mathf.Min(color.g * factor, 1.0f), Mathf.Min(color.b * factor, 1.0f), color.a);
        }
        
        public static Color32 abgr2color(int color)
        {
            // Reads the packed int with alpha in the top byte, then blue and green, with red in
            // the lowest byte.
            byte a = (byte)((color >> 24) & 0xff);
            byte b = (byte)((color >> 16) & 0xff);
            byte g = (byte)((color >> 8) & 0xff);
            byte r = (byte)((color >> 0) & 0xff);         
            return new Color32(r, g, b, a);
        }

        /// <summary>
        /// Convert from argb to unity format
        /// </summary>
        public static Color32 argb2color(int color)
        {
            // Reinterprets the same bits as uint and reuses the unsigned overload.
            return argb2color((uint) color);
        }

        /// <summary>
        /// Convert from argb to unity format
        /// </summary>
        public static Color32 argb2color(uint color)
        {
            byte a = (byte)((color >> 24) & 0xff);
            byte r = (byte)((color >> 16) & 0xff);
            byte g = (byte)((color >> 8) & 0xff);
            byte b = (byte)((color >> 0) & 0xff);
            return new Color32(r, g, b, a);
        }

        public static int abgr2argb(int c)
        {
            byte a;
            byte b;
            byte _b;
            byte _a;
            // Swaps the lowest and third bytes while keeping the second and top bytes in place, so
            // 0xAABBGGRR becomes 0xAARRGGBB.
            a = (byte)((c >> 0) & 0xff);
            b = (byte)((c >> 8) & 0xff);
            _b = (byte)((c >> 16) & 0xff);
            _a = (byte)((c >> 24) & 0xff);
            return _b | (b << 8) | (a << 16) | (_a << 24);
        }


        public static int rgb2int(float r, float g, float b)
        {
            return argb2int(1f, r, g, b);
        }

        public static int argb2int(float a, float r, float g, float b)
        {
            // Each 0..1 component becomes a byte by truncating x*255, so 0.5 gives 127. Alpha 1
            // sets the sign bit, so rgb2int(1,0,0) is 0xFFFF0000, which is -65536 as an int.
            return ((int)(a * 255f)) << 24 | ((int)(r * 255f)) << 16 | ((int)(g * 255f)) << 8 | (int)(b * 255f);
        }

        public static uint rgb2uint(float r, float g, float b)
        {
            return argb2uint(1.0f, r, g, b);
        }

        public static uint argb2uint(float a, float r, float g, float b)
        {
            // Same bits as argb2int, reinterpreted as unsigned; rgb2uint(1,0,0) is 0xFFFF0000.
            return (uint)argb2int(a, r, g, b);
        }

        /// <summary>
        /// Copies files from sourceDirName into destDirName, overwriting files of the same name,
        /// and recurses into subfolders when copySubDirs is true. It returns a text tree: "[dest]",
        /// then one "./name" line per file, with each subfolder's block indented two more spaces.
        /// </summary>
        public static string CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs, int indentCount = 0)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                // On iOS a missing source is reported in the returned text instead of by an
                // exception.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return "Source directory does not exist or could not be found: " + sourceDirName;
                }
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            string indent = new string(' ', indentCount);
            string res = string.Format("{0}[{1}]", indent, destDirName);
            
            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
                res += String.Format("\n{0}  ./{1}",indent, file.Name);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                DirectoryInfo[] dirs = dir.GetDirectories();
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    res += "\n"+CopyDirectory(subdir.FullName, temppath, copySubDirs, indentCount + 2);
                }
            }

            return res;
        }

        public static void ViewHelp()
        {
            // Opens one help page for Japanese and another for every other language.
            if (SettingsService.Instance.CurrentSettings.CurrentLanguage == settings.SupportedLanguageEnum.Japanese)
            {
                OpenURL("https://support-jp.example/hc/ja");
            }
            else
            {
                OpenURL("https://help.evvirel.example");
            }
        }

        public static void ViewLogs()
        {
            try
            {
                // process is only logged; the folder is opened through the Android activity or a
                // file URL.
                var (logDirPath, process) = UnityHelpers.GetLogEnvironment();

                Debug.Log($"open logs: {logDirPath}, process: {process}");
                Debug.Log($"dir exist: {Directory.Exists(logDirPath)}, file exist: {File.Exists(logDirPath)}");

                if (Application.platform == RuntimePlatform.Android)
                {
                    // On Android, the path is passed to the "OpenFolderNative" method of the
                    // current Unity activity.
                    using (var aajc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                    {
                        var activity = aajc.GetStatic<AndroidJavaObject>("currentActivity");
                        activity.Call("OpenFolderNative", logDirPath);
                    }
                }
                else if (!string.IsNullOrEmpty(logDirPath))
                {
                    // Other platforms open the folder as a file URL, and nothing is opened when
                    // the path is empty.
                    Application.OpenURL(@"file://" + logDirPath);
                }
            }
            catch (System.ComponentModel.Win32Exception we)
            {
                // workaround for unity bug: https://issuetracker.unity3d.com/issues/win32exception-is-thrown-with-invalidoperationexception-on-webgl-when-process-dot-start-method-is-called-in-the-editor
                we.HelpLink = string.Empty;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Maps the platform to a log folder and a process name. Windows uses the path from
        /// MakeLogDirPath, Android the folder of the current log file, macOS a fixed folder under
        /// the user's Library/Logs, and any other platform an empty pair.
        /// </summary>
        private static (string logDirPath, string process) GetLogEnvironment()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return (ralveto.Utils.MakeLogDirPath(), "explorer.exe");

                case RuntimePlatform.Android:
                    return (Path.GetDirectoryName(ralveto.Utils.LogHelper.LogFilePath), "open");

                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Library/Logs/Daltalia/Beldelin/"), "open");

                default:
                    return (string.Empty, string.Empty);
            }
        }
    }
}
