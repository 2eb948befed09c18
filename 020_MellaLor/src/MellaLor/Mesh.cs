/*
 * Collects one OBJ mesh line by line on top of the vMesh base. The v, vn and vt lines append to
 * its Positions, Normals and TexCoords lists, while face lines append zero-based indices to three
 * pending lists. AddSurface moves the pending lists into the surface arrays, and Check validates
 * those arrays against the attribute counts before the mesh is stored. The scene parser decides
 * when each step runs and replaces the mesh after each store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using vimexp;

namespace MellaLor
{
    internal class Mesh : Vim2.vMesh
    {
        /// <summary>
        /// Pending zero-based indices from face lines, moved into the surface arrays by AddSurface.
        /// </summary>
        List<int> vIndexes = new List<int>();
        List<int> nIndexes = new List<int>();
        List<int> tIndexes = new List<int>();

        /// <summary>
        /// Read by the scene's StoreMesh as the translation of the stored mesh's geometry
        /// transform.
        /// </summary>
        public Vector3d vOffset;

        /// <summary>
        /// Every mesh starts with a zero data.offset. Only meshes after the first get a new
        /// vertices list; the first keeps the list the base class set up.
        /// </summary>
        public Mesh(bool isFirstMesh)
        {
            data.offset = new Vector3d(0, 0, 0);

            if (!isFirstMesh)
            {
                vertices = new List<Vertex>();
            }
        }

        /// <summary>
        /// Expects words[1] to words[3]. A missing word throws IndexOutOfRangeException, while an
        /// unparsable one leaves that coordinate as the new Vertex had it. Parsing uses the
        /// invariant culture, so '.' is always the decimal separator.
        /// </summary>
        public void AddPosition(string[] words)
        {
            Vertex vert = new Vertex();

            float x, y, z, w;
            if (float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) vert.position.x = x;
            if (float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) vert.position.y = y;
            if (float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) vert.position.z = z;
            // An optional w divides all three coordinates, so "v 2 4 6 2" gives (1, 2, 3); a w of
            // 0 yields infinities or NaN under float division.
            if (words.Length > 4 && float.TryParse(words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
            {
                vert.position.x /= w;
                vert.position.y /= w;
                vert.position.z /= w;
            }

            // Face indices are added to vIndexes separately, by AddIndexes_t.
            Positions.Add(vert.position);
        }

        /// <summary>
        /// Parses like AddPosition but without w, and the parsed value goes to Normals.
        /// </summary>
        public void AddNormal(string[] words)
        {
            Vertex vert = new Vertex();

            float x, y, z;
            if (float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) vert.normal.x = x;
            if (float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) vert.normal.y = y;
            if (float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) vert.normal.z = z;

            Normals.Add(vert.normal);
        }

        /// <summary>
        /// u and v are required, and the third coordinate is read only when it is present.
        /// </summary>
        public void AddTextureCoordinate(string[] words)
        {
            Vertex vert = new Vertex();

            float x, y, z;
            if (float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) vert.uv.x = x;
            if (float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) vert.uv.y = y;
            if (words.Length > 3 && float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) vert.uv.z = z;

            TexCoords.Add(vert.uv);
        }

        /// <summary>
        /// Each corner "v/t/n" is split on '/', and each index is converted from OBJ's one-based
        /// form to zero-based. Texture and normal indices are added only when they are present and
        /// numeric, so "1//3" adds vertex 0 and normal 2 but no texture index. A non-numeric vertex
        /// index throws from int.Parse, and negative OBJ indices stay negative, which later makes
        /// Check return false.
        /// </summary>
        public void AddIndexes_t(string[] words, bool isTriangle)
        {
            if (isTriangle)
            {
                // When the line contains '/', only the first three corners are read. For example,
                // "f 1/2/3 4/5/6 7/8/9 10/11/12" adds vertices 0,3,6, textures 1,4,7 and normals
                // 2,5,8, and drops the fourth corner. Without '/', every corner is added.
                for (int i=1, k=0; i < words.Length && k < 3; ++i, ++k)
                {
                    var words1 = words[i].Split('/');
                    vIndexes.Add(int.Parse(words1[0]) - 1);
                    if (words1.Length > 1 && int.TryParse(words1[1], out int temp)) tIndexes.Add(temp - 1);
                    if (words1.Length > 2 && int.TryParse(words1[2], out temp)) nIndexes.Add(temp - 1);
                }
            }
            else
            {
                for (int i = 1, k = 0; i < words.Length; ++i, ++k)
                {
                    var words1 = words[i].Split('/');
                    vIndexes.Add(int.Parse(words1[0]) - 1);
                    if (words1.Length > 1 && int.TryParse(words1[1], out int temp)) tIndexes.Add(temp - 1);
                    if (words1.Length > 2 && int.TryParse(words1[2], out temp)) nIndexes.Add(temp - 1);

                }
            }
        }

        /// <summary>
        /// surface is always replaced, even by an empty array. The normal and texture arrays are
        /// replaced only when indices were collected; otherwise the previous arrays remain.
        /// </summary>
        public void AddSurface()
        {
            surface = vIndexes.ToArray();

            vIndexes.Clear();

            if (nIndexes.Count > 0)
            {
                surface_normals = nIndexes.ToArray();
                nIndexes.Clear();
            }
            if (tIndexes.Count > 0)
            {
                surface_texcoords = tIndexes.ToArray();
                tIndexes.Clear();
            }
        }

        /// <summary>
        /// Returns false for a missing or empty surface, or for any vertex index outside Positions.
        /// It throws when the normal array and Normals disagree on whether they exist, or when a
        /// normal index is out of range. Texture indices are not checked.
        /// </summary>
        public bool Check()
        {
            if (surface == null || surface.Length == 0)
            {
                return false;
            }

            var max_normal = Normals.Count;

            // full check 
            {
                // A mismatch here is treated as a broken mesh, and the exception propagates to the
                // caller instead of the mesh being skipped.
                if (max_normal > 0 && surface_normals == null)
                {
                    throw new InvalidOperationException("surface_normals is null when normals exists");
                }

                if (max_normal == 0 && surface_normals != null)
                {
                    throw new InvalidOperationException("surface_normals is not null when normals not exists");
                }
            }

            var max_position = Positions.Count;
            // surface_normals is read at the same position as each surface entry, so it is
            // expected to be at least as long as surface.
            for (var i = 0; i < surface.Length; ++i)
            {
                int pos = surface[i];
                if (pos < 0 || pos >= max_position)
                {
                    return false;
                }

                if (max_normal > 0)
                {
                    int normal = surface_normals[i];
                    if (normal < 0 || normal >= max_normal)
                    {
                        throw new InvalidOperationException(string.Format("invalid surface_normals index={0} normal={1} normals={2}", i, normal, max_normal));
                    }
                }
            }
            return true;
        }
    }
}
