/*
 * Walks a 12d model XML node and writes its contents into the export scene. Export12DModel opens a
 * Model entity, then exports primitive_3d children as triangle meshes and string_super children as
 * line meshes. Each exported item opens its own entity, and a nested Geometry entity is opened
 * only when the mesh has geometry. For each such mesh the scene adds the mesh and stores its
 * materials as a skin. It then records node data with identity transforms, using the mesh offset
 * as the geometry origin, and extends the bounding box. Each StartEntity is matched by a
 * DoneEntity, and Done releases the entity exporter.
 */
using System;
using amazon.lib;
using vim;
using System.Xml;


namespace Import12d
{
    class Scene : vimexp.Scene
    {

        Import12dEntityExport entityExport = null;
        public Scene(vimexp.Project.SceneStorageDesc sc, SceneDesc sceneDesc) : base(sc, true)
        {
            // The entity exporter writes into the same EntityStorage as the scene description.
            entityExport = new Import12dEntityExport(sc.EntityStorage);
            this.m_sceneDesc = sceneDesc;
            // Sets the unit scale in the shared utility from the scene descriptor before any
            // geometry is exported.
            ralveto.Utils.SetUnitScale(this.m_sceneDesc.GetUnitScale());
        }


        public void Export12DModel(System.Xml.XmlNode itemModel)
        {
            // Each StartEntity is followed by PushEntity on the base scene, so both track the same
            // item.
            entityExport.StartEntity(itemModel, XML12d_ElementType.Model);
            PushEntity();
            String name = null;
            foreach (XmlNode node in itemModel.ChildNodes)
            {
                if (node.Name == "name")
                {
                     name = node.InnerText;
                    break;
                }
            }

            // Only the contents of a children element are exported; other direct children of the
            // model are ignored.
            foreach (XmlNode node in itemModel.ChildNodes)
            {
                if (node.Name == "children")
                {
                    foreach (XmlNode child_node in node.ChildNodes)
                    {
                        if (child_node.Name == "primitive_3d" )
                        {
                         ExportPrimitive3d(child_node);
                        } else if (child_node.Name == "string_super" )
                        {
                            ExportStringSuper(child_node);
                        }
                    }

                }
            }
            entityExport.DoneEntity();
        }

        void ExportStringSuper(System.Xml.XmlNode string_superNode)
        {
            entityExport.StartEntity(string_superNode, XML12d_ElementType.StringSuper);
            PushEntity();

            Mesh m = new Mesh(string_superNode, XML12d_ElementType.StringSuper);
            // Without geometry, no Geometry entity or node data is created, but the StringSuper
            // entity is still closed below.
            if (m.CloseLocal())
            {
                var geometryId = entityExport.StartEntity(string_superNode, XML12d_ElementType.Geometry);
                PushEntity();
                Int32 mesh_id = Add(m);
                Int32 skin_id = m.StoreMaterials();

                vimexp.NodeData nodeData = new vimexp.NodeData()
                {
                    meshId = mesh_id,
                    meshCount = 1,
                    skinId = skin_id,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity()
                };

                // The geometry origin is set to the mesh's vOffset while the node transform stays
                // identity.
                nodeData.geometryTransform.Orig = new Vector3d(m.vOffset.x, m.vOffset.y, m.vOffset.z);


                // Node data is keyed by the hash of the mesh Id and tied to the Geometry entity
                // id.
                AddNodeData(m.Id.GetHashCode(), geometryId, nodeData);
                AddBBoxPoint(m, nodeData ?.transform);

                // Closes the Geometry entity; the DoneEntity that follows closes the StringSuper
                // entity.
                entityExport.DoneEntity();
            }

            entityExport.DoneEntity();

        }

        void ExportPrimitive3d(System.Xml.XmlNode itemPrimitive)
        {
            entityExport.StartEntity(itemPrimitive, XML12d_ElementType.Primitive);
            PushEntity();

            // A single material built from the primitive node serves every trimesh_3d child.
            Material mat = new Material(itemPrimitive);

            // A primitive can hold several trimesh_3d children, and each one becomes its own mesh
            // and Geometry entity.
            foreach (XmlNode node in itemPrimitive)
            {
                if (node.Name == "trimesh_3d")
                {
                    Mesh m = new Mesh(node, mat);
                    if (m.CloseLocal())
                    {
                        var geometryId = entityExport.StartEntity(node, XML12d_ElementType.Geometry);
                        PushEntity();

                        Int32 mesh_id = Add(m);
                        Int32 skin_id = m.StoreMaterials();

                        vimexp.NodeData nodeData = new vimexp.NodeData()
                        {
                            meshId = mesh_id,
                            meshCount = 1,
                            skinId = skin_id,
                            geometryTransform = vim.Transform_d.CreateIdentity(),
                            transform = vim.Transform_d.CreateIdentity()
                        };

                        nodeData.geometryTransform.Orig = new Vector3d(m.vOffset.x, m.vOffset.y, m.vOffset.z);


                        AddNodeData(m.Id.GetHashCode(), geometryId, nodeData);
                        AddBBoxPoint(m, nodeData == null ? null : nodeData.transform);

                        entityExport.DoneEntity();
                    }
                }
            }

            entityExport.DoneEntity();
        }

        public void Done()
        {
            entityExport.Done();
            // Cleared after Done, so any later export call on this scene throws
            // NullReferenceException.
            entityExport = null;
        }

    }
}
