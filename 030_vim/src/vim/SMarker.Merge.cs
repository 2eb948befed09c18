/*
 * Extends the SMarker marker with merge, storage and comment-list logic. The centre is from(),
 * which copies fields from another SMarker one at a time. A field is copied only when its source
 * timestamp is set, when onlyChanges is false, or when its bit is in the source's fromJsonFields,
 * and then only if the two timestamps differ. The t_* properties fall back to created when a field
 * has data but no timestamp of its own. toStorage() and fromStorage() move large selection and
 * clash data into storage objects and back, including the markers held by Differences comments.
 * The comment helpers keep the comments list ordered by id, with id 0 comments placed after
 * numbered ones.
 */
namespace vim {
    public partial class SMarker {
        /// <summary>
        /// Clears the procore value and its timestamp on this marker, then removes the Procore bit
        /// from every Differences comment and nulls procore on that comment's previous and new
        /// markers. A Differences comment whose mask becomes None has no difference left to show,
        /// so it is removed from the list.
        /// </summary>
        public void ClearProcore() {
            procore = null;
            t_procore = System.DateTime.MinValue;
            // Matches are collected first and removed after the loop, because removing from a List
            // while a foreach is walking it throws.
            if (comments != null) {
                System.Collections.Generic.List<SMarker.Comment> comments_to_remove = null;
                foreach (SMarker.Comment c in comments) {
                    if (c.type == SMarker.Comment.CommentType.Differences) {
                        // Only comments that actually carry the Procore bit are touched. For a
                        // mask of Procore|Title, only Title is left and the comment stays in the
                        // list.
                        if ((c.differences & Marker.Field.Procore) != 0) {
                            c.differences &= ~Marker.Field.Procore;
                            if (c.prev_marker != null) c.prev_marker.procore = null;
                            if (c.new_marker != null) c.new_marker.procore = null;
                            if (c.differences == Marker.Field.None) {
                                if (comments_to_remove == null) comments_to_remove = new System.Collections.Generic.List<SMarker.Comment>();
                                comments_to_remove.Add(c);
                            }
                        }
                    }
                }
                // comments_to_remove stays null when nothing matched, so no list is allocated in
                // the common case.
                if (comments_to_remove != null)
                    foreach (SMarker.Comment c in comments_to_remove) comments.Remove(c);
            }
        }

        //  Internal properties

        public bool                  InternalPropertySet(string key, byte[] value) {
                                         // Creates the container lazily on the first successful
                                         // set. If set on a new container fails,
                                         // internal_properties stays null and the method returns
                                         // false.
                                         if (internal_properties == null) {
                                             var ip = new SMarker.InternalProperties();
                                             if (ip.set(key, value)) {
                                                 internal_properties = ip;
                                                 return true;
                                             }
                                             else
                                                 return false;
                                         }
                                         else if (internal_properties.set(key, value)) {
                                             // When a set on an existing container leaves it
                                             // empty, the field is reset to null. A null field and
                                             // an empty container therefore mean the same thing to
                                             // the TryGet methods.
                                             if (internal_properties.isEmpty()) internal_properties = null;
                                             return true;
                                         }
                                         else
                                             return false;
                                     }
        /// <summary>
        /// Same lazy-create and drop-when-empty handling as the byte[] overload, for string values.
        /// </summary>
        public bool                  InternalPropertySet(string key, string value) {
                                         if (internal_properties == null) {
                                             var ip = new SMarker.InternalProperties();
                                             if (ip.set(key, value)) {
                                                 internal_properties = ip;
                                                 return true;
                                             } else
                                                 return false;
                                         } else if (internal_properties.set(key, value)) {
                                             if (internal_properties.isEmpty()) internal_properties = null;
                                             return true;
                                         } else
                                             return false;
                                     }
        /// <summary>
        /// Same lazy-create and drop-when-empty handling as the byte[] overload, for Guid values.
        /// </summary>
        public bool                  InternalPropertySet(string key, System.Guid value) {
                                         if (internal_properties == null) {
                                             var ip = new SMarker.InternalProperties();
                                             if (ip.set(key, value)) {
                                                 internal_properties = ip;
                                                 return true;
                                             } else
                                                 return false;
                                         } else if (internal_properties.set(key, value)) {
                                             if (internal_properties.isEmpty()) internal_properties = null;
                                             return true;
                                         } else
                                             return false;
                                     }

        /// <summary>
        /// value is assigned before the null check so the out parameter is always set. With no
        /// properties, the result is false and value is null.
        /// </summary>
        public bool                  InternalPropertyTryGet(string key, out byte[] value) {
                                         value = null;
                                         if (internal_properties == null) return false;
                                         return internal_properties.tryGet(key, out value);
                                     }
        /// <summary>
        /// Returns false with a null value when no properties exist, otherwise whatever the
        /// container's tryGet reports.
        /// </summary>
        public bool                  InternalPropertyTryGet(string key, out string value) {
                                         value = null;
                                         if (internal_properties == null) return false;
                                         return internal_properties.tryGet(key, out value);
                                     }
        /// <summary>
        /// Guid.Empty is the default result when there are no properties or the key is not found by
        /// the container.
        /// </summary>
        public bool                  InternalPropertyTryGet(string key, out System.Guid value) {
                                         value = System.Guid.Empty;
                                         if (internal_properties == null) return false;
                                         return internal_properties.tryGet(key, out value);
                                     }

        /// <summary>
        /// True only when a "BcfGuid" entry exists and the Guid overload of tryGet reads it
        /// successfully. The value itself is discarded.
        /// </summary>
        public bool                  IsBCF => InternalPropertyTryGet("BcfGuid", out System.Guid _);

        /// <summary>
        /// Guid.Empty maps to null rather than to a 16-byte array. fromBytes maps null back to
        /// Empty, so the pair round-trips the empty case.
        /// </summary>
        static byte[]               toBytes(System.Guid GUID) { if (GUID != System.Guid.Empty) return GUID.ToByteArray(); else return null;  }
        /// <summary>
        /// Any array that is null or not exactly 16 bytes yields Guid.Empty instead of letting the
        /// Guid constructor throw.
        /// </summary>
        static System.Guid          fromBytes(byte[] guid) {
                                         if (guid == null || guid.Length != 16) {
                                             return System.Guid.Empty;
                                         } else {
                                             return new System.Guid(guid);
                                         }
                                     }
        /// <summary>
        /// The getter returns created when the stored timestamp is still MinValue but a camera is
        /// present. For example, a marker created at 10:00 with a camera and no camera timestamp
        /// reports t_camera as 10:00. from() reads these getters, so such fields still compare as
        /// timestamped.
        /// </summary>
        public System.DateTime       t_camera       {
                                         get => _t_camera == System.DateTime.MinValue && camera != null ? created : _t_camera;
                                         set => _t_camera = value;
                                     }
        public System.DateTime       t_snapshot     {
                                         get => _t_snapshot == System.DateTime.MinValue && snapshot != null ? created : _t_snapshot;
                                         set => _t_snapshot = value;
                                     }
        public System.DateTime       t_selections {
                                         // For list-valued fields, the fallback to created applies
                                         // only when the list is non-null and has at least one
                                         // item. An empty list keeps MinValue.
                                         get => _t_selections == System.DateTime.MinValue && ( selections != null && selections.Count > 0 ) ? created : _t_selections;
                                         set => _t_selections = value;
                                     }
        public System.DateTime       t_selection_names {
                                         get => _t_selection_names == System.DateTime.MinValue && ( selection_names != null && selection_names.Count > 0 ) ? created : _t_selection_names;
                                         set => _t_selection_names = value;
                                     }
        public System.DateTime       t_visual_operations {
                                         get => _t_visual_operations == System.DateTime.MinValue && visual_operations != null ? created : _t_visual_operations;
                                         set => _t_visual_operations = value;
                                     }
        public System.DateTime       t_sectioncuts {
                                         get => _t_sectioncuts == System.DateTime.MinValue && ( sectioncuts != null && sectioncuts.Count > 0 ) ? created : _t_sectioncuts;
                                         set => _t_sectioncuts = value;
                                     }
        public System.DateTime       t_sheet {
                                         get => _t_sheet == System.DateTime.MinValue && sheet != null ? created : _t_sheet;
                                         set => _t_sheet = value;
                                     }
        public System.DateTime       t_clash {
                                         get => _t_clash == System.DateTime.MinValue && clash != null ? created : _t_clash;
                                         set => _t_clash = value;
                                     }
        public System.DateTime       t_rclash {
                                         get => _t_rclash == System.DateTime.MinValue && rclash != null ? created : _t_rclash;
                                         set => _t_rclash = value;
                                     }
        public System.DateTime       t_vis_select {
                                         get => _t_vis_select == System.DateTime.MinValue && vis_select != null ? created : _t_vis_select;
                                         set => _t_vis_select = value;
                                     }
        public System.DateTime       t_color_select {
                                         get => _t_color_select == System.DateTime.MinValue && color_select != null ? created : _t_color_select;
                                         set => _t_color_select = value;
                                     }
        public System.DateTime       t_phase_select {
                                         get => _t_phase_select == System.DateTime.MinValue && phase_select != null ? created : _t_phase_select;
                                         set => _t_phase_select = value;
                                     }
        public System.DateTime       t_prop {
                                         get => _t_prop == System.DateTime.MinValue && prop != null ? created : _t_prop;
                                         set => _t_prop = value;
                                     }

        /// <summary>
        /// Bit mask of fields that the source carried in its JSON. from() reads it on the source,
        /// so a field listed here is copied even when its timestamp is MinValue.
        /// </summary>
        public Marker.Field          fromJsonFields = Marker.Field.None;

        //  Default constructor.
        public SMarker() {
        }

        /// <summary>
        ///     From Web copy some params:
        ///     - assigned
        /// </summary>
        /// <param name="s"></param>
        public void                                             fromWebDefaults(SMarker s) {
            // string.Equals is the static overload, so null on either side compares without
            // throwing. The timestamp is copied only together with a changed assignee.
            if (!string.Equals(assigned, s.assigned)) {
                assigned = s.assigned;
                t_assigned = s.t_assigned;
            }
        }
        /// <summary>
        /// Converted all possible types of Selections into Marker.Selection
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<Marker.Selection>    getSelections() {
            // Wraps each stored selection in a new Marker.Selection. A null list gives null, and
            // an empty list gives an empty list.
            if (selections != null) {
                System.Collections.Generic.List<Marker.Selection> result = new System.Collections.Generic.List<Marker.Selection>(selections.Count);
                foreach (var s in selections) result.Add(new Marker.Selection(s));
                return result;
            }
            else
                return null;
        }
        /// <summary>
        /// Builds one Marker.Plane per section cut and passes isValidBind and bind through to each.
        /// Null sectioncuts yields null.
        /// </summary>
        public System.Collections.Generic.List<Marker.Plane>        getSectioncuts( bool isValidBind, MarkerAPI.BindTransform bind ) {
            if (sectioncuts != null) {
                System.Collections.Generic.List<Marker.Plane> result = new System.Collections.Generic.List<Marker.Plane>(sectioncuts.Count);
                foreach (var s in sectioncuts) result.Add(new Marker.Plane(isValidBind, bind, s));
                return result;
            } else
                return null;
        }

        /// <summary>
        /// Applies the same conversion as the instance toStorage to the prev_marker and new_marker
        /// of each Differences comment. Other comment types are left as they are.
        /// </summary>
        public static void toStorage(System.Collections.Generic.List<SMarker.Comment> list) {
            if (list != null) {
                foreach (var c in list) if (c.type == SMarker.Comment.CommentType.Differences) {
                        if (c.prev_marker != null) {
                            // The threshold is 10 items: lists of 0 to 9 selections stay as plain
                            // lists, and 10 or more move into storage. Clash and rclash move
                            // whenever they are non-null.
                            if (c.prev_marker.selections != null && c.prev_marker.selections.Count >= 10) {
                                c.prev_marker.selections_storage = new SMarker.SelectionStorage(c.prev_marker.selections, true);
                                c.prev_marker.selections = null;
                            }
                            if (c.prev_marker.selection_names != null && c.prev_marker.selection_names.Count >= 10) {
                                c.prev_marker.selection_names_storage = new SMarker.SelectionNameStorage(c.prev_marker.selection_names, true);
                                c.prev_marker.selection_names = null;
                            }
                            // Each moved field has its plain value set to null, so only one of the
                            // two forms is populated afterwards.
                            if (c.prev_marker.clash != null) {
                                c.prev_marker.clash_storage = new SMarker.ClashStorage(c.prev_marker.clash, true);
                                c.prev_marker.clash = null;
                            }
                            if (c.prev_marker.rclash != null) {
                                c.prev_marker.rclash_storage = new SMarker.RClashStorage(c.prev_marker.rclash, true);
                                c.prev_marker.rclash = null;
                            }
                        }
                        if (c.new_marker != null) {
                            if (c.new_marker.selections != null && c.new_marker.selections.Count >= 10) {
                                c.new_marker.selections_storage = new SMarker.SelectionStorage(c.new_marker.selections, true);
                                c.new_marker.selections = null;
                            }
                            if (c.new_marker.selection_names != null && c.new_marker.selection_names.Count >= 10) {
                                c.new_marker.selection_names_storage = new SMarker.SelectionNameStorage(c.new_marker.selection_names, true);
                                c.new_marker.selection_names = null;
                            }
                            if (c.new_marker.clash != null) {
                                c.new_marker.clash_storage = new SMarker.ClashStorage(c.new_marker.clash, true);
                                c.new_marker.clash = null;
                            }
                            if (c.new_marker.rclash != null) {
                                c.new_marker.rclash_storage = new SMarker.RClashStorage(c.new_marker.rclash, true);
                                c.new_marker.rclash = null;
                            }
                        }
                    }
            }
        }
        /// <summary>
        /// Moves this marker's selection lists of 10 or more items, and any clash or rclash, into
        /// storage objects. It then handles the markers held by its comments. fromStorage reverses
        /// this.
        /// </summary>
        public void toStorage() {
            // Uses selection_storage and selection_name_storage, while comment markers in the
            // static overload use selections_storage and selection_names_storage.
            if (selections != null && selections.Count >= 10) {
                selection_storage = new SMarker.SelectionStorage(selections, true);
                selections = null;
            }
            if (selection_names != null && selection_names.Count >= 10) {
                selection_name_storage = new SMarker.SelectionNameStorage(selection_names, true);
                selection_names = null;
            }
            if (clash != null) {
                clash_storage = new SMarker.ClashStorage(clash, true);
                clash = null;
            }
            if (rclash != null) {
                rclash_storage = new SMarker.RClashStorage(rclash, true);
                rclash = null;
            }
            // Comment markers are converted after the marker's own fields. A null comments list is
            // ignored by the static overload.
            toStorage(comments);
        }
        /// <summary>
        /// Rebuilds plain selections, selection names, clash and rclash from any storage objects on
        /// comment markers, then nulls each storage field. Comment markers without storage are
        /// unchanged.
        /// </summary>
        public static void fromStorage(System.Collections.Generic.List<SMarker.Comment> list) {
            if (list != null) {
                foreach (var c in list) if (c.type == SMarker.Comment.CommentType.Differences) {
                    if (c.prev_marker != null) {
                        if (c.prev_marker.selections_storage != null) {
                            c.prev_marker.selections = c.prev_marker.selections_storage.GetSelection();
                            c.prev_marker.selections_storage = null;
                        }
                        if (c.prev_marker.selection_names_storage != null) {
                            c.prev_marker.selection_names = c.prev_marker.selection_names_storage.GetSelection();
                            c.prev_marker.selection_names_storage = null;
                        }
                        if (c.prev_marker.clash_storage != null) {
                            c.prev_marker.clash = c.prev_marker.clash_storage.GetClash();
                            c.prev_marker.clash_storage = null;
                        }
                        if (c.prev_marker.rclash_storage != null) {
                            c.prev_marker.rclash = c.prev_marker.rclash_storage.GetClash();
                            c.prev_marker.rclash_storage = null;
                        }
                    }
                    if (c.new_marker != null) {
                        if (c.new_marker.selections_storage != null) {
                            c.new_marker.selections = c.new_marker.selections_storage.GetSelection();
                            c.new_marker.selections_storage = null;
                        }
                        if (c.new_marker.selection_names_storage != null) {
                            c.new_marker.selection_names = c.new_marker.selection_names_storage.GetSelection();
                            c.new_marker.selection_names_storage = null;
                        }
                        if (c.new_marker.clash_storage != null) {
                            c.new_marker.clash = c.new_marker.clash_storage.GetClash();
                            c.new_marker.clash_storage = null;
                        }
                        if (c.new_marker.rclash_storage != null) {
                            c.new_marker.rclash = c.new_marker.rclash_storage.GetClash();
                            c.new_marker.rclash_storage = null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Restores every field that has a storage object, whatever its size, because toStorage's
        /// 10-item threshold only decides what gets stored.
        /// </summary>
        public void fromStorage() {
            if (selection_storage != null) {
                selections = selection_storage.GetSelection();
                selection_storage = null;
            }
            if (selection_name_storage != null) {
                selection_names = selection_name_storage.GetSelection();
                selection_name_storage = null;
            }
            if (clash_storage != null) {
                clash = clash_storage.GetClash();
                clash_storage = null;
            }
            if (rclash_storage != null) {
                rclash = rclash_storage.GetClash();
                rclash_storage = null;
            }
            // prop is converted with ToIntern when present. toStorage has no matching step for
            // prop.
            prop?.ToIntern();
            // The comment markers are restored after the marker's own fields, mirroring toStorage.
            fromStorage(comments);
        }
        /// <summary>
        ///     s - from copy
        /// </summary>
        /// <param name="onlyChanges">
        ///     true     - Copy from s only what was changed.
        ///     false    - Copy from s everything.
        /// </param>
        public bool                                             from(SMarker s, bool onlyChanges, bool includeUndears, bool includeComments) {
            // Collects whether any copied value differed. db_id and comments are copied without
            // setting this flag.
            bool isChanged = false;
            // Reads the source's fromJsonFields mask. A set bit forces the field's copy gate open
            // even when its timestamp is MinValue.
            System.Func<Marker.Field, bool> isInFromJsonFields = (Marker.Field fieldBit) => (s.fromJsonFields & fieldBit) != 0;
            // Timestamps are compared for any difference, not for "newer". An older source
            // timestamp still overwrites the local field.
            System.Func<System.DateTime,System.DateTime,bool> isChangedDateTime = (System.DateTime c, System.DateTime n) => (c != n);

            // With onlyChanges true, a zero id or empty author in the source counts as absent and
            // is skipped. With onlyChanges false, the source value is copied even when it is zero
            // or empty.
            if( s.id != 0 || !onlyChanges ) if( id != s.id ) { id = s.id; isChanged = true; }
            if(!string.IsNullOrEmpty(s.author) || !onlyChanges ) if( author != s.author ) { author = s.author; isChanged = true; }
            //  Always copy, this value read from the marker to update Marker.
            if (s.db_id != 0) db_id = s.db_id;
            // guid and GUID are taken together from the source when the string form differs, so
            // the two stay in step.
            if( !string.IsNullOrEmpty(s.guid) || !onlyChanges ) {
                //  GUID field should not be changed.
                if( guid != s.guid ) { guid = s.guid; GUID = s.GUID; isChanged = true; }
            }
            // version and created follow the same rule as id: zero or MinValue in the source is
            // ignored only when onlyChanges is true.
            if(s.version != 0 || !onlyChanges ) { if( version != s.version ) { version = s.version; isChanged = true; } }
            if( s.created != System.DateTime.MinValue || !onlyChanges ) if( created != s.created ) { created = s.created; isChanged = true; }

            // Example: with onlyChanges true, a source t_camera of MinValue and no Camera bit,
            // nothing is copied. If s.t_camera is 12:00 and the local one is 11:00, both camera
            // and t_camera are taken from s.
            if( s.t_camera         != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.Camera) )
                if (isChangedDateTime(t_camera, s.t_camera)) { camera = s.camera; t_camera = s.t_camera; isChanged = true; }
            // bind3d is compared through the raw _t_bind3d field, so no fallback to created
            // applies to it.
            if( s._t_bind3d         != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.Bind3d) )
                if (isChangedDateTime(_t_bind3d, s._t_bind3d)) { bind3d = s.bind3d; _t_bind3d = s._t_bind3d; isChanged = true; }
            // Snapshot is the one field compared by content through Snapshot.IsEquals, not by
            // timestamp. Equal snapshots with different timestamps are not copied.
            if( s.t_snapshot       != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.Snapshot) )
                if (!SMarker.Snapshot.IsEquals(snapshot, s.snapshot)) { snapshot = s.snapshot; t_snapshot = s.t_snapshot; isChanged = true; }

            // Selections are rebuilt as new SMarker.Selection objects, so the two markers do not
            // share the list or its items.
            if (s.t_selections != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Selections))
                if (isChangedDateTime(t_selections, s.t_selections)) {
                    if (s.selections != null) {
                        selections = new System.Collections.Generic.List<Selection>(s.selections.Count);
                        // Only authoring_tool_id and unique_evvirel_id are carried over into each
                        // new selection.
                        foreach( Selection t in s.selections) selections.Add(new SMarker.Selection { authoring_tool_id = t.authoring_tool_id, unique_evvirel_id = t.unique_evvirel_id });
                    } else
                        selections = null;
                    t_selections = s.t_selections; isChanged = true;
                }
            // Selection names use the Selections bit of fromJsonFields as their gate. Each name is
            // rebuilt with its six fields copied individually.
            if (s.t_selection_names != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Selections))
                if (isChangedDateTime(t_selection_names, s.t_selection_names)) {
                    if (s.selection_names != null) {
                        selection_names = new System.Collections.Generic.List<SMarker.SelectionName>(s.selection_names.Count);
                        foreach (var t in s.selection_names) selection_names.Add(new SMarker.SelectionName {
                            name = t.name, ATID = t.ATID, cad_id = t.cad_id, instance_cad_part_id = t.instance_cad_part_id, entity_id = t.entity_id, sceneBindUniqueId = t.sceneBindUniqueId
                        }) ;
                    }
                    else
                        selection_names = null;
                    t_selection_names = s.t_selection_names; isChanged = true;
                }
            // A non-null source produces a new VisualOperations built from it, and a null source
            // clears the local value.
            if (s.t_visual_operations != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.VisualOperations))
                if (isChangedDateTime(t_visual_operations, s.t_visual_operations)) {
                    if (s.visual_operations != null) {
                        visual_operations = new SMarker.VisualOperations(s.visual_operations);
                    } else
                        visual_operations = null;
                    t_visual_operations = s.t_visual_operations;
                    isChanged = true;
                }
            // A new list is created for section cuts, but its elements are the same Plane values
            // taken from the source list.
            if (s.t_sectioncuts != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Sectioncuts))
                if (isChangedDateTime(t_sectioncuts, s.t_sectioncuts)) {
                    if (s.sectioncuts != null) {
                        sectioncuts = new System.Collections.Generic.List<Plane>(s.sectioncuts.Count);
                        // Each source plane is added as it stands, with no bind transform applied
                        // here.
                        foreach (Plane t in s.sectioncuts) sectioncuts.Add(t);
                    } else
                        sectioncuts = null;
                    t_sectioncuts = s.t_sectioncuts; isChanged = true;
                }
            if (s.t_sheet != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Sheet))
                if (isChangedDateTime(t_sheet, s.t_sheet)) { sheet = s.sheet; t_sheet = s.t_sheet; isChanged = true; }
            if (s.t_compare_sheet != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.CompareSheet))
                if (isChangedDateTime(t_compare_sheet, s.t_compare_sheet)) { compare_sheet = s.compare_sheet; t_compare_sheet = s.t_compare_sheet; isChanged = true; }
            // clash and rclash are assigned by reference, so after the copy both markers hold the
            // same clash objects.
            if (s.t_clash != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Clash))
                if (isChangedDateTime(t_clash, s.t_clash)) { clash = s.clash; t_clash = s.t_clash; isChanged = true; }
            if (s.t_rclash != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.RClash))
                if (isChangedDateTime(t_rclash, s.t_rclash)) { rclash = s.rclash; t_rclash = s.t_rclash; isChanged = true; }

            // vis_select, color_select and phase_select are cloned when present, so later edits on
            // one marker do not reach the other.
            if( s.t_vis_select     != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.VisSelect) )
                if (isChangedDateTime(t_vis_select, s.t_vis_select)) { vis_select = s.vis_select != null ? s.vis_select.clone() : null; t_vis_select = s.t_vis_select; isChanged = true; }
            if( s.t_color_select   != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.ColorSelect) )
                if (isChangedDateTime(t_color_select, s.t_color_select)) { color_select = s.color_select != null ? s.color_select.clone() : null; t_color_select = s.t_color_select; isChanged = true; }
            if( s.t_phase_select   != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.PhaseSelect) )
                if (isChangedDateTime(t_phase_select, s.t_phase_select)) { phase_select = s.phase_select != null ? s.phase_select.clone() : null; t_phase_select = s.t_phase_select; isChanged = true; }

            // Markups get a new list holding the source's markup objects. The markups comment GUID
            // and guid are copied along with them.
            if( s.t_markups != System.DateTime.MinValue    || onlyChanges == false || isInFromJsonFields(Marker.Field.Markups) )
                if (isChangedDateTime(t_markups, s.t_markups)) {
                    if (s.markups != null) {
                        markups = new System.Collections.Generic.List<SMarker.Markup>(s.markups.Count);
                        foreach (Markup m in s.markups) markups.Add(m);
                    } else
                        markups = null;
                    t_markups = s.t_markups;
                    markups_comment_GUID    = s.markups_comment_GUID;
                    markups_comment_guid    = s.markups_comment_guid;
                    isChanged = true;
                }
            // Unread state is merged only when includeUndears is set, and it has no timestamp
            // gate: any difference is copied.
            if( includeUndears ) {
                if (unread != s.unread || unread_comments != s.unread_comments) { unread = s.unread; unread_comments = s.unread_comments; isChanged = true; }
            }

            // Reporter, lines, title and the following scalar fields all use the same
            // gate-then-compare rule and are assigned by reference.
            if (s.t_reporter != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Reporter)) if ( isChangedDateTime(t_reporter, s.t_reporter)) { reporter = s.reporter; t_reporter = s.t_reporter; isChanged = true; }
            if (s.t_lines != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Lines)) if ( isChangedDateTime(t_lines, s.t_lines)) { lines = s.lines; t_lines = s.t_lines; isChanged = true; }
            if (s.t_title != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Title)) if ( isChangedDateTime(t_title, s.t_title)) { title = s.title; t_title = s.t_title; isChanged = true; }
            // status_auto travels with status under the status timestamp; it has no timestamp of
            // its own.
            if (s.t_status != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Status)) if ( isChangedDateTime(t_status, s.t_status)) { status = s.status; status_auto = s.status_auto; t_status = s.t_status; isChanged = true; }
            if (s.t_priority != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Priority)) if ( isChangedDateTime(t_priority, s.t_priority)) { priority = s.priority; t_priority = s.t_priority; isChanged = true; }
            if (s.t_assigned != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Assigned)) if ( isChangedDateTime(t_assigned, s.t_assigned)) { assigned = s.assigned; t_assigned = s.t_assigned; isChanged = true; }
            if (s.t_watchers != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Watchers)) if ( isChangedDateTime(t_watchers, s.t_watchers)) { watchers = s.watchers; t_watchers = s.t_watchers; isChanged = true; }
            if (s.t_visibility != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Visibility)) if ( isChangedDateTime(t_visibility, s.t_visibility)) { visibility = s.visibility; t_visibility = s.t_visibility; isChanged = true; }
            if (s.t_tags != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Tags)) if ( isChangedDateTime(t_tags, s.t_tags)) { tags = s.tags; t_tags = s.t_tags; isChanged = true; }
            if (s.t_deadline != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Deadline)) if ( isChangedDateTime(t_deadline, s.t_deadline)) { deadline = s.deadline; t_deadline = s.t_deadline; isChanged = true; }
            // Internal properties are copied through the InternalProperties copy constructor. A
            // null source clears the local container.
            if (s.t_internal_properties != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.InternalProperties)) if ( isChangedDateTime(t_internal_properties, s.t_internal_properties)) {
                if (s.internal_properties != null)    internal_properties = new InternalProperties(s.internal_properties); else internal_properties = null;
                t_internal_properties = s.t_internal_properties; isChanged = true; }
            if (s.t_stamp_color != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.StampColor)) if ( isChangedDateTime(t_stamp_color, s.t_stamp_color)) { stamp_color = s.stamp_color; t_stamp_color = s.t_stamp_color; isChanged = true; }
            if (s.t_stamp_abbr != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.StampAbbr)) if ( isChangedDateTime(t_stamp_abbr, s.t_stamp_abbr)) { stamp_abbr = s.stamp_abbr; t_stamp_abbr = s.t_stamp_abbr; isChanged = true; }
            if (s.t_stamp_scale != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.StampScale)) if ( isChangedDateTime(t_stamp_scale, s.t_stamp_scale)) { stamp_scale = s.stamp_scale; t_stamp_scale = s.t_stamp_scale; isChanged = true; }
            // pin is cloned when present, like the select fields, instead of being shared.
            if (s.t_pin != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Pin)) if (isChangedDateTime(t_pin, s.t_pin)) { pin = s.pin != null ? s.pin.clone() : null; t_pin = s.t_pin; isChanged = true; }
            if (s.t_procore != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Procore)) if (isChangedDateTime(t_procore, s.t_procore)) { procore = s.procore; t_procore = s.t_procore; isChanged = true; }
            if (s.t_cde_links != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.CDELinks)) if (isChangedDateTime(t_cde_links, s.t_cde_links)) { cde_links = s.cde_links; t_cde_links = s.t_cde_links; isChanged = true; }
            if (s.t_prop != System.DateTime.MinValue || onlyChanges == false || isInFromJsonFields(Marker.Field.Prop)) if (isChangedDateTime(t_prop, s.t_prop)) { prop = s.prop; t_prop = s.t_prop; isChanged = true; }

            // The comments list is taken by reference, so both markers then share one list. With
            // onlyChanges false, a null source list also clears the local one.
            if (includeComments) {
                if (s.comments != null || onlyChanges == false) { comments = s.comments; }
            }

            // last_order_comments follows the id rule: zero in the source is skipped only when
            // onlyChanges is true.
            if( s.last_order_comments != 0 || !onlyChanges ) if( last_order_comments != s.last_order_comments ) { last_order_comments = s.last_order_comments; isChanged = true; }

            // The result is true when at least one gated field, identity field or unread value was
            // replaced.
            return isChanged;
        }

        /// <summary>
        /// Removes the comment at indx and reinserts it before the first comment with a larger id
        /// or with id 0, otherwise at the end. Example: ids [5,3,0] with indx 1 leaves [5,0] after
        /// the removal, and id 3 is less than 5, so the result is [3,5,0].
        /// </summary>
        void                reorderComment(int indx) {
            Comment c = comments[indx];
            comments.RemoveAt(indx);
            // Because id 0 stops the scan, new comments with id 0 always stay after a reinserted
            // numbered comment.
            for (int i = 0; i < comments.Count; i++) {
                Comment c1 = comments[i];
                //  0 id used for new comments.
                if (c.id < c1.id || c1.id == 0) {
                    comments.Insert(i, c);
                    return;
                }
            }
            // Reached when every remaining comment has a smaller nonzero id, or the list is empty
            // after the removal.
            comments.Add(c);
        }
        /// <summary>
        /// Checks one comment against a neighbour and calls reorderComment when it is out of place.
        /// Comments with id 0 or below are never moved.
        /// </summary>
        void                checkOrderComment(int indx) {
            Comment c = comments[indx];
            if (c.id <= 0) return;
            // When indx is above 0, only the previous comment is checked. It is out of order when
            // it has id 0 or a larger id.
            if (indx > 0) {
                Comment cp = comments[indx - 1];
                if (cp.id == 0 || cp.id > c.id) {
                    reorderComment(indx);
                } else {
                }
            }
            else if (indx < comments.Count - 1) {
                // At index 0 only the next comment is checked. It is out of order when its id is
                // nonzero and smaller, for example [7,4] with indx 0.
                Comment cn = comments[indx + 1];
                if (cn.id != 0 && cn.id < c.id) {
                    reorderComment(indx);
                } else {
                }
            }
        }
        /// <summary>
        /// Merges comments by GUID. Unknown comments are appended and counted, and known ones are
        /// updated in place through Comment.from. The return value is the number of newly appended
        /// comments.
        /// </summary>
        public int          insertComments(System.Collections.Generic.List<SMarker.Comment> scomments) {
            int newAdded = 0;
            if (comments == null) comments = new System.Collections.Generic.List<SMarker.Comment>();
            foreach (var sc in scomments) {
                if (sc == null) continue;
                Comment mcomment = null;
                int indx = 0;
                // When no GUID matches, indx ends equal to the old Count, which is the index the
                // appended comment then occupies.
                for (; indx < comments.Count; indx++) {
                    SMarker.Comment mc = comments[indx];
                    if (mc.GUID == sc.GUID) {
                        mcomment = mc;
                        break;
                    }
                }
                // The incoming object itself is added, not a copy, so the caller's comment becomes
                // part of this marker's list.
                if (mcomment == null) {
                    comments.Add(sc);
                    newAdded++;
                } else {
                    // The existing comment keeps its position and object identity, and only its
                    // contents are updated from sc.
                    mcomment.from(sc);
                }
                // Each inserted or updated comment is placed by id right away, so the list stays
                // ordered after every item.
                checkOrderComment(indx);
            }
            return newAdded;
        }
        /// <summary>
        /// Linear search by GUID that returns the first match. Returns null when comments is null
        /// or nothing matches.
        /// </summary>
        public SMarker.Comment      getComment(System.Guid GUID) {
            if (comments != null) {
                foreach (var c in comments) {
                    if (c.GUID == GUID) {
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For each given comment, removes the first local comment with the same GUID. Entries with
        /// no match are ignored.
        /// </summary>
        protected internal void     removeComments(System.Collections.Generic.List<SMarker.Comment> _comments) {
            foreach (var dc in _comments) {
                Comment mc = null;
                // The search finishes before Remove is called, so the foreach never walks a list
                // that is being changed.
                foreach (Comment c in comments) {
                    if (c.GUID == dc.GUID) {
                        mc = c;
                        break;
                    }
                }
                if (mc != null) {
                    comments.Remove(mc);
                }
            }
        }
        
        /// <summary>
        /// Single-comment form of removeComments. A null argument returns at once, and a GUID that
        /// is not found leaves the list unchanged.
        /// </summary>
        protected internal void     removeComment(SMarker.Comment cs) {
            if (cs == null) return;
            Comment mc = null;
            foreach (Comment c in comments) {
                if (c.GUID == cs.GUID) {
                    mc = c;
                    break;
                }
            }
            if (mc != null) {
                comments.Remove(mc);
            }
        }

        /// <summary>
        ///     Check if Marker is visibile by settings.
        /// </summary>
        /// <returns>
        ///     true    - Marker should be shown.
        ///     false   - Marker should be hidden in Viewer.
        /// </returns>
        public bool                 isAvailable(bool IsEnableViewPublic) {
            // A public marker is shown only when the caller allows public viewing. Otherwise the
            // ownership checks below decide.
            if (visibility == VisibilityEnum.All && IsEnableViewPublic) return true;
            // A marker with no author is always shown.
            if (string.IsNullOrEmpty(author)) return true;
            if (UserInfo.IsUserEmailSameAsCurrent(author)) return true;
            if (UserInfo.IsUserEmailSameAsCurrent(assigned)) return true;
            // The current user sees the marker if they are its author, its assignee or any one of
            // its watchers, checked in that order.
            if (watchers != null)
                foreach (var w in watchers)
                    if (UserInfo.IsUserEmailSameAsCurrent(w)) return true;
            // Reached only when none of the checks above matched, and the marker is hidden.
            return false;
        }
    }
}
