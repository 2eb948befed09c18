/*
 * Models a position component with a translation, an optional 3x3 rotation and a scale, linked to
 * a parent and children, and adds it as a Component to the SceneDef on save. Placement composes by
 * applying an ancestor's rotation and translation to a child's values, walking up the parents to
 * get absolute placement. Ids are derived from a hash of the transform and related ids, or made
 * random on first read. Lock freezes the id, property id, tool id and scale.
 */
namespace vim.Vimexp2
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using amazon.lib;
    using ralveto;
    using vimexp;
    using Guid = vimexp.Guid;
    using Matrix3x3d = vimexp.Matrix3x3d;

    public class vPos_component : IVIMEXP_Object, IComponent
    {
        /// <summary>
        /// Constant guid combined with the parent's Id in CalculateGuid whenever a parent is set.
        /// </summary>
        private static readonly Guid parentPosGuid = vimexp.Utils.LongToGUID(Hash.Long("ParentPosComp", 0), 0);

        protected Component data = new Component { type = vimexp.ComponentType.POS };
        public uint blobId;
        public vimexp.PosCompData.Flags flags;
        private string ifcGuid;
        private IComponent parent;
        private List<IComponent> parents;

        /// <summary>
        /// if true this position must be duplicated with a new id when saving
        /// </summary>
        public bool clone;

        public vPos_component()
        {
            this.data.rotationD = null;
        }

        /// <summary>
        /// Copy constructor: copies the rotation matrix through Copy and assigns the position;
        /// scale, ids, parent and the other fields are not carried over.
        /// </summary>
        public vPos_component(vPos_component other)
        {
            this.data.rotationD = other.data.rotationD != null ? other.data.rotationD.Copy() : null;
            this.data.position = other.data.position;
        }

        #region IVIMEXP_Object Members

        public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.POS_COMPONENT;

        public ushort VIMEXP_object_version => 1;

        private bool locked;

        public bool Locked => locked;

        /// <summary>
        /// Once locked, the setters for Id, data_prop_id, data_authoring_tool_id and data_scale,
        /// and CalculateGuid, throw InvalidOperationException; nothing unlocks it.
        /// </summary>
        public void Lock()
        {
            locked = true;
        }

        public Guid Id
        {
            // Reading an empty id stores a random one with hi cleared, so later reads return the
            // same value; this runs even when locked, since it bypasses the setter.
            get
            {
                if (data.id.IsEmpty())
                {
                    data.id = Guid.NewGuid();
                    data.id.hi = 0;
                }
                return data.id;
            }

            set
            {
                if (Locked)
                {
                    throw new InvalidOperationException("vPos_component.set_id for locked");
                }
                data.id = value;
            }
        }

        public virtual void UpdatePropId()
        {
        }

        public Guid data_prop_id
        {
            get => data.prop_id;

            set
            {
                if (Locked)
                {
                    throw new InvalidOperationException("vPos_component.set_data_prop_id for locked");
                }
                data.prop_id = value;
            }
        }

        public string data_authoring_tool_id
        {
            get => data.authoring_tool_id;

            set
            {
                if (Locked)
                {
                    throw new InvalidOperationException("vPos_component.set_data_authoring_tool_id for locked");
                }
                data.authoring_tool_id = value;
            }
        }


        public Vector3d data_position => data.position;
        public Matrix3x3d data_rotation => data.rotationD;

        public Vector3 data_scale
        {
            get => data.scale;

            set
            {
                if (Locked)
                {
                    throw new InvalidOperationException("vPos_component.set_data_scale for locked");
                }
                data.scale = value;
            }
        }


        public SceneObject m_Object { get; set; }
        #endregion


        #region IComponent Members

        public Vimexp2.ComponentType ComponentType => Vimexp2.ComponentType.Position;

        public string IfcGuid => ifcGuid;

        public void SetIfcGuid(System.Guid guid)
        {
            ifcGuid = Ifc.IfcGuid.ToIfcGuid(guid);
        }
        /// <summary>
        /// Null or empty clears the stored value; otherwise a 45-character revisioned guid, a
        /// 22-character IFC guid, or any string System.Guid can parse is accepted.
        /// </summary>
        public void SetIfcGuid(string unique_id)
        {
            if (string.IsNullOrEmpty(unique_id))
            {
                this.ifcGuid = null;
                return;
            }

            var sIfcGuid = unique_id;
            int zLen = sIfcGuid.Length;

            // In the 45-character form, characters 0 to 35 are a guid and 37 to 44 a hex suffix,
            // which is XORed into the guid's last 8 hex digits: a guid ending 0000000a with suffix
            // 00000003 becomes one ending 00000009. A malformed guid or suffix throws instead of
            // being logged.
            if (45 == zLen)
            {
                System.Guid guidURL = new System.Guid(sIfcGuid.Substring(0, 36)); // check the validity of the String as a guid

                int zRev = int.Parse(sIfcGuid.Substring(37), System.Globalization.NumberStyles.AllowHexSpecifier);
                int zPart = int.Parse(sIfcGuid.Substring(28, 8), System.Globalization.NumberStyles.AllowHexSpecifier);

                int zCheck = zPart ^ zRev;
                sIfcGuid = sIfcGuid.Substring(0, 28) + zCheck.ToString("x8");
            }

            if (sIfcGuid.Length == 22)
            {
                ifcGuid = sIfcGuid;
                return;
            }

            // GUIDs passed as strings but with dashes
            if (System.Guid.TryParse(sIfcGuid, out System.Guid ss))
            {
                this.ifcGuid = Ifc.IfcGuid.ToIfcGuid(ss);
                return;
            }

            // Unparseable input is only logged, and the previously stored IFC guid is kept.
            amazon.lib.Log.WriteError("Error parsing ifc guid: " + sIfcGuid, null);
        }


        public List<IComponent> Parents => parents;

        /// <summary>
        /// Setting Parent also stores the parent's Id in data.parent_id, or an empty Guid for null,
        /// so reading that Id may generate it; each non-null value is appended to Parents.
        /// </summary>
        public IComponent Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
                data.parent_id = value == null ? new Guid() : value.Id;
                if (value != null)
                {
                    if (parents == null)
                    {
                        parents = new List<IComponent>();
                    }
                    parents.Add(value);
                }
            }
        }

        public List<vPos_component> Childs { get; set; }

        /// <summary>
        /// Links both ways by setting Parent and adding this to the parent's Childs, creating the
        /// list when needed; passing the current parent again does nothing, and the old parent's
        /// Childs is left as it is.
        /// </summary>
        protected void SetParent(vPos_component parent)
        {
            if (Parent == (IComponent)parent)
            {
                return;
            }
            this.Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null)
                {
                    parent.Childs = new List<vPos_component>();
                }

                parent.Childs.Add(this);
            }
        }

        /// <summary>
        /// Starts from a hash of position, rotation and scale, then combines in the property id, a
        /// hash of the authoring tool id and a hash of all model ids concatenated, each only when
        /// present; with a parent, parentPosGuid and the parent's Id go in last.
        /// </summary>
        private void CalculateGuid()
        {
            if (Locked)
            {
                throw new InvalidOperationException("vPos_component.CalculateGuid for locked");
            }

            var guid = vimexp.Utils.CalculatePosGuid(data.position, data.rotationD, data.scale);
            if (!(data.prop_id.IsEmpty()))
            {
                guid = vimexp.Utils.Combine(guid, data.prop_id);
            }

            if (!string.IsNullOrEmpty(data_authoring_tool_id))
            {
                guid = vimexp.Utils.Combine(guid, vimexp.Utils.LongToGUID(Hash.Long(data_authoring_tool_id), 0));
            }

            if (data.model_id != null)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var id in data.model_id)
                {
                    sb.Append(id);
                }
                guid = vimexp.Utils.Combine(guid, vimexp.Utils.LongToGUID(Hash.Long(sb.ToString()), 0));
            }

            if (Parent != null)
            {
                Id = vimexp.Utils.Combine(guid, parentPosGuid, Parent.Id);
            }
            else
            {
                Id = guid;
            }

            if (Id.IsEmpty())
            {
                amazon.lib.Log.Write("PositionComponent : Guid is empty");
            }
        }
#endregion

        /// <summary>
        /// Returns in m the inverse of the 4x4 matrix built from this component's rotation and
        /// position.
        /// </summary>
        public void Invert(out Matrix4 m)
        {
            m = new Matrix4(false);
            m.Create(this.data_rotation, this.data_position);
            m.inverse();

            Matrix4 testcomparMatrix = new Matrix4(false);
            testcomparMatrix.Create(this.data_rotation, this.data_position);

           var testcheck = m * testcomparMatrix;
        }

        /// <summary>
        /// Re-expresses this component, given relative to master, in master's space: the rotation
        /// becomes master's rotation times its own, and the position passes through
        /// master.TransformPoint.
        /// </summary>
        private void Rel2Abs(vPos_component master)
        {
            data.rotationD = master.data.rotationD * this.data.rotationD;
            data.position = master.TransformPoint(data.position);
        }
        /// <summary>
        /// Computes R·v + position, with R's rows m0x, m1x and m2x; for example, an identity R,
        /// position (1,2,3) and v (1,0,0) give (2,2,3). With no rotation the input comes back
        /// unchanged.
        /// </summary>
        public Vector3d TransformPoint(Vector3d v)
        {
            if (this.data.rotationD == null)
            {
                return v;
            }

            var vDest = new Vector3d();

            vDest.set(
                v.x * this.data.rotationD.m00 + v.y * this.data.rotationD.m01 + v.z * this.data.rotationD.m02 + this.data.position.x,
                v.x * this.data.rotationD.m10 + v.y * this.data.rotationD.m11 + v.z * this.data.rotationD.m12 + this.data.position.y,
                v.x * this.data.rotationD.m20 + v.y * this.data.rotationD.m21 + v.z * this.data.rotationD.m22 + this.data.position.z
            );


            return vDest;

        }
        public Vector3d MultVector3d(Vector3d offset)
        {
            return this.TransformPoint(offset);
        }
        /// <summary>
        /// Builds a new component positioned at offset and runs Rel2Abs with master, so its
        /// position becomes master.TransformPoint(offset).
        /// </summary>
        public static vPos_component MultVector3d(vPos_component master, Vector3d offset)
        {
            vPos_component pos = new vPos_component();

            pos.data.position.set(offset.x, offset.y, offset.z);
            pos.Rel2Abs(master);
            return pos;
        }
        /// <summary>
        /// Multiplies each direct child's matrix by mx and writes the rotation and position back to
        /// that child; grandchildren are not visited.
        /// </summary>
        void traverse_childs(Matrix4 mx)
        {
            foreach (var child in this.Childs)
            {
                Matrix4 matrix4 = new Matrix4(false);
                matrix4.Create(child.data.rotationD, child.data.position);
                Matrix4 matrix5 = matrix4 * mx;
                Matrix3x3d R2;
                matrix5.get(out R2, out child.data.position);
                child.data.rotationD = R2;
            }
        }
        /// <summary>
        /// Prepends a translation by offset to this transform (trans * m) and stores the result.
        /// When there are children, each is then multiplied by mr, the old matrix times the inverse
        /// of the new one.
        /// </summary>
        public void UpdateByOffset(Vector3d offset)
        {
            Matrix4 m = new Matrix4(false);
            m.Create(this.data.rotationD, this.data.position);

            Matrix4 trans = new Matrix4(false);

            Vector3d pos = new Vector3d();
            pos.x = offset.x;
            pos.y = offset.y;
            pos.z = offset.z;

            trans.Create(null, pos);
            Matrix4 model_result = trans * m;
            model_result.get(out Matrix3x3d rot, out this.data.position);
            this.data.rotationD = rot;
            if (Childs != null)
            {
                Matrix4 m_inv = new Matrix4(model_result);

                m_inv.inverse();
                Matrix4 mr = m*m_inv;
                traverse_childs(mr);
            }
        }
        /// <summary>
        /// Returns a world-space copy by applying Rel2Abs for each ancestor, nearest first, and
        /// leaves this instance unchanged; an ancestor that is not a vPos_component makes the cast
        /// yield null and Rel2Abs throw.
        /// </summary>
        public vPos_component AbsTransform()
        {
            var pos = new vPos_component(this);
            for (IComponent master = this.Parent; master != null; master = master.Parent)
            {
                pos.Rel2Abs(master as vPos_component);
            }
            return pos;
        }

        /// <summary>
        /// True when the position is within 0.005 of the origin and the rotation is the identity; a
        /// null rotation throws here instead of counting as identity.
        /// </summary>
        public bool IsIdentity 
        {
            get
            {
                return data_position.AlmostEqual(Vector3d.ZERO, 0.005) && data_rotation.IsIdentity;
            }
        }

        /// <summary>
        /// Adds data to sceneDef.components and writes nothing to the stream; with clone set, a
        /// copy with a new random id is added instead, so the same placement can be saved under
        /// distinct ids. Failures are logged and return false.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null)
                {
                    sceneDef.components = new List<Component>();
                }

                if (clone)
                {
                    var comp = new Component();
                    comp.id = Guid.NewGuid();
                    comp.type = data.type;
                    comp.rotationD = data.rotationD != null ? data.rotationD.Copy() : null;
                    comp.position = data.position;
                    comp.scale = data.scale;
                    comp.parent_id = data.parent_id;
                    comp.prop_id = data.prop_id;
                    comp.authoring_tool_id = data.authoring_tool_id;

                    sceneDef.components.Add(comp);
                }
                else
                {
                    sceneDef.components.Add(data);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("vPos_componentSave", ex);
                return false;
            }
            return true;
        }
    }
}
