/*
 * Converts viewpoints described in JSON into camera viewpoints for the export sheets.
 * AddViewPoints parses the string and passes each element of the "VIEWPOINTS" array to
 * AddViewpoints. That method builds a perspective camera, optional section planes from the clip
 * box, and binding data from the current scene part, then adds the viewpoint to vsheets.
 */
using System.Collections.Generic;
using vim;
using vimexp;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    class ViewPoints
    {
        public static void AddViewPoints(string jstr, VSHEETS vsheets, ulong sceneId)
        {
            var jd = LitJson09.JsonMapper.ToObject(jstr);
            foreach (LitJson09.JsonData vp in jd["VIEWPOINTS"])
            {
                AddViewpoints(vp, vsheets, sceneId);
            }
        }

        public static void AddViewpoints(LitJson09.JsonData jd, VSHEETS vsheets, ulong sceneId)
        {
            // Coordinates and clip sizes are divided by 304.8, the number of millimetres in a
            // foot; direction and up vectors are only remapped, not scaled.
            double uR = 304.8;

            var vc = Export.CurrentScenePart.BindData;

            // Axes are remapped as (X, Y, Z) to (-X, Z, -Y). Example: FROM_PT (3048, 6096, 0)
            // gives position (-10, 0, -20).
            vim.Vector3d position = new Vector3d()
            {
                x = -(double)jd["FROM_PT"]["X"] / uR,
                y = (double)jd["FROM_PT"]["Z"] / uR,
                z = -(double)jd["FROM_PT"]["Y"] / uR,

            };

            vim.Vector3 forward = new Vector3()
            {
                x = -(float)((double)jd["DIR"]["X"]),
                y = (float)((double)jd["DIR"]["Z"]),
                z = -(float)((double)jd["DIR"]["Y"])
            };

            vim.Vector3 up = new Vector3()
            {
                x = -(float)((double)jd["UP"]["X"]),
                y = (float)((double)jd["UP"]["Z"]),
                z = -(float)((double)jd["UP"]["Y"])
            };
            
            var camera = new vim.CameraTransform5()
            {
                position = position,
                forward = forward,
                up = up,
                type = vim.CameraTransform5.CameraType.Perspective,
                fov = 45.0f,
                viewToWorldScale = 1.0f
            };

            // The name is also used as the guid, so two viewpoints with the same name get the same
            // guid; the owning source is the scene file name without its extension.
            vim.SViewPoint5Import viewPoint = new vim.SViewPoint5Import()
            {
                name = (string)jd["NAME"],
                guid = (string)jd["NAME"],
                camera = camera,
                owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Export.m_scene_name)
            };
            viewPoint.sections = new List<vim.SPlane5>();

            // Each home viewpoint overwrites homeGuid, so when several are flagged the last one
            // added wins.
            if ((bool)jd["IS_HOME"])
            {
                vsheets.Viewpoints5.homeGuid = viewPoint.guid;
            }

            // CLIP is read by index: 0 turns clipping on when positive, 1, 3 and 2 give the box
            // point's x, y and z, and 5, 6 and 7 give depth, width and height.
            var clipActivator = (double)jd["CLIP"][0];

            if (clipActivator > 0)
            {
                var visib = new vim.Vector3d()
                {
                    x = (double)jd["CLIP"][1] / uR,
                    y = (double)jd["CLIP"][3] / uR,
                    z = (double)jd["CLIP"][2] / uR,
                };
                var widthclip = (double)jd["CLIP"][6] / uR;
                var depthclip = (double)jd["CLIP"][5] / uR;
                var heightclip = (double)jd["CLIP"][7] / uR;
                var angleclip = (double)jd["CLIP"][4];

                // Six axis-aligned planes are built in pairs with opposite normals: along Y from
                // the point's y and the height, along X from x and the depth, along Z from z and
                // the width. Example: point x 10 and depth 5 give the +X plane dist 15 and the -X
                // plane dist -5.
                vim.SPlane5 Northern_plane = new SPlane5()
                {
                    dist = -visib.y,
                    normal = new Vector3()
                    {
                        x = 0,
                        y = 1,
                        z = 0,
                    }
                };
                vim.SPlane5 Southern_plane = new SPlane5()
                {
                    dist = Northern_plane.dist + heightclip,
                    normal = new Vector3()
                    {
                        x = 0,
                        y = -1,
                        z = 0,
                    }
                };
                vim.SPlane5 Eastern_plane = new SPlane5()
                {
                    dist = visib.x + depthclip,
                    normal = new Vector3()
                    {
                        x = 1,
                        y = 0,
                        z = 0,
                    }
                };
                vim.SPlane5 Western_plane = new SPlane5()
                {
                    dist = -(visib.x - depthclip),
                    normal = new Vector3()
                    {
                        x = -1,
                        y = 0,
                        z = 0,
                    }
                };
                vim.SPlane5 Horizont_plane = new SPlane5()
                {
                    dist = -(visib.z + widthclip),
                    normal = new Vector3()
                    {
                        x = 0,
                        y = 0,
                        z = -1,
                    }
                };
                vim.SPlane5 Below_horizont_plane = new SPlane5()
                {
                    dist = visib.z - widthclip,
                    normal = new Vector3()
                    {
                        x = 0,
                        y = 0,
                        z = 1,
                    }
                };

                // The planes are attached only when the height is positive; otherwise clipping is
                // switched on but the viewpoint gets no sections.
                if (heightclip > 0)
                {
                    viewPoint.sections.Add(Northern_plane);
                    viewPoint.sections.Add(Southern_plane);
                    viewPoint.sections.Add(Eastern_plane);
                    viewPoint.sections.Add(Western_plane);
                    viewPoint.sections.Add(Horizont_plane);
                    viewPoint.sections.Add(Below_horizont_plane);
                }
            }

            amazon.lib.Log.Write("View-Point added: {0}, position: {1},{2},{3}",
                viewPoint.name, camera.position.x, camera.position.y, camera.position.z);

            // Binding data from the current scene part is attached before the viewpoint is added
            // to vsheets.
            vimexp.SViewpointExtensions.SetBindingData(viewPoint, vc);
            vsheets.Add(viewPoint);
        }
    }
}
