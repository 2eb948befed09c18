/*
 * Builds SMarker objects, permission tables, marker lists and tag lists from LitJson JsonData
 * trees. FromJson is the core. It reads a few header keys directly, then walks a long run of
 * sections that mostly share one shape: an object holding a value and a timestamp. For each
 * section present it stores the converted value, stores the parsed timestamp in the matching t_
 * field, and ORs a Marker.Field flag into fromJsonFields. Most structured sections sit in their
 * own try block, so a malformed one is logged and skipped while later sections still load.
 * ListFromJson applies FromJson to each array element, and FromJson calls Bind3dFromJson and
 * timestampFromJson as helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LitJson;
using amazon.lib;

namespace vim
{
    public partial class SMarker
    {
     /// <summary>
     /// Copies each permission key found in json into a fixed slot of p.ops, converting it with
     /// permissionFromInt. Slots for absent keys keep whatever p already held, so p can carry
     /// defaults that the JSON only overrides. A null json returns with p untouched. The highest
     /// slot written is 77, so p.ops must have at least 78 entries or the write throws
     /// IndexOutOfRangeException.
     /// </summary>
     public static void PermissionsFromJson(JsonData json, SPermissions p)
            {
                if(json == null)
                    return;
                // v is reused for every key, but each slot is written only when TryGetValue
                // reports success for its own key. A value read for an earlier key is therefore
                // never copied into a later slot.
                int v;
                if(json.TryGetValue("createMarker", out v))
                    p.ops[0] = permissionFromInt(v);
                if(json.TryGetValue("createTag", out v))
                    p.ops[1] = permissionFromInt(v);
                if(json.TryGetValue("createComment", out v))
                    p.ops[2] = permissionFromInt(v);
                if(json.TryGetValue("deleteMarker", out v))
                    p.ops[3] = permissionFromInt(v);
                if(json.TryGetValue("changeReporter", out v))
                    p.ops[4] = permissionFromInt(v);
                if(json.TryGetValue("changeTitle", out v))
                    p.ops[5] = permissionFromInt(v);
                if(json.TryGetValue("changeStatus", out v))
                    p.ops[6] = permissionFromInt(v);
                // changePriority is stored out of sequence at 45, between changeStatus at 6 and
                // changeAssigned at 7. The index, not the position in this list, ties a key to its
                // slot, so a new key needs an index no other key already uses.
                if(json.TryGetValue("changePriority", out v))
                    p.ops[45] = permissionFromInt(v);
                if(json.TryGetValue("changeAssigned", out v))
                    p.ops[7] = permissionFromInt(v);
                if(json.TryGetValue("changeWatchers", out v))
                    p.ops[8] = permissionFromInt(v);
                if(json.TryGetValue("watchMarker", out v))
                    p.ops[9] = permissionFromInt(v);
                if(json.TryGetValue("changeVisibility", out v))
                    p.ops[10] = permissionFromInt(v);
                if(json.TryGetValue("changeTags", out v))
                    p.ops[11] = permissionFromInt(v);
                if(json.TryGetValue("changeDeadline", out v))
                    p.ops[12] = permissionFromInt(v);
                if(json.TryGetValue("changeMarkup", out v))
                    p.ops[13] = permissionFromInt(v);
                if(json.TryGetValue("closeIssue", out v))
                    p.ops[14] = permissionFromInt(v);
                if(json.TryGetValue("edit3d", out v))
                    p.ops[15] = permissionFromInt(v);
                if(json.TryGetValue("append3d", out v))
                    p.ops[16] = permissionFromInt(v);
                if(json.TryGetValue("edit2d", out v))
                    p.ops[17] = permissionFromInt(v);
                if(json.TryGetValue("append2d", out v))
                    p.ops[18] = permissionFromInt(v);
                if(json.TryGetValue("changeVideotracks", out v))
                    p.ops[19] = permissionFromInt(v);
                if(json.TryGetValue("changeViewpoints", out v))
                    p.ops[20] = permissionFromInt(v);
                if(json.TryGetValue("viewPublicIssue", out v))
                    p.ops[21] = permissionFromInt(v);
                // Project-level and license-level rights share the same ops array as the
                // marker-level rights above, continuing the index run from 22.
                if(json.TryGetValue("manageProjectRights", out v))
                    p.ops[22] = permissionFromInt(v);
                if(json.TryGetValue("revertProjectToOlderRevision", out v))
                    p.ops[23] = permissionFromInt(v);
                if(json.TryGetValue("changeProjectOwner", out v))
                    p.ops[24] = permissionFromInt(v);
                if(json.TryGetValue("createProject", out v))
                    p.ops[25] = permissionFromInt(v);
                if(json.TryGetValue("deleteProject", out v))
                    p.ops[26] = permissionFromInt(v);
                if(json.TryGetValue("inviteNewLicenseMember", out v))
                    p.ops[27] = permissionFromInt(v);
                if(json.TryGetValue("changeGuest", out v))
                    p.ops[28] = permissionFromInt(v);
                if(json.TryGetValue("changeCollaborator", out v))
                    p.ops[29] = permissionFromInt(v);
                if(json.TryGetValue("changeContentCreator", out v))
                    p.ops[30] = permissionFromInt(v);
                if(json.TryGetValue("changeAdministrate", out v))
                    p.ops[31] = permissionFromInt(v);
                if(json.TryGetValue("changeSuperAdministrate", out v))
                    p.ops[32] = permissionFromInt(v);
                if(json.TryGetValue("changeMetadata", out v))
                    p.ops[33] = permissionFromInt(v);
                if(json.TryGetValue("controlSyncVimed", out v))
                    p.ops[34] = permissionFromInt(v);
                if(json.TryGetValue("archiveProject", out v))
                    p.ops[35] = permissionFromInt(v);
                if(json.TryGetValue("manageIssueTagsAcrossProject", out v))
                    p.ops[36] = permissionFromInt(v);
                if(json.TryGetValue("changeCamera", out v))
                    p.ops[37] = permissionFromInt(v);
                if(json.TryGetValue("changeSelections", out v))
                    p.ops[38] = permissionFromInt(v);
                if(json.TryGetValue("changeSectioncuts", out v))
                    p.ops[39] = permissionFromInt(v);
                if(json.TryGetValue("changeClash", out v))
                    p.ops[40] = permissionFromInt(v);
                if(json.TryGetValue("changeVisibilitySelection", out v))
                    p.ops[41] = permissionFromInt(v);
                if(json.TryGetValue("changePhaseSelection", out v))
                    p.ops[42] = permissionFromInt(v);
                if(json.TryGetValue("changeColorSelection", out v))
                    p.ops[43] = permissionFromInt(v);
                if(json.TryGetValue("changeSheet", out v))
                    p.ops[44] = permissionFromInt(v);
                if(json.TryGetValue("manageIssueFilterSet", out v))
                    p.ops[46] = permissionFromInt(v);
                if(json.TryGetValue("manageExportSheetsToPdf", out v))
                    p.ops[47] = permissionFromInt(v);
                if(json.TryGetValue("manageExportProjectToExe", out v))
                    p.ops[48] = permissionFromInt(v);
                // exportToIfc writes slot 73 here among the export keys, while slots 72 and 74 are
                // filled further down.
                if(json.TryGetValue("exportToIfc", out v))
                    p.ops[73] = permissionFromInt(v);
                if(json.TryGetValue("changeInternalProperties", out v))
                    p.ops[49] = permissionFromInt(v);
                if(json.TryGetValue("editIssueStampColor", out v))
                    p.ops[50] = permissionFromInt(v);
                if(json.TryGetValue("editIssueStampAbbr", out v))
                    p.ops[51] = permissionFromInt(v);
                if(json.TryGetValue("editIssueStampScale", out v))
                    p.ops[52] = permissionFromInt(v);
                if(json.TryGetValue("manageIssuePreset", out v))
                    p.ops[53] = permissionFromInt(v);
                if(json.TryGetValue("attachProjectToProcore", out v))
                    p.ops[54] = permissionFromInt(v);
                if(json.TryGetValue("attachIssueToProcore", out v))
                    p.ops[55] = permissionFromInt(v);
                if(json.TryGetValue("detachIssueFromProcore", out v))
                    p.ops[56] = permissionFromInt(v);
                if(json.TryGetValue("detachProjectFromProcore", out v))
                    p.ops[57] = permissionFromInt(v);
                if(json.TryGetValue("editIssuePin", out v))
                    p.ops[58] = permissionFromInt(v);
                if(json.TryGetValue("changeProjectConnectionToProcore", out v))
                    p.ops[59] = permissionFromInt(v);
                if(json.TryGetValue("attachProjectToBox", out v))
                    p.ops[60] = permissionFromInt(v);
                if(json.TryGetValue("detachProjectFromBox", out v))
                    p.ops[61] = permissionFromInt(v);
                if(json.TryGetValue("changeConnectedShortcutsToExternalService", out v))
                    p.ops[62] = permissionFromInt(v);
                if(json.TryGetValue("attachCDELink", out v))
                    p.ops[63] = permissionFromInt(v);
                if(json.TryGetValue("detachCDELink", out v))
                    p.ops[64] = permissionFromInt(v);
                if(json.TryGetValue("attachProjectToForge", out v))
                    p.ops[65] = permissionFromInt(v);
                if(json.TryGetValue("detachProjectFromForge", out v))
                    p.ops[66] = permissionFromInt(v);
                if(json.TryGetValue("manageSearchSet", out v))
                    p.ops[67] = permissionFromInt(v);
                if(json.TryGetValue("manageFavoritePropertySet", out v))
                    p.ops[68] = permissionFromInt(v);
                if(json.TryGetValue("manageObjectProperties", out v))
                    p.ops[69] = permissionFromInt(v);
                if(json.TryGetValue("assignObjectProperties", out v))
                    p.ops[70] = permissionFromInt(v);
                if(json.TryGetValue("manageAppearanceTemplates", out v))
                    p.ops[71] = permissionFromInt(v);
                if(json.TryGetValue("allowClashSync", out v))
                    p.ops[72] = permissionFromInt(v);
                // Slot 73 is skipped in this run because exportToIfc already filled it above; the
                // sequence resumes at 74.
                if(json.TryGetValue("clashTestAdmin", out v))
                    p.ops[74] = permissionFromInt(v);
                if(json.TryGetValue("createClashTest", out v))
                    p.ops[75] = permissionFromInt(v);
                if(json.TryGetValue("viewPublicClashTest", out v))
                    p.ops[76] = permissionFromInt(v);
                if(json.TryGetValue("editIssuePositionProperties", out v))
                    p.ops[77] = permissionFromInt(v);
            }


        
        /// <summary>
        /// Reads the timestamp string of one section object and parses it with the invariant
        /// culture. It returns DateTime.MinValue when the key is absent, when its value is null,
        /// when parsing throws (the exception is swallowed) or when the result equals dateZero.
        /// Callers therefore see one "no time" value for all of these cases; for example, a missing
        /// timestamp and one equal to dateZero both come back as MinValue.
        /// </summary>
        private static DateTime timestampFromJson(JsonData json)
        {
            // MinValue is the fallback left in place by every failure path below.
            DateTime t = DateTime.MinValue;
            String tstr;
            if (json.TryGetValue("timestamp", out tstr) && tstr != null)
            {
                try
                {
                    // The invariant format info makes parsing independent of the machine's
                    // regional settings, so the same payload gives the same DateTime everywhere.
                    t = DateTime.Parse(tstr, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A value equal to dateZero is folded into MinValue, so it compares equal to a
                    // missing timestamp.
                    if (t == dateZero) t = DateTime.MinValue;
                }
                catch { }
            }
            return t;
        }

        /// <summary>
        /// Maps protocol status strings by exact, case-sensitive match. Anything else, including
        /// null, "Closed" with a capital letter or an unknown status, becomes StatusEnum.Open.
        /// There is no error path, so a status string not listed here reads as open.
        /// </summary>
        internal static StatusEnum toStatusEnum(string svalue)
        {
            if("in_progress".Equals(svalue))return StatusEnum.InProgress;
            else if("closed".Equals(svalue))return StatusEnum.Closed;
            else if("solved".Equals(svalue))return StatusEnum.Solved;
            else if("deleted".Equals(svalue))return StatusEnum.Deleted;
            else return StatusEnum.Open;
        }

        /// <summary>
        /// Maps priority strings by exact match in the same way. Both "none" and any unmatched or
        /// null string return PriorityEnum.None, so the result cannot tell an explicit none from an
        /// unknown value.
        /// </summary>
        internal static PriorityEnum toPriorityEnum(string svalue)
        {
            if("none".Equals(svalue))return PriorityEnum.None;
            else if("trivial".Equals(svalue))return PriorityEnum.Trivial;
            else if("minor".Equals(svalue))return PriorityEnum.Minor;
            else if("major".Equals(svalue))return PriorityEnum.Major;
            else if("critical".Equals(svalue))return PriorityEnum.Critical;
            else if("blocker".Equals(svalue))return PriorityEnum.Blocker;
            else return PriorityEnum.None;
        }

        /// <summary>
        /// Builds a new SMarker from one marker object. For each section, the presence of the key,
        /// not its value, sets the timestamp and the flag in fromJsonFields, so a section sent with
        /// a null or missing value still counts as received. In most guarded sections a failure
        /// happens before the t_ field and flag are set, so that section stays unflagged. Sections
        /// outside try blocks let exceptions leave this method, and no marker is returned.
        /// </summary>
        public static SMarker FromJson(JsonData json)
        {
            SMarker marker = new SMarker();

            // jvalue, stringValue and intValue are reused across all sections. Each is read only
            // after a successful TryGetValue for the current key.
            JsonData jvalue;
            String stringValue;
            int intValue;

            if(json.TryGetValue("uuid", out stringValue))
                marker.guid = stringValue;
            // update_GUID runs whether or not uuid was present, so it sees either the payload's
            // uuid or whatever guid a new SMarker starts with.
            marker.update_GUID();

            if (json.TryGetValue("id", out intValue))
                marker.id = intValue;
            if(json.TryGetValue("version", out intValue))
                marker.version = intValue;

            // author arrives as an object and only its email is kept. An author object without
            // email leaves marker.author as it was.
            if(json.TryGetValue("author", out jvalue))
            {
                if(jvalue.TryGetValue("email", out stringValue))
                    marker.author = stringValue;
            }
            // This top-level comments integer goes to last_order_comments. It is a different
            // number from the unread comment count read from the unread object further down.
            if(json.TryGetValue("comments", out intValue))
                marker.last_order_comments = intValue;

            // created wraps its date under a value key like the sections do, but no timestamp or
            // field flag is recorded for it. An unparseable date is swallowed, and created keeps
            // its initial value.
            if (json.TryGetValue("created", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                {
                    try
                    {
                        marker.created = DateTime.Parse(stringValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        if (marker.created == dateZero) marker.created = DateTime.MinValue;
                    }
                    catch { }
                }
            }

            bool boolValue;
            float floatValue;
            JsonData jinner;

            // Each structured section gets its own try block, so one malformed section is logged
            // and the following sections still parse.
            try
            {
                if (json.TryGetValue("bind3d", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                    {
                        // For bind3d only an object value goes to Bind3dFromJson. An array value
                        // is skipped, and bind3d keeps its initial value.
                        if (jinner != null && !jinner.IsArray)
                            marker.bind3d = Bind3dFromJson(jinner);
                    }

                    // The timestamp is read from the section object jvalue, not from the inner
                    // value. It is stored even when value was missing, null or an array.
                    marker._t_bind3d = timestampFromJson(jvalue);
                    // fromJsonFields is a flag set. ORing keeps the flags from earlier sections,
                    // and the flag records that the key was present whether or not a value was
                    // stored.
                    marker.fromJsonFields |= Marker.Field.Bind3d;
                }

            }
            catch (Exception e)
            {
                Log.Write("Error parsing Bind3d : {0}", e.Message);
            }
            try
            {
                if (json.TryGetValue("camera", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null)
                            marker.camera = JsonMapper.TryToObject<CameraTransform>(JsonMapper.ToJson(jinner));
                    marker.t_camera = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Camera;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing CameraTransform : {0}", e.Message);
            }
            try
            {
                if (json.TryGetValue("selections", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null)
                        {
                            // only the old protocol by only array any other case new pb_base64
                            if (jinner.IsArray)
                            {
                                // An array is the older form: a plain JSON list of Selection
                                // objects mapped directly.
                                marker.selections = JsonMapper.TryToObject<List<Selection>>(JsonMapper.ToJson(jinner));
                            }
                            else
                            {
                                // An object is read as a Base64Wrap. Its protoBase64 text is
                                // decoded to bytes and handed to SelectionStorage.Deserialize, and
                                // GetSelection produces the list.
                                var wrap = JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(jinner));
                                // An empty or missing protoBase64 leaves selections unchanged, but
                                // the section is still timestamped and flagged. Invalid base64
                                // makes Convert.FromBase64String throw FormatException. That
                                // exception lands in the catch below and skips the timestamp and
                                // the flag.
                                if(!String.IsNullOrEmpty(wrap.protoBase64))
                                    marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
                            }

          
                        }

                    marker.t_selections = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Selections;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing selections : {0}", e.Message);
            }

            try
            {
                if (json.TryGetValue("selectionNames", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null)
                        {
                            // only the old protocol by only array any other case new pb_base64
                            if (jinner.IsArray)
                            {
                                // selectionNames follows the same array-or-wrapped-base64 rule as
                                // selections, with SelectionNameStorage for the binary form.
                                marker.selection_names = JsonMapper.TryToObject<List<SelectionName>>(JsonMapper.ToJson(jinner));
                            }
                            else
                            {
                                var wrap = JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(jinner));
                                if(!String.IsNullOrEmpty(wrap.protoBase64))
                                    marker.selection_names = SelectionNameStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
                            }

          
                        }

                    marker.t_selection_names = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.SelectionNames;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing selectionNames : {0}", e.Message);
            }

            try
            {
                if(json.TryGetValue("visualOperations", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.visual_operations = VisualOperations.Deserialize(Convert.FromBase64String(jinner.GetString()));

                    // Reached only when decoding succeeded or was skipped; a decode error jumps to
                    // the catch and leaves this section unflagged.
                    marker.t_visual_operations = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.VisualOperations;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing VisualOperations : {0}", e.Message);
            }

            try
            {
                if(json.TryGetValue("sectioncuts", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null)
                            marker.sectioncuts = JsonMapper.TryToObject<List<Plane>>(JsonMapper.ToJson(jinner));

                    marker.t_sectioncuts = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Sectioncuts;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing sectioncuts : {0}", e.Message);
            }

            try
            {
                if(json.TryGetValue("sheet", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.sheet = JsonMapper.TryToObject<Sheet>(JsonMapper.ToJson(jinner));

                    marker.t_sheet = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Sheet;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing Sheet : {0}", e.Message);
            }

            try
            {
                if(json.TryGetValue("compareSheet", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.compare_sheet = JsonMapper.TryToObject<CompareSheet>(JsonMapper.ToJson(jinner));

                    marker.t_compare_sheet = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.CompareSheet;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing CompareSheet : {0}", e.Message);
            }

            try
            {
                if (json.TryGetValue("clashes", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null && !jinner.IsArray)
                        {
                            // protoBase64
                            string protoBase64;
                            // A clash object carrying protoBase64 is decoded as ClashStorage
                            // binary. Without that key, the same object is mapped directly as JSON
                            // to Clash, so both encodings feed the same field.
                            if (jinner.TryGetValue("protoBase64", out protoBase64))
                                marker.clash = SMarker.ClashStorage.Deserialize(Convert.FromBase64String(protoBase64)).GetClash();
                            else
                                marker.clash = JsonMapper.TryToObject<Clash>(JsonMapper.ToJson(jinner));
                        }

                    marker.t_clash = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Clash;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing Clashes : {0}", e.Message);
            }

            try
            {
                if (json.TryGetValue("rClashes", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null && !jinner.IsArray)
                        {
                            // protoBase64
                            string protoBase64;
                            // rClashes makes the same two-way choice, using RClashStorage for the
                            // binary form and RClash for the JSON form.
                            if (jinner.TryGetValue("protoBase64", out protoBase64))
                                marker.rclash = SMarker.RClashStorage.Deserialize(Convert.FromBase64String(protoBase64)).GetClash();
                            else 
                                marker.rclash = JsonMapper.TryToObject<RClash>(JsonMapper.ToJson(jinner));
                        }    
 

                    marker.t_rclash = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.RClash;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing RClashes : {0}", e.Message);
            }

            // The simple sections from here through deadline are not inside try blocks, so an
            // exception thrown while reading them leaves FromJson without a marker.
            if (json.TryGetValue("reporter", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                    marker.reporter = stringValue;
                marker.t_reporter = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Reporter;
            }
            if (json.TryGetValue("lines", out jvalue))
            {
                if (jvalue.TryGetValue("value", out jinner))
                    if (jinner != null)
                        marker.lines = JsonMapper.TryToObject<List<Line>>(JsonMapper.ToJson(jinner));
                marker.fromJsonFields |= Marker.Field.Lines;
            }
            if (json.TryGetValue("title", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                    marker.title = stringValue;
                marker.t_title = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Title;
            }
            if (json.TryGetValue("status", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                {
                    // The status string goes through toStatusEnum, so an unknown string becomes
                    // Open rather than failing.
                    marker.status = toStatusEnum(stringValue);
                }
                marker.t_status = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Status;

                // statusAuto is looked at only when a status section exists; a statusAuto key sent
                // without status is ignored. Any nonzero integer counts as true, so 2 gives
                // status_auto = true and 0 gives false.
                if (json.TryGetValue("statusAuto", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out intValue))
                    {
                        marker.status_auto = (intValue != 0);
                    }                  
                }
            }
            if (json.TryGetValue("priority", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                {
                    // Priority strings go through toPriorityEnum, so an unrecognised value is
                    // stored as None.
                    marker.priority = toPriorityEnum(stringValue);
                }
                marker.t_priority = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Priority;
            }
            if (json.TryGetValue("assignee", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                    marker.assigned = stringValue;
                marker.t_assigned = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Assigned;
            }
            if (json.TryGetValue("watchers", out jvalue))
            {
                if (jvalue.TryGetValue("value", out jinner))
                    if (jinner != null)
                        marker.watchers = JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(jinner));
                marker.t_watchers = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Watchers;
            }
            if (json.TryGetValue("visibility", out jvalue))
            {
                if (jvalue.TryGetValue("value", out intValue))
                {
                    // Only 0 maps to Watchers. Every other integer, such as 1 or -1, maps to All.
                    if (intValue == 0)
                        marker.visibility = VisibilityEnum.Watchers;
                    else
                        marker.visibility = VisibilityEnum.All;
                }
                marker.t_visibility = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Visibility;
            }
            if (json.TryGetValue("tags", out jvalue))
            {
                if (jvalue.TryGetValue("value", out jinner))
                    if (jinner != null)
                        marker.tags = JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(jinner));
                marker.t_tags = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Tags;
            }
            if (json.TryGetValue("deadline", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                {
                    try
                    {
                        // deadline parses the same way as created, with dateZero folded into
                        // MinValue. Because the catch is local, a bad string leaves deadline
                        // unchanged while the timestamp and flag are still recorded.
                        marker.deadline = DateTime.Parse(stringValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        if (marker.deadline == dateZero) marker.deadline = DateTime.MinValue;
                    }
                    catch { }
                }
                marker.t_deadline = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Deadline;
            }
            if (json.TryGetValue("snapshot", out jvalue))
            {
                // A snapshot section always replaces marker.snapshot with a new object, even when
                // value is missing. The backgroundType check below depends on that object
                // existing.
                marker.snapshot = new Snapshot();

                if (jvalue.TryGetValue("value", out stringValue))
                    marker.snapshot.filename = stringValue;

                marker.t_snapshot = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.Snapshot;
            }
            // backgroundType is applied only when the snapshot section above created a snapshot,
            // so this block must stay after it. Because preview is handled after this point, a
            // snapshot created only by preview does not receive the background type.
            if (json.TryGetValue("backgroundType", out jvalue) && marker.snapshot != null)
            {
                if (jvalue.TryGetValue("value", out intValue))
                    marker.snapshot.sub_markups_type = intValue;
            }
            if (json.TryGetValue("preview", out jvalue))
            {
                // A preview without a snapshot section creates a default snapshot named
                // snapshot.png, with MinValue as its time, so the link fields have an object to
                // land in.
                if (marker.snapshot == null)
                {
                    marker.snapshot = new Snapshot();
                    marker.t_snapshot = DateTime.MinValue;
                    marker.snapshot.filename = "snapshot.png";
                }
                // Only the original and small preview links are read; any other preview keys are
                // ignored.
                if (jvalue.TryGetValue("original", out stringValue))
                    marker.snapshot.links.original = stringValue;
                if (jvalue.TryGetValue("small", out stringValue))
                    marker.snapshot.links.small = stringValue;
                // The Snapshot flag is set here as well, so a payload carrying only preview is
                // still reported as having a snapshot.
                marker.fromJsonFields |= Marker.Field.Snapshot;
            }

            // unread holds a comment count and an issue boolean, and each is copied only if
            // present.
            if (json.TryGetValue("unread", out jvalue))
            {
                if (jvalue.TryGetValue("comments", out intValue))
                    marker.unread_comments = intValue;
                if (jvalue.TryGetValue("issue", out boolValue))
                    marker.unread = boolValue;
            }
            
            // Unlike the other guarded sections, markup failures are swallowed without a log
            // entry.
            try
            {
                if (json.TryGetValue("markup", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null)
                        {
                            // markup arrives as one combined object. The markups list and its
                            // comment guid are taken together, and update_markup_GUID runs after
                            // both fields are assigned. A null mapping result leaves both fields
                            // unchanged.
                            MarkupsAndGUID mm = JsonMapper.TryToObject<MarkupsAndGUID>(JsonMapper.ToJson(jinner));
                            if (mm != null)
                            {
                                marker.markups = mm.markups;
                                marker.markups_comment_guid = mm.guid;
                                marker.update_markup_GUID();
                            }
                        }
                    marker.t_markups = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Markups;
                }
            }

            catch(Exception ) { }

            try
            {
                if (json.TryGetValue("visibilitySelection", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null && !jinner.IsArray)
                        {
                            // visibilitySelection accepts only the wrapped base64 form. A
                            // non-empty protoBase64 is decoded and handed to
                            // VisSelect.Deserialize; an array or an empty string leaves vis_select
                            // unset, but the section is still flagged.
                            Base64Wrap wrap = JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(jinner));
                            if(!String.IsNullOrEmpty(wrap.protoBase64))
                                marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(wrap.protoBase64));
                        }

                    marker.t_vis_select = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.VisSelect;
                }
            }
            catch(Exception ex)
            {
                Log.Write("Error parsing VisibilitySelection : {0}", ex.Message);
            }

            try
            {
                if (json.TryGetValue("colorSelection", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null && !jinner.IsArray)
                        {
                            // colorSelection uses the same wrapped form, decoded by
                            // ColorSelect.Deserialize.
                            Base64Wrap wrap = JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(jinner));
                            if (!String.IsNullOrEmpty(wrap.protoBase64))
                                marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(wrap.protoBase64));
                        }
                    marker.t_color_select = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.ColorSelect;
                }
            }
            catch(Exception ex)
            {
                Log.Write("Error parsing ColorSelection : {0}", ex.Message);
            }

            try
            {
                if (json.TryGetValue("phaseSelection", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                    {
                        if (jinner != null && !jinner.IsArray)
                        {
                            // protoBase64
                            string protoBase64;
                            // phaseSelection has both a binary and a plain JSON form. An object
                            // with protoBase64 is decoded; any other object is mapped to
                            // PhaseSelect.
                            if (jinner.TryGetValue("protoBase64", out protoBase64))
                            {
                                // This inner catch swallows base64 and decode errors. Unlike the
                                // neighbouring sections, a bad binary payload therefore still gets
                                // its timestamp and PhaseSelect flag, with phase_select left
                                // unchanged.
                                try
                                {
                                    marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(protoBase64));
                                }
                                catch
                                {
                                    
                                }
                            }
                            else
                            {
                                marker.phase_select = JsonMapper.TryToObject<PhaseSelect>(JsonMapper.ToJson(jinner));
                            }
                        }
                    }
                    marker.t_phase_select = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.PhaseSelect;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error parsing PhaseSelection : {0}", ex.Message);
            }


            try
            {
                if(json.TryGetValue("internalProperties", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(jinner.GetString()));
                    marker.t_internal_properties = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.InternalProperties;
                }
            }
            catch(Exception e)
            {
                Log.Write("Error parsing InternalProperties : {0}", e.Message);
            }
                
         
            // The stamp fields are plain scalars read outside try blocks: color as an int,
            // abbreviation as a string and scale as a float.
            if (json.TryGetValue("stampColor", out jvalue))
            {
                if (jvalue.TryGetValue("value", out intValue))
                    marker.stamp_color = intValue;
                marker.t_stamp_color = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.StampColor;
            }
            if (json.TryGetValue("stampAbbr", out jvalue))
            {
                if (jvalue.TryGetValue("value", out stringValue))
                    marker.stamp_abbr = stringValue;
                marker.t_stamp_abbr = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.StampAbbr;
            }
            if (json.TryGetValue("stampScale", out jvalue))
            {
                if (jvalue.TryGetValue("value", out floatValue))
                    marker.stamp_scale = floatValue;
                marker.t_stamp_scale = timestampFromJson(jvalue);
                marker.fromJsonFields |= Marker.Field.StampScale;
            }

            try
            {
                if(json.TryGetValue("pin", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.pin = JsonMapper.TryToObject<Pin>(JsonMapper.ToJson(jinner));

                    marker.t_pin = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Pin;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing Pin : {0}", e.Message);
            }

            // Issue Procore
            try
            {
                if(json.TryGetValue("procore", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.procore = JsonMapper.TryToObject<Procore>(JsonMapper.ToJson(jinner));

                    marker.t_procore = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Procore;
                }
            }
            catch(Exception e)
            {
                Log.Write("Error parsing Procore : {0}", e.Message);
            }

            try
            {
                if (json.TryGetValue("cdeLinks", out jvalue))
                {
                    if (jvalue.TryGetValue("value", out jinner))
                        if (jinner != null && jinner.IsArray)
                        {
                            marker.cde_links = new CDELinks();
                            // The array is first mapped to CDELinkWrap entries, and
                            // CDELinkWrap.fromWrap converts them into the items list.
                            marker.cde_links.items = CDELinkWrap.fromWrap(JsonMapper.TryToObject<List<CDELinkWrap>>(JsonMapper.ToJson(jinner)));
                        }

                    marker.t_cde_links = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.CDELinks;
                }
            }
            catch (Exception e)
            {
                Log.Write("Error parsing CDELinks : {0}", e.Message);
            }

            try
            {
                if(json.TryGetValue("positionProperties", out jvalue))
                {
                    if(jvalue.TryGetValue("value", out jinner))
                        if(jinner != null && !jinner.IsArray)
                            marker.prop = Prop.Deserialize(Convert.FromBase64String(jinner.GetString()));
                    marker.t_prop = timestampFromJson(jvalue);
                    marker.fromJsonFields |= Marker.Field.Prop;
                }
            }
            catch(Exception e)
            {
                Log.Write("Error parsing prop : {0}", e.Message);
            }

            // commented and updated are top-level date strings rather than value/timestamp
            // sections, and they set no field flag. A parse error leaves the previous value.
            if (json.TryGetValue("commented", out stringValue))
            {
                if (stringValue != null)
                {
                    try
                    {
                        // Parsing into a local first means marker.commented is assigned only after
                        // a successful parse and the dateZero check.
                        DateTime t = DateTime.Parse(stringValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        if (t == dateZero) t = DateTime.MinValue;
                        marker.commented = t;
                    }
                    catch { }
                }
            }
            if (json.TryGetValue("updated", out stringValue))
            {
                if (stringValue != null)
                {
                    try
                    {
                        // updated follows the same parse-then-assign order as commented.
                        DateTime t = DateTime.Parse(stringValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        if (t == dateZero) t = DateTime.MinValue;
                        marker.updated = t;
                    }
                    catch { }
                }
            }
            
          
            return marker;
        }

        /// <summary>
        /// Converts a bind3d object into a Bind3d. The wrapper carries the three ids as strings,
        /// and each is parsed on its own. For example, a scene_id of "42" gives 42UL, while a
        /// cad_id of "x" fails TryParse and leaves bind.cad_id at the value new Bind3d() gives it.
        /// Null input returns null.
        /// </summary>
        private static Bind3d Bind3dFromJson(JsonData jvalue)
        {
            if (jvalue != null)
            {
                Bind3dWrap wrap = JsonMapper.TryToObject<Bind3dWrap>(JsonMapper.ToJson(jvalue));
                Bind3d bind = new Bind3d();

                // scene_id is parsed as ulong, so digit strings above Int64.MaxValue still fit,
                // while a negative string fails and is left unassigned.
                ulong sceneId = 0UL;
                if (ulong.TryParse(wrap.scene_id, out sceneId))
                    bind.scene_id = sceneId;

                // parsedId is reused for both int ids, but each assignment is guarded by its own
                // TryParse result. A failure on one id never copies the other's value.
                int parsedId = 0;
                if (int.TryParse(wrap.cad_id, out parsedId))
                    bind.cad_id = parsedId;

                if (int.TryParse(wrap.instance_cad_part_id, out parsedId))
                    bind.instance_cad_part_id = parsedId;

                return bind;
            }

            return null;
        }

        /// <summary>
        /// Applies FromJson to each element of a JSON array in order. Null or non-array input
        /// returns null, while an empty array returns an empty list, so callers can tell "no data"
        /// from "no markers". An exception escaping FromJson for any element ends the whole call.
        /// </summary>
        public static List<SMarker> ListFromJson(JsonData json)
        {
            if (json != null && json.IsArray)
            {
                // The count is taken once; each element at indices 0 to length-1 becomes exactly
                // one marker in the same position.
                int length = json.Count;
                List<SMarker> markers = new List<SMarker>();
                for (int i = 0; i < length; i++)
                {
                    SMarker marker = FromJson(json[i]);
                    markers.Add(marker);
                }
                return markers;
            }
            return null;
        }

        /// <summary>
        /// Reads the tags array from json and keeps only its string elements; for example ["a", 3,
        /// "b"] yields ["a", "b"]. A missing key or a null or non-array value returns null rather
        /// than an empty list.
        /// </summary>
        public static List<String> TagsFromJson(JsonData json)
        {
            JsonData jvalue;
            if(json.TryGetValue("tags", out jvalue))
            {
                if(jvalue != null && jvalue.IsArray)
                {
                    int length = jvalue.Count;
                    // The capacity is the full element count, an upper bound because non-string
                    // elements are skipped.
                    List<String> tags = new List<String>(length);
                    for (int i=0; i<length; ++i)
                    {
                        if (jvalue[i].IsString)
                        {
                            // For a string-typed JsonData, ToString returns the stored text
                            // itself.
                            String tag = jvalue[i].ToString();
                            tags.Add(tag);
                        }
                    }
                    return tags;
                }
            }
            return null;
        }
    }
}
