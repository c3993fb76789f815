/*
 * Export tests that build a model in memory, run DataGenerator.SaveSPFile through TestModel.Export
 * and read the written XML back. Entities are reached by name along the tree: model, then
 * category, family, type and element, with linked models and rooms as further children of the
 * model entity. Geometry is checked through the include library entry each element refers to, and
 * parameters through their UserField name and value pairs. The expected numbers show the unit and
 * colour conversions, so read them together with the inputs.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MELRONO.Properties;
using Xunit;

namespace MELRONO.Tests
{
    public class ExportTests : TestModel
    {
        [Fact]
        public void ExportWritesTreeIncludesGeometryMaterialsAndFields()
        {
            Material brick = m_doc.Add(new Material { Name = "Brick", Color = new Color(255, 51, 0), Transparency = 40 });
            ElementType wallType = m_doc.Add(new ElementType { Name = "Generic 200", FamilyName = "Basic Wall" });
            Element wall = Add(new Element { Name = "Wall 1", TypeId = wallType.Id }, "Walls", Square(2, brick));
            wall.Parameters.Add(new Parameter(new Definition("Length", ParameterType.Length, UnitType.UT_Length), StorageType.Double, 10.0));
            FamilySymbol desk = Add(new FamilySymbol { Name = "1200x600", Family = m_doc.Add(new Family { Name = "Desk" }) }, "Furniture", Square(1));
            Add(new FamilyInstance { Name = "Desk 1", Symbol = desk }, "Furniture", new GeometryInstance(desk, Transform.CreateTranslation(new XYZ(5, 0, 0))));

            XElement file = Export();

            XElement root = Entity(file);
            Assert.Equal("Office", (string)root.Element("Entity").Attribute("name"));
            // The path runs category, family name, type name, element. The entity id is the
            // element's UniqueId, which is also written as the UID field next to ElementID.
            XElement wallEntity = Entity(file, "Office", "Walls", "Basic Wall", "Generic 200", "Wall 1");
            Assert.Equal(wall.UniqueId, (string)wallEntity.Attribute("id"));
            // Length is stored in feet; 3048 is 10 × 304.8, the value in millimetres.
            Assert.Equal(3048f, float.Parse(Field(wallEntity, "Length")), 1);
            Assert.Equal(wall.UniqueId, Field(wallEntity, "UID"));
            Assert.Equal(wall.Id.ToString(), Field(wallEntity, "ElementID"));
            XElement face = Included(file, wallEntity).Element("Entity");
            // Colour channels are divided by 255 and transparency by 100: 255, 51, 0 becomes 1 0.2
            // 0, and 40 becomes 0.4 on each transmission channel.
            Assert.Equal(new[] { 1f, 0.2f, 0f }, Numbers((string)face.Element("Material").Attribute("diffuse")));
            Assert.Equal(new[] { 0.4f, 0.4f, 0.4f }, Numbers((string)face.Element("Material").Attribute("transmission")));
            // The single four-corner face made by Square yields two facets.
            Assert.Equal(2, face.Descendants("Facet").Count());

            XElement instance = Included(file, Entity(file, "Office", "Furniture", "Desk", "1200x600", "Desk 1")).Element("Entity");
            // The transform lists basis X, basis Y, basis Z and origin, each followed by 0 or 1.
            // The desk's translation of 5 along x therefore shows as 5 0 0 1 at the end.
            Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 0, 0, 1 }, Numbers((string)instance.Element("Transform")));
            Assert.Single(instance.Descendants("Shell"));
        }

        [Fact]
        public void CancellingFromTheProgressWindowWritesNothing()
        {
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            // The handler clicks Cancel as soon as the progress window is shown, so SaveSPFile
            // must return CANCEL and leave no file at all in the test folder.
            Assert.Null(Export(DataGenerator.GeneratorStatus.CANCEL, generator =>
            {
                RevitExportCancelForm progress = generator.m_RevitExportCancel;
                progress.VisibleChanged += (sender, e) => Control<Button>(progress, "buttonCancel").PerformClick();
            }));
            Assert.Empty(Directory.GetFiles(m_dir));
        }

        [Fact]
        public void AnUnwritablePathFailsBeforeTheExportStarts()
        {
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            DataGenerator generator = new DataGenerator(Open().Application, m_doc, m_view);
            string caption = null;
            using (new Dialogs(message =>
            {
                caption = message.Text;
                message.Close();
            }))
            {
                // The missing folder makes the path unwritable. The failure is reported in a
                // message box, and the entity tree counter stays 0, so no tree was built.
                Assert.Equal(DataGenerator.GeneratorStatus.FAILURE, generator.SaveSPFile(Path.Combine(m_dir, "missing", "out.sp")));
            }
            Assert.Equal(RevitExportResource.MESSAGE_BOX_TITLE, caption);
            Assert.Equal(0, generator.m_garsatoEntitiesTreeCounter);
        }

        [Fact]
        public void LinkedModelsAreGroupedAndMovedByTheLinkTransform()
        {
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            Document linked = new Document("Structure") { IsLinked = true };
            linked.Add(new Element { Name = "Column 1", Category = new Category("Columns") }).GeometryObjects.Add(Square(1));
            linked.Add(new Room { Name = "Plant Room", Category = new Category("Rooms") }).GeometryObjects.Add(Square(2));
            // The link turns the linked model a quarter turn about z, with x going to y, and moves
            // it 40 along x; moved is that transform in the file's 16-number order.
            Transform placement = new Transform { BasisX = new XYZ(0, 1, 0), BasisY = new XYZ(-1, 0, 0), Origin = new XYZ(40, 0, 0) };
            m_doc.Add(new RevitLinkInstance { Name = "Structure : 1", LinkDocument = linked, Transform = placement });
            float[] moved = { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 40, 0, 0, 1 };

            XElement file = Export();

            // The host's own elements move under a master entity without a transform. The link
            // becomes a linked entity carrying the link transform, and the room from the linked
            // model sits directly under the model with the same transform.
            Assert.Equal(new[] { "Office - master", "Structure - linked", "Plant Room" }, Names(Entity(file, "Office")));
            Assert.Null(Entity(file, "Office", "Office - master").Element("Transform"));
            Assert.NotNull(Entity(file, "Office", "Office - master", "Walls", "Walls", "Wall 1"));
            XElement link = Entity(file, "Office", "Structure - linked");
            Assert.Equal(moved, Numbers((string)link.Element("Transform")));
            // Elements of a linked model sit one level deeper, under the linked entity, and keep
            // the category, family, type, element path inside it.
            Assert.Single(Included(file, Entity(file, "Office", "Structure - linked", "Columns", "Columns", "Columns", "Column 1")).Descendants("Shell"));
            Assert.Equal(moved, Numbers((string)Entity(file, "Office", "Plant Room").Element("Transform")));
        }

        [Fact]
        public void ALinkNestedInALinkedModelReturnsToThatModel()
        {
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            Document structure = new Document("Structure") { IsLinked = true };
            Document survey = new Document("Survey") { IsLinked = true };
            survey.Add(new Element { Name = "Marker 1", Category = new Category("Site") }).GeometryObjects.Add(Square(1));
            structure.Add(new RevitLinkInstance { Name = "Survey : 1", LinkDocument = survey });
            structure.Add(new Element { Name = "Column 1", Category = new Category("Columns") }).GeometryObjects.Add(Square(1));
            m_doc.Add(new RevitLinkInstance { Name = "Structure : 1", LinkDocument = structure });

            XElement file;
            // Dialogs with no steps fails the test on any modal window, so this export must run
            // without asking anything.
            using (new Dialogs())
            {
                file = Export();
            }

            // The nested Survey model becomes its own linked entity directly under Office, and the
            // host's Wall 1 is written exactly once.
            Assert.Single(file.Descendants("Entity"), e => (string)e.Attribute("name") == "Wall 1");
            Assert.NotNull(Entity(file, "Office", "Structure - linked", "Columns", "Columns", "Columns", "Column 1"));
            Assert.NotNull(Entity(file, "Office", "Survey - linked", "Site", "Site", "Site", "Marker 1"));
        }

        [Fact]
        public void RoomsBecomeWorkspacesOnlyWhenSet()
        {
            // A room is written as a direct child of the model with a Workspace element, not under
            // a category. Its area of 100 square feet is expected as 9.290304, which is 100 ×
            // 0.09290304 square metres.
            Room room = Add(new Room { Name = "Living" }, "Rooms", Square(3));
            room.Parameters.Add(Parameter("Area", StorageType.Double, 100.0, ParameterType.Area, UnitType.UT_Area));

            XElement file = Export();

            XElement living = Entity(file, "Office", "Living");
            Assert.Equal(new[] { "Living" }, Names(Entity(file, "Office")));
            Assert.NotNull(living.Element("Workspace"));
            Assert.Equal(9.290304f, float.Parse(Field(living, "Area")), 4);
            Assert.Single(Included(file, living).Descendants("Shell"));

            // Turning workspaces off removes every Workspace element from a second export of the
            // same model.
            Settings.Default.s_generateWorkspaces = false;
            Assert.Empty(Export().Descendants("Workspace"));
        }

        [Fact]
        public void RpcElementsAreExportedAgainWithTheirCurvesInTheSecondPass()
        {
            // Of the five curves, only the bound line, the arc and the three-point polyline are
            // expected back. The unbound line and the one-point polyline give no polyline.
            Add(new Element { Name = "Tree", HasRpcContent = true }, "Planting", Square(1),
                Line.CreateBound(XYZ.Zero, new XYZ(0, 0, 3)),
                Arc.Create(XYZ.Zero, 1, 0, 3, new XYZ(1, 0, 0), new XYZ(0, 1, 0)),
                Line.CreateUnbound(XYZ.Zero, new XYZ(1, 0, 0)),
                PolyLine.Create(new[] { XYZ.Zero }),
                PolyLine.Create(new[] { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(1, 1, 0) }));
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));

            XElement file = Export();

            XElement[] trees = Entity(file, "Office", "Planting", "Planting", "Planting").Elements("Entity").ToArray();
            // The RPC element appears twice under its type: the first entity's library entry is
            // empty, and the second holds the curves.
            Assert.Equal(2, trees.Length);
            Assert.Empty(Included(file, trees[0]).Elements());
            XElement geometry = Included(file, trees[1]);
            XElement[] polylines = geometry.Descendants("Polyline").ToArray();
            // Polylines follow the curve order: the bound line gives its two end points, the arc
            // more than three points, and the polyline its own three.
            Assert.Equal(3, polylines.Length);
            Assert.Equal(2, polylines[0].Elements("Point").Count());
            Assert.True(polylines[1].Elements("Point").Count() > 3);
            Assert.Equal(3, polylines[2].Elements("Point").Count());
            Assert.All(polylines, p => Assert.Same(geometry, p.Parent.Parent));
            Assert.Single(Included(file, Entity(file, "Office", "Walls", "Walls", "Wall 1")).Descendants("Shell"));
        }

        [Fact]
        public void ParametersBecomeTypedUserFields()
        {
            // Phase Created refers to the second phase appended, which is why its expected value
            // ends with seqNo=1. Workset 7 is named Shell so that the Workset field can be checked
            // by name.
            Level level = m_doc.Add(new Level { Name = "Level 1" });
            m_doc.Phases.Append(m_doc.Add(new Phase { Name = "Existing" }));
            Phase built = m_doc.Add(new Phase { Name = "New Construction" });
            m_doc.Phases.Append(built);
            m_doc.GetWorksetTable().Add(new Workset(new WorksetId(7), "Shell"));
            ElementType type = m_doc.Add(new ElementType { Name = "Box", FamilyName = "Boxes" });
            type.Parameters.Add(Parameter("Fire Rating", StorageType.String, "EI 60"));
            Element box = Add(new Element { Name = "Box 1", TypeId = type.Id }, "Generic Models", Square(1));
            // Each parameter tests one conversion checked below. Width of 2 feet becomes 609.6 (2
            // × 304.8), YesNo 1 becomes true, and an element id becomes the referenced element's
            // name. An invalid id is left out, a workset number becomes its name, and a trailing
            // control character is stripped from Comments.
            box.Parameters.AddRange(new[]
            {
                Parameter("Width", StorageType.Double, 2.0, ParameterType.Length, UnitType.UT_Length),
                Parameter("Structural", StorageType.Integer, 1, ParameterType.YesNo),
                Parameter("Count", StorageType.Double, 2.5, ParameterType.Number, UnitType.UT_Number),
                Parameter("Base Level", StorageType.ElementId, level.Id),
                Parameter("Host", StorageType.ElementId, ElementId.InvalidElementId),
                Parameter("Workset", StorageType.Integer, 7, ParameterType.Integer),
                Parameter("PHASING.Phase Created", StorageType.ElementId, built.Id),
                Parameter("Comments\u0001", StorageType.String, "Hello"),
            });
            Element other = Add(new Element { Name = "Other 1" }, "Generic Models", Square(1));
            // Box 1 gives Count as a number, while this element gives it as an integer. The second
            // type is expected to be appended to the field name, as Count.MELRONO_UF_TYPE_INTEGER.
            other.Parameters.Add(Parameter("Count", StorageType.Integer, 3, ParameterType.Integer));

            XElement file = Export();

            XElement entity = Entity(file, "Office", "Generic Models", "Boxes", "Box", "Box 1");
            Assert.Equal("MELRONO_UF_TYPE_FLOAT", (string)entity.Elements("UserField").First(f => (string)f.Attribute("name") == "Width").Attribute("type"));
            Assert.Equal(609.6f, float.Parse(Field(entity, "Width")), 3);
            Assert.Equal("true", Field(entity, "Structural"));
            Assert.Equal("2.5", Field(entity, "Count"));
            Assert.Equal("Level 1", Field(entity, "Base Level"));
            Assert.Equal("Shell", Field(entity, "Workset"));
            Assert.Equal("New Construction; seqNo=1", Field(entity, "PHASING.Phase Created"));
            Assert.Equal("Hello", Field(entity, "Comments"));
            // Type parameters are written on the element with a Type Parameter: prefix.
            Assert.Equal("EI 60", Field(entity, "Type Parameter: Fire Rating"));
            Assert.DoesNotContain(entity.Elements("UserField"), f => (string)f.Attribute("name") == "Host");
            XElement count = Entity(file, "Office", "Generic Models", "Generic Models", "Generic Models", "Other 1")
                .Elements("UserField").Single(f => ((string)f.Attribute("name")).StartsWith("Count"));
            Assert.Equal("Count.MELRONO_UF_TYPE_INTEGER", (string)count.Attribute("name"));
            Assert.Equal("3", (string)count.Attribute("value"));
        }

        [Fact]
        public void OnlyParametersMatchingTheListAreWrittenWithAndWithoutTheGroupPrefix()
        {
            Settings.Default.s_onlyMatchingUserFields = true;
            // The PG_ prefix is dropped before matching, so PG_IDENTITY_DATA.Mark is written as
            // IDENTITY_DATA.Mark and still matches Mark. PG_TEXT no longer matches TEXT.Note, and
            // Length matches nothing.
            Settings.Default.s_stringsToMatch = new ArrayList { "Mark", "PG_TEXT" };
            Element box = Add(new Element { Name = "Box 1" }, "Generic Models", Square(1));
            box.Parameters.AddRange(new[]
            {
                Parameter("PG_IDENTITY_DATA.Mark", StorageType.String, "M1"),
                Parameter("PG_TEXT.Note", StorageType.String, "dropped once the prefix is gone"),
                Parameter("Length", StorageType.Double, 1.0, ParameterType.Length, UnitType.UT_Length),
            });

            XElement entity = Entity(Export(), "Office", "Generic Models", "Generic Models", "Generic Models", "Box 1");

            // UID and ElementID are written even though they match no string in the list.
            Assert.Equal(new[] { "IDENTITY_DATA.Mark", "UID", "ElementID" }, entity.Elements("UserField").Select(f => (string)f.Attribute("name")));
            Assert.Equal("M1", Field(entity, "IDENTITY_DATA.Mark"));
        }

        [Fact]
        public void PolymeshesTakeTheirMaterialAndDropFacetsOutOfRange()
        {
            Material glass = m_doc.Add(new Material { Name = "Glass", Color = new Color(0, 0, 255), Transparency = 60 });
            Material paint = m_doc.Add(new Material { Name = "Paint" });
            XYZ[] points = { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0) };
            // Three faces share one triangle: one with glass, one with a material that has no
            // colour set and one with no material. The mesh adds a second triangle that points to
            // vertex 9, which is not among its three points.
            Add(new Element { Name = "Pane" }, "Windows",
                new Solid(new[] { new Face(points) { MaterialElementId = glass.Id }, new Face(points) { MaterialElementId = paint.Id }, new Face(points) }),
                new Mesh(points, new[] { 0, 1, 2, 0, 1, 9 }) { MaterialElementId = glass.Id });

            XElement file = Export();

            XElement geometry = Included(file, Entity(file, "Office", "Windows", "Windows", "Windows", "Pane"));
            XElement[] shells = geometry.Descendants("Shell").ToArray();
            string[] diffuse = shells.Select(s => (string)s.Parent.Element("Material").Attribute("diffuse")).ToArray();
            string[] transmission = shells.Select(s => (string)s.Parent.Element("Material").Attribute("transmission")).ToArray();
            // Shells follow the three faces, then the mesh. The paint face and the face without a
            // material both get 0.5019608 per channel, which is 128/255, and no transmission; the
            // glass transparency of 60 gives 0.6.
            Assert.Equal(new[] { "0 0 1", "0.5019608 0.5019608 0.5019608", "0.5019608 0.5019608 0.5019608", "0 0 1" }, diffuse);
            Assert.Equal(new[] { "0.6 0.6 0.6", "0 0 0", "0 0 0", "0.6 0.6 0.6" }, transmission);
            // Only the in-range triangle 0 1 2 of the mesh remains.
            Assert.Equal(new[] { "0 1 2" }, shells[3].Elements("Facet").Select(f => f.Value));
        }

        [Fact]
        public void ExcludedCategoriesAreLeftOutAndWallFamiliesCollapse()
        {
            // Reference planes, analytical nodes and detail items must not appear. An element
            // without a category goes under Other, with Other also standing in for family and
            // type.
            Add(new Element { Name = "Wall 1" }, "Walls", Square(1));
            ElementType slab = m_doc.Add(new ElementType { Name = "Slab", FamilyName = "Floor" });
            Add(new Element { Name = "Floor 1", TypeId = slab.Id }, "Floors", Square(1));
            Add(new Element { Name = "Plane" }, "Reference Planes", Square(1));
            Add(new Element { Name = "Node" }, "Analytical Nodes", Square(1));
            Add(new Element { Name = "Lamp" }, "Detail Items", Square(1));
            Add(new Element { Name = "Loose" }, null, Square(1));

            XElement file = Export();

            Assert.Equal(new[] { "Floors", "Other", "Walls" }, Names(Entity(file, "Office")));
            // Untyped elements elsewhere repeat the category as family and type, but an untyped
            // wall has one node between category and element. Node ids join the category, family
            // and type names, giving WallsWallsWalls here and FloorsFloorSlab for the slab type.
            Assert.Equal("WallsWallsWalls", (string)Entity(file, "Office", "Walls", "Walls").Attribute("id"));
            Assert.NotNull(Entity(file, "Office", "Walls", "Walls", "Wall 1"));
            Assert.Equal("FloorsFloorSlab", (string)Entity(file, "Office", "Floors", "Floor", "Slab").Attribute("id"));
            Assert.NotNull(Entity(file, "Office", "Other", "Other", "Other", "Loose"));
        }
    }
}
