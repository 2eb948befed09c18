/*
 * Gathers what a transform window needs for one CAD entity: its name, unit transform, a rotation
 * point in Unity coordinates, and whether its plugin lets the user change coordinate system and
 * units. The constructor converts the rotation point synchronously but fetches the host-app id
 * asynchronously. So CanChangeCoordinateSystem and CanChangeUnits start false and are set later,
 * after which OnIsAllowedCoordSystemAndUnitsChanged fires.
 */
using aux;
using System;
using vim;
using ralveto.db;
using static ralveto.Utils;
using static ralveto.Project.Props5;
using input2;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;

namespace TransformWindow
{
    public class TransformData
    {
        public string Name;
        public UnitTransform Data;

        public Vector3? rotationPoint;
        public bool useRotationPoint = false;

        public event Action OnIsAllowedCoordSystemAndUnitsChanged;

        /// <summary>
        /// True, if CAD-plugin supports changing of Units
        /// </summary>
        public bool CanChangeUnits;

        /// <summary>
        /// True, if CAD-plugin supports changing of CoordinateSystem
        /// </summary>
        public bool CanChangeCoordinateSystem;

        /// <summary>
        /// Can be null if CAD-object isn't linked
        /// </summary>
        public EntityID CurrentEntity;

        public TransformData(EntityID entity, vim.UnitTransform unitTransform)
        {
            CurrentEntity = entity;
            Data = unitTransform;

            // Without SceneProps the constructor stops here, leaving Name and rotationPoint null
            // and both flags false, and the change event never fires.
            if (SceneProps.Instance == null)
            {
                Debug.LogError("Can't get access to SceneProps");
                return;
            }

            Name = SceneProps.Instance.GetEvvirelName(entity);

            RefreshCanEditCoordSystemsOrUnits();

            useRotationPoint = false;
            Vector3d worldSpacePoint;
            // With a CAD model matrix, the point is passed through its inverse; otherwise it is
            // only converted to viewer space. The result then goes through the project's
            // world-to-viewer binding when that chain is present, and stays unchanged when any
            // link is null.
            if (SceneProps.Instance.GetCadModelMatrix(entity, out Transform_d t))
            {
                worldSpacePoint = t.TransformVectorInv(unitTransform.rotationPoint);
            }
            else
            {
                worldSpacePoint = Vector3d.ConvertToViewer(unitTransform.rotationPoint);
            }
            var convertedPoint = SceneBuilder.Instance?.project?.bind3D?.ConvertWorldToViewer(worldSpacePoint) ?? worldSpacePoint;
            this.rotationPoint = convertedPoint.toUnity2();
        }

        private void RefreshCanEditCoordSystemsOrUnits()
        {
            Action<SceneBuilder.TreeModelResultQuickAttribValues> callback = (SceneBuilder.TreeModelResultQuickAttribValues result) =>
            {
                if (result.Result != SceneBuilder.TreeModelResult.OK)
                {
                    Debug.LogError(string.Format("Can't get HostApp ID. {0}", result));
                    return;
                }
                // Empty results are logged and leave both flags unchanged; an Unknown id is logged
                // but still used below.
                if (result.Items.Count == 0 || result.Items[0].Props.Count == 0)
                {
                    Debug.LogError("Still can't get HostAppId property");
                    return;
                }

                HostApp.Id id = (HostApp.Id)result.Items[0].Props[0].Value.Long;
                if (id == HostApp.Id.Unknown)
                {
                    Debug.Log("Cad has unknown HostApp.Id");
                }
                CanChangeCoordinateSystem = HostApp.IsPluginSupportPositioning(id);
                // Units can change when the global ForceShowUnits setting is on, or when the
                // plugin supports unit settings and PointCloud.GetType returns a non-zero type for
                // the name's extension.
                int type = PointCloud.GetType(Path.GetExtension(Name));
                bool forceShowUnits = GlobalConfig.SettingsInstance.ForceShowUnits;
                CanChangeUnits = forceShowUnits || (HostApp.IsPluginSupportUnitsSettings(id) && type != 0);

                OnIsAllowedCoordSystemAndUnitsChanged?.Invoke();
            };
            // Only the host-app id attribute of this one entity is requested, which is why the
            // callback reads the first prop of the first item.
            var ids = new List<EntityID>() { CurrentEntity };
            var atts = new List<AttribBase>() {
                EntityAttributes.EvvirelHostAppIdAttrib
            };
            SceneProps.Instance.RequestQuickAttribValues(ids, atts, callback, null);
        }
    }
}
