/*
 * Writes the attributes of exported Tekla objects into EntityStorage and keeps the id generator's
 * path stack in step with entity nesting. Each StartEntity overload takes a new id from the base
 * class, writes name or type attributes, and pushes a path item. DoneEntity closes the entity and
 * pops that item. Model objects are dispatched by runtime type to a property writer for parts,
 * reinforcement, bolt arrays or assemblies. Each writer adds grouped properties, phase data, and
 * report and user properties. The report-property calls read the static name lists that
 * InitUserPropsArray fills from the catalog, so that method should run before export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Dialog;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Datatype;
using MI=Tekla.Structures.Model;

using vMesh = vim.Vimexp2.vMesh;
using vimexp;

namespace Evvirel
{
    public sealed class TeklaEntityExport : EntityExport
    {
        /// <summary>
        /// Created in the constructor; calls go through ?. so a null generator just skips path
        /// tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator = null;

        /// <summary>
        /// Static lists shared by all instances and filled by InitUserPropsArray. They are passed
        /// to GetAllReportProperties as the names to query for string, double and int report
        /// properties.
        /// </summary>
        private static ArrayList m_user_prop_nasmes_string = new ArrayList();
        private static ArrayList m_user_prop_nasmes_double = new ArrayList();
        private static ArrayList m_user_prop_nasmes_int = new ArrayList();

        /// <summary>
        /// Clears and refills the three lists on every call. If the catalog has no connection, the
        /// lists stay empty.
        /// </summary>
        public static void InitUserPropsArray() {
            var h_all_string = new HashSet<string>();
            var h_all_double = new HashSet<string>();
            var h_all_int = new HashSet<string>();

            var catalog = new Tekla.Structures.Catalogs.CatalogHandler();

            m_user_prop_nasmes_string.Clear();
            m_user_prop_nasmes_double.Clear();
            m_user_prop_nasmes_int.Clear();

            if (catalog.GetConnectionStatus()) {
                var enumerator = catalog.GetUserPropertyItems();
                while (enumerator.MoveNext()) {
                    var userPropertyItem = enumerator.Current;
                    // INT and DOUBLE items go to their own lists; every other property type lands
                    // in the string list.
                    switch (userPropertyItem.Type) {
                        case PropertyTypeEnum.TYPE_INT:
                            m_user_prop_nasmes_int.Add(userPropertyItem.Name);
                            break;
                        case PropertyTypeEnum.TYPE_DOUBLE:
                            m_user_prop_nasmes_double.Add(userPropertyItem.Name);
                            break;
                        default:
                            m_user_prop_nasmes_string.Add(userPropertyItem.Name);
                            break;
                    }
                }

                foreach(string el in h_all_string ) {
                    m_user_prop_nasmes_string.Add(el);
                }
                foreach (string el in h_all_double) {
                    m_user_prop_nasmes_string.Add(el);
                }
                foreach (string el in h_all_int) {
                    m_user_prop_nasmes_string.Add(el);
                }
            }
        }

        /// <summary>
        /// Formats a distance in the current unit setting: foot or inch units give a fractional
        /// feet-and-inches string, and any other unit gives a decimal string.
        /// </summary>
        private static string ConvertDistance(double dInput) {
            string stringReturn;
            var distance = new Distance(dInput);
            if (Distance.CurrentUnitType == Distance.UnitType.FOOT
                || Distance.CurrentUnitType == Distance.UnitType.INCH)
                stringReturn = distance.ToFractionalFeetAndInchesString();
            else
                stringReturn = distance.ToDecimalString();
            return stringReturn;
        }

        /// <summary>
        /// Returns the profile converted to current units when ConvertToCurrentUnits succeeds;
        /// otherwise returns the input string unchanged.
        /// </summary>
        private static string ConvertProfileString(string sInput) {
            string resultProfile = null;
            if (ProfileConversion.ConvertToCurrentUnits(sInput, ref resultProfile)) {
                return resultProfile;
            }
            return sInput;
        }

        /// <summary>
        /// Adds name, number and comment under the "Phase" group, only when the object reports a
        /// phase.
        /// </summary>
        private void GetPhase(MI.ModelObject mo, int item_id) {
            MI.Phase phase = null;
            string name = "Phase";
            if (mo.GetPhase(out phase)) {
                AddGroupProperty("Phase Name", phase.PhaseName, name, item_id);
                AddGroupProperty("Phase Number", phase.PhaseNumber.ToString(), name, item_id);
                AddGroupProperty("Phase Comment", phase.PhaseComment, name, item_id);
            }
        }

        /// <summary>
        /// The assembly number is the prefix followed directly by the start number with no
        /// separator, e.g. prefix "A" and start 12 give "A12". Report properties go under
        /// "User-defined attributes" and user properties under "User Properties".
        /// </summary>
        public void AddAssemblyPropComponent(Assembly ass, int item_id) {
            string name = "Assembly";
            AddGroupProperty("Assembly Number", ass.AssemblyNumber.Prefix + ass.AssemblyNumber.StartNumber.ToString(), name, item_id);
            AddGroupProperty("Assembly Type", ass.GetAssemblyType().ToString(), name, item_id);
            GetPhase(ass, item_id);
            Hashtable _parameters = new Hashtable();
            if( ass.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref _parameters) ) {
                foreach (DictionaryEntry _attr in _parameters) {
                    AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User-defined attributes", item_id);
                }
            }
            // The same table is reused, so it is cleared here to keep report-property entries from
            // being written again under "User Properties".
            _parameters.Clear();
            if (ass.GetAllUserProperties(ref _parameters)) {
                foreach (DictionaryEntry _attr in _parameters) {
                    AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User Properties", item_id);
                }
            }
            // The category name and Id are added with a null group; the display name goes in as
            // the name attribute, not as a property.
            AddGroupProperty("Category name", ass.GetType().Name, null, item_id);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, ass.Name);
            AddGroupProperty("Id", ass.Identifier.GUID.ToString(), null, item_id);
        }
        /// <summary>
        /// Builds a display name of "Bolt " followed by the size, standard and cut length,
        /// separated by spaces. Property reads sit inside the try block, so a failure logs, keeps
        /// whatever properties were already added, and still stores the partial name and Id.
        /// </summary>
        public void AddBoltArrayPropComponent(BoltArray boltarray, int item_id ) {
            ModelObjectEnumerator boltEnumerator = boltarray.GetChildren();
            MI.Phase phase = null;
            string coord_x = "";
            string coord_y = "";

            string boltarray_name = "Bolt ";
            AddGroupProperty("Category name", boltarray.GetType().Name, null, item_id);

            try {
                AddGroupProperty("Bolt Size", ConvertDistance(boltarray.BoltSize), null, item_id);
                boltarray_name += ConvertDistance(boltarray.BoltSize) + " ";
                AddGroupProperty("Bolt Standard", boltarray.BoltStandard, null, item_id);
                boltarray_name += boltarray.BoltStandard + " ";
                AddGroupProperty("Bolt Type", boltarray.BoltType.ToString(), null, item_id);
                AddGroupProperty("Cut Length", ConvertDistance(boltarray.CutLength), null, item_id);
                boltarray_name += ConvertDistance(boltarray.CutLength);
                AddGroupProperty("Extra Length", ConvertDistance(boltarray.ExtraLength), null, item_id);
                AddGroupProperty("Length", ConvertDistance(boltarray.Length), null, item_id);
                AddGroupProperty("Tolerance", ConvertDistance(boltarray.Tolerance), null, item_id);

                // Each X distance is written with a trailing "; ". Any non-zero count makes the
                // string longer than 2 characters (one distance "50" gives "50; "), while zero
                // distances leave it empty, so the property is skipped.
                for (int i = 0; i < boltarray.GetBoltDistXCount(); i++) {
                    coord_x += ConvertDistance(boltarray.GetBoltDistX(i)) + "; ";
                }
                if (coord_x.Length > 2) {
                    AddGroupProperty("Bolt dits X", coord_x, "Bolt Group", item_id);
                }

                for (int i = 0; i < boltarray.GetBoltDistYCount(); i++) {
                    coord_y += ConvertDistance(boltarray.GetBoltDistY(i)) + "; ";
                }
                if (coord_y.Length > 2) {
                    AddGroupProperty("Bolt dits Y", coord_y, "Bolt Group", item_id);
                }
                // Only the phase number is stored here, as CreatedPhaseId, rather than the full
                // Phase group used for assemblies.
                if (boltarray.GetPhase(out phase)) {
                    AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
                }
                Hashtable _parameters = new Hashtable();
                if( boltarray.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref _parameters) ) {
                    foreach (DictionaryEntry _attr in _parameters) {
                        AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User-defined attributes", item_id);
                    }
                }
                _parameters.Clear();
                if (boltarray.GetAllUserProperties(ref _parameters)) {
                    foreach (DictionaryEntry _attr in _parameters) {
                       AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User Properties", item_id);
                    }
                }
            } catch (Exception ex) {
                // Exceptions are logged and swallowed, so the name and Id below are still written.
                amazon.lib.Log.Write("During getting props by bolt array exception ocurred: {0}", ex.ToString());
            }
            // Outside the try block, so it runs even after a property read throws.
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, boltarray_name);
            AddGroupProperty("Id", boltarray.Identifier.GUID.ToString(), null, item_id);
        }

        /// <summary>
        /// Reinforcement gets no report or user properties. Its numbering series is written as
        /// prefix, hyphen, start number, unlike the unseparated part and assembly numbers.
        /// </summary>
        public void AddReinfocementPropComponent(Reinforcement reinforcement, int item_id) {
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, reinforcement.Name);
            AddGroupProperty("Category name", reinforcement.GetType().Name, null, item_id);
            AddGroupProperty("Class", reinforcement.Class.ToString(), null, item_id);
            AddGroupProperty("Grade", reinforcement.Grade, null, item_id);

            if (reinforcement.NumberingSeries != null) {
                AddGroupProperty("Numbering Series", reinforcement.NumberingSeries.Prefix.ToString() + "-" + reinforcement.NumberingSeries.StartNumber.ToString(), null, item_id);
            }
            MI.Phase phase = null;
            if (reinforcement.GetPhase(out phase)) {
                AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
            }
            AddGroupProperty("Id", reinforcement.Identifier.GUID.ToString(), null, item_id);
        }

        public void AddPartPropComponent(Part part, int item_id) {
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, part.Name);
            AddGroupProperty("Category name", part.GetType().Name, null, item_id);
            
            // The assembly number is written only when the part belongs to an assembly.
            if (part.GetAssembly() != null ) {
                AddGroupProperty("Assembly Number", part.AssemblyNumber.Prefix + part.AssemblyNumber.StartNumber.ToString(), null, item_id);
            }
            AddGroupProperty("Part Number", part.PartNumber.Prefix + part.PartNumber.StartNumber.ToString(), null, item_id);
            AddGroupProperty("Finish", part.Finish, null, item_id);
            AddGroupProperty("Material", part.Material.MaterialString, null, item_id);
            AddGroupProperty("Class", part.Class, null, item_id);
            // Each position label joins the word with the enum value; the value is the matching
            // offset formatted by ConvertDistance.
            if (part.Position != null) {
                string posstr = "Position";
                AddGroupProperty("Rotation " + part.Position.Rotation.ToString(), ConvertDistance(part.Position.RotationOffset), posstr, item_id);
                AddGroupProperty("Plane " + part.Position.Plane.ToString(), ConvertDistance(part.Position.PlaneOffset), posstr, item_id);
                AddGroupProperty("Depth " + part.Position.Depth.ToString(), ConvertDistance(part.Position.DepthOffset), posstr, item_id);
            }
            AddGroupProperty("Cast unit type", part.CastUnitType.ToString(), null, item_id);
            AddGroupProperty("Profile", ConvertProfileString(part.Profile.ProfileString), null, item_id);

            MI.Phase phase = null;
            if (part.GetPhase(out phase)) {
                AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
            }

            // For beams, only the first surface treatment found is used, because of the break. Its
            // thickness is written with plain ToString rather than ConvertDistance.
            if (part is Beam) {
                string name = "Beam";
                Beam beam = part as Beam;
                AddGroupProperty("Beam Type", beam.Type.ToString(), name, item_id);
                ModelObjectEnumerator enumerator = beam.GetSurfaceTreatments();
                while (enumerator.MoveNext()) {
                    if (enumerator.Current is SurfaceTreatment) {
                        SurfaceTreatment sf = enumerator.Current as SurfaceTreatment;
                        AddGroupProperty("Thickness", sf.Thickness.ToString(), name, item_id);
                        break;
                    }
                }
            }
            // Bent plate thickness is unit-formatted and written ungrouped, unlike the beam's
            // grouped surface thickness.
            if (part is BentPlate) {
                BentPlate plate = part as BentPlate;
                AddGroupProperty("Thickness", ConvertDistance(plate.Thickness), null, item_id);
            }

            Hashtable _parameters = new Hashtable();
            if( part.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref _parameters)) {
                foreach(DictionaryEntry _attr in _parameters) {
                    AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User-defined attributes", item_id);
                }
            }
            _parameters.Clear();
            if (part.GetAllUserProperties(ref _parameters)) {
                foreach (DictionaryEntry _attr in _parameters) {
                    AddGroupProperty(_attr.Key.ToString(), _attr.Value.ToString(), "User Properties", item_id);
                }
            }
        }

        /// <summary>
        /// The generator shares this storage, so path parameters and attributes for an item id end
        /// up in the same place.
        /// </summary>
        public TeklaEntityExport(EntityStorage storage)
            : base(storage) 
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }
        public static TeklaEntityExport Create(EntityStorage storage) {
            return new TeklaEntityExport(storage);
        }
        /// <summary>
        /// The full type name becomes the entity's display name.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Type vt) {
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, vt.ToString());
        }
        public void ExportEntityAttributes(int item_id, string group_name) {
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, group_name);
        }
        /// <summary>
        /// The model path is stored as the name and the model name as the source file name.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Model model) {
            var mi = model.GetInfo();
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, mi.ModelPath);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwSourceFileNameAttrib, mi.ModelName);
        }
        /// <summary>
        /// Times the property export into ExportStats.tm_props when a stopwatch exists. The finally
        /// block adds the time even when an exception occurs, but skips it whenever the start
        /// reading was 0.
        /// </summary>
        public void ExportEntityAttributes(int item_id, ModelObject modelObject) {
            long start_tm = (ExportStats._sw != null) ? ExportStats._sw.ElapsedMilliseconds : 0;
            try {
                storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwTypeAttrib, modelObject.GetType().ToString());
                // The first matching type wins; objects of any other type get only the type
                // attribute written above.
                if (modelObject is Tekla.Structures.Model.Part) {
                    AddPartPropComponent((MI.Part)modelObject, item_id);
                }else if (modelObject is Reinforcement) {
                    AddReinfocementPropComponent((MI.Reinforcement)modelObject, item_id);
                }else if (modelObject is BoltArray) {
                    AddBoltArrayPropComponent((MI.BoltArray)modelObject, item_id);
                }else if (modelObject is Assembly) {
                    AddAssemblyPropComponent((MI.Assembly)modelObject, item_id);
                }
            } catch (Exception e) {
                // Errors are logged, not rethrown, so one bad object does not stop the export.
                amazon.lib.Log.WriteError("ExportEntityAttributes", e);
            } finally {
               if( start_tm != 0 )    ExportStats.tm_props += (ExportStats._sw.ElapsedMilliseconds - start_tm);
            }
        }

        private void ExportPropertyAttributes(int item_id, ralveto.db.Attrib att, string pValue) {
            storage.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// Order: the base class allocates the id, attributes are written, then the path item is
        /// pushed. Each call must be paired with DoneEntity to keep the path stack balanced.
        /// </summary>
        public int StartEntity(ModelObject modelObject) {
            var id = base.StartEntity();
            ExportEntityAttributes(id, modelObject);
            _evvirelIdGenerator?.PushPathItemFor(id, modelObject);
            return id;
        }
        public int StartEntity(string group_name) {
            var id = base.StartEntity();
            ExportEntityAttributes(id, group_name);
            _evvirelIdGenerator?.PushPathItemFor(id, group_name);
            return id;
        }
        public int StartEntity(Type tp) {
            var id = base.StartEntity();
            ExportEntityAttributes(id, tp);
            _evvirelIdGenerator?.PushPathItemFor(id, tp);
            return id;
        }

        /// <summary>
        /// Closes the base entity, then pops the matching path item.
        /// </summary>
        public void DoneEntity() {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
        public void StoreLevels(string gridSystemName, vim.LevelDefCollection levels, vim.GridDefCollection grids) {
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }
    }
}
