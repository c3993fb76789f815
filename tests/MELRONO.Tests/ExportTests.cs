using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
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
            XElement wallEntity = Entity(file, "Office", "Walls", "Basic Wall", "Generic 200", "Wall 1");
            Assert.Equal(wall.UniqueId, (string)wallEntity.Attribute("id"));
            Assert.Equal(3048f, float.Parse(Field(wallEntity, "Length")), 1);
            Assert.Equal(wall.UniqueId, Field(wallEntity, "UID"));
            Assert.Equal(wall.Id.ToString(), Field(wallEntity, "ElementID"));
            XElement face = Included(file, wallEntity).Element("Entity");
            Assert.Equal(new[] { 1f, 0.2f, 0f }, Numbers((string)face.Element("Material").Attribute("diffuse")));
            Assert.Equal(new[] { 0.4f, 0.4f, 0.4f }, Numbers((string)face.Element("Material").Attribute("transmission")));
            Assert.Equal(2, face.Descendants("Facet").Count());

            XElement instance = Included(file, Entity(file, "Office", "Furniture", "Desk", "1200x600", "Desk 1")).Element("Entity");
            Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 0, 0, 1 }, Numbers((string)instance.Element("Transform")));
            Assert.Single(instance.Descendants("Shell"));
        }
    }
}
