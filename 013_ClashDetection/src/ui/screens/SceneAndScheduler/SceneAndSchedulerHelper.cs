/*
 * Turns a scene head entity into a HeadData row and starts the rename dialog for a head. SpawnData
 * gathers the names, export and sync times and users, file size, positioning and formatted
 * transform through the IHeads interface. It then reads the source-file details and requests two
 * attributes that a callback fills in when they arrive. StartRename connects the input window's
 * save and cancel paths to the head alias setter and the caller's callback.
 */
using aux;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;

namespace ui.screens.SceneAndScheduler
{
    public static class SceneAndSchedulerHelper
    {

        public static HeadData SpawnData(string evvirelName, EntityID entity, IHeads heads, UnitTransform unitTransform)
        {
            bool isLocal = LoadedProject.Instance.IsLocal;

            string newName = heads.HeadOriginEvvirelName(entity);
            string lastExported = GetDateTimeString(heads.HeadLastExpotred(entity));
            string lastExporterName = MarkersHelper.GetUserName(heads.HeadLastExpotredBy(entity));

            string lastSync = "";
            string lastSyncName = "";
            // Local projects leave the sync time and sync user empty.
            if (!isLocal)
            {
                lastSync = GetDateTimeString(heads.HeadLastSynced(entity));
                lastSyncName = MarkersHelper.GetUserName(heads.HeadLastSyncedBy(entity));
            }

            string transformation = String.Empty; 
            string size = TypeHelper.size2string(heads.HeadFilesSize(entity), 1);
            RefNullable<PositioningType> pasType = null;
            // pasType stays null when the transform has no positionings, and that null is what the
            // localization lookup receives.
            if (unitTransform.positionings?.Count>0)
            {
                pasType = new RefNullable<PositioningType>(unitTransform.positioning_type);
            }

            // A custom positioning shows its own name instead of the localized type string.
            string positioning = unitTransform.positioning_type == PositioningType.Custom? unitTransform.positioning_name : PositioningLocalization.GetPositioningLocalizedString(pasType);

            string position_rotation = UnitTransformToString(unitTransform);

            string message = string.Empty;

            HeadData data = new HeadData(
                evvirelName,
                newName,
                lastExported,
                lastExporterName,
                lastSync,
                lastSyncName,
                size,
                positioning,
                position_rotation,
                transformation,
                message,
                entity);

            // CadID, HostAppId and SourceFilePath are written straight into the new object's
            // fields. Scheduling and deletion rely on them later.
            SceneProps.Instance.GetSourceFileInfo(entity, out data.CadID, out data.HostAppId, out data.SourceFilePath);

            // The export version and ID are set only from this request's callback. That happens
            // only when the result is OK and has at least one item with properties; otherwise they
            // stay unset.
            SceneProps.Instance.RequestQuickAttribValues(new List<EntityID>() { entity }, new List<AttribBase>() { EntityAttributes.EvvirelExportVersionAttrib, EntityAttributes.EvvirelIdAttrib }, (result) =>
            {
                if (result.Result == TreeModelResult.OK && 
                    result.Items != null && result.Items.Count!=0 &&
                    result.Items[0].Props != null && result.Items[0].Props.Count>0)
                {
                    result.Items[0].Props.ForEach(prop =>
                    {
                        if(prop.Attrib.equals(EntityAttributes.EvvirelExportVersionAttrib))
                            data.SetEvvirelExportVersion(prop.Value.String);
                        else if (prop.Attrib.equals(EntityAttributes.EvvirelIdAttrib))
                            data.SetEvvirelID(prop.Value.Long);
                    });
                }
            }, null);

            
            return data;
        }

        
        /// <summary>
        /// Formats the origin in the current length units, together with one units suffix, the
        /// angle and the three rotation-axis components, using the localized column pattern.
        /// </summary>
        static string UnitTransformToString(UnitTransform unitTransform)
        {
            var x = UnitsConverter.FormatLengthToString(unitTransform.Origin.x);
            var y = UnitsConverter.FormatLengthToString(unitTransform.Origin.y);
            var z = UnitsConverter.FormatLengthToString(unitTransform.Origin.z);
            var u = UnitsConverter.GetCurrentUnitsSuffix(AttribBase.ValueType.DoubleLength);
            var r = UnitsConverter.FormatAngleToString(unitTransform.rotationAngle);
            var rvx = unitTransform.rotationVector.x.ToString();
            var rvy = unitTransform.rotationVector.y.ToString();
            var rvz = unitTransform.rotationVector.z.ToString();

            return String.Format(UserText.SceneAndSchedulerV5_TransformColumn_Pattern, x, y, z, u, r, rvx, rvy, rvz);
        }
        static string GetDateTimeString(DateTime dt)
        {
            // The time is converted to local here once, so the formatting call that follows does
            // not convert it again.
            dt = dt.ToLocalTime();
            return Markers2.GetDateTimeStringNoLocalConvert(dt, true, false);
        }

        public static void StartRename(PropsHelper.InputWindow.Connector inputWindowConnector, EntityID entity, string name, SceneBuilder.IHeads heads, Action<string> callback)
        {
            Action<string> inputCorrectionCallback = (str) =>
            {
                
            };
            // The caller's callback fires with the new name only when the alias is stored
            // successfully. A failed save produces no callback.
            Action<string> onSave = (str) =>
            {
                if (heads.HeadSetAliasEvvirelName(entity, str).IsOk)
                {
                    callback?.Invoke(str);
                }
            };

            // On cancel, the callback receives the original name, so callers that compare names
            // see no change.
            Action onDoNotSave = () =>
            {
                callback?.Invoke(name);
            };

            string inputToolTip = ""; 
            PropsHelper.InputWindow.Instance.Show(inputWindowConnector, UserText.Rename, "", "", inputCorrectionCallback, onSave, onDoNotSave, inputToolTip);
            // Fills the dialog with the current name after Show.
            PropsHelper.InputWindow.Instance.SetInputText(name);
        }
    }
}
