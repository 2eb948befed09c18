/*
 * Turns FBX scene settings into a scene descriptor and converts FBX node matrices into the
 * exporter's transform types. The descriptor constructor sets a fixed camera at the origin looking
 * along +Z with +Y up, and maps the file's unit name, ignoring case, onto vimexp units. Utils
 * reads either a node's own matrix or its geometry matrix and lays out its first three columns as
 * basis vectors and origin, or as a ralveto Matrix4; an overload combines a translation with it.
 * ViewPoints turns a camera node into a perspective viewpoint on the project's VSHEETS plans
 * exporter, which holds viewpoint and sheet lists and a temp folder path.
 */
using System;
using amazon.lib;
using System.Collections.Generic;
using System.IO;
using FbxWrapper;
using vimexp;

namespace ImportFBX
{
    public class FBX_SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public FBX_SceneDesc(FbxWrapper.Scene model)
        {
            // The camera is the same for every file: origin position, +Y up, +Z direction.
            this.data.cam_pos = new vim.Vector3();
            this.data.cam_up = new vim.Vector3();
            this.data.cam_pos.x = 0;
            this.data.cam_pos.y = 0;
            this.data.cam_pos.z = 0;

            this.data.cam_up.x = 0;
            this.data.cam_up.y = 1.0f;
            this.data.cam_up.z = 0;

            this.data.cam_dir = new vim.Vector3();
            this.data.cam_dir.x = 0;
            this.data.cam_dir.y = 0;
            this.data.cam_dir.z = 1.0f;

            // ToLower makes matching case-insensitive, so "Meters" maps to METERS; a null UnitType
            // would throw NullReferenceException here.
            var unit_type_string = model.UnitType.ToLower();

            if (unit_type_string == "feet")
            {
                this.data.units = vimexp.Units.FEET;
            }
            else if (unit_type_string == "meters")
            {
                this.data.units = vimexp.Units.METERS;
            }
            else if (unit_type_string == "millimeters")
            {
                this.data.units = vimexp.Units.MILLIMETERS;
            }
            else if (unit_type_string == "inches")
            {
                this.data.units = vimexp.Units.INCHES;
            }
            else if (unit_type_string == "centimeters")
            {
                this.data.units = vimexp.Units.CENTIMETERS;
            }
            else if (unit_type_string == "miles")
            {
                this.data.units = vimexp.Units.MILES;
            }
            else
            {
                // Any other name, such as "kilometers", leaves data.units at its prior value and
                // is only logged.
                Log.Write("unknown units '{0}'", unit_type_string);
            }

            Log.Write($"Unit : [{this.data.units}]");
        }

    }

    class Utils
    {
        //uses geometry transform ordinary transform
        public static vim.Transform_d GetTransform(SceneNode node, bool isGeometryTransform = false)
        {
            Matrix4 m;
            if (isGeometryTransform)
                m = node.GeometryTransform3D;
            else
                m = node.Transform3D;

            var query = new vim.Transform_d
            {
                // Transpose
                BasisX = new vim.Vector3d { x = m.m00, y = m.m01, z = m.m02 },
                BasisY = new vim.Vector3d { x = m.m10, y = m.m11, z = m.m12 },
                BasisZ = new vim.Vector3d { x = m.m20, y = m.m21, z = m.m22 },
                Orig = new vim.Vector3d { x = m.m30, y = m.m31, z = m.m32 },
            };

            return query;
        }

        /// <summary>
        /// Copies the same 4x3 block into _11.._43; the fourth column is left as the Matrix4(false)
        /// constructor sets it.
        /// </summary>
        public static ralveto.Matrix4 GetMatrix(SceneNode node, bool isGeometryTransform = false)
        {
            Matrix4 m;
            if (isGeometryTransform)
                m = node.GeometryTransform3D;
            else
                m = node.Transform3D;

            var query = new ralveto.Matrix4(false)
            {
                // Transpose
                _11 = m.m00,
                _12 = m.m01,
                _13 = m.m02,
                _21 = m.m10,
                _22 = m.m11,
                _23 = m.m12,
                _31 = m.m20,
                _32 = m.m21,
                _33 = m.m22,
                _41 = m.m30,
                _42 = m.m31,
                _43 = m.m32,
            };

            return query;
        }


        /// <summary>
        /// When GetTransform yields null or compares equal to identity, the translation alone is
        /// returned; otherwise RelToAbs combines the translation with the geometry transform.
        /// </summary>
        internal static vim.Transform_d GetTransform(SceneNode node, vimexp.Vector3d offset, bool isGeometryTransform = false)
        {
            vim.Transform_d vTranslate = vim.Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
            vim.Transform_d trmGeom = GetTransform(node, isGeometryTransform);
            if (trmGeom == null || trmGeom == vim.Transform_d.CreateIdentity())
                return vTranslate;
            else
            {
                vim.Transform_d r2 = trmGeom;
                return vim.Transform_d.RelToAbs(vTranslate, r2);
            }
        }
    }

    internal static class ViewPoints
    {
        /// <summary>
        /// Position is the world origin row divided by scale, e.g. (100,0,50) with scale 100 gives
        /// (1,0,0.5). Forward and up come from rows 0 and 1 with X negated and Y, Z swapped, Z
        /// negated: row (1,0,0) gives forward (-1,0,0). Both guid and name are the node name.
        /// </summary>
        public static void AddViewPoint(vimexp.Project project, SceneNode node, float scale, BindingData bindData, string sceneName)
        {
            Matrix4 m = node.World3D;
            // planesExp must already be a VSHEETS; otherwise pl is null and pl.Add throws.
            VSHEETS pl = project.planesExp as VSHEETS;
            var cameraTransform = new vim.CameraTransform5
            {
                position =
                    vim.Vector3d.FromNative<vim.Vector3d>(new vim.Vector3d() { x = m.m30, y = m.m31, z = m.m32 }) /
                    scale,
                forward = new vim.Vector3() { x = -(float)m.m00, y = (float)m.m02, z = -(float)m.m01 },
                up = new vim.Vector3() { x = -(float)m.m10, y = (float)m.m12, z = -(float)m.m11 },
                fov = 45.0f,
                type = vim.CameraTransform5.CameraType.Perspective,
                viewToWorldScale = 1.0f
            };

            var v5 = new vim.SViewPoint5Import
            {
                guid = node.Name,
                name = node.Name,
                camera = cameraTransform,
                owningSourceId = sceneName
            };
            v5.SetBindingData(bindData);

            pl.Add(v5);
        }
    }

    public class VSHEETS : ralveto.PlansExporter
    {
        public string m_tempPath;
        public string thumbDir;

        /// <summary>
        /// Starts with empty viewpoint and sheet lists; the temp and thumbnail paths are only
        /// computed here, nothing is created on disk.
        /// </summary>
        public VSHEETS(Project prj) : base(prj)
        {
            viewpoints = new vim.SViewPoints();
            viewpoints.viewpoints = new List<vim.SViewPoint>();
            sheets = new vim.SSheetsImport();
            sheets.Items = new List<vim.SSheetImport>();

            m_tempPath = Path.GetTempPath() + "EvvirelPlans\\";
            thumbDir = Path.Combine(m_tempPath, ".thumbnails");
            IsSheetBindingOnly = false;
        }

        public override string SheetCategoryName => "Sheet";

        /// <summary>
        /// Always ".png"; assigned values are ignored by the empty setter.
        /// </summary>
        public override string SheetExt
        {
            get { return ".png"; }
            protected set { }
        }
    }
}
