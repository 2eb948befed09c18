/*
 * Builds exportable meshes from flat arrays and links them to materials already present in the
 * active scene part. The main constructor reads positions, UV values and surface triples,
 * resolving each surface's material from Export.CurrentScenePart.m_materials, so those materials
 * must be exported first. StoreMaterials later adds the collected materials and a linker to the
 * scene part. The parameterless constructor builds a fixed small box mesh that uses material 0.
 */
using System;
using System.Collections.Generic;
using vim;
using vimexp;
using Guid = vimexp.Guid;
using SurfaceDef = vimexp.SurfaceDef;

namespace Evvirel {
    public class Mesh : vim.Vimexp2.vMesh {
        private List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();
        public Guid m_linker_guid;
        public long m_hash;

        /// <summary>
        /// Positions are xyz triples of doubles and UVs a flat list of doubles. Surfaces are
        /// triples of boxed ints: material index, first face and face count, so a 6-element surface
        /// array defines two surfaces.
        /// </summary>
        public Mesh(object obj_pos, object obj_uv, object obj_surf, long hash) {
            _skinMaterials = new List<MaterialDesc>();
            m_hash = hash;
            Array v_pos = obj_pos as Array;
            Array v_uv = obj_uv as Array;
            Array v_surf = obj_surf as Array;
            int numSurfaces = v_surf.Length / 3;

            for (int i = 0; i < v_pos.Length / 3; i++) {
                base.AddPoint((double)v_pos.GetValue(i * 3), (double)v_pos.GetValue(i * 3 + 1), (double)v_pos.GetValue(i * 3 + 2));
            }

            foreach (double v in v_uv) {
                base.UV0.Add(v);
            }

            for (int j = 0; j < numSurfaces; j++) {
                SurfaceDef s = new SurfaceDef();
                int matIndex = (int)v_surf.GetValue(j * 3);
                _skinMaterials.Add(Export.CurrentScenePart.m_materials[matIndex]);
                s.first_face = (int)v_surf.GetValue(j * 3 + 1);
                s.face_count = (int)v_surf.GetValue(j * 3 + 2);
                base.data.surfaces.Add(s);
            }

            // Without explicit indexes each position gets its own index 0, 1, 2 and so on, so
            // every three points form one triangle.
            if (base.Indexes.Count == 0)
                foreach(var pos in base.Positions)
                    base.Indexes.Add((uint)(base.Indexes.Count));

            CheckFarMesh(true);
            CalculateGuid(0);
        }

        /// <summary>
        /// Returns the index the scene part assigns to the new linker.
        /// </summary>
        public int StoreMaterials() {
            MaterialLinker linker = new MaterialLinker();
            // add materials to the export scene (indexes need for material linker creation)
            foreach(MaterialDesc md in this._skinMaterials) {
                Export.CurrentScenePart.Add(md);
            }
            linker.SetMaterials(_skinMaterials);
            return Export.CurrentScenePart.Add(linker);
        }

        public Mesh() {
            // 108 floats give 36 points, which make 12 triangles forming a box from 1 to 1.6 on
            // each axis; the single surface below therefore covers 36 / 3 = 12 faces.
            float[] pos = {
                1.6f,1,1.6f,  1,1,1.6f,  1.6f,1.6f,1.6f,
                1,1,1.6f,  1,1.6f,1.6f,  1.6f,1.6f,1.6f,
                1.6f,1,1,  1.6f,1.6f,1,  1,1,1,
                1,1.6f,1,  1,1,1,  1.6f,1.6f,1,
                1,1,1.6f,  1,1,1,  1,1.6f,1,
                1,1,1.6f,  1,1.6f,1,  1,1.6f,1.6f,
                1.6f,1,1.6f,  1.6f,1.6f,1,  1.6f,1,1,
                1.6f,1,1.6f,  1.6f,1.6f,1.6f,  1.6f,1.6f,1,
                1.6f,1.6f,1,  1.6f,1.6f,1.6f,  1,1.6f,1,
                1,1.6f,1,  1.6f,1.6f,1.6f,  1,1.6f,1.6f,
                1.6f,1,1,  1,1,1,  1.6f,1,1.6f,
                1,1,1,  1,1,1.6f,  1.6f,1,1.6f
            };
            for (int i = 0; i < pos.Length; i += 3) {
                base.AddPoint(pos[i], pos[i + 1], pos[i + 2]);
            }
            _skinMaterials.Add(Export.CurrentScenePart.m_materials[0]);
            SurfaceDef s = new SurfaceDef();
            s.first_face = 0;
            s.face_count = base.NumPoints / 3;
            base.data.surfaces.Add(s);
            if (base.Indexes.Count == 0)
                foreach (var position in base.Positions)
                    base.Indexes.Add((uint)(base.Indexes.Count));
            base.CalculateGuid(0);
        }
    }
}
