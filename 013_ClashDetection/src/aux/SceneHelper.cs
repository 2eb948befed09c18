/*
 * Small scene helpers: a test of whether a Y coordinate falls in a band around a given height, and
 * a debug triangle drawn as a temporary mesh object with a solid color and no shadows.
 */
using UnityEngine;

namespace aux
{
    public static class SceneHelper
    {
        /// <summary>
        /// True only when objY lies strictly between 9.84252 below height and 3.28084 above it. For
        /// height 10, objY 12 gives diff 2 (true), and objY 0 gives diff -10 (false).
        /// </summary>
        public static bool IsObjectMatchHeight(float objY, float height)
        {
            float diff = objY - height;
            return diff > -9.84252f && diff < 3.28084f;
        }

        public static void DrawCube(UnityEngine.Vector3 pos, UnityEngine.Color color, float scale = 0.3f, float time = 0)
        {            
        }

        public static void DrawPlane(Vector3[] vertices, Color color, float time = 0)
        {
        }

        public static GameObject DrawTriangle(Vector3[] vertices, Color color, float time = 0, bool destroy = true)
        {
            GameObject go = new GameObject("plane");
            MeshFilter meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.mesh = SectionPlaneModel.CreatePlane();
            // The index list names the triangle twice with opposite winding, so the triangle shows
            // from both sides.
            meshFilter.mesh.triangles = new int[6] { 0, 1, 2, 2, 1, 0 };
            meshFilter.mesh.SetIndices(new int[] { 0, 1, 2, 2, 1, 0 }, MeshTopology.Triangles, 0);
            meshFilter.mesh.vertices = vertices;            

            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.material.shader = Shader.Find("Custom/SolidColorZTest");
            meshRenderer.material.color = color;
            // time is the delay in seconds passed to Destroy; with destroy false the caller owns
            // the object and must remove it.
            if (destroy)
            {
                GameObject.Destroy(go, time);
            }
            return go;
        }        
    }

}
