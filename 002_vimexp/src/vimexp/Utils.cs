/*
 * Provides scene helpers. `CalculatePosGuid` builds a placement identifier from hashes of
 * position, scale and rotation, and `Combine` merges identifiers by XOR. `writeProjectSettings`
 * merges weather, site and unit settings into a JSON document held in a stream. `CheckBBox` flags
 * bounding boxes that are too far away, and `CameraTransformFromSceneBox` places an initial
 * orthographic camera outside the scene box. `UnitInfo` keeps one shared instance that maps the
 * chosen units to a scale relative to feet and passes that scale to `ralveto.Utils.SetUnitScale`.
 */
using System;
using System.Diagnostics;
using System.IO;
using amazon;
using LitJson;
using vim;
using ralveto;
using System.Linq;
using static vim.Vector3;

namespace vimexp
{
    public class Utils
    {
		/// <summary>
		/// Position and scale feed the high half of the result and rotation feeds the low half.
		/// Scale is hashed only when it is not almost `ONE`, and a null rotation hashes the
		/// identity matrix. So a unit scale gives the same identifier as no scale contribution, and
		/// a null rotation gives the same identifier as an identity rotation.
		/// </summary>
		public static Guid CalculatePosGuid(Vector3d position, Matrix3x3d rotation, Vector3 scale)
		{
			var hash = Hash.Reset(0);
            var hash3 = Hash.Reset(0);
            hash.Update(position.x);
            hash.Update(position.y);
            hash.Update(position.z);
            if (!scale.AlmostEqual(ONE))
            {
                hash.Update(scale.x);
                hash.Update(scale.y);
                hash.Update(scale.z);
            }
            if (rotation != null)
            {
                hash3.Update(rotation.m00);
                hash3.Update(rotation.m01);
                hash3.Update(rotation.m02);
                hash3.Update(rotation.m10);
                hash3.Update(rotation.m11);
                hash3.Update(rotation.m12);
                hash3.Update(rotation.m20);
                hash3.Update(rotation.m21);
                hash3.Update(rotation.m22);
            }
            else
            {
                hash3.Update(1.0);
                hash3.Update(0.0);
                hash3.Update(0.0);
                hash3.Update(0.0);
                hash3.Update(1.0);
                hash3.Update(0.0);
                hash3.Update(0.0);
                hash3.Update(0.0);
                hash3.Update(1.0);
            }
			return LongToGUID(hash3.Get(), hash.Get());
		}

		public static Guid IntToGUID (uint id) { return new Guid(id); }
		/// <summary>
		/// The cast keeps the bit pattern, so -1 becomes 4294967295.
		/// </summary>
		public static Guid IntToGUID (int id) { return new Guid((uint)id); }
		public static Guid LongToGUID(ulong lo, ulong hi = 0) { return new Guid(lo, hi); }
		/// <summary>
		/// Returns only the low half, so two identifiers that differ only in the high half map to
		/// the same number.
		/// </summary>
		public static long GUIDToLong(Guid id) { return (long)id.lo; }

        /// <summary>
        /// XORs the identifiers byte by byte. A single identifier comes back unchanged. An empty
        /// argument list, or any set that cancels out (such as the same identifier passed twice),
        /// gives all zero bytes and throws.
        /// </summary>
        public static Guid Combine(params Guid[] guids)
        {
            var value = new byte[16];
            var byteMatrix = guids.Select(guid => guid.ToByteArray()).ToArray();
            for (var i = 0; i < 16; i++) value[i] = byteMatrix.Aggregate((byte) 0, (current, array) => (byte) (current ^ array[i]));

            var result = new Guid(value);
            if (result.IsEmpty()) throw new ApplicationException("Guid.Combine results null guid");
            return result;
        }

		/// <summary>
		/// The stream must be readable, writable and seekable. Its existing JSON is loaded, and
		/// text that fails to parse is treated as an empty document. All exceptions are caught and
		/// traced rather than passed to the caller.
		/// </summary>
		public static void writeProjectSettings(Stream stream, SceneDesc sceneDef, SiteLocation SiteLocation=null, int MeasureUnitsSettings = 0, bool isNew=false) {
            try {
                LitJson.JsonData json = new LitJson.JsonData();

                if (stream != null) {
					// have present data
					StreamReader reader = new StreamReader(stream, ralveto.Utils.EncodingUTF8);
					try
					{
						json = JsonMapper.ToObject(reader);
					}
					catch (JsonException)
					{
					}

				}

                bool bChanged = false;

                LitJson.JsonData weather;
	            LitJson.JsonData json_cad;

               // With no weather section, one new object is stored under both keys, and the date
               // and site fields are always written.
               if (!json.TryGetValue("weather_settings", out weather)) {
                   weather = new LitJson.JsonData();
                   json["weather_settings"] = weather;
                    json["weather_settings_cad"] = weather;
                    bChanged = true;
                }
               else {
                    // The stored section counts as changed when any of year, month, day, hour or
                    // minutes differs from `sceneDef`.
                    if(json.TryGetValue("weather_settings_cad", out json_cad)) {
                        bChanged = json_cad["Year"].GetInt() != sceneDef.year || json_cad["Month"].GetInt() != sceneDef.month || json_cad["Day"].GetInt() != sceneDef.day
                        || json_cad["Hour"].GetInt() != sceneDef.hour || json_cad["Minutes"].GetInt() != sceneDef.minutes;

                        if (bChanged) {
		                    amazon.lib.Log.Write("cad weather_settings changed.");
						}
                    }
                    else {
                        // The stored section is added as the same object as the weather section,
                        // and `bChanged` stays false, so no date fields are written on this path.
                        json["weather_settings_cad"] = weather;
                    }
                }

                if (bChanged) {
	                weather["Year"] = sceneDef.year;
                    weather["Month"] = sceneDef.month;
		            weather["Day"] = sceneDef.day;
		            weather["Hour"] = sceneDef.hour;
		            weather["Minutes"] = sceneDef.minutes;

		            JsonData SiteLocationData;
                    
		            // The latitude-65 default is applied only when the site object is being
		            // created. An existing site object with a null `SiteLocation` keeps its stored
		            // values.
		            if (!weather.TryGetValue("SiteLocation", out SiteLocationData)) {
			            SiteLocationData = new LitJson.JsonData();
			            weather["SiteLocation"] = SiteLocationData;
			            if (SiteLocation == null) {
				            amazon.lib.Log.Write("SiteLocation is null. use default (Latitude = 65)");
				            SiteLocation = new SiteLocation() { Latitude = 65 };
			            }
		            }

		            if (SiteLocation != null) {
			            SiteLocationData["Latitude"] = SiteLocation.Latitude;
			            SiteLocationData["Longitude"] = SiteLocation.Longitude;
			            SiteLocationData["Elevation"] = SiteLocation.Elevation;
			            SiteLocationData["PlaceName"] = SiteLocation.PlaceName;

		            }
                    json["weather_settings_cad"] = weather;
                }
                JsonData settings;
                // Unit and comparison settings are written only when the section is absent, so
                // existing values are never overwritten.
                if (!json.TryGetValue("settings", out settings)) {
                    settings = new LitJson.JsonData();
                    json["settings"] = settings;
                    settings["measureUnits"] = MeasureUnitsSettings;
                    settings["compMethod"] = isNew ? 1 : 0;
                }

				if (stream == null)
					stream = new MemoryStream();
                // The stream is truncated after writing, so if the new JSON is shorter than the old
                // content, no old trailing bytes remain after it.
                stream.Position = 0;
                JsonWriter writer = new LitJson.JsonWriter(new StreamWriter(stream, ralveto.Utils.EncodingUTF8));
				JsonMapper.ToJson(json, writer);
				writer.TextWriter.Flush();
				stream.SetLength(stream.Position);
			}
			catch (Exception e) {
				Trace.TraceError("ERROR at writeSiteLocation : {0}", e);
			}
		}
        /// <summary>
        /// Returns false only when both the centre and the extent lie farther than the limit,
        /// compared squared. A box far away but small still passes. `isBig` makes the log line
        /// appear once per box.
        /// </summary>
        public static bool CheckBBox(vim.BoundingBoxXYZ bbox) {
            vim.Vector3d vc = bbox.GetCenter();
            if (vc.LenghtSq() > ralveto.Utils.maxFarSceneDistScaledSquared) {
                vim.Vector3d vr = bbox.GetExtent();
                if (vr.LenghtSq() > ralveto.Utils.maxFarSceneDistScaledSquared) {
                    if (!bbox.isBig) {
                        bbox.isBig = true;
                        amazon.lib.Log.Write("checkBox : size is too large vc={0} vr={1}", Math.Sqrt(vc.LenghtSq()), Math.Sqrt(vr.LenghtSq()));
                    }

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The view looks along the normalised extent with z negated. A degenerate extent falls
        /// back to (1,0,0). The position is converted from world units by dividing by `unitScale`.
        /// </summary>
        public static CameraTransform5 CameraTransformFromSceneBox(vim.BoundingBoxXYZ scene_bbox, double unitScale) {
	        vim.Vector3d position = new vim.Vector3d();  //!< Camera position in world units
	        Vector3 forward = new Vector3() { x = 0, y = 0, z = 1 };   //!< The direction the camera is facing

            if (scene_bbox != null) {
                var extent = scene_bbox.GetExtent();
                if (extent.LenghtSq() < 1e-8) extent = new vim.Vector3d() { x = 1, y = 0, z = 0 };
                else extent = extent.Normalise();

                extent.z = -extent.z;

                forward = Vector3.FromNative(extent);
                position = scene_bbox.GetCenter();
                // `checkCameraPos` fails for a zero-length extent, and then the box's maximum
                // corner is used as the position instead.
                if (!checkCameraPos(ref position, extent, scene_bbox)) position = scene_bbox.maxPt;
                position = vim.Vector3d.FromNative(position) / unitScale;
            }

	        return new CameraTransform5() {
		        position = position,
		        forward = forward,
		        up = new Vector3() { x = 0, y = 1, z = 0 },
		        viewToWorldScale = 1,
		        fov = 60,
                type = CameraTransform5.CameraType.Orthogonal
	        };
        }
        /// <summary>
        /// Moves `v` back along `dir` by the distance at which a 60° view fits the extent length.
        /// For example, an extent of length 10 gives 10 / tan(30°) ≈ 17.32.
        /// </summary>
        static bool checkCameraPos(ref vim.Vector3d v, vim.Vector3d dir, vim.BoundingBoxXYZ box) {
            double bl = box.GetExtent().Lengh();
            if (bl == 0) return false;
            double angl = Math.PI * 2 / 360;
            float fov = 60; // degree!!!!!
            double dist = bl / Math.Tan(fov * angl * 0.5);

            v.x -= dist * dir.x;
            v.y -= dist * dir.y;
            v.z -= dist * dir.z;

            return true;
        }

        public class UnitInfo
        {
            /// <summary>
            /// Lazily creates a base `UnitInfo`, which always uses feet, and caches it.
            /// </summary>
            public static UnitInfo Get() {
                return unitInfo ?? (unitInfo = Create<UnitInfo>());
            }
            static UnitInfo unitInfo;
            /// <summary>
            /// Replaces the cached instance even if one exists. This lets a subclass that overrides
            /// `SetUnits` choose the units before `FillUnits` runs.
            /// </summary>
            public static UnitInfo Create<T>() where T : UnitInfo, new() {
                unitInfo = new T();
                unitInfo.SetUnits();
                unitInfo.FillUnits();
                return unitInfo;
            }
            public double scale { get; private set; }
            public string sufForClashes { get; private set; } = "";
            public string suffix { get; private set; } = " ft";
            public Units units { get; protected set; }

            public virtual void SetUnits()
            {
                units = Units.FEET;
            }
            /// <summary>
            /// `scale` is the number of target units per foot, for example 12 for inches or 0.3048
            /// for metres. Units without their own clash suffix keep the empty default, and unknown
            /// units keep the suffix " ft".
            /// </summary>
            void FillUnits() {
                switch (units) {
                    case Units.METERS:        {
                        scale = 0.3048;
                        suffix = sufForClashes = " m";
                    }break;
                    case Units.CENTIMETERS: {
                        scale = 30.48;
                        suffix = sufForClashes = " cm";
                    }break;
                    case Units.MILLIMETERS: {
                        scale = 304.8;
                        suffix = sufForClashes = " mm";
                    }break;
                    case Units.FEET: {
                        scale = 1;
                        sufForClashes = " '";
                        suffix = " ft";
                    }break;
                    case Units.INCHES: {
                        scale = 12;
                        sufForClashes = " \"";
                        suffix = " in";
                    }break;
                    case Units.YARDS: {
                        scale = 1.0/3;
                        suffix = " yd";
                    }break;
                    case Units.KILOMETERS: {
                        scale = 0.0003048;
                        suffix = " km";
                    }break;
                    case Units.MICROINCHES: {
                        scale = 12000000;
                        suffix = " ui";
                    }break;
                    case Units.MICROMETERS: {
                        scale = 304800;
                        suffix = " um";
                    }break;
                    case Units.MILES: {
                        scale = 1.0/5280;
                        suffix = " mi";
                    }break;
                    case Units.MILS: {
                        scale = 12000;
                        suffix = " Mils";
                    }break;
                    default: scale = 1;break;
                }
                ralveto.Utils.SetUnitScale(scale);
            }
        }
    }
}
