/*
 * Each time the camera culls, draws 100 copies of a mesh around a reference object with one
 * instanced draw call. The matrices live in a static array. The first call puts instance 0 at the
 * reference's position and the rest at random points within 50 units of it. Later calls keep each
 * stored position and only apply the reference's current rotation and scale, so positions don't
 * follow later moves of the reference.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class InstansingTestController : MonoBehaviour
{
    [SerializeField]
    Mesh mesh;

    [SerializeField]
    Material material;

    [SerializeField]
    GameObject reference;

    const int instancesCount = 100;
    const float radius = 50.0f;
    /// <summary>
    /// Static, so every component of this type shares one array, and the array survives for the
    /// rest of the run.
    /// </summary>
    static Matrix4x4[] instancingMatricies;

    private void OnPreCull()
    {
        var matricies = GetMatriciesForInstancingTest(reference.transform.position, reference.transform.rotation, reference.transform.localScale);

        Graphics.DrawMeshInstanced(mesh, 0, material, matricies);
    }

    static Matrix4x4[] GetMatriciesForInstancingTest(Vector3 origin, Quaternion rot, Vector3 scale)
    {
        if (instancingMatricies != null)
        {
            //RECALCULATIONS
            for (int i = 0; i < instancesCount; ++i)
            {
                // Reads back the position stored in the matrix, so only rotation and scale are
                // refreshed.
                var position = SteamVR_Utils.GetPosition(instancingMatricies[i]);

                instancingMatricies[i].SetTRS(position, rot, scale);
            }

            return instancingMatricies;
        }
        else
        {
            instancingMatricies = new Matrix4x4[instancesCount];

            Matrix4x4 m = new Matrix4x4();
            Vector3 pos = origin;
            for (int i = 0; i < instancesCount; ++i)
            {
                m.SetTRS(pos, rot, scale);
                instancingMatricies[i] = m;
                // The offset is computed for the next iteration, so instance 0 sits exactly at the
                // origin.
                pos = origin + (UnityEngine.Random.insideUnitSphere * radius); // compute a position for the next mesh
            }

            return instancingMatricies;
        }
    }
}
