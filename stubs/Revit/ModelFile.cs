// Stand-in for the Revit host program: reads a model file (the stand-in's own plain XML) into the
// Revit API stand-in's documents, as Revit opens a project and the models linked to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;

namespace Revit
{
    /// <summary>
    /// &lt;Model&gt; holds &lt;Document&gt;s, which hold Units, Workset, ProjectInformation,
    /// Category and elements named by their stand-in class (see sample-model.xml).
    /// </summary>
    public class ModelFile
    {
        private static readonly Dictionary<string, Type> s_elementTypes = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract).ToDictionary(t => t.Name);

        private readonly List<Document> m_documents = new List<Document>();
        private readonly Dictionary<string, Category> m_categories = new Dictionary<string, Category>();
        private readonly List<Action> m_fixups = new List<Action>();

        /// <summary>
        /// The file's documents in file order; throws for a file it cannot read.
        /// </summary>
        public static List<Document> Load(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            List<XmlElement> documents = Children(xml.DocumentElement).ToList();
            if (xml.DocumentElement.Name != "Model" || documents.Count == 0 || documents.Any(d => d.Name != "Document"))
            {
                throw new FormatException("The model file must be a <Model> holding <Document> entries.");
            }
            ModelFile file = new ModelFile();
            documents.ForEach(file.ReadDocument);
            file.m_fixups.ForEach(fixup => fixup());
            return file.m_documents;
        }

        private void ReadDocument(XmlElement node)
        {
            Document doc = new Document(A(node, "title")) { IsLinked = A(node, "linked") == "true", IsFamilyDocument = A(node, "family") == "true" };
            m_documents.Add(doc);
            int nextId = Math.Max(1000, Children(node).Select(e => e.HasAttribute("id") ? Int(A(e, "id")) + 1 : 0).DefaultIfEmpty(0).Max());
            foreach (XmlElement e in Children(node))
            {
                try
                {
                    if (e.Name == "Units")
                    {
                        foreach (XmlAttribute a in e.Attributes)
                        {
                            doc.Units.SetFormatOptions(Enum<UnitType>(a.Name), new FormatOptions(Enum<DisplayUnitType>(a.Value)));
                        }
                    }
                    else if (e.Name == "Workset")
                    {
                        doc.GetWorksetTable().Add(new Workset(new WorksetId(Int(A(e, "id"))), A(e, "name")));
                    }
                    else if (e.Name == "ProjectInformation")
                    {
                        doc.ProjectInformation.Name = A(e, "name");
                    }
                    else if (e.Name == "Category")
                    {
                        Category category = GetCategory(A(e, "name"));
                        category.Parent = e.HasAttribute("parent") ? GetCategory(A(e, "parent")) : category.Parent;
                        Later(e, "material", id => category.Material = Find<Material>(doc, id));
                    }
                    else
                    {
                        ReadElement(e, doc, ref nextId);
                    }
                }
                catch (Exception ex)
                {
                    throw new FormatException(string.Format("<{0} id=\"{1}\"> in \"{2}\": {3}", e.Name, A(e, "id"), doc.Title, ex.Message), ex);
                }
            }
            string activeView = A(node, "active-view");
            doc.ActiveView = activeView.Length == 0 ? null : doc.Elements.OfType<View>().FirstOrDefault(v => v.Name == activeView)
                ?? Fail<View>("\"" + doc.Title + "\" has no view named \"" + activeView + "\".");
        }

        private void ReadElement(XmlElement e, Document doc, ref int nextId)
        {
            Type type;
            if (!s_elementTypes.TryGetValue(e.Name, out type))
            {
                throw new FormatException("not an element class of the Revit API stand-in.");
            }
            Element element = (Element)Activator.CreateInstance(type);
            element.Id = new ElementId(e.HasAttribute("id") ? Int(A(e, "id")) : nextId++);
            element.Name = A(e, "name");
            element.Category = e.HasAttribute("category") ? GetCategory(A(e, "category")) : element.Category;
            element.TypeId = e.HasAttribute("type") ? Id(e, "type") : element.TypeId;
            element.UniqueId = e.HasAttribute("unique-id") ? A(e, "unique-id") : null;
            element.HasRpcContent = A(e, "rpc") == "true";
            doc.Add(element);

            if (element is Material material)
            {
                double[] rgb = Numbers(A(e, "color"));
                material.Color = rgb.Length == 3 ? new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]) : Color.InvalidColorValue;
                material.Transparency = (int)Numbers(A(e, "transparency")).DefaultIfEmpty(0).First();
            }
            else if (element is Level level)
            {
                level.Elevation = Numbers(A(e, "elevation")).DefaultIfEmpty(0).First();
            }
            else if (element is Phase phase)
            {
                doc.Phases.Append(phase);
            }
            else if (element is ElementType elementType)
            {
                elementType.FamilyName = A(e, "family-name");
                Later(e, "family", id => ((FamilySymbol)elementType).Family = Find<Family>(doc, id));
            }
            else if (element is FamilyInstance instance)
            {
                Transform transform = ReadTransform(e);
                Later(e, "symbol", id =>
                {
                    instance.Symbol = Find<FamilySymbol>(doc, id);
                    instance.GeometryObjects.Insert(0, new GeometryInstance(instance.Symbol, transform));
                });
            }
            else if (element is RevitLinkInstance link)
            {
                link.Transform = ReadTransform(e);
                // Revit opens a host whose linked file cannot be found and leaves the link
                // unloaded, so GetLinkDocument gives null; here a title with no matching
                // <Document> in the file makes Load throw instead.
                Later(e, "document", title => link.LinkDocument = m_documents.FirstOrDefault(d => d.Title == title) ?? Fail<Document>("no <Document title=\"" + title + "\">"));
            }
            else if (element is View view)
            {
                view.IsTemplate = A(e, "template") == "true";
                view.HideElements(Numbers(A(e, "hidden")).Select(n => new ElementId((int)n)).ToList());
                foreach (string name in A(e, "hidden-categories").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    GetCategory(name).set_Visible(view, false);
                }
            }

            foreach (XmlElement child in Children(e))
            {
                if (child.Name == "Parameter")
                {
                    element.Parameters.Add(ReadParameter(child));
                }
                else
                {
                    element.GeometryObjects.Add(ReadGeometry(child));
                }
            }
        }

        private static Parameter ReadParameter(XmlElement p)
        {
            StorageType storage = p.HasAttribute("storage") ? Enum<StorageType>(A(p, "storage")) : StorageType.String;
            Definition definition = new Definition(A(p, "name"),
                p.HasAttribute("type") ? Enum<ParameterType>(A(p, "type")) : ParameterType.Text,
                p.HasAttribute("unit") ? Enum<UnitType>(A(p, "unit")) : UnitType.UT_Undefined);
            definition.BuiltInParameter = p.HasAttribute("builtin") ? Enum<BuiltInParameter>(A(p, "builtin")) : BuiltInParameter.INVALID;
            string value = A(p, "value");
            object stored = storage == StorageType.Double ? Numbers(value).Single()
                : storage == StorageType.Integer ? Int(value)
                : storage == StorageType.ElementId ? Id(p, "value")
                : storage == StorageType.String ? (object)value : null;
            return new Parameter(definition, storage, stored);
        }

        private static GeometryObject ReadGeometry(XmlElement g)
        {
            GeometryObject geometry;
            IList<XYZ> points = Points(A(g, "points"));
            Func<string, double> number = name => Numbers(A(g, name)).Single();
            XYZ center = g.HasAttribute("center") ? Point(A(g, "center")) : null;
            XYZ xAxis = g.HasAttribute("x-axis") ? Point(A(g, "x-axis")) : new XYZ(1, 0, 0);
            XYZ yAxis = g.HasAttribute("y-axis") ? Point(A(g, "y-axis")) : new XYZ(0, 1, 0);
            switch (g.Name)
            {
                case "Solid":
                    geometry = new Solid(Children(g).Select(f => new Face(Points(A(f, "points"))) { MaterialElementId = Id(f, "material") }));
                    break;
                case "Mesh":
                    geometry = new Mesh(points, Numbers(A(g, "indices")).Select(n => (int)n).ToList()) { MaterialElementId = Id(g, "material") };
                    break;
                case "Line":
                    geometry = A(g, "unbound") == "true" ? Line.CreateUnbound(points[0], points[1]) : Line.CreateBound(points[0], points[1]);
                    break;
                case "Arc":
                    geometry = Arc.Create(center, number("radius"), number("start"), number("end"), xAxis, yAxis);
                    break;
                case "Ellipse":
                    geometry = Ellipse.CreateCurve(center, number("x-radius"), number("y-radius"), xAxis, yAxis, number("start"), number("end"));
                    break;
                case "PolyLine":
                    geometry = PolyLine.Create(points);
                    break;
                default:
                    throw new FormatException("<" + g.Name + "> is neither a Parameter nor geometry.");
            }
            geometry.Visibility = A(g, "visible") == "false" ? Visibility.Invisible : Visibility.Visible;
            return geometry;
        }

        /// <summary>
        /// origin="x y z" and basis="x y z, x y z, x y z" (the X, Y, Z axes), each optional.
        /// </summary>
        private static Transform ReadTransform(XmlElement e)
        {
            Transform transform = Transform.Identity;
            transform.Origin = e.HasAttribute("origin") ? Point(A(e, "origin")) : transform.Origin;
            IList<XYZ> basis = Points(A(e, "basis"));
            if (basis.Count == 3)
            {
                transform.BasisX = basis[0];
                transform.BasisY = basis[1];
                transform.BasisZ = basis[2];
            }
            return transform;
        }

        private Category GetCategory(string name)
        {
            Category category;
            if (!m_categories.TryGetValue(name, out category))
            {
                m_categories[name] = category = new Category(name);
            }
            return category;
        }

        /// <summary>
        /// Resolves a reference once the whole file is read, as it may point anywhere in it.
        /// </summary>
        private void Later(XmlElement e, string attribute, Action<string> fixup)
        {
            string value = A(e, attribute);
            if (value.Length > 0)
            {
                m_fixups.Add(() =>
                {
                    try
                    {
                        fixup(value);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(string.Format("<{0} id=\"{1}\"> {2}=\"{3}\": {4}", e.Name, A(e, "id"), attribute, value, ex.Message), ex);
                    }
                });
            }
        }

        private static T Find<T>(Document doc, string id) where T : Element
        {
            return doc.GetElement(new ElementId(Int(id))) as T ?? Fail<T>("no " + typeof(T).Name + " with that id in \"" + doc.Title + "\"");
        }

        private static T Fail<T>(string message)
        {
            throw new FormatException(message);
        }

        private static IEnumerable<XmlElement> Children(XmlElement e)
        {
            return e.ChildNodes.OfType<XmlElement>();
        }

        private static string A(XmlElement e, string attribute)
        {
            return e.GetAttribute(attribute);
        }

        private static ElementId Id(XmlElement e, string attribute)
        {
            return e.HasAttribute(attribute) ? new ElementId(Int(A(e, attribute))) : ElementId.InvalidElementId;
        }

        private static int Int(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static T Enum<T>(string name)
        {
            return (T)System.Enum.Parse(typeof(T), name, true);
        }

        private static double[] Numbers(string text)
        {
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }

        private static XYZ Point(string text)
        {
            double[] n = Numbers(text);
            return n.Length == 3 ? new XYZ(n[0], n[1], n[2]) : Fail<XYZ>("\"" + text + "\" is not a point \"x y z\"");
        }

        private static IList<XYZ> Points(string text)
        {
            return text.Split(',').Where(s => s.Trim().Length > 0).Select(Point).ToList();
        }
    }
}
