using System.Collections.Generic;
using LitJson;
using vim;

namespace Evvirel
{
    /// <summary>
    /// One mesh of an object streamed by the native plug-in (OnMesh):
    /// { "PROPS": { name: value }, "POINTS": [x, y, z, ...] (mm), "INDEXES": [triangle corners],
    ///   "UV": [u, v per point] (optional), "MATERIAL": { see MaterialDesc } (optional) }.
    /// The points are in the object's space; the object's MATRIX places them.
    /// </summary>
    public class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// The object's properties: "Group>Property" keys, plus "name" and "LevelName".
        /// </summary>
        public Dictionary<string, string> m_porps = new Dictionary<string, string>();
        public Transform_d m_transform;
        public MaterialDesc m_material;

        /// <summary>
        /// At least one triangle whose corners all name a point.
        /// </summary>
        public bool isValid { get; private set; }

        public Mesh(JsonData jmesh, Transform_d tm)
        {
            m_transform = tm;

            if (jmesh.ContainsKey("PROPS"))
                foreach (string key in jmesh["PROPS"].Keys)
                    m_porps[key] = jmesh["PROPS"][key].ToString();

            var points = jmesh["POINTS"];
            for (int i = 0; i + 2 < points.Count; i += 3)
                AddPoint(Number(points[i]), Number(points[i + 1]), Number(points[i + 2]));

            var indexes = jmesh["INDEXES"];
            bool inRange = true;
            for (int i = 0; i < indexes.Count; i++)
            {
                int idx = (int)indexes[i];
                inRange &= idx >= 0 && idx < Positions.Count;
                Indexes.Add((uint)idx);
            }
            isValid = inRange && Indexes.Count >= 3 && Indexes.Count % 3 == 0;

            if (jmesh.ContainsKey("UV"))
                foreach (JsonData uv in jmesh["UV"])
                    UV0.Add(Number(uv));

            m_material = new MaterialDesc(jmesh.ContainsKey("MATERIAL") ? jmesh["MATERIAL"] : new JsonData());

            if (!isValid)
                return;
            data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = Indexes.Count / 3, type = vimexp.SurfaceDef.SurfaceType.ST_Regular });
            CheckFarMesh(true);
            CalculateGuid();
        }

        /// <summary>
        /// The object's placement: twelve numbers, BasisX, BasisY, BasisZ and the origin (mm).
        /// A missing or short matrix places the object as it is.
        /// </summary>
        public static Transform_d GetMatrix(JsonData jm)
        {
            var t = Transform_d.CreateIdentity();
            if (jm == null || !jm.IsArray || jm.Count < 12)
                return t;
            t.BasisX = new Vector3d(Number(jm[0]), Number(jm[1]), Number(jm[2]));
            t.BasisY = new Vector3d(Number(jm[3]), Number(jm[4]), Number(jm[5]));
            t.BasisZ = new Vector3d(Number(jm[6]), Number(jm[7]), Number(jm[8]));
            t.Orig = new Vector3d(Number(jm[9]), Number(jm[10]), Number(jm[11]));
            return t;
        }

        /// <summary>
        /// A JSON number, whether written with a fraction or without.
        /// </summary>
        public static double Number(JsonData n)
        {
            if (n.IsDouble) return (double)n;
            if (n.IsLong) return (long)n;
            return (int)n;
        }
    }
}
