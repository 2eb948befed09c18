/*
 * Helpers for a Navisworks plugin that turn document state into the vim and vimexp types used for
 * export and markers. They map document units, transforms, rotations and camera vectors into those
 * types, swapping axes as (x, y, z) → (x, z, -y) or (-x, z, -y) where the target needs it. They
 * read category and family names and authoring-tool ids from model items, and capture the
 * snapshot, camera, sheet and selection that a marker or switchback needs. Several methods hash
 * clipping planes, appearance, visibility and transform overrides, mostly returning 0 when nothing
 * is overridden, so exported state can be compared cheaply. Export settings loading and a raw
 * binary dumper complete the file.
 */
using Matrix4 = ralveto.Matrix4;
using SheetInfo = Autodesk.Navisworks.Api.SheetInfo;
using Color = Autodesk.Navisworks.Api.Color;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;
using vimexp;
using System.Text;
using System.Linq;
using DorviLin;
using static ralveto.Utils;
using static ralveto.Project;
using Autodesk.Navisworks.Internal.ApiImplementation;
using LocResources;
using amazon.lib;
using Autodesk.Navisworks.Api.ComApi;
using System.IO;
using System.Runtime.InteropServices;

namespace Evvirel
{
    //Utilities
    public static class Utils
    {
        /// <summary>
        /// Returns the scale held by the object that UnitInfo.Get() yields; which unit it reflects
        /// is decided by the SetUnits override below, reading the active document.
        /// </summary>
        internal static double GetScale()
        {
            return UnitInfo.Get().scale;
        }

        /// <summary>
        /// Maps the active document's unit onto the vimexp unit enumeration by overriding SetUnits;
        /// the base class holds the resulting units field.
        /// </summary>
        internal class UnitInfo : vimexp.Utils.UnitInfo
        {
            public override void SetUnits()
            {
                // Reads Application.ActiveDocument on every call, so a document must be open;
                // every listed unit maps one to one.
                switch (Application.ActiveDocument.Units)
                {
                    case Autodesk.Navisworks.Api.Units.Meters:
                        units = vimexp.Units.METERS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Centimeters:
                        units = vimexp.Units.CENTIMETERS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Millimeters:
                        units = vimexp.Units.MILLIMETERS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Feet:
                        units = vimexp.Units.FEET;
                        break;
                    case Autodesk.Navisworks.Api.Units.Inches:
                        units = vimexp.Units.INCHES;
                        break;
                    case Autodesk.Navisworks.Api.Units.Yards:
                        units = vimexp.Units.YARDS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Kilometers:
                        units = vimexp.Units.KILOMETERS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Microinches:
                        units = vimexp.Units.MICROINCHES;
                        break;
                    case Autodesk.Navisworks.Api.Units.Micrometers:
                        units = vimexp.Units.MICROMETERS;
                        break;
                    case Autodesk.Navisworks.Api.Units.Miles:
                        units = vimexp.Units.MILES;
                        break;
                    case Autodesk.Navisworks.Api.Units.Mils:
                        units = vimexp.Units.MILS;
                        break;
                    // Any document unit not listed above falls here and is treated as feet rather
                    // than failing.
                    default:
                        units = vimexp.Units.FEET;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a slash-terminated string from the COM path's integer ids, e.g. ids 1, 4, 2 give
        /// "1/4/2/". A null item returns the empty string, and the ids are in the order ArrayData
        /// holds them.
        /// </summary>
        public static string GetComPathAsString(ModelItem mi)
        {
            var str = "";
            if (mi != null)
            {
                // ArrayData is exposed as an untyped Array, so it is cast before enumeration and
                // each element is unboxed to int in the loop.
                var comPath = ComApiBridge.ToInwOaPath(mi);
                foreach (int id in (Array)comPath.ArrayData)
                {
                    str += id.ToString() + "/";
                }
            }
            return str;
        }

        /// <summary>
        /// Same format as the ModelItem overload, but the caller already holds the COM path; there
        /// is no null check, so comPath must not be null.
        /// </summary>
        public static string GetComPathAsString(Autodesk.Navisworks.Api.Interop.ComApi.InwOaPath comPath)
        {
            var str = "";
            foreach (int id in (Array)comPath.ArrayData)
            {
                str += id.ToString() + "/";
            }
            return str;
        }

        /// <summary>
        /// Climbs from the item through its parents until one reports HasModel, the item that heads
        /// a loaded model. The item must lie inside a model: if no ancestor has HasModel, mi
        /// becomes null and the loop dereferences it.
        /// </summary>
        public static ModelItem getLinkModelItem(ModelItem mi)
        {
            while (!mi.HasModel)
                mi = mi.Parent;
            return mi;
        }

        /// <summary>
        /// Recursively collects authoring-tool ids for mi and, where needed, its descendants into
        /// one shared list. Hidden items add nothing. For an item with geometry, or a composite or
        /// insert, the id comes from the item or its ancestors. Only when no id is found on that
        /// chain does the search descend into the item's own children. Items without those flags
        /// always defer to their children.
        /// </summary>
        public static List<vim.SMarker.Selection> GatheringSelectedModelItems(List<vim.SMarker.Selection> selection,
            ModelItem mi)
        {
            // A null list is replaced so a caller can start with null; the same list object is
            // passed down every recursive call and returned, so all ids accumulate in it.
            selection = selection == null ? new List<vim.SMarker.Selection>() : selection;
            string SelectionString = null;

            if (mi.IsHidden)
                return selection;

            // The scene type of the item's model root is passed to each id lookup, so the same
            // item can yield different ids depending on the kind of source file.
            var scene = ClashUtils.GetModelType(getLinkModelItem(mi));
            if (scene == SceneType.Unknown && !string.IsNullOrEmpty(SelectionString))
                return selection; // Supporting sources only

            if (mi.HasGeometry || mi.IsComposite || mi.IsInsert)
            {
                // The loop below reassigns mi to ancestors, so the original item is kept for the
                // fallback recursion into its children.
                var selectionBuf = mi;

                for (; mi != null; mi = mi.Parent)
                {
                    string AT_ID = ClashUtils.TryFindAT_ID(scene, mi, true);
                    SelectionString = string.IsNullOrEmpty(AT_ID) ? SelectionString : AT_ID;
                    // Skip(1).Any() is true when the current item has more than one instance.
                    // Climbing stops once an id is known and the item is not multiply instanced.
                    // Example: a leaf with id "A" and one instance stops at once with "A". If the
                    // leaf has two instances and its parent has id "B" and one instance, the
                    // result is "B". Reaching the root without stopping keeps the last non-empty
                    // id seen, from the highest ancestor that had one.
                    if (!string.IsNullOrEmpty(SelectionString) && !mi.Instances.Skip(1).Any())
                        break;
                }

                if (!string.IsNullOrEmpty(SelectionString))
                {
                    selection.Add(new SMarker.Selection() { authoring_tool_id = SelectionString });
                }
                else
                {
                    // No id anywhere on the ancestor chain: descend from the saved original item,
                    // not from mi, which is now null after the loop.
                    foreach (ModelItem selectionBufChild in selectionBuf.Children)
                        selection = GatheringSelectedModelItems(selection, selectionBufChild);
                }
            }
            else if (mi.Children != null)
            {
                // Items that are neither geometry, composite nor insert contribute only through
                // their children.
                foreach (ModelItem item in mi.Children)
                    selection = GatheringSelectedModelItems(selection, item);
            }
            return selection;
        }


        /// <summary>
        /// Returns fixed values (latitude 45, longitude 0, empty place name, angle 0); nothing is
        /// read from the document.
        /// </summary>
        public static SiteLocation GetSiteLocation()
        {
            SiteLocation sl = new SiteLocation();
            sl.Latitude = 45;
            sl.Longitude = 0;
            sl.PlaceName = "";
            sl.Angle = 0;
            return sl;
        }

        /// <summary>
        /// Tries two property lookups in order and returns the display string of the first that
        /// exists; an item with neither gets the empty string.
        /// </summary>
        public static string GetRevitFamilyName(ModelItem mi)
        {
            DataProperty pCategory = null;
            pCategory = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "lcldrevit_parameter_-1002002");

            if (pCategory != null)
            {
                return pCategory.Value.ToDisplayString();
            }

            pCategory = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementFamily");

            if (pCategory != null)
            {
                return pCategory.Value.ToDisplayString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves a category name through a cascade and returns the first hit. "Category"/"Name"
        /// on the item is tried first for every scene type, then lookups chosen by scene type, then
        /// a fixed set on the direct parent. The empty string comes back when nothing matches.
        /// Example: an NWC item without "Category"/"Name" but with the Item class user name returns
        /// that class name.
        /// </summary>
        public static string GetItemCategory(ModelItem mi, SceneType st)
        {
            //Getting Category name from AT
            DataProperty pCategory = null;

            pCategory = mi.PropertyCategories.FindPropertyByName("Category", "Name");
            if (pCategory != null)
            {
                return pCategory.Value.ToDisplayString();
            }

            // For BIMW360 the Type, Element and plain LcRevitData categories are tried in that
            // order.
            if (st == SceneType.BIMW360)
            {
                pCategory = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");
                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }

                //поиск категории в параметрах Element
                pCategory = mi.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }

                // for NWC
                pCategory = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }
            }
            else if (st == SceneType.AUTOCAD)
            {
                //для dwg
                pCategory = mi.PropertyCategories.FindPropertyByName("LcOpDwgBlockAttrib", "LcOpDwgAttribTag");

                // The block attribute is accepted only when its display name is "Category"; any
                // other tag falls through to the parent lookups.
                if (pCategory != null && pCategory.DisplayName == "Category")
                {
                    return pCategory.Value.ToDisplayString();
                }
            }
            else if (st == SceneType.NWC)
            {
                pCategory = mi.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseClassUserName");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }
            }

            // The parent fallback looks one level up only, and it uses the same property names
            // whatever the scene type.
            if (mi.Parent != null)
            {
                pCategory = mi.Parent.PropertyCategories.FindPropertyByName("Category", "Name");
                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }

                pCategory = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }

                pCategory = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }

                //for NWC
                pCategory = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");

                if (pCategory != null)
                {
                    return pCategory.Value.ToDisplayString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies the transform without axis swap or scaling: row i of the linear part becomes
        /// BasisX, BasisY and BasisZ for i = 0, 1, 2, and the translation becomes Orig.
        /// </summary>
        public static vim.Transform_d GetTransform(Transform3D t)
        {
            Matrix3 lin = t.Linear;
            Vector3D off = t.Translation;
            return new vim.Transform_d
            {
                BasisX = new vim.Vector3d { x = lin.Get(0, 0), y = lin.Get(0, 1), z = lin.Get(0, 2) },
                BasisY = new vim.Vector3d { x = lin.Get(1, 0), y = lin.Get(1, 1), z = lin.Get(1, 2) },
                BasisZ = new vim.Vector3d { x = lin.Get(2, 0), y = lin.Get(2, 1), z = lin.Get(2, 2) },
                Orig = new vim.Vector3d { x = off.X, y = off.Y, z = off.Z }
            };
        }

        /// <summary>
        /// Uses the same row layout as GetTransform: rows 1 to 3 take linear rows, and row 4 (_41
        /// to _43) takes the translation. The fourth-column entries _14, _24, _34 and _44 are not
        /// set here.
        /// </summary>
        public static Matrix4 Transform3D_To_Matrix4(Transform3D t)
        {
            Matrix3 lin = t.Linear;
            Vector3D off = t.Translation;
            return new Matrix4 { _41 = off.X, _42 = off.Y, _43 = off.Z, _11 = lin.Get(0, 0), _12 = lin.Get(0, 1), _13 = lin.Get(0, 2), _21 = lin.Get(1, 0), _22 = lin.Get(1, 1), _23 = lin.Get(1, 2), _31 = lin.Get(2, 0), _32 = lin.Get(2, 1), _33 = lin.Get(2, 2) };
        }

        /// <summary>
        /// Replaces a with a × T, where T has the linear part of t in its upper-left 3×3, the
        /// translation (x, y, z, 1) as its fourth row, and (0, 0, 0, 1) as its fourth column. This
        /// matches the layout of Transform3D_To_Matrix4.
        /// </summary>
        public static void Multiply(this Matrix4 a, Transform3D t)
        {
            Matrix3 lin = t.Linear;
            Vector3D off = t.Translation;
            double x = (double)off.X;
            double y = (double)off.Y;
            double z = (double)off.Z;
            double l00 = (double)lin.Get(0, 0);
            double l01 = (double)lin.Get(0, 1);
            double l02 = (double)lin.Get(0, 2);
            double l10 = (double)lin.Get(1, 0);
            double l11 = (double)lin.Get(1, 1);
            double l12 = (double)lin.Get(1, 2);
            double l20 = (double)lin.Get(2, 0);
            double l21 = (double)lin.Get(2, 1);
            double l22 = (double)lin.Get(2, 2);
            // Every product is computed into locals before any entry of a is written, because each
            // result reads original entries of a; writing in place would mix old and new values.
            double r11 = (double)a._11 * l00 + (double)a._12 * l10 + (double)a._13 * l20 + (double)a._14 * x;
            double r21 = (double)a._21 * l00 + (double)a._22 * l10 + (double)a._23 * l20 + (double)a._24 * x;
            double r31 = (double)a._31 * l00 + (double)a._32 * l10 + (double)a._33 * l20 + (double)a._34 * x;
            double r41 = (double)a._41 * l00 + (double)a._42 * l10 + (double)a._43 * l20 + (double)a._44 * x;
            double r12 = (double)a._11 * l01 + (double)a._12 * l11 + (double)a._13 * l21 + (double)a._14 * y;
            double r22 = (double)a._21 * l01 + (double)a._22 * l11 + (double)a._23 * l21 + (double)a._24 * y;
            double r32 = (double)a._31 * l01 + (double)a._32 * l11 + (double)a._33 * l21 + (double)a._34 * y;
            double r42 = (double)a._41 * l01 + (double)a._42 * l11 + (double)a._43 * l21 + (double)a._44 * y;
            double r13 = (double)a._11 * l02 + (double)a._12 * l12 + (double)a._13 * l22 + (double)a._14 * z;
            double r23 = (double)a._21 * l02 + (double)a._22 * l12 + (double)a._23 * l22 + (double)a._24 * z;
            double r33 = (double)a._31 * l02 + (double)a._32 * l12 + (double)a._33 * l22 + (double)a._34 * z;
            double r43 = (double)a._41 * l02 + (double)a._42 * l12 + (double)a._43 * l22 + (double)a._44 * z;
            // T's fourth column is (0, 0, 0, 1), so each of these reduces to the matching
            // fourth-column entry of a, e.g. r14 equals a._14.
            double r14 = (double)a._11 * 0.0 + (double)a._12 * 0.0 + (double)a._13 * 0.0 + (double)a._14 * 1.0;
            double r24 = (double)a._21 * 0.0 + (double)a._22 * 0.0 + (double)a._23 * 0.0 + (double)a._24 * 1.0;
            double r34 = (double)a._31 * 0.0 + (double)a._32 * 0.0 + (double)a._33 * 0.0 + (double)a._34 * 1.0;
            double r44 = (double)a._41 * 0.0 + (double)a._42 * 0.0 + (double)a._43 * 0.0 + (double)a._44 * 1.0;
            a._11 = r11;
            a._12 = r12;
            a._13 = r13;
            a._14 = r14;
            a._21 = r21;
            a._22 = r22;
            a._23 = r23;
            a._24 = r24;
            a._31 = r31;
            a._32 = r32;
            a._33 = r33;
            a._34 = r34;
            a._41 = r41;
            a._42 = r42;
            a._43 = r43;
            a._44 = r44;
        }

        /// <summary>
        /// Reads the 16 doubles of the COM matrix in order: elements 0–2, 4–6 and 8–10 become the
        /// three linear rows, and 12–15 become row 4. Elements 3, 7 and 11 are not copied. CopyTo
        /// throws if the array holds more than 16 elements or values that cannot be stored as
        /// double.
        /// </summary>
        public static Matrix4 Transform3f_To_Matrix4(Autodesk.Navisworks.Api.Interop.ComApi.InwLTransform3f t)
        {
            Matrix4 a = new Matrix4();
            var data = (Array)t.Matrix;
            double[] arr = new double[16];
            data.CopyTo(arr, 0);

            a._11 = arr[0];
            a._12 = arr[1];
            a._13 = arr[2];

            a._21 = arr[4];
            a._22 = arr[5];
            a._23 = arr[6];

            a._31 = arr[8];
            a._32 = arr[9];
            a._33 = arr[10];

            a._41 = arr[12];
            a._42 = arr[13];
            a._43 = arr[14];
            a._44 = arr[15];

            return a;
        }

        /// <summary>
        /// Both branches use the transpose of Linear. With tr null the result is S·Lᵀ·Sᵀ, where S
        /// is the axis map (x, y, z) → (x, z, -y) of the vector overload below; for example m01 =
        /// L(2,0) and m02 = -L(1,0). With tr given, Lᵀ is instead conjugated by tr, with
        /// tr.InverseOrthonormaized() as the left factor.
        /// </summary>
        internal static vimexp.Matrix3x3d ToEvvirel(Matrix3 Linear, vimexp.Matrix3x3d tr)
        {
            Matrix3 lin = Linear;
            var p = new vimexp.Matrix3x3d() { m00 = lin.Get(0, 0), m01 = lin.Get(2, 0), m02 = -lin.Get(1, 0), m10 = lin.Get(0, 2), m11 = lin.Get(2, 2), m12 = -lin.Get(1, 2), m20 = -lin.Get(0, 1), m21 = -lin.Get(2, 1), m22 = lin.Get(1, 1) };
            if (tr == null)
            {
                return p;
            }
            else
            {
                var p1 = new vimexp.Matrix3x3d() { m00 = lin.Get(0, 0), m01 = lin.Get(1, 0), m02 = lin.Get(2, 0), m10 = lin.Get(0, 1), m11 = lin.Get(1, 1), m12 = lin.Get(2, 1), m20 = lin.Get(0, 2), m21 = lin.Get(1, 2), m22 = lin.Get(2, 2) };
                return tr.InverseOrthonormaized() * p1 * tr;
            }
        }

        /// <summary>
        /// Applies the same axis map as the matrix overload: (1, 2, 3) becomes (1, 3, -2).
        /// </summary>
        internal static void ToEvvirel(double x, double y, double z, out vimexp.Vector3d v)
        {
            v = new vimexp.Vector3d(x, z, -y);
        }

        /// <summary>
        /// Hamilton product r2·r1, with A, B and C as the vector part and D as the scalar. The
        /// normalisation keeps the result a unit rotation despite rounding across repeated
        /// products.
        /// </summary>
        public static Rotation3D MultiplyRotation3D(Rotation3D r2, Rotation3D r1)
        {
            Rotation3D rot = new Rotation3D(
                r2.D * r1.A + r2.A * r1.D + r2.B * r1.C - r2.C * r1.B,
                r2.D * r1.B + r2.B * r1.D + r2.C * r1.A - r2.A * r1.C,
                r2.D * r1.C + r2.C * r1.D + r2.A * r1.B - r2.B * r1.A,
                r2.D * r1.D - r2.A * r1.A - r2.B * r1.B - r2.C * r1.C
            );
            rot.Normalize();
            return rot;
        }

        /// <summary>
        /// True when the item itself or any descendant has IsHidden. The search is depth-first and
        /// stops at the first hidden item, so a fully visible subtree is walked completely.
        /// </summary>
        public static Boolean hasHiddenChild(ModelItem modelItem)
        {
            if (modelItem.IsHidden)
                return true;

            if (modelItem.Children != null)
            {
                foreach (ModelItem c in modelItem.Children)
                {
                    if (hasHiddenChild(c))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces every character reported by Path.GetInvalidFileNameChars with '_'; for example
        /// "a:b?c" becomes "a_b_c" where ':' and '?' are invalid. A null filename throws.
        /// </summary>
        public static string ReplaceInvalidChars(string filename)
        {
            string newfilename = filename;
            foreach (Char c in Path.GetInvalidFileNameChars())
                newfilename = newfilename.Replace(c, '_');
            return newfilename;
        }

        /// <summary>
        /// Renders a 694×461 thumbnail of the active document, encodes it as JPEG in memory and
        /// hands the stream to project.WritePreview. Any failure is logged and swallowed, so the
        /// caller continues without a preview.
        /// </summary>
        public static void CreatePreview(vimexp.Project project)
        {
            try
            {
                var previewImage = Autodesk.Navisworks.Api.Application.ActiveDocument.GenerateThumbnail(694, 461);
                using (var stream = new MemoryStream())
                {
                    previewImage.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    project.WritePreview(stream);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CreatePreview", ex);
            }
        }

        /// <summary>
        /// Returns true after a warning box when no document is open or it has no file name. An
        /// exception while reading these also returns true, without a message.
        /// </summary>
        public static bool IsDocumentUnsaved()
        {
            try
            {
                if (Autodesk.Navisworks.Api.Application.ActiveDocument == null || string.IsNullOrEmpty(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName))
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(Resources.Warning_UntitledProject, "navis"),
                        "Evvirel Warning", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forward is the -Z axis rotated by the camera: the pure quaternion (0, 0, -1, 0) is
        /// conjugated as oRot·v·oRot⁻¹, and its vector part is taken. Up is built without roll.
        /// Forward is flattened to XY and normalised, then turned to (y, -x), a horizontal vector
        /// at right angles to it, then crossed with Forward. Example: Forward (0, 1, 0) gives (0,
        /// 1, 0), then (1, 0, 0), then Up (0, 0, 1). Forward needs a nonzero horizontal part.
        /// </summary>
        private static void GetCameraVectors(Rotation3D oRot, out Vector3D Forward, out Vector3D Up)
        {
            Rotation3D q = MultiplyRotation3D(new Rotation3D(0.0, 0.0, -1.0, 0.0), oRot.Invert());
            Rotation3D res = MultiplyRotation3D(oRot, q);
            Forward = new Vector3D(res.A, res.B, res.C);
            Up = new Vector3D(Forward.X, Forward.Y, 0.0);
            Up = Up.Normalize();
            Up = new Vector3D(Up.Y, -Up.X, 0.0);
            Up = Up.Cross(Forward);
            Up = Up.Normalize();
        }

        /// <summary>
        /// Finds scene geometry in view and returns an orthographic camera position on the viewing
        /// axis, backed off from the hit. Returns null when neither the centre pick nor any grid
        /// cell hits anything.
        /// </summary>
        public static Vector3D CalculateOrthoCameraPos(View view, Viewpoint viewpoint)
        {
            Vector3D vForward;
            Vector3D vUp;
            GetCameraVectors(viewpoint.Rotation, out vForward, out vUp);

            PickItemResult PickResult = view.PickItemFromPoint(view.Width / 2, view.Height / 2);

            // ищем по квадратам экранного пространства, если в центре экрана
            // ничего не найдено.
            if (PickResult == null)
            {
                var arrX = new List<Vector3D>();
                var arrY = new List<Vector3D>();

                // Twenty-five (column, row) pairs that visit each cell of a 5×5 screen grid once,
                // starting at the centre cell (2, 2) and spiralling outward, so hits near the
                // centre are preferred.
                List<int> posIdices = new List<int>(new int[] { 2, 2, 3, 2, 3, 3, 2, 3, 1, 3, 1, 2, 1, 1, 2, 1, 3, 1, 4, 1, 4, 2, 4, 3, 4, 4, 3, 4, 2, 4, 1, 4, 0, 4, 0, 3, 0, 2, 0, 1, 0, 0, 1, 0, 2, 0, 3, 0, 4, 0 });
                // Each Vector3D here stores a pixel span, start in X and end in Y, not a point.
                // Example: width 1000 gives cellW 200, so column 3 spans 600–800. Integer division
                // drops the remainder, so with width 1003 the last 3 pixels are never searched.
                int cellW = view.Width / 5;
                for (int i = 0; i < 5; i++)
                {
                    arrX.Add(new Vector3D(i * cellW, (i + 1) * cellW, 0.0));
                }

                int cellH = view.Height / 5;
                for (int j = 0; j < 5; j++)
                {
                    arrY.Add(new Vector3D(j * cellH, (j + 1) * cellH, 0.0));
                }

                for (int k = 0; k < posIdices.Count / 2; k++)
                {
                    int col = posIdices[k * 2 + 0];
                    int row = posIdices[k * 2 + 1];
                    // Rectangle origin is the span start and size is end minus start, i.e. one
                    // whole grid cell.
                    PickResult = view.PickItemFromRectangle((int)arrX[col].X, (int)arrY[row].X, (int)arrX[col].Y - (int)arrX[col].X, (int)arrY[row].Y - (int)arrY[row].X);

                    if (PickResult != null)
                    {
                        break;
                    }
                }
            }

            // если нашло, то ортографическую камеру размещаем вдоль взгляда камеры,
            // так чтобы не было видно деталей пересечения.
            if (PickResult != null)
            {
                Point3D picked = PickResult.Point;
                // dist is the depth of the hit along the view direction, so Position + ray is the
                // point on the view axis level with the hit. Example: camera at the origin,
                // forward (0, 1, 0), hit at (5, 20, 0): dist 20, axis point (0, 20, 0);
                // HeightField 8 then gives (0, 12, 0).
                double dist = (picked.ToVector3D() - viewpoint.Position.ToVector3D()).Dot(vForward);
                Vector3D ray = vForward * dist;
                return viewpoint.Position.ToVector3D() + ray - vForward * viewpoint.HeightField;
            }

            return null;
        }

        /// <summary>
        /// Exports the current view twice through the Navisworks image plugin. A full-size JPEG
        /// goes to "screen.jpg" and a 300×224 one to "thumb.jpg" in the temp folder, and both are
        /// read back into a Snapshot. Any exception is logged and null is returned.
        /// </summary>
        public static SMarker.Snapshot GetSnapshot()
        {
            SMarker.Snapshot snapshot = null;
            try
            {
                View ActiveView = Application.ActiveDocument.ActiveView;

                MemoryStream ms = new MemoryStream();

                string filename = Path.Combine(Path.GetTempPath(), "screen.jpg");
                string filename1 = Path.Combine(Path.GetTempPath(), "thumb.jpg");

                // Removing earlier files means an image from a previous call cannot be read back
                // if the export writes nothing; ReadAllBytes then throws and null is returned.
                if (File.Exists(filename))
                    File.Delete(filename);
                if (File.Exists(filename1))
                    File.Delete(filename1);

                // запрос на стандартный набор опций для Плагина создания изображений
                Autodesk.Navisworks.Api.Interop.ComApi.InwOaPropertyVec ooptions = ComApiBridge.State.GetIOPluginOptions("lcodpimage");
                // заходим в JPG формат и задаем размеры
                ooptions = ComApiBridge.State.GetIOPluginOptions("lcodpimage");
                // The full-size image follows the active view's pixel size, falling back to
                // 1024×768 when there is no view or either dimension is 0.
                foreach (Autodesk.Navisworks.Api.Interop.ComApi.InwOaProperty propert in ooptions.Properties())
                {
                    if (propert.name == "export.image.format")
                        propert.value = "lcodpexjpg";
                    else if (propert.name == "export.image.width")
                        propert.value = ActiveView == null || ActiveView.Width == 0 ? 1024 : ActiveView.Width;
                    else if (propert.name == "export.image.height")
                        propert.value = ActiveView == null || ActiveView.Height == 0 ? 768 : ActiveView.Height;
                }

                // запрос на стандартный набор опций для Плагина создания изображений
                Autodesk.Navisworks.Api.Interop.ComApi.InwOaPropertyVec ooptions1 = ComApiBridge.State.GetIOPluginOptions("lcodpimage");
                // заходим в JPG формат и задаем размеры
                foreach (Autodesk.Navisworks.Api.Interop.ComApi.InwOaProperty propert in ooptions1.Properties())
                {
                    // This second option set carries the fixed 300×224 thumbnail size, applied in
                    // the second DriveIOPlugin call.
                    if (propert.name == "export.image.format")
                        propert.value = "lcodpexjpg";
                    else if (propert.name == "export.image.width")
                        propert.value = 300;
                    else if (propert.name == "export.image.height")
                        propert.value = 224;
                }

                // запрос плагину на создание изображения
                ComApiBridge.State.DriveIOPlugin("lcodpimage", filename, ooptions);
                // запрос плагину на создание изображения
                ComApiBridge.State.DriveIOPlugin("lcodpimage", filename1, ooptions1);

                // The stored name is always "snapshot.jpg", whatever the temp file names are.
                snapshot = new SMarker.Snapshot();
                snapshot.filename = "snapshot.jpg";
                snapshot.buffer_original = File.ReadAllBytes(filename);
                snapshot.buffer_small = File.ReadAllBytes(filename1);
                snapshot.sub_markups_type = 5;
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
            }
            return snapshot;
        }

        /// <summary>
        /// Passes straight through to SB17Tools.GetSection with the ToIssue request type.
        /// </summary>
        public static List<SPlane5> GetSectionsForIssue()
        {
            List<SPlane5> planes = SB17Tools.GetSection(SB17Tools.RequestType.ToIssue);
            return planes;
        }

        /// <summary>
        /// Builds a switchback camera from the current viewpoint. Points are mapped (x, y, z) →
        /// (-x, z, -y) and divided by scale, e.g. position (10, 20, 30) with scale 2 gives (-5, 15,
        /// -10). Direction vectors get the same swap, without scaling, as floats. The target is the
        /// mass centre of the current selection when one exists.
        /// </summary>
        public static vim.Switchback.CameraSwitchback GetCamera(double scale)
        {
            /// Вычисляет центр тяжести выборки <see cref="ModelItem"/>. Если коллекция пуста - вернется null;
            Vector3D GetMassCenter(IEnumerable<ModelItem> selection)
            {
                // Volume-weighted mean of bounding-box centres. Example: a box of volume 1 centred
                // at (0, 0, 0) and one of volume 3 at (4, 0, 0) give (0 + 12, 0, 0) / 4 = (3, 0,
                // 0).
                if (!selection.Any()) return null;
                Vector3D sum = new Vector3D(0.0, 0.0, 0.0);
                double normMass = 0;
                foreach (
                    var box in selection.Select(item => item.BoundingBox()))
                {
                    sum += box.Volume * box.Center.ToVector3D();
                    normMass += box.Volume;
                }

                return sum / normMass;
            }

            Viewpoint ViewPoint = (Viewpoint)Application.ActiveDocument.CurrentViewpoint;
            Vector3D vForward;
            Vector3D vUp;
            GetCameraVectors(ViewPoint.Rotation, out vForward, out vUp);

            var cam = new vim.Switchback.CameraSwitchback
            {
                Type = (ViewPoint.Projection == ViewpointProjection.Orthographic) ? CameraTransform5.CameraType.Orthogonal : CameraTransform5.CameraType.Perspective,
                Position = new vim.Vector3d { x = -(ViewPoint.Position.X / scale), y = (ViewPoint.Position.Z / scale), z = -(ViewPoint.Position.Y / scale) },
                Forward = new vim.Vector3 { x = (float)-vForward.X, y = (float)vForward.Z, z = -(float)vForward.Y },
                Up = new vim.Vector3 { x = (float)-vUp.X, y = (float)vUp.Z, z = -(float)vUp.Y },
                FieldOfView = 45,
                ViewToWorldScale = 1,
            };

            // With nothing selected the helper returns null, and HasTarget and Target keep their
            // defaults.
            Vector3D MassCenter = GetMassCenter(Application.ActiveDocument.CurrentSelection.SelectedItems);
            if (MassCenter != null)
            {
                cam.HasTarget = true;
                cam.Target = new vim.Vector3d { x = -(MassCenter.X / scale), y = (MassCenter.Z / scale), z = -(MassCenter.Y / scale) };
            }

            // For orthographic views half of HeightField, divided by scale, becomes
            // ViewToWorldScale; e.g. HeightField 20 with scale 2 gives 5. FieldOfView keeps its
            // initial 45.
            if (ViewPoint.Projection == ViewpointProjection.Orthographic)
            {
                ///Перенос скейла в Navis ортографическую камеру из-за наличия параметра в редакторе пакета
                cam.ViewToWorldScale = (float)(ViewPoint.HeightField / 2 / scale);

                ///Если вдруг мы не смогли захватить объект - позиция камеры не меняется.
                var camPos = CalculateOrthoCameraPos(Application.ActiveDocument.ActiveView, ViewPoint);
                if (camPos != null)
                    cam.Position = new vim.Vector3d { x = -(camPos.X / scale), y = (camPos.Z / scale), z = -(camPos.Y / scale) };
            }
            else
            {
                // For perspective views HeightField is taken as radians and converted to degrees;
                // π/4 gives 45.
                cam.FieldOfView = (float)(ViewPoint.HeightField * 180 / Math.PI);
            }

            return cam;
        }

        /// <summary>
        /// Copies the three id fields of the link onto a PermanentInstanceCadPartId used as the
        /// reference for every selected item.
        /// </summary>
        private static PermanentInstanceCadPartId CreatePermanentIdFromLIIL(SearchProto.SelectionStorageItemLIIL liil)
        {
            return new PermanentInstanceCadPartId
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }
        /// <summary>
        /// Encodes the current selection as one visual operation. Each selected item is converted
        /// relative to the switchback link's permanent id, and the whole list is serialised into
        /// one buffer. That buffer is stored with its item count and hash. Returns null when
        /// nothing is selected or any step throws, which is logged.
        /// </summary>
        public static List<SearchProto.VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {

            var selectionProviderFactory = new LIILS.Navisworks.SelectionProviderFactory();
            try
            {
                DocumentCurrentSelection currentSelection = Application.ActiveDocument.CurrentSelection;
                if (currentSelection.IsEmpty)
                    return null;

                List<SearchProto.SelectionStorageItemLIILS> selectionItems = new List<SearchProto.SelectionStorageItemLIILS>();
                PermanentInstanceCadPartId permanentInstanceCadPartId = CreatePermanentIdFromLIIL(switchbackLink.LIIL);

                foreach (ModelItem item in currentSelection.SelectedItems)
                {
                    SearchProto.SelectionStorageItemLIILS selektion_item = selectionProviderFactory.From(permanentInstanceCadPartId, item).Get();
                    selectionItems.Add(selektion_item);
                }

                // The storage hash is taken over these exact serialised bytes, so it changes
                // whenever any item or the item order changes.
                byte[] buffer = SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new SearchProto.SelectionStorageItemsLIILS() { items = selectionItems });

                return new List<SearchProto.VisualOperation>
                    {
                        new SearchProto.VisualOperation
                        {
                            selection = new SearchProto.SmartSelectionCondition
                            {
                                items = new List<SearchProto.Condition>
                                {
                                    new SearchProto.Condition
                                    {
                                        selection_cond = new SearchProto.SelectionCondition
                                        {
                                            operaion = 0,
                                            storage_slot = new SearchProto.SelectionStorageSlot
                                            {
                                                storage_format = 2,
                                                count = selectionItems.Count,
                                                storage = buffer,
                                                storage_hash = (long)vim.Hash.Long(buffer)
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    };
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex);
                return null;
            }
        }


        /// <summary>
        /// Describes the active sheet as a marker sheet: sanitised display name, sheet Id as
        /// number, GUID string, fixed id 0, and a view centred at (0.5, 0.5) with scale 1. The
        /// marker point is the same centre. ActiveSheet must be non-null, since nothing here is
        /// caught.
        /// </summary>
        public static vim.SMarker.Sheet GetSheet()
        {
            SheetInfo op = Application.ActiveDocument.ActiveSheet;

            SMarker.Sheet sheet = new SMarker.Sheet();

            sheet.name = GetValidFileName(op.DisplayName);
            sheet.number = op.Id;

            sheet.id = 0;
            sheet.guid = op.Guid.ToString();

            sheet.viewCenter = new SMarker.Vector2() { x = 0.5f, y = 0.5f };
            sheet.viewMarker = sheet.viewCenter;
            sheet.viewScale = 1.0f;

            return sheet;
        }

        /// <summary>
        /// Removes illegal characters that may be present in the Navisworks Sheet name.
        /// </summary>
        public static string GetValidFileName(string name)
        {
            // Each invalid path character found is replaced everywhere at once with '-'. The
            // search resumes at the same index, which now holds '-', so it moves on to the next
            // invalid character.
            int idx = 0;
            while ((idx = name.IndexOfAny(Path.GetInvalidPathChars(), idx)) >= 0)
                name = name.Replace(name[idx], '-');

            // Separators, ':' and '.' are legal in paths, so the first pass leaves them; this pass
            // turns them into '-' as well, e.g. "A/B.C" becomes "A-B-C".
            idx = 0;
            char[] separators = "/\\:.".ToCharArray();
            while ((idx = name.IndexOfAny(separators, idx)) >= 0)
                name = name.Replace(name[idx], '-');

            return name;
        }

        /// <summary>
        /// Gets the display name or class name of a ModelItem
        /// </summary>
        /// <param name="modelItem">The ModelItem.</param>
        /// <returns>The display name or class name if the display name is empty.</returns>
        public static string GetDisplayNameOrClassName(ModelItem modelItem)
        {
            string displayName = modelItem.DisplayName;
            return String.IsNullOrEmpty(displayName) ? modelItem.ClassDisplayName : displayName;
        }

        public static vim.EntityPath AppendName(this vim.EntityPath entityPath, ModelItem modelItem)
        {
            // The argument is a string, so this resolves to the string overload of AppendName
            // rather than recursing into this extension.
            return entityPath.AppendName(GetDisplayNameOrClassName(modelItem));
        }

        /// <summary>
        /// Creates EntityPath from the name of the ModelItem.
        /// </summary>
        public static vim.EntityPath CreateEntityPathFromName(ModelItem modelItem)
        {
            return vim.EntityPath.CreateFromName(GetDisplayNameOrClassName(modelItem));
        }

        /// <summary>
        /// Gets ID of the model item.
        /// </summary>
        public static int GetModelItemIdentifier(ModelItem modelItem)
        {
            // ModelItem hash codes do not persist between sessions, so this id suits only
            // in-session lookups; the override hashes below use document index paths instead.
            return modelItem.GetHashCode();
        }

        /// <summary>
        /// Does the model item represent a leaf model?
        /// </summary>
        public static bool IsModelItemALeafModel(ModelItem modelItem)
        {
            // Only the first child is examined: an item is a leaf model when it has no children or
            // its first child does not head a model.
            return !modelItem.Children.Any() || !modelItem.Children.First.HasModel;
        }

        /// <summary>
        /// Does the model item represent a root model?
        /// </summary>
        public static bool IsModelItemARootModel(ModelItem modelItem)
        {
            return modelItem.Parent == null;
        }

        /// <summary>
        /// Does the model item have geometry among its descendants?
        /// </summary>
        public static bool HasGeometryInDescendants(ModelItem modelItem)
        {
            return modelItem.FindFirstGeometry() != null;
        }

        /// <summary>
        /// Tests the box as centre plus half-extent against each plane. The signed centre distance
        /// is normal·centre − dist, and the box's projected radius on the normal is Σ|nᵢ·eᵢ|. The
        /// box is clipped out when it lies entirely on the negative side of any one plane. Example:
        /// normal (0, 0, 1), dist 10, box z 0..4: centre distance −8, radius 2, −8 &lt; −2, so
        /// clipped. An empty plane list clips nothing.
        /// </summary>
        public static bool IsBBoxClippedOut(IReadOnlyList<vim.Plane3d> clippingPlanes, in BoundingBox3D box)
        {
            var pmin = new vim.Vector3d(box.Min.X, box.Min.Y, box.Min.Z);
            var pmax = new vim.Vector3d(box.Max.X, box.Max.Y, box.Max.Z);
            var center = (pmin + pmax) * 0.5;
            var extent = (pmax - pmin) * 0.5;

            return clippingPlanes.Any(plane =>
            {
                double dist = plane.normal.Dot(center) - plane.dist;
                double dotExtent = Math.Abs(plane.normal.x * extent.x) +
                                   Math.Abs(plane.normal.y * extent.y) +
                                   Math.Abs(plane.normal.z * extent.z);

                return dist < -dotExtent;
            });
        }

        /// <summary>
        /// From the given list of clipping planes, get those that intersect the given bounding box 
        /// (note that doesn't mean there's any geometry from the box visible, it's necessary to
        /// check in the output plane IDs which of them are intersecting.)
        /// </summary>
        public static IReadOnlyList<vim.Plane3d> GetClippingPlanesIntersectingBBox(IReadOnlyList<vim.Plane3d> clippingPlanes, in BoundingBox3D box)
        {
            // Keeps the planes whose band |distance| ≤ radius contains the box centre, i.e. planes
            // that cut or touch the box. Example: normal (0, 0, 1), dist 10, box z 8..12: distance
            // 0 ≤ 2, kept. An empty input gives an empty list.
            var pmin = new vim.Vector3d(box.Min.X, box.Min.Y, box.Min.Z);
            var pmax = new vim.Vector3d(box.Max.X, box.Max.Y, box.Max.Z);
            var center = (pmin + pmax) * 0.5;
            var extent = (pmax - pmin) * 0.5;

            return clippingPlanes.Where(plane =>
            {
                double dist = plane.normal.Dot(center) - plane.dist;
                double dotExtent = Math.Abs(plane.normal.x * extent.x) +
                                   Math.Abs(plane.normal.y * extent.y) +
                                   Math.Abs(plane.normal.z * extent.z);

                return Math.Abs(dist) <= dotExtent;
            }).ToList();
        }

        /// <summary>
        /// Gets hash code for clipping planes.
        /// </summary>
        public static ulong GetClippingPlanesHash(IReadOnlyList<vim.Plane3d> clipPlanes)
        {
            // No planes yields the fixed hash 0; otherwise the whole plane list is hashed from
            // seed 0, so order and every component count.
            ulong hash;

            if (clipPlanes.Count > 0)
            {
                var hasher = vim.Hash.Reset(0);
                hasher.Update(clipPlanes);
                hash = hasher.Get();
            }
            else
            {
                hash = 0;
            }

            Log.Write($"Clipping planes: hash {hash}");
            return hash;
        }

        /// <summary>
        /// Strict prefix test: greater must be longer and begin with lesser. [1,2] against [1,2,5]
        /// is true; [1,2] against [1,2] is false; an empty lesser is a prefix of any non-empty
        /// greater.
        /// </summary>
        public static bool IsSubpathOf(IReadOnlyList<int> lesser, IReadOnlyList<int> greater)
        {
            if (greater.Count <= lesser.Count)
                return false;

            for (int i = 0; i < lesser.Count; ++i)
                if (lesser[i] != greater[i])
                    return false;

            return true;
        }

        /// <summary>
        /// True when the shorter path is a prefix of the longer one, in either direction, including
        /// equal paths and an empty path. [1,2,3] with [1,2] is true; [1,3] with [1,2,4] is false.
        /// </summary>
        public static bool SharesSameSubpath(IReadOnlyList<int> path1, IReadOnlyList<int> path2)
        {
            int minCount = Math.Min(path1.Count, path2.Count);
            for (int i = 0; i < minCount; ++i)
                if (path1[i] != path2[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Packs one material override into a single int array. Element 0 holds the header length
        /// dataCount. Optional colour follows as the 64-bit bit patterns of R, G and B, each split
        /// into high and low ints (6 ints). Optional transparency takes 2 more ints, and the index
        /// path comes last. Example: colour and transparency with path [0,3,7] give dataCount 9 and
        /// length 12, with the path in slots 9–11.
        /// </summary>
        private readonly struct AppearanceOverrideItem : IComparable<AppearanceOverrideItem>
        {
            private readonly int[] _combinedData;

            public AppearanceOverrideItem(MaterialOverride mo, ICollection<int> path)
            {
                Color color = mo.Color;
                int dataCount = 1;
                if (color != null)
                    dataCount += 6;
                double? transparency = mo.Transparency;
                if (transparency != null)
                    dataCount += 2;

                _combinedData = new int[dataCount + path.Count];
                // The stored header length lets CompareTo find where the path starts and makes the
                // hash reflect which parts are present.
                _combinedData[0] = dataCount;

                if (color != null)
                {
                    ulong ul = (ulong)BitConverter.DoubleToInt64Bits(color.R);
                    _combinedData[1] = (int)(ul >> 32);
                    _combinedData[2] = (int)(ul & uint.MaxValue);
                    ul = (ulong)BitConverter.DoubleToInt64Bits(color.G);
                    _combinedData[3] = (int)(ul >> 32);
                    _combinedData[4] = (int)(ul & uint.MaxValue);
                    ul = (ulong)BitConverter.DoubleToInt64Bits(color.B);
                    _combinedData[5] = (int)(ul >> 32);
                    _combinedData[6] = (int)(ul & uint.MaxValue);
                }

                if (transparency != null)
                {
                    ulong ul = (ulong)BitConverter.DoubleToInt64Bits(transparency.Value);
                    // Transparency always takes the last two header slots: 7 and 8 when colour is
                    // present, 1 and 2 when it is not.
                    _combinedData[dataCount - 2] = (int)(ul >> 32);
                    _combinedData[dataCount - 1] = (int)(ul & uint.MaxValue);
                }

                path.CopyTo(_combinedData, dataCount);
            }

            /// <summary>
            /// Orders by the index path alone, compared element by element from each header's end;
            /// colour and transparency do not affect order. Example: [0,2] &lt; [0,2,1] &lt; [0,3].
            /// </summary>
            public int CompareTo(AppearanceOverrideItem other)
            {
                int left = _combinedData[0];
                int[] rightData = other._combinedData;
                int right = rightData[0];
                int leftLength = _combinedData.Length;
                int rightLength = rightData.Length;

                for (int cli = left, cri = right; cli < leftLength && cri < rightLength; ++cli, ++cri)
                {
                    int cmp = _combinedData[cli].CompareTo(rightData[cri]);
                    if (cmp != 0)
                        return cmp;
                }

                // When one path is a prefix of the other, the shorter path sorts first.
                return (leftLength - left).CompareTo(rightLength - right);
            }

            public void UpdateHash(ref vim.Hash.State64 hash)
            {
                // Hashes the whole packed array: header, colour, transparency and path.
                hash.Update(_combinedData, 0, _combinedData.Length);
            }
        }

        /// <summary>
        /// Hashes material overrides on items whose document index path shares a prefix with
        /// startLinkPath: the link itself, its descendants and its ancestors. Items are sorted by
        /// path before hashing so enumeration order does not matter. Colour and transparency are
        /// hashed too. Returns 0 when no override qualifies.
        /// </summary>
        public static ulong GetAppearanceOverridesHash(AppearanceOverrides ao, IReadOnlyList<int> startLinkPath)
        {
            var hasher = vim.Hash.Reset();
            int count = 0;
            var documentModels = Application.ActiveDocument.Models;

            if (ao != null)
            {
                // NOTE: Looks like order dependent so we need some canonical transformation.
                //       Also modelItem.GetHashCode is session dependent.
                //       So, we have to transform current item path based on the Nav document hierarchy.
                var items = new List<AppearanceOverrideItem>();
                using (LogStopwatch.New("Appearance hash calc", null, false, false, 10))
                    foreach (MaterialOverride mo in ao.MaterialOverrides)
                    {
                        ModelItem modelItem = mo.Item;
                        var path = documentModels.CreateIndexPath(modelItem);

                        // Example with startLinkPath [0,2]: an override on [0] or [0,2,5] is kept,
                        // one on [0,3] is skipped.
                        if (!SharesSameSubpath(startLinkPath, path))
                            continue;

                        items.Add(new AppearanceOverrideItem(mo, path));
                    }

                // Sorting uses AppearanceOverrideItem.CompareTo, so the order is by index path.
                items.Sort();

                foreach (AppearanceOverrideItem item in items)
                    item.UpdateHash(ref hasher);

                count = items.Count;
            }

            ulong hash = count > 0 ? hasher.Get() : 0;
            Log.Write($"Appearance override: overriden {count}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Hashes the index paths of hidden items lying strictly below startLinkPath, in the order
        /// vo.Hidden yields them; the link item and its ancestors are left out. Returns 0 when no
        /// hidden item qualifies.
        /// </summary>
        public static ulong GetVisibilityHash(VisibilityOverrides vo, IReadOnlyList<int> startLinkPath)
        {
            var hasher = vim.Hash.Reset();
            int count = 0;
            var documentModels = Application.ActiveDocument.Models;

            if (vo != null)
            {
                using (LogStopwatch.New("Hidden hash calc", null, false, false, 10))
                    foreach (ModelItem mi in vo.Hidden)
                    {
                        var path = documentModels.CreateIndexPath(mi);

                        // path is already sorted
                        if(!IsSubpathOf(startLinkPath, path))
                            continue;

                        hasher.Update(path);
                        ++count;
                    }
            }

            ulong hash = count > 0 ? hasher.Get() : 0;
            Log.Write($"Visibility state: hidden {count}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Hashes geometry transform overrides under mi by reading native memory. A search collects
        /// mi and every descendant with a Geometry category, and their transforms are captured in
        /// one native call. The raw pointer vector is then walked: for each transform whose flag
        /// word has bit 0x10 set, its translation bytes and its index are hashed. Returns 0 when no
        /// transform has a translation.
        /// </summary>
        public static unsafe ulong GetGeometryTransformOverridesHash(ModelItem mi)
        {
            var hasher = vim.Hash.Reset();
            int count = 0;

            int total;
            {
                using (LogStopwatch.New("Translation hash calc", null, false, false, 10))
                {
                    var opState = Autodesk.Navisworks.Api.Interop.LcOpState.GetActiveInstance();
                    // Copying mi into the search selection limits the search to mi's own subtree.
                    var miCol = new ModelItemCollection { mi };
                    var search = new Search();
                    search.Selection.CopyFrom(miCol);
                    // search for all geometry item variants, including nested (e.g sketch3d in sketch3d)
                    search.SearchConditions.Add(SearchCondition.HasCategoryByName(PropertyCategoryNames.Geometry));
                    search.Locations = SearchLocations.DescendantsAndSelf;
                    // Not pruning means geometry nested under matched geometry is also found.
                    search.PruneBelowMatch = false;
                    ModelItemCollection geometry = search.FindAll(Application.ActiveDocument, false);

                    total = geometry.Count;

                    // note: using geometry.GetPaths caused visibility issues
                    var paths = geometry.InternalGetPaths();

                    // get all transforms in a single call
                    var snap = new Autodesk.Navisworks.Api.Interop.LcOpShadFragTransformSnapshot();
                    // The wrapper reads raw addresses inside snap's native object, so snap must
                    // stay alive until the loop below ends; GC.KeepAlive(snap) after the loop
                    // ensures that.
                    var snapWrapper =
                        new LcOpShadFragTransformSnapshotWrapper(NativeHandleImpl.GetHandle(snap));
                    Autodesk.Navisworks.Api.Interop.LcOpShadFragTransformElement.CaptureSnapshot(
                        opState, paths, snap);

                    // iterate over all captured transforms
                    {
                        var transformsItBeginPtr = snapWrapper.TransformVectorBeginPointer;
                        var transformsItEndPtr = snapWrapper.TransformVectorEndPointer;

                        int index = 0;
                        var transformItPtr = transformsItBeginPtr;
                        while (transformItPtr != transformsItEndPtr)
                        {
                            // Each vector element is a 64-bit pointer to one transform. A zero
                            // entry has no transform and is skipped, but index still advances so
                            // it stays aligned with the captured paths.
                            var transformPtr = *(long*)transformItPtr;
                            if (transformPtr != 0)
                            {
                                var transformWrapper = new LcLTransform3FWrapper(new IntPtr(transformPtr));

                                if (transformWrapper.HasTranslation)
                                {
                                    ++count;
                                    hasher.Update(
                                        (byte*)transformWrapper.TranslationPointer,
                                        LcLTransform3FWrapper.TranslationSize);
                                    // Hashing the index ties each translation to its position in
                                    // the path list, so moving the same offset to another item
                                    // changes the hash.
                                    hasher.Update(index);
                                }
                            }

                            // Steps one 8-byte element at a time; the end pointer must be the
                            // begin pointer plus a multiple of 8, or the loop never meets it.
                            transformItPtr += sizeof(long);
                            ++index;
                        }
                    }

                    // Keeps the managed snapshot reachable through the raw pointer reads above, so
                    // its native memory is not released mid-loop.
                    GC.KeepAlive(snap);
                }

            }

            ulong hash = count > 0 ? hasher.Get() : 0;
            Log.Write($"Geometry transform overrides: overriden {count}, total {total}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Wrapper that gives us access to private class LcOpShadFragTransformSnapshot.
        /// </summary>
        private readonly struct LcOpShadFragTransformSnapshotWrapper
        {
            /// <summary>
            /// Raw native address; the struct neither owns nor frees the object behind it.
            /// </summary>
            private readonly nint _nativePointer;

            public LcOpShadFragTransformSnapshotWrapper(nint nativePointer)
            {
                _nativePointer = nativePointer;
            }

            /// <summary>
            /// Read the 64-bit begin and end addresses of the transform pointer vector at byte
            /// offsets 24 and 32; valid only for the native layout these offsets match.
            /// </summary>
            public unsafe nint TransformVectorBeginPointer => (nint)(*(long*)(_nativePointer + 24));
            public unsafe nint TransformVectorEndPointer => (nint)(*(long*)(_nativePointer + 32));
        }

        /// <summary>
        /// Wrapper that gives us access to private class LcLTransform3F and fields from base classes.
        /// </summary>
        private readonly struct LcLTransform3FWrapper
        {
            /// <summary>
            /// TranslationSize is the number of bytes hashed from TranslationPointer.
            /// </summary>
            public const int Size = 136;
            public const int TranslationSize = 24;
            public const int LinearSize = 72;

            private readonly nint _nativePointer;

            public LcLTransform3FWrapper(nint nativePointer)
            {
                _nativePointer = nativePointer;
            }

            /// <summary>
            /// The first int of the native transform is a flag word. The exact-value tests need
            /// that precise value, while HasTranslation only needs bit 0x10. Example: 0x11 gives
            /// HasTranslation true but IsTranslation false. IsLinear allows only bits 0x1–0x4;
            /// IsAffine also allows 0x10.
            /// </summary>
            public unsafe bool IsIdentity => *(int*)_nativePointer == 0x0;
            public unsafe bool IsTranslation => *(int*)_nativePointer == 0x10;
            public unsafe bool IsRotation => *(int*)_nativePointer == 0x1;
            public unsafe bool IsUniformScale => *(int*)_nativePointer == 0x2;
            public unsafe bool IsLinear => (*(int*)_nativePointer & ~0x7) == 0;
            public unsafe bool IsAffine => (*(int*)_nativePointer & ~0x17) == 0;
            public unsafe bool HasTranslation => (*(int*)_nativePointer & 0x10) == 0x10;
            /// <summary>
            /// Translation and linear data sit at byte offsets 80 and 8 of the same native object.
            /// </summary>
            public nint TranslationPointer => _nativePointer + 80;
            public nint LinearPointer => _nativePointer + 8;
        }

        /// <summary>
        /// Managed-API counterpart of GetGeometryTransformOverridesHash. It runs the same search,
        /// then asks GetOverride for each geometry item's override and hashes its x, y, z
        /// translation and a 1-based counter. It returns 0 when every translation is zero.
        /// </summary>
        public static ulong GetGeometryTranslationOverridesHash(ModelItem mi)
        {
            var hasher = vim.Hash.Reset();
            int count = 0;

            int total;
            {
                using (LogStopwatch.New("Translation hash calc", null, false, false, 10))
                {
                    // One Transform3D is reused: GetOverride writes each item's override into it
                    // before it is read.
                    var transform = new Transform3D();
                    var opState = Autodesk.Navisworks.Api.Interop.LcOpState.GetActiveInstance();
                    var miCol = new ModelItemCollection { mi };
                    var search = new Search();
                    search.Selection.CopyFrom(miCol);
                    // search for all geometry item variants, including nested (e.g sketch3d in sketch3d)
                    search.SearchConditions.Add(SearchCondition.HasCategoryByName(PropertyCategoryNames.Geometry));
                    search.Locations = SearchLocations.DescendantsAndSelf;
                    search.PruneBelowMatch = false;
                    ModelItemCollection geometry = search.FindAll(Application.ActiveDocument, false);

                    total = geometry.Count;

                    int counter = 0;
                    foreach (ModelItem geom in geometry)
                    {
                        // The counter rises for every geometry item, skipped ones included, so the
                        // hashed number is the item's 1-based position in the search result.
                        ++counter;

                        // note: GetOverride function supports ModelItem instances with geometry only
                        Autodesk.Navisworks.Api.Interop.LcOpShadFragTransformElement.GetOverride(opState, geom.Geometry, transform);

                        // skip all transforms that don't have translation component
                        {
                            Vector3D translation = transform.Translation;
                            double x = translation.X, y = translation.Y, z = translation.Z;
                            // Only an exact zero vector is skipped; any nonzero component, however
                            // small, counts as an override.
                            if (x == 0.0f && y == 0.0f && z == 0.0f)
                                continue;

                            hasher.Update(x);
                            hasher.Update(y);
                            hasher.Update(z);
                            hasher.Update(counter);

                            ++count;
                        }
                    }
                }

            }

            ulong hash = count > 0 ? hasher.Get() : 0;
            Log.Write($"Geometry transform overrides: overriden {count}, total {total}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Hashes which nodes carry a hide override across the whole COM partition tree. Each node
        /// is named by its path of 1-based child positions, with the root as 1. Unlike the other
        /// hashes, hasher.Get() is returned even when nothing is hidden.
        /// </summary>
        public static ulong GetHiddenNodesHash(Autodesk.Navisworks.Api.Interop.ComApi.InwOaPartition partition)
        {
            // NOTE: we can count it only for the whole hierarchy!
            var hprocess = new int[256];
            var hasher = vim.Hash.Reset();
            int processed = 0;
            using (LogStopwatch.New("Hidden hash calc", null, false, false, 10)) process(partition, ref hasher, hprocess, 0, 1, ref processed);
            ulong hash = hasher.Get();

            Log.Write($"hidden process {processed}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Depth-first walk. A hidden node hashes its path and its subtree is not visited. Geometry
        /// nodes end the walk, and every other node is treated as a group whose children are
        /// numbered from 1. processed counts every visited node.
        /// </summary>
        internal static void process(
            Autodesk.Navisworks.Api.Interop.ComApi.InwOaNode node,
            ref vim.Hash.State64 hs,
            int[] path, int depth, int idx,
            ref int processed)
        {
            ++processed;

            if (node.IsOverrideHide)
            {
                path[depth] = idx;
                // Only the first depth + 1 entries are hashed, so values left in deeper slots by
                // earlier siblings do not matter. Example: the second child of the root gives path
                // [1,2].
                hs.Update(path, depth + 1);
                return;
            }

            if (node.IsGeometry) return;

            // Every non-geometry node is assumed to be a group; another node kind would fail this
            // cast.
            var children = ((Autodesk.Navisworks.Api.Interop.ComApi.InwOaGroup)node).Children();
            int childIdx = 0;
            path[depth] = idx;
            depth++;
            foreach (Autodesk.Navisworks.Api.Interop.ComApi.InwOaNode cn in children)
            {
                ++childIdx;
                process(cn, ref hs, path, depth, childIdx, ref processed);
            }

            // Keeps the COM children collection reachable until its enumeration has finished.
            GC.KeepAlive(children);
        }

        /// <summary>
        /// Walks the fragments in COM order. Consecutive fragments of the same item count once, and
        /// each item with a nonzero permanent translation is hashed with its 1-based counter.
        /// Example: fragments of items A, A, B give counter 1 for A and 2 for B. hasher.Get() is
        /// returned even when nothing was hashed.
        /// </summary>
        public static ulong GetFragmentsTranslationsHash(Autodesk.Navisworks.Api.Interop.ComApi.InwNodeFragsColl fragments)
        {
            var hasher = vim.Hash.Reset();
            int count = fragments.Count;
            int counter = 0;
            ModelItem cur = null;
            using (LogStopwatch.New("Translation hash calc", null, false, false, 10))
                foreach (Autodesk.Navisworks.Api.Interop.ComApi.InwOaFragment3 f in fragments)
                {
                    var mi = ComApiBridge.ToModelItem(f.path);

                    // Only adjacent duplicates are skipped; an item whose fragments reappear later
                    // is counted again.
                    if (mi == cur) continue;
                    ++counter;
                    cur = mi;

                    Vector3D translation = mi.Geometry.PermanentOverrideTransform.Translation;

                    double x = translation.X, y = translation.Y, z = translation.Z;
                    if (x == 0.0f && y == 0.0f && z == 0.0f) continue;

                    hasher.Update(x);
                    hasher.Update(y);
                    hasher.Update(z);
                    hasher.Update(counter);
                }

            ulong hash = hasher.Get();
            Log.Write($"fragcount {count}, hash {hash}");
            return hash;
        }

        /// <summary>
        /// Logs the coordinate data of the first model, or of every model unless the mode is None.
        /// It then builds the coordinate system from the first model only.
        /// </summary>
        public static vim.CoordinateSystem GetCoordinateSystem()
        {
            using (LogStopwatch.New("CoordinateSystem", null, true, false, 10))
            {
                var cs_mode = GlobalConfig.SettingsInstance.NavisCSMode;

                foreach (Model model in Application.ActiveDocument.Models)
                {
                    using (LogStopwatch.New($"model '{model.FileName}'", null, true, false, 10))
                        dumpModelCS(model);
                    if (cs_mode == GlobalConfig.ConfigFile.NavisCSModeFlags.None)
                        break;
                }

                return FromNavis(Application.ActiveDocument.Models.First, cs_mode);
            }
        }

        /// <summary>
        /// Logging only: creator, front and up vectors, north when it differs from front, the
        /// factored model transform, and the root item transform when it differs.
        /// </summary>
        internal static void dumpModelCS(Model model)
        {
            Log.Write("creator: " + model.Creator);
            Log.Write($"FrontVector: {model.FrontVector} (hasFront={model.HasFrontVector})");
            Log.Write($"UpVector   : {model.UpVector}    (hasUp   ={model.HasUpVector})");
            if (!model.FrontVector.TolerantEquals(model.NorthVector))
                Log.Write($"NorthVector: {model.NorthVector}");
            Log.Write("Transform:");
            Log.PushIndent(2);
            Log.Write(model.Transform.Factor().ToString());
            Log.PopIndent();

            if (model.RootItem.Transform.TolerantEquals(model.Transform))
                Log.Write("RootItem.Transform equals to model.Transform");
            else
            {
                Log.Write("RootItem.Transform:");
                Log.PushIndent(2);
                Log.Write(model.RootItem.Transform.Factor().ToString());
                Log.PopIndent();
            }
        }

        /// <summary>
        /// By default forward is the model's front vector, north its north vector (front when there
        /// is none), and up its up vector. With mode flags set, BIMW360 and NWC models get the
        /// default Y-forward, Z-up axes. Other models may take north from the front vector or from
        /// the model rotation. The handedness is only logged; the result always reports
        /// right_handled true.
        /// </summary>
        internal static vim.CoordinateSystem FromNavis(Model model, GlobalConfig.ConfigFile.NavisCSModeFlags navisCSMode)
        {
            var forward_navis_unit = UnitVector3D.UnitY;
            var up_navis_unit = UnitVector3D.UnitZ;
            var forward = Geometry.ToVector3(model.FrontVector);
            var north = model.HasNorthVector ?
                Geometry.ToVector3(model.NorthVector) :
                forward;
            var up = Geometry.ToVector3(model.UpVector);

            // Example: right X, front Y, up Z give (X × Y)·Z = 1, so right-handed.
            var is_rh = model.RightVector.Cross(model.FrontVector).Dot(model.UpVector) > 0;
            Log.Write("cs is {0}", (is_rh ? "right_handled" : "left_handled"));

            // workaround for Navis bug: default CS on orienteering dialog differs from current file's front/up
            if (navisCSMode != GlobalConfig.ConfigFile.NavisCSModeFlags.None)
            {
                var modelType = ClashUtils.GetModelType(model);
                Log.Write($"modelType={modelType}");

                bool skipTransformCheckFlag = navisCSMode.HasFlag(GlobalConfig.ConfigFile.NavisCSModeFlags.ZeroTransform);
                // True when the root item's rotation tolerantly equals the model's rotation, as
                // the variable is named.
                bool matrixChanged = model.RootItem.Transform.Factor().Rotation.TolerantEquals(model.Transform.Factor().Rotation);
                // With the ZeroTransform flag and an identity model rotation, equal rotations are
                // not treated as the special case.
                if (matrixChanged && skipTransformCheckFlag && model.Transform.Factor().Rotation.IsIdentity())
                {
                    // NOTE: not all NWD really have transformed world root, so we have to check the transform for RootItem
                    matrixChanged = false;
                }

                bool alwaysUseDefautCS = modelType is SceneType.BIMW360 or SceneType.NWC;
                if (matrixChanged || alwaysUseDefautCS)
                {
                    if (alwaysUseDefautCS)
                        Log.Write($"use default cs for modelType={modelType}");
                    else if (matrixChanged)
                        // rare bug
                        Log.Write($"use default cs (model.RootItem.Rotation equals to model.Rotation)");

                    forward = Geometry.ToVector3(forward_navis_unit);
                    up = Geometry.ToVector3(up_navis_unit);
                    // North is kept only when the model has one that differs from front; otherwise
                    // it follows the new forward.
                    if ((!model.HasNorthVector) || model.FrontVector.TolerantEquals(model.NorthVector))
                        north = forward;
                    else
                    {
                        north = Geometry.ToVector3(model.NorthVector);
                        if (!model.FrontVector.TolerantEquals(forward_navis_unit))
                            Log.Write("north vector may be wrong!!");
                    }
                }
                else
                {
                    if (!model.FrontVector.TolerantEquals(model.NorthVector))
                        Log.Write(
                            "model.FrontVector DIFFERS from model.NorthVector. North vector from 'File Option->Orientation' dialog is ignored"
                        );

                    if (navisCSMode.HasFlag(GlobalConfig.ConfigFile.NavisCSModeFlags.UseFrontAsNorth) &&
                        vim.CoordinateSystem.IsAxisVector(forward))
                    {
                        Log.Write("front is axis vector");
                        north = model.HasNorthVector ?
                            Geometry.ToVector3(model.NorthVector) :
                            forward;
                    }
                    else if (navisCSMode.HasFlag(GlobalConfig.ConfigFile.NavisCSModeFlags.ExtractTransformFromFront))
                    {
                        Log.Write("extract rotation from front vector");
                        var ro = new Rotation3D(forward_navis_unit, model.FrontVector).Invert();
                        var rot = Transform3D.Multiply(new Transform3D(model.Transform.Factor().Rotation), new Transform3D(ro));
                        // Takes column 1 of the composed rotation, elements (0,1), (1,1) and
                        // (2,1), normalised, as both forward and north.
                        var n = new vim.Vector3d(rot.Linear.Get(0, 1), rot.Linear.Get(1, 1), rot.Linear.Get(2, 1))
                            .Normalise();
                        north = forward = n.ToVector3();
                    }
                }
            }

            return new vim.CoordinateSystem()
            {
                up = up,
                forward = forward,
                north = north,
                right_handled = true
            };
        }

        /// <summary>
        /// Export options: the private constructor sets defaults and applies registry-backed
        /// overrides. Create then passes them to GlobalConfig.LoadSettings with a settings file
        /// name. Setters are private, so values change only inside this class.
        /// </summary>
        internal class ExportSettings
        {
            const int Version = 0;

            public bool SplitNWDToScenes { get; private set; }
            public int MaxDepth { get; private set; }
            public bool NoProps { get; private set; }
            public bool SceneTransform { get; private set; }
            public bool SFL_props { get; private set; }
            public bool CheckGeomExist { get; private set; }
            public bool LogAllModelItem { get; private set; }
            public int FileVersion { get; private set; }
            public bool CheckCylinder { get; private set; }
            public bool UseDefaultModelMatrix { get; private set; }
            public bool AddNodeForMultiplyRoots { get; private set; }
            public int LimitedMeshPrecision { get; private set; }
            public bool SkipTextObjects { get; private set; }

            /// <summary>
            /// The unused int only separates this defaults-setting constructor from the
            /// parameterless one, which sets nothing.
            /// </summary>
            private ExportSettings(int dummy)
            {
                MaxDepth = 50;
                SplitNWDToScenes = true;
                NoProps = false;
                SceneTransform = false;
                SFL_props = true;
                CheckGeomExist = true;
                UseDefaultModelMatrix = false;
                AddNodeForMultiplyRoots = true;
                LimitedMeshPrecision = 1000;

                LoadFromRegistry();
            }

            /// <summary>
            /// Each value is replaced and logged only when the global config differs from the
            /// current default.
            /// </summary>
            void LoadFromRegistry()
            {
                int depth = GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
                if (MaxDepth != depth)
                {
                    Log.Write($"MaxDepth from registy = {depth}");
                    MaxDepth = depth;
                }

                // Fragmentation is on unless the disable_NavisFragmentation flag is set.
                var flag = !GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.disable_NavisFragmentation);
                if (SplitNWDToScenes != flag)
                {
                    Log.Write($"SplitNWDToScenes from registy = {flag}");
                    SplitNWDToScenes = flag;
                }

                flag = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.disable_NavisProperties);
                if (flag != NoProps)
                {
                    Log.Write($"NoProps from registy = {flag}");
                    NoProps = flag;
                }
            }

            /// <summary>
            /// Leaves every property at its type default (0 or false).
            /// </summary>
            public ExportSettings() { }

            /// <summary>
            /// The prototype carries defaults plus registry overrides. Its memberwise clone, all
            /// value-type properties, is passed as the defaults for the settings file.
            /// </summary>
            public static ExportSettings Create()
            {
                GlobalConfig.ResetLogFlags();

                var prototypeOptions = new ExportSettings(1);
                var defaultOptions = (ExportSettings)prototypeOptions.MemberwiseClone();
                return GlobalConfig.LoadSettings("navis_export_settings.txt", prototypeOptions, defaultOptions, s =>
                {
                    // LimitedMeshPrecision must be a power of ten. 1000 gives log10 3 and is kept;
                    // 500 gives 2.69 and is reset to 1000; a negative value gives NaN, which never
                    // equals itself, so it is reset too.
                    double d = Math.Log10(s.LimitedMeshPrecision);
                    if (d != Math.Truncate(d))
                    {
                        Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                        s.LimitedMeshPrecision = 1000;
                    }
                });
            }
        }

        /// <summary>
        /// Writes raw binary values, in the machine's byte order, to a file under the shared static
        /// Path. Path must be set before an instance is created.
        /// </summary>
        public class BinaryDumper : IDisposable
        {
            /// <summary>
            /// Static, so every dumper shares one folder; inside the class this name hides
            /// System.IO.Path, hence the fully qualified Combine below.
            /// </summary>
            public static string Path { get; set; }

            private Stream _destStream;

            public BinaryDumper(string destFilePath)
            {
                // File.OpenWrite does not truncate, so an existing longer file keeps its trailing
                // bytes.
                _destStream = File.OpenWrite(System.IO.Path.Combine(Path, destFilePath));
            }

            public void Write(double value)
            {
                // A double is written as 8 bytes and an int as 4.
                var arr = BitConverter.GetBytes(value);
                _destStream.Write(arr, 0, arr.Length);
            }

            public void Write(int value)
            {
                var arr = BitConverter.GetBytes(value);
                _destStream.Write(arr, 0, arr.Length);
            }

            /// <summary>
            /// Writes each int in sequence with no length prefix, so a reader must know the count.
            /// </summary>
            public void Write(IEnumerable<int> value)
            {
                foreach (int i in value)
                    Write(i);
            }

            public void Dispose()
            {
                // A second Dispose returns here, so disposing twice is harmless.
                if (_destStream is null)
                    return;

                _destStream.Close();
                _destStream = null;

                GC.SuppressFinalize(this);
            }
        }
    }






}
