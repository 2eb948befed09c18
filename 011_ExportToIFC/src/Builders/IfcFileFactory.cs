/*
 * Builds an IFC model through the IfcEngine SDAI calls. The constructor creates the model from the
 * schema file for the chosen IFC type, and each Create method adds one entity instance, sets its
 * attributes and returns its handle as a long, with 0 meaning none. Handles returned by one method
 * are passed into others, so callers build bottom-up: person and organization into an owner
 * history, units and a context into the project, then site, building, storeys and relations.
 * CreateSiteInstance must run before CreateBuildingInstance, because the site's placement is kept
 * in a field and becomes the building's parent. Shells are made lazily through MeshFactory, which
 * must be set before shape representations are created, and Dispose closes the model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExportToIFC.Models;
using vim;
using vimed;
using static IfcEngine.x86_64;

namespace ExportToIFC.Builders
{
    /// <summary>
    /// One IFC model (schema of the chosen IFC type) and the instances the exporter builds in it: owner, units,
    /// contexts, the spatial tree, placements, relations and shapes.
    /// </summary>
    public class IfcFileFactory : IDisposable
    {
        public IfcFileFactory(ArgsExportIFC.IFCType type, string targetName)
        {
            Type = type;
            TargetName = targetName;
            ModelInstance = sdaiCreateModelBN(0, targetName, IfcEngineHandler.GetIfcSchemaFilePath(type));
            // Throws when the engine returns 0, so a constructed factory always holds a live
            // model.
            if (ModelInstance == 0)
                throw new Exception("Can't create the IFC model " + targetName);
        }

        public ArgsExportIFC.IFCType Type { get; }
        public string TargetName { get; }
        /// <summary>
        /// The private setter lets Dispose reset the handle to 0, which makes a second Dispose do
        /// nothing.
        /// </summary>
        public long ModelInstance { get; private set; }
        /// <summary>
        /// Makes the shells of the meshes (set by RDFMeshFactory for its model).
        /// </summary>
        public RDFMeshFactory MeshFactory { get; set; }
        /// <summary>
        /// Set by CreateSiteInstance. It stays 0 until then, and a building created before the site
        /// gets no PlacementRelTo.
        /// </summary>
        long SitePlacement;

        /// <summary>
        /// Every entity is created here, so a failed creation throws with the entity name instead
        /// of handing back a 0 handle.
        /// </summary>
        public long CreateInstance(string entityName)
        {
            var instance = sdaiCreateInstanceBN(ModelInstance, entityName);
            if (instance == 0)
                throw new Exception("Can't create " + entityName);
            return instance;
        }

        /// <summary>
        /// The fill callback runs right after creation, so the lambda-based methods return
        /// instances whose attributes are already set. If fill throws, the instance stays in the
        /// model.
        /// </summary>
        public long CreateInstance(string entityName, Action<long> fill)
        {
            var instance = CreateInstance(entityName);
            fill(instance);
            return instance;
        }

        /// <summary>
        /// Text is written as UTF-16 bytes under sdaiUNICODE, and a null value is written as an
        /// empty string, so the attribute is always set.
        /// </summary>
        void PutText(long instance, string attribute, string value) =>
            sdaiPutAttrBN(instance, attribute, sdaiUNICODE, Encoding.Unicode.GetBytes(value ?? string.Empty));

        /// <summary>
        /// Sets the IfcRoot attributes shared by every rooted entity here: a fresh compressed GUID
        /// on each call, the owner history, and a Name only when one is given.
        /// </summary>
        void PutRoot(long instance, long ownerHistory, string name)
        {
            sdaiPutAttrBN(instance, "GlobalId", sdaiUNICODE, CompressedGuidFactory.New());
            sdaiPutAttrBN(instance, "OwnerHistory", sdaiINSTANCE, ownerHistory);
            if (name != null)
                PutText(instance, "Name", name);
        }

        public long CreatePersonInstance(string givenName, string familyName) => CreateInstance("IFCPERSON", i =>
        {
            PutText(i, "GivenName", givenName);
            PutText(i, "FamilyName", familyName);
        });

        public long CreateOrganizationInstance(string name, string description) => CreateInstance("IFCORGANIZATION", i =>
        {
            PutText(i, "Name", name);
            PutText(i, "Description", description);
        });

        public long CreatePersonAndOrganizationInstance(long person, long organization) => CreateInstance("IFCPERSONANDORGANIZATION", i =>
        {
            sdaiPutAttrBN(i, "ThePerson", sdaiINSTANCE, person);
            sdaiPutAttrBN(i, "TheOrganization", sdaiINSTANCE, organization);
        });

        public long CreateApplicationInstance(long organization) => CreateInstance("IFCAPPLICATION", i =>
        {
            sdaiPutAttrBN(i, "ApplicationDeveloper", sdaiINSTANCE, organization);
            // The Version text is the executing assembly's own version.
            PutText(i, "Version", typeof(IfcFileFactory).Assembly.GetName().Version.ToString());
            PutText(i, "ApplicationFullName", "ExportToIFC");
            PutText(i, "ApplicationIdentifier", "ExportToIFC");
        });

        public long CreateOwnerHistory(long personAndOrganization, long application) => CreateInstance("IFCOWNERHISTORY", i =>
        {
            sdaiPutAttrBN(i, "OwningUser", sdaiINSTANCE, personAndOrganization);
            sdaiPutAttrBN(i, "OwningApplication", sdaiINSTANCE, application);
            sdaiPutAttrBN(i, "ChangeAction", sdaiENUM, "ADDED");
            // CreationDate is the current UTC time in Unix seconds, stored as an integer.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            sdaiPutAttrBN(i, "CreationDate", sdaiINTEGER, in now);
        });

        public long CreateSIUnitInstance(string unitType, string prefix, string name, long dimensions) => CreateInstance("IFCSIUNIT", i =>
        {
            sdaiPutAttrBN(i, "UnitType", sdaiENUM, unitType);
            // A null or empty prefix leaves Prefix unset. For example, ("LENGTHUNIT", "MILLI",
            // "METRE") sets a prefix, while ("PLANEANGLEUNIT", null, "RADIAN") does not.
            if (!string.IsNullOrEmpty(prefix))
                sdaiPutAttrBN(i, "Prefix", sdaiENUM, prefix);
            sdaiPutAttrBN(i, "Name", sdaiENUM, name);
        });

        public long CreateGeometricRepresentationContextInstance(string identifier, long dimension, double precision) => CreateInstance("IFCGEOMETRICREPRESENTATIONCONTEXT", i =>
        {
            if (identifier != null)
                PutText(i, "ContextIdentifier", identifier);
            PutText(i, "ContextType", "Model");
            sdaiPutAttrBN(i, "CoordinateSpaceDimension", sdaiINTEGER, in dimension);
            sdaiPutAttrBN(i, "Precision", sdaiREAL, ref precision);
            // The world coordinate system is a placement at the origin, with no Axis or
            // RefDirection set.
            sdaiPutAttrBN(i, "WorldCoordinateSystem", sdaiINSTANCE, CreateAxis2Placement3DInstance(0, 0, 0));
        });

        public long CreateProjectInstance(long ownerHistory, long units, long context, string name, string description) => CreateInstance("IFCPROJECT", i =>
        {
            PutRoot(i, ownerHistory, name);
            if (!string.IsNullOrEmpty(description))
                PutText(i, "Description", description);
            // The context becomes the single element of a new RepresentationContexts aggregate.
            sdaiAppend(sdaiCreateAggrBN(i, "RepresentationContexts"), sdaiINSTANCE, context);
            sdaiPutAttrBN(i, "UnitsInContext", sdaiINSTANCE, units);
        });

        public long CreateSiteInstance(long ownerHistory, MATRIX location) => CreateInstance("IFCSITE", i =>
        {
            PutRoot(i, ownerHistory, "Site");
            // The site's placement has no parent (0) and is stored so that buildings can be placed
            // relative to it.
            SitePlacement = CreateLocalPlacementInstance(location, 0);
            sdaiPutAttrBN(i, "ObjectPlacement", sdaiINSTANCE, SitePlacement);
            sdaiPutAttrBN(i, "CompositionType", sdaiENUM, "ELEMENT");
        });

        /// <summary>
        /// The building, named after the scene, placed in the site; no postal address when it is 0.
        /// </summary>
        public long CreateBuildingInstance(long ownerHistory, long postalAddress, MATRIX location, SceneInst scene, out long localPlacement)
        {
            var building = CreateInstance("IFCBUILDING");
            // Falls back to "Building" when the scene or its node is null.
            PutRoot(building, ownerHistory, scene?.Node?.DisplayName ?? "Building");
            localPlacement = CreateLocalPlacementInstance(location, SitePlacement);
            sdaiPutAttrBN(building, "ObjectPlacement", sdaiINSTANCE, localPlacement);
            sdaiPutAttrBN(building, "CompositionType", sdaiENUM, "ELEMENT");
            if (postalAddress != 0)
                sdaiPutAttrBN(building, "BuildingAddress", sdaiINSTANCE, postalAddress);
            return building;
        }

        /// <summary>
        /// A relation under relating whose related objects are added later: returns the RelatedObjects aggregate.
        /// </summary>
        public long CreateRelAggregates(string name, string description, long relating, long ownerHistory)
        {
            var rel = CreateRelation("IFCRELAGGREGATES", name, description, ownerHistory);
            sdaiPutAttrBN(rel, "RelatingObject", sdaiINSTANCE, relating);
            // Returns the aggregate rather than the relation, so callers append related objects to
            // it. The relation itself is reachable only through the model.
            return sdaiCreateAggrBN(rel, "RelatedObjects");
        }

        public long CreateRelAggregates(string name, string description, long relating, long related, long ownerHistory)
        {
            var rel = CreateRelation("IFCRELAGGREGATES", name, description, ownerHistory);
            sdaiPutAttrBN(rel, "RelatingObject", sdaiINSTANCE, relating);
            sdaiAppend(sdaiCreateAggrBN(rel, "RelatedObjects"), sdaiINSTANCE, related);
            // This overload returns the relation itself, already holding its single related
            // object.
            return rel;
        }

        /// <summary>
        /// The elements contained in a storey are added later: returns the RelatedElements aggregate.
        /// </summary>
        public long CreateRelContainedInSpatialStructure(string name, string description, long structure, long ownerHistory)
        {
            var rel = CreateRelation("IFCRELCONTAINEDINSPATIALSTRUCTURE", name, description, ownerHistory);
            sdaiPutAttrBN(rel, "RelatingStructure", sdaiINSTANCE, structure);
            return sdaiCreateAggrBN(rel, "RelatedElements");
        }

        long CreateRelation(string entity, string name, string description, long ownerHistory) => CreateInstance(entity, i =>
        {
            PutRoot(i, ownerHistory, name);
            // Description is always written, as empty text when null, unlike the project's
            // description, which is skipped when empty.
            PutText(i, "Description", description);
        });

        public long CreateBuildingStoreyInstance(LevelDef level, long ownerHistory, long placement) => CreateInstance("IFCBUILDINGSTOREY", i =>
        {
            PutRoot(i, ownerHistory, level.name);
            sdaiPutAttrBN(i, "ObjectPlacement", sdaiINSTANCE, placement);
            sdaiPutAttrBN(i, "CompositionType", sdaiENUM, "ELEMENT");
            // Copied into a local because the real is passed by reference.
            double elevation = level.elevation;
            sdaiPutAttrBN(i, "Elevation", sdaiREAL, ref elevation);
        });

        /// <summary>
        /// A placement at the matrix's origin (row 4) with its Z axis (row 3) and X axis (row 1), relative to
        /// relativeTo (none when 0).
        /// </summary>
        public long CreateLocalPlacementInstance(MATRIX matrix, long relativeTo) => CreateInstance("IFCLOCALPLACEMENT", i =>
        {
            if (relativeTo != 0)
                sdaiPutAttrBN(i, "PlacementRelTo", sdaiINSTANCE, relativeTo);
            // For an identity matrix this gives Location (0,0,0), Axis (0,0,1) and RefDirection
            // (1,0,0).
            var axis2 = CreateAxis2Placement3DInstance(matrix._d41, matrix._d42, matrix._d43);
            sdaiPutAttrBN(axis2, "Axis", sdaiINSTANCE, CreateDirectionInstance(matrix._d31, matrix._d32, matrix._d33));
            sdaiPutAttrBN(axis2, "RefDirection", sdaiINSTANCE, CreateDirectionInstance(matrix._d11, matrix._d12, matrix._d13));
            sdaiPutAttrBN(i, "RelativePlacement", sdaiINSTANCE, axis2);
        });

        public long CreateAxis2Placement3DInstance(double x, double y, double z) => CreateInstance("IFCAXIS2PLACEMENT3D", i =>
            sdaiPutAttrBN(i, "Location", sdaiINSTANCE, CreateCartesianPointInstance(x, y, z)));

        public long CreateCartesianPointInstance(double x, double y, double z) => CreateInstance("IFCCARTESIANPOINT", i =>
            AppendReals(sdaiCreateAggrBN(i, "Coordinates"), x, y, z));

        public long CreateDirectionInstance(double x, double y, double z) => CreateInstance("IFCDIRECTION", i =>
            AppendReals(sdaiCreateAggrBN(i, "DirectionRatios"), x, y, z));

        static void AppendReals(long aggregate, params double[] values)
        {
            // Values are appended in argument order, so coordinates and ratios read x, y, z.
            for (var k = 0; k < values.Length; k++)
                sdaiAppend(aggregate, sdaiREAL, ref values[k]);
        }

        /// <summary>
        /// A product shape without representations yet: representations is its Representations aggregate.
        /// </summary>
        public long CreateProductDefinitionShape(out long representations)
        {
            var shape = CreateInstance("IFCPRODUCTDEFINITIONSHAPE");
            // The aggregate starts empty, and callers append representation instances to it.
            representations = sdaiCreateAggrBN(shape, "Representations");
            return shape;
        }

        /// <summary>
        /// The body of the meshes: one shell (faceted brep) a mesh, each made once and shared.
        /// </summary>
        public long CreateShapeRepresentationInstance(long context, IfcRepresentationType type, List<InstantiableFragment<long>> shells) => CreateInstance("IFCSHAPEREPRESENTATION", i =>
        {
            sdaiPutAttrBN(i, "ContextOfItems", sdaiINSTANCE, context);
            PutText(i, "RepresentationIdentifier", "Body");
            PutText(i, "RepresentationType", type.ToString());
            var items = sdaiCreateAggrBN(i, "Items");
            foreach (var shell in shells)
            {
                // A shell is made only the first time its fragment is seen; later representations
                // that share the fragment reuse the same brep instance.
                if (!shell.IsInstantiated)
                {
                    shell.Instance = MeshFactory.CreateShell(shell.Mesh);
                    shell.IsInstantiated = true;
                }
                // A fragment whose shell came back as 0 is still marked instantiated, so it is
                // skipped here and never tried again.
                if (shell.Instance != 0)
                    sdaiAppend(items, sdaiINSTANCE, shell.Instance);
            }
        });

        public void Dispose()
        {
            // The model is closed only while the handle is non-zero, and the reset to 0 keeps it
            // from being closed twice.
            if (ModelInstance != 0)
                sdaiCloseModel(ModelInstance);
            ModelInstance = 0;
        }
    }
}
