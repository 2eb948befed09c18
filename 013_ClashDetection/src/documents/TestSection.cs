using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace documents
{
    static class TestSection
    {
        /// <summary>
        /// Returns true when the stored planes do not match the current clipping state, and false
        /// when they agree. A null list counts as zero planes.
        /// </summary>
        public static bool Test(List<SPlane5> vimPlanes)
        {
            bool result = false;

            int count = vimPlanes != null ? vimPlanes.Count : 0;
            // Section clipping counts as active only when general clipping is on as well.
            bool isSectionClipping = SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping;
            bool isCubeClipping = SceneBuilder.Instance.IsClippingCube;

            // if count equal 0 but we clipping files and plane - something wrong, count > 0 but no clipping - something wrong.
            result |= isSectionClipping && count == 0;
            result |= !isSectionClipping && count > 0;

            // The checks below run only when both counts already agree, and only for active
            // section clipping.
            if (result == false && 
                isSectionClipping)
            {
                if (isCubeClipping)
                {
                    // count can't be more than 6 in case of cube otherwise SOMETHING WENT WRONG
                    if (count != 6)
                    {
                        result = true;
                    }
                    else
                    {
                        // The loops read entries 0 to 5, so clippingBoxPlanes must hold at least
                        // six planes.
                        List<UnityEngine.Plane> cubeClipPlaneList = SceneBuilder.Instance.clippingBoxPlanes;

                        // check all file planes should appears in cubeClipPlaneList
                        for (int vimPlaneIndex = 0; vimPlaneIndex < 6; ++vimPlaneIndex)
                        {
                            // stop if result is true
                            if (result)
                            {
                                return result;
                            }

                            bool isFindedPlane = false;
                            SPlane5 vimPlane = vimPlanes[vimPlaneIndex];

                            // check if file plane is in cubeClipPlaneList
                            for (int clipPlaneIndex = 0; clipPlaneIndex < 6; ++clipPlaneIndex)
                            {
                                // dot < 0.97 - sdk did not preserve transformation for plane in this file
                                UnityEngine.Plane plane = cubeClipPlaneList[clipPlaneIndex];
                                // Stored normals point opposite to Unity's, hence the negation. A
                                // dot product above 0.97 means the normals are within about 14
                                // degrees of each other.
                                if (Vector3.Dot(-vimPlane.normal.toUnity2(), plane.normal) > 0.97f)
                                {
                                    isFindedPlane = true;
                                    // A clip plane that faces the same way but sits elsewhere
                                    // fails the whole check at once.
                                    if (!IsTheSame(vimPlane, plane))
                                    {
                                        return true;
                                    }
                                }
                            }

                            // if file plane is not in cubeClipPlaneList: Result is True
                            if (isFindedPlane == false)
                            {
                                result = true;
                            }
                        }
                    }
                }
                else
                {
                    // count should be 1 in case of mode "single section clipping mode"
                    if (count != 1)
                    {
                        result = true;
                    }
                    else
                    {
                        result |= !IsTheSame(vimPlanes[0], SceneBuilder.Instance.ClippingPlane);
                    }
                }
            }

            return result;
        }

        private static bool IsTheSame(SPlane5 vimPlane, UnityEngine.Plane plane)
        {
            bool isTheSame = true;
            // Negating both the normal and the distance converts the stored plane into Unity's
            // sign convention before comparing.
            var normal = -vimPlane.normal.toUnity2();
            float distance = (float)(-vimPlane.dist);

            isTheSame &= Approximately(plane.normal.x, normal.x);
            isTheSame &= Approximately(plane.normal.y, normal.y);
            isTheSame &= Approximately(plane.normal.z, normal.z);
            isTheSame &= Approximately(plane.distance, distance);

            return isTheSame;
        }

        /// <summary>
        /// One absolute tolerance of 0.1 serves for the normal components and the distance. For
        /// example, distances 2.05 and 2.0 match, while 2.15 and 2.0 do not.
        /// </summary>
        private static bool Approximately(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.1;
        }
    }
}
