// Stand-in for the Garsato importer SDK, written for this add-in: the importer keeps what the
// calls put in (an entity tree, an include library and document settings) and WriteSPFile
// writes it out as indented XML, in tree order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using static MELRONO.SPXml;

namespace MELRONO
{
    public abstract class CMelrono3DImporterInterface
    {
        private sealed class Entity
        {
            public long Number;
            public string Name, Key;
            public bool InLibrary, Workspace;
            public XElement Transform, Material;
            public readonly List<XElement> Shells = new List<XElement>(), Polylines = new List<XElement>(),
                Includes = new List<XElement>(), Fields = new List<XElement>(), Filters = new List<XElement>();
            public readonly List<Entity> Children = new List<Entity>();

            public XElement ToXml()
            {
                return new XElement("Entity", Num("number", Number), Attr("name", Name), Attr("id", Key),
                    Transform, Material, Shells, Polylines, Includes, Fields,
                    Workspace ? new XElement("Workspace") : null, Filters, Children.Select(c => c.ToXml()));
            }
        }

        private readonly bool m_optionA, m_optionB;
        private long m_nextNumber = 1;
        private readonly Dictionary<long, Entity> m_entities = new Dictionary<long, Entity>();
        private readonly List<Entity> m_mainRoots = new List<Entity>(), m_libraryRoots = new List<Entity>();
        private readonly Stack<Entity> m_mainStack = new Stack<Entity>(), m_libraryStack = new Stack<Entity>();
        private bool m_inLibrary;
        private readonly Dictionary<string, long> m_fieldNumbers = new Dictionary<string, long>();

        private string m_units, m_buildResourceTree, m_defaultResourceType;
        private XElement m_workspaceMaterial, m_camera;
        private readonly List<XElement> m_cuttingPlanes = new List<XElement>(), m_viewpoints = new List<XElement>(),
            m_filters = new List<XElement>();

        protected CMelrono3DImporterInterface(bool optionA, bool optionB)
        {
            m_optionA = optionA;
            m_optionB = optionB;
        }

        public abstract bool ImportInternal();

        private Stack<Entity> OpenStack
        {
            get { return m_inLibrary ? m_libraryStack : m_mainStack; }
        }

        private Entity Open
        {
            get
            {
                if (OpenStack.Count == 0)
                    throw new InvalidOperationException("No entity is open.");
                return OpenStack.Peek();
            }
        }

        private static bool Listed(List<XElement> items, CMelronoID id)
        {
            return id != null && items.Any(x => (string)x.Attribute("number") == N(id.m_value));
        }

        public CMelronoID OpenEntity()
        {
            return OpenEntity(null, null);
        }

        public CMelronoID OpenEntity(CMelronoString name, CMelronoString id)
        {
            Entity e = new Entity { Number = m_nextNumber++, Name = name?.m_value, Key = id?.m_value, InLibrary = m_inLibrary };
            if (OpenStack.Count > 0)
                OpenStack.Peek().Children.Add(e);
            else
                (m_inLibrary ? m_libraryRoots : m_mainRoots).Add(e);
            OpenStack.Push(e);
            m_entities.Add(e.Number, e);
            return new CMelronoID(e.Number);
        }

        public void CloseEntity()
        {
            if (OpenStack.Count == 0)
                throw new InvalidOperationException("CloseEntity called with no entity open.");
            OpenStack.Pop();
        }

        // The NULL id when no entity is open.
        public CMelronoID CurrentEntity()
        {
            return OpenStack.Count == 0 ? new CMelronoID() : new CMelronoID(OpenStack.Peek().Number);
        }

        // The library has its own stack: the main stack is left as it is and comes back on close.
        public void OpenIncludeLibrary()
        {
            if (m_inLibrary)
                throw new InvalidOperationException("The include library is already open.");
            m_inLibrary = true;
        }

        public void CloseIncludeLibrary()
        {
            if (!m_inLibrary || m_libraryStack.Count > 0)
                throw new InvalidOperationException(m_inLibrary ? "A library entity is still open." : "The include library is not open.");
            m_inLibrary = false;
        }

        private Entity Find(CMelronoID id, string paramName)
        {
            Entity e;
            if (id == null || !m_entities.TryGetValue(id.m_value, out e))
                throw new ArgumentException("Unknown entity id.", paramName);
            return e;
        }

        public void InsertInclude(CMelronoInclude include)
        {
            Entity target = Find(include.m_ref, "include");
            if (!target.InLibrary)
                throw new ArgumentException("An include must reference an include-library entity.", "include");
            Open.Includes.Add(new XElement("Include", Num("ref", target.Number)));
        }

        public void SetTransform(CMelronoTransform transform)
        {
            Open.Transform = Transform(transform);
        }

        public void SetMaterial(CMelronoMaterial material)
        {
            Open.Material = Material("Material", material);
        }

        public void InsertShell(CMelronoShell shell)
        {
            Open.Shells.Add(new XElement(shell.m_xml));
        }

        public void InsertPolyline(CMelronoPolyline polyline)
        {
            Open.Polylines.Add(new XElement(polyline.m_xml));
        }

        public void MarkEntityAsWorkspace(CMelronoID entity)
        {
            Find(entity, "entity").Workspace = true;
        }

        public void AddEntityTo3DFilter(CMelronoID filterId, bool include)
        {
            if (!Listed(m_filters, filterId))
                throw new ArgumentException("Unknown 3D filter id.", "filterId");
            Open.Filters.Add(new XElement("InFilter", Num("ref", filterId.m_value), new XAttribute("include", include)));
        }

        // A field is defined once per name and type; the returned id names that definition.
        public CMelronoID AddEntityUserField(CMelronoUserFieldType type, CMelronoString name, CMelronoString description)
        {
            Entity e = Open;
            string key = type + "\n" + CMelronoString.Of(name);
            long number;
            if (!m_fieldNumbers.TryGetValue(key, out number))
                m_fieldNumbers.Add(key, number = m_nextNumber++);
            if (!Listed(e.Fields, new CMelronoID(number)))
            {
                e.Fields.Add(new XElement("UserField", Num("number", number), Attr("name", CMelronoString.Of(name)),
                    new XAttribute("type", type), Attr("description", CMelronoString.Of(description), true)));
            }
            return new CMelronoID(number);
        }

        private void SetFieldValue(CMelronoID field, CMelronoUserFieldType type, string value)
        {
            XElement x = field == null ? null : Open.Fields.Find(f => (string)f.Attribute("number") == N(field.m_value));
            if (x == null)
                throw new ArgumentException("The field is not attached to the open entity.", "field");
            if ((string)x.Attribute("type") != type.ToString())
                throw new ArgumentException("The field is of type " + (string)x.Attribute("type") + ".", "field");
            x.SetAttributeValue("value", Clean(value));
        }

        public void AddEntityUserFieldStringValue(CMelronoID field, CMelronoString value)
        {
            SetFieldValue(field, CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA, CMelronoString.Of(value));
        }

        public void AddEntityUserFieldFloatValue(CMelronoID field, float value)
        {
            SetFieldValue(field, CMelronoUserFieldType.MELRONO_UF_TYPE_FLOAT, F(value));
        }

        public void AddEntityUserFieldIntegerValue(CMelronoID field, int value)
        {
            SetFieldValue(field, CMelronoUserFieldType.MELRONO_UF_TYPE_INTEGER, N(value));
        }

        public void AddEntityUserFieldBoolValue(CMelronoID field, bool value)
        {
            SetFieldValue(field, CMelronoUserFieldType.MELRONO_UF_TYPE_BOOLEAN, value ? "true" : "false");
        }

        public void SetUnits(CMelronoExternalDistanceUnitType units)
        {
            m_units = units.ToString();
        }

        public void SetCamera(CMelronoViewpointCamera camera)
        {
            m_camera = Camera(camera);
        }

        public void SetWorkspaceMaterial(CMelronoMaterial material)
        {
            m_workspaceMaterial = Material("WorkspaceMaterial", material);
        }

        public void SetBuildResourceTreeOnImport(bool build)
        {
            m_buildResourceTree = build ? "true" : "false";
        }

        public void SetDefaultResourceTypeOnImport(CMelronoResourceType type)
        {
            if (!Enum.IsDefined(typeof(CMelronoResourceType), type))
                throw new ArgumentOutOfRangeException("type", (int)type, "Not a defined resource type.");
            m_defaultResourceType = type.ToString();
        }

        private CMelronoID AddDocItem(List<XElement> list, string element, string name, CMelronoString parentName, params object[] content)
        {
            long number = m_nextNumber++;
            list.Add(new XElement(element, Num("number", number), Attr("name", name),
                Attr("parent", CMelronoString.Of(parentName), true), content));
            return new CMelronoID(number);
        }

        public CMelronoID AddCuttingPlane(CMelronoCuttingPlane plane, CMelronoString parentName)
        {
            return AddDocItem(m_cuttingPlanes, "CuttingPlane", plane.m_name, parentName,
                new XAttribute("showManipulator", plane.m_showManipulator), Transform(plane.m_transform));
        }

        public void AddViewpoint(CMelronoViewpoint viewpoint, CMelronoString parentName)
        {
            if (!viewpoint.m_cuttingPlanes.All(id => Listed(m_cuttingPlanes, id)))
                throw new ArgumentException("The viewpoint names an unknown cutting plane.", "viewpoint");
            AddDocItem(m_viewpoints, "Viewpoint", viewpoint.m_name, parentName,
                new XAttribute("isViewpoint", viewpoint.m_isViewpoint), new XAttribute("isFocusTime", viewpoint.m_isFocusTime),
                viewpoint.m_camera, viewpoint.m_cuttingPlanes.Select(id => new XElement("CuttingPlaneRef", Num("ref", id.m_value))));
        }

        public CMelronoID Add3DFilter(CMelrono3DFilter filter, CMelronoString parentName)
        {
            return AddDocItem(m_filters, "Filter3D", filter.m_name, parentName, new XAttribute("polarity", filter.m_polarity), filter.m_sub);
        }

        // Returns false, without throwing, when the file cannot be written.
        public bool WriteSPFile(CMelronoString fileName)
        {
            string version = string.Join(".", CMelronoProductVersion.MAJOR(), CMelronoProductVersion.MINOR(),
                                         CMelronoProductVersion.PATCH(), CMelronoProductVersion.BUILD_NUMBER());
            XElement root = new XElement("SPFile", new XAttribute("sdkVersion", version),
                new XElement("Settings", new XAttribute("optionA", m_optionA), new XAttribute("optionB", m_optionB),
                    Attr("units", m_units), Attr("buildResourceTree", m_buildResourceTree),
                    Attr("defaultResourceType", m_defaultResourceType)),
                m_workspaceMaterial, m_camera,
                new XElement("CuttingPlanes", m_cuttingPlanes), new XElement("Viewpoints", m_viewpoints),
                new XElement("Filters", m_filters),
                new XElement("IncludeLibrary", m_libraryRoots.Select(e => e.ToXml())),
                new XElement("Entities", m_mainRoots.Select(e => e.ToXml())));
            try
            {
                // The share flags let SaveDataAsSP keep its own handle on the same path.
                using (FileStream fs = new FileStream(fileName.m_value, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (XmlWriter w = XmlWriter.Create(fs, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
                {
                    new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(w);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                                       || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                return false;
            }
        }
    }
}
