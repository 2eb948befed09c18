/*
 * Turns a flat array of viewpoint data into imported viewpoints on a sheet collection, reading
 * twelve entries per viewpoint. Each one is converted into a camera, named, bound to the current
 * scene part, owned by the exporting document and added, and the first becomes the home view.
 */
using System;
using vim;
using vimexp;

namespace Beldelin
{
    class Viewpoints
    {
        //CREATE VIEWPOINTS
        public static void CreateViewpoints(Object obj_viewpoints, VSHEETS sheets)
        {
            // A null or non-array argument leaves arr null, and arr.Length then throws.
            Array arr = obj_viewpoints as Array;
            BindingData binding = Export.CurrentScenePart.BindData;
            // Integer division, so trailing entries short of a full block of twelve are skipped.
            int count = arr.Length / 12;
            for (int i = 0; i < count; i++)
            {  
                CameraTransform5 cam = new CameraTransform5();
                // Swaps y and z and negates two axes, and divides position by 12; for example (24,
                // 36, 12) becomes (-2, 1, -3).
                cam.position.x = -(double)arr.GetValue(i * 12 + 0) / 12;
                cam.position.y = +(double)arr.GetValue(i * 12 + 2) / 12;
                cam.position.z = -(double)arr.GetValue(i * 12 + 1) / 12;

                // Direction vectors get the same axis swap but no division by 12. Each element
                // must be a boxed double, or the unboxing cast fails.
                cam.forward.x = -(float)(double)arr.GetValue(i * 12 + 3);
                cam.forward.y = +(float)(double)arr.GetValue(i * 12 + 5);
                cam.forward.z = -(float)(double)arr.GetValue(i * 12 + 4);

                cam.up.x = -(float)(double)arr.GetValue(i * 12 + 6);
                cam.up.y = +(float)(double)arr.GetValue(i * 12 + 8);
                cam.up.z = -(float)(double)arr.GetValue(i * 12 + 7);

                cam.fov = (float)(double)arr.GetValue(i * 12 + 9);

                // Entry 10 must be a boxed bool: true gives a perspective camera and false an
                // orthogonal one.
                cam.type = (bool)arr.GetValue(i * 12 + 10) == true ? CameraTransform5.CameraType.Perspective : CameraTransform5.CameraType.Orthogonal;
                cam.viewToWorldScale = 1;

                // Appending the index to the name keeps guids distinct when two viewpoints share a
                // name.
                var sViewpoint = new SViewPoint5Import()
                {
                    guid = (string)arr.GetValue(i * 12 + 11) + i,
                    name = (string)arr.GetValue(i * 12 + 11),
                    camera = cam
                };
                sViewpoint.owningSourceId = Export.m_docId;
                sViewpoint.SetBindingData(binding);

                // The home guid is built the same way as the first viewpoint's guid, so the two
                // match.
                if (i == 0)
                {
                    sheets.Viewpoints5.homeGuid = (string)arr.GetValue(i * 12 + 11) + i;
                }

                sheets.Add(sViewpoint);
            }
        }       
    }
}
