/*
 * Runs vizIFC_Loader.LoadIfc on a small IFC4 model and checks what it writes: the meshes and
 * materials of the scene part, its nodes, the level and grid table, and the property databases of
 * the scene and of the CAD document. File, Args, Progress, Scene, Nodes, Properties, BranchFolder
 * and workingFolder are inherited from ImportJob, and only LevelsGrids is defined here. Each test
 * imports into a project folder with its own name. The variants of the model are made by Replace
 * on the shared text, so a search string that no longer matches it exactly leaves the model
 * unchanged.
 */
using System;
using System.IO;
using System.Linq;
using amazon.lib;
using Import.Obj12d.Tests;
using ImportIFC;
using SQLite;
using Xunit;

namespace Import.Ifc.Tests
{
    // vizIFC_Loader.LoadIfc, the loader that the IFC importer's OnExport runs.
    public class ImportIfcTests : ImportJob
    {
        // Millimetres; a storey at 3000 with a wall (red, two triangles), a slab (one triangle of a
        // faceted brep) and a grid of two axes, the wall and the slab with property sets (the slab's
        // a length measure) and the slab with a quantity set.
        const string Model =
@"ISO-10303-21;
HEADER;
FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');
FILE_NAME('house.ifc','2024-05-01T10:00:00',('Ann'),('Daltalia'),'pre','CAD 1','none');
FILE_SCHEMA(('IFC4'));
ENDSEC;
DATA;
#1=IFCPROJECT('0Proj',$,'House',$,$,$,$,$,#5);
#5=IFCUNITASSIGNMENT((#6));
#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
#10=IFCSITE('0Site',$,'Site',$,$,#20,$,$,.ELEMENT.,$,$,$,$,$);
#11=IFCBUILDING('0Bldg',$,'Building',$,$,#20,$,$,.ELEMENT.,$,$,$);
#12=IFCBUILDINGSTOREY('0Lvl1',$,'Level 1',$,$,#21,$,$,.ELEMENT.,3000.);
#13=IFCRELAGGREGATES('0Ra',$,$,$,#1,(#10));
#14=IFCRELAGGREGATES('0Rb',$,$,$,#10,(#11));
#15=IFCRELAGGREGATES('0Rc',$,$,$,#11,(#12));
#20=IFCLOCALPLACEMENT($,#22);
#22=IFCAXIS2PLACEMENT3D(#23,$,$);
#23=IFCCARTESIANPOINT((0.,0.,0.));
#21=IFCLOCALPLACEMENT(#20,#24);
#24=IFCAXIS2PLACEMENT3D(#25,$,$);
#25=IFCCARTESIANPOINT((0.,0.,3000.));
#30=IFCWALL('0Wall',$,'Wall A',$,$,#31,#32,'T1',$);
#31=IFCLOCALPLACEMENT(#21,#33);
#33=IFCAXIS2PLACEMENT3D(#34,$,$);
#34=IFCCARTESIANPOINT((1000.,0.,0.));
#32=IFCPRODUCTDEFINITIONSHAPE($,$,(#35));
#35=IFCSHAPEREPRESENTATION($,'Body','Tessellation',(#36));
#36=IFCTRIANGULATEDFACESET(#37,$,.T.,((1,2,3),(1,3,4)),$);
#37=IFCCARTESIANPOINTLIST3D(((0.,0.,0.),(1000.,0.,0.),(1000.,0.,1000.),(0.,0.,1000.)));
#38=IFCSTYLEDITEM(#36,(#39),$);
#39=IFCSURFACESTYLE('Red',.BOTH.,(#40));
#40=IFCSURFACESTYLERENDERING(#41,0.,$,$,$,$,$,$,.NOTDEFINED.);
#41=IFCCOLOURRGB($,1.,0.,0.);
#50=IFCSLAB('0Slab',$,'Slab B',$,$,#21,#52,$,$);
#52=IFCPRODUCTDEFINITIONSHAPE($,$,(#53));
#53=IFCSHAPEREPRESENTATION($,'Body','Brep',(#54));
#54=IFCFACETEDBREP(#55);
#55=IFCCLOSEDSHELL((#56));
#56=IFCFACE((#57));
#57=IFCFACEOUTERBOUND(#58,.T.);
#58=IFCPOLYLOOP((#59,#60,#61));
#59=IFCCARTESIANPOINT((0.,0.,0.));
#60=IFCCARTESIANPOINT((2000.,0.,0.));
#61=IFCCARTESIANPOINT((0.,2000.,0.));
#70=IFCRELCONTAINEDINSPATIALSTRUCTURE('0Rd',$,$,$,(#30,#50,#80),#12);
#80=IFCGRID('0Grid',$,'Grid',$,$,#21,$,(#81),(#82),$,$);
#81=IFCGRIDAXIS('A',#83,.T.);
#83=IFCPOLYLINE((#84,#85));
#84=IFCCARTESIANPOINT((0.,0.));
#85=IFCCARTESIANPOINT((0.,6096.));
#82=IFCGRIDAXIS('1',#86,.T.);
#86=IFCPOLYLINE((#87,#88));
#87=IFCCARTESIANPOINT((0.,0.));
#88=IFCCARTESIANPOINT((6096.,0.));
#90=IFCPROPERTYSET('0Ps1',$,'Pset_WallCommon',$,(#91,#92));
#91=IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('F90'),$);
#92=IFCPROPERTYSINGLEVALUE('IsExternal',$,IFCBOOLEAN(.F.),$);
#93=IFCRELDEFINESBYPROPERTIES('0Re',$,$,$,(#30),#90);
#94=IFCELEMENTQUANTITY('0Qt',$,'Qto_SlabBaseQuantities',$,$,(#95));
#95=IFCQUANTITYLENGTH('Width',$,$,3048.,$);
#96=IFCRELDEFINESBYPROPERTIES('0Rf',$,$,$,(#50),#94);
#97=IFCPROPERTYSET('0Ps2',$,'Pset_SlabCommon',$,(#98));
#98=IFCPROPERTYSINGLEVALUE('Thickness',$,IFCLENGTHMEASURE(152.4),$);
#99=IFCRELDEFINESBYPROPERTIES('0Rg',$,$,$,(#50),#97);
ENDSEC;
END-ISO-10303-21;
";

        [Fact]
        public void StoreyGridAndProductsWithPropertiesAreImported()
        {
            // Writes the model text to a file in the working folder, then imports it into the
            // project that Args creates under the folder name.
            var path = File("house.ifc", Model);
            var result = vizIFC_Loader.LoadIfc(Args("ifc_test"), path, Progress());
            Assert.True(result.IsOk, result.ToString());

            // The wall's two triangles and the slab's one, each with its own material: the wall's
            // styled red, the slab's the default colour of slabs.
            var scene = Scene("ifc_test", out var meshes);
            // The wall's triangulated face set has two index triples, and the slab's faceted brep
            // has one three-point polyloop, giving face counts 2 and 1 in that order.
            Assert.Equal(new[] { 2, 1 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)));
            // The wall's colour comes from its IFCSTYLEDITEM (RGB 1, 0, 0), and the slab has no
            // style, so it gets the slab default.
            Assert.Equal(new[] { "1 0 0", "0.47 0.53 0.6" }, scene.materials.Select(m => $"{m.diffuse_color.x} {m.diffuse_color.y} {m.diffuse_color.z}"));
            // Only the wall and the slab carry geometry; the project, site, building, storey and
            // grid nodes have no mesh.
            Assert.Equal(2, Nodes("ifc_test").Count(n => n.mesh_count == 1));

            // The storey is the level (3000 mm = 9.84 ft); the grid's two axes are grid lines, the
            // second 20 ft long.
            var levelsGrids = LevelsGrids("ifc_test");
            var level = Assert.Single(levelsGrids.levels.levels);
            Assert.Equal("Level 1", level.name);
            // Elevations are in feet: 3000 mm / 304.8 gives about 9.843.
            Assert.Equal(3000 / 304.8, level.elevation, 3);
            Assert.Equal(new[] { "A", "1" }, levelsGrids.grids.grids.Select(g => g.name));
            var axis1 = levelsGrids.grids.grids[1];
            // Axis "1" runs from (0,0) to (6096,0) mm, which is 20 ft, so its squared length is
            // 400.
            Assert.Equal(400, (axis1.end - axis1.start).LengthSquared(), 2);

            // The spatial tree and the products' properties.
            var props = Properties("ifc_test", ".scene");
            // Not every property row has a name, so rows are filtered by the Item/Name key before
            // its value is read.
            var names = props.Values.Where(p => p.ContainsKey("Item/Name")).Select(p => (string)p["Item/Name"]).ToList();
            foreach (var name in new[] { "House", "Site", "Building", "Level 1", "Wall A", "Slab B" })
                Assert.Contains(name, names);
            var wall = props.Values.Single(p => (string)p["Item/Name"] == "Wall A");
            Assert.Equal("F90", wall["Pset_WallCommon/FireRating"]);
            // The IFC boolean .F. is stored as the integer 0.
            Assert.Equal(0L, wall["Pset_WallCommon/IsExternal"]);
            Assert.Equal("T1", wall["Item/Tag"]);
            Assert.Equal("Level 1", wall["Location/Building storey"]);
            var slab = props.Values.Single(p => (string)p["Item/Name"] == "Slab B");
            // Length quantities are stored as a double's bits in a long, in feet: 3048 mm / 304.8
            // = 10, and 152.4 mm gives 0.5 for the thickness below.
            Assert.Equal(10, BitConverter.Int64BitsToDouble((long)slab["Qto_SlabBaseQuantities/Width"]), 3);
            Assert.Equal(0.5, BitConverter.Int64BitsToDouble((long)slab["Pset_SlabCommon/Thickness"]), 3);

            // The document: the file's header.
            var doc = Properties("ifc_test", ".cad").Values.Single(p => p.ContainsKey("File Header/Author"));
            // Author and originating system come from the FILE_NAME header entry ('Ann', 'CAD 1').
            Assert.Equal("Ann", doc["File Header/Author"]);
            Assert.Equal("CAD 1", doc["File Header/OriginatingSystem"]);
        }

        /// <summary>
        /// The site placement is moved to (30480, 60960, 3048) mm, which is (100, 200, 10) ft, and
        /// is given RefDirection (0,1,0), the third argument of IFCAXIS2PLACEMENT3D, so its X axis
        /// points along the project's Y.
        /// </summary>
        [Fact]
        public void SiteLocationPositioningPlacesTheSiteAtItsPlacement()
        {
            // The site 100, 200 and 10 ft from the project's origin, its X axis along the project's Y.
            var path = File("site.ifc", Model
                .Replace("#22=IFCAXIS2PLACEMENT3D(#23,$,$);", "#22=IFCAXIS2PLACEMENT3D(#23,$,#26);\n#26=IFCDIRECTION((0.,1.,0.));")
                .Replace("#23=IFCCARTESIANPOINT((0.,0.,0.));", "#23=IFCCARTESIANPOINT((30480.,60960.,3048.));"));
            var result = vizIFC_Loader.LoadIfc(Args("ifc_site"), path, Progress());
            Assert.True(result.IsOk, result.ToString());

            var cad = Properties("ifc_site", ".cad");
            // The document's positionings are kept as a serialized blob under Evvirel/Evvirel
            // Positioning in the .cad properties; only the entry named SiteLocation is checked.
            var site = vim.Positionings.Deserialize((byte[])cad[1]["Evvirel/Evvirel Positioning"]).list.Single(p => p.Name == "SiteLocation").Transform;
            var origin = site.TransformPoint(new vim.Vector3d(0, 0, 0));
            Assert.Equal(100, origin.x, 6);
            Assert.Equal(200, origin.y, 6);
            Assert.Equal(10, origin.z, 6);
            // Because X is turned onto Y, the point one foot along the site's X lands at (100,
            // 201).
            var alongX = site.TransformPoint(new vim.Vector3d(1, 0, 0));
            Assert.Equal(100, alongX.x, 6);
            Assert.Equal(201, alongX.y, 6);
        }

        [Fact]
        public void StoreyWithoutElevationStillLocatesItsElements()
        {
            // The storey's optional Elevation left unset.
            var path = File("noelevation.ifc", Model.Replace(".ELEMENT.,3000.);", ".ELEMENT.,$);"));
            var result = vizIFC_Loader.LoadIfc(Args("ifc_noelevation"), path, Progress());
            Assert.True(result.IsOk, result.ToString());

            var props = Properties("ifc_noelevation", ".scene");
            var wall = props.Values.Single(p => (string)p["Item/Name"] == "Wall A");
            Assert.Equal("Level 1", wall["Location/Building storey"]);
        }

        [Fact]
        public void MissingFileFails()
        {
            // The path names a file that is never written, and the loader answers with
            // Failed_WrongParams.
            var result = vizIFC_Loader.LoadIfc(Args("ifc_missing"), Path.Combine(workingFolder, "none.ifc"), Progress());
            Assert.Equal(Result.Failed_WrongParams, result.res);
        }

        ralveto.db.LevelGridData LevelsGrids(string projectFolder)
        {
            // Single requires exactly one entity storage file under the branch's .scene folder and
            // exactly one LevelGridData row in it; anything else throws and fails the test.
            var dbFile = Directory.GetFiles(Path.Combine(BranchFolder(projectFolder), ".scene"), "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories).Single();
            using (var dbc = new SQLiteConnection(dbFile))
                return dbc.Table<ralveto.db.LevelGridData>().Single();
        }
    }
}
