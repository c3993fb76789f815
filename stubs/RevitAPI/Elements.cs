// Stand-in for Revit's API (Autodesk.Revit.DB elements), written for this add-in: plain classes
// that hold a model in memory, with the public constructors and setters a host uses to fill it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public static ElementId InvalidElementId { get { return new ElementId(-1); } }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            ElementId other = obj as ElementId;
            return !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }

        public override string ToString()
        {
            return IntegerValue.ToString();
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            IsValid = true;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; private set; }

        public static Color InvalidColorValue { get { return new Color(0, 0, 0) { IsValid = false }; } }
    }

    public class Category
    {
        private readonly HashSet<View> m_hiddenIn = new HashSet<View>();

        public Category(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Category Parent { get; set; }
        public Material Material { get; set; }

        public bool get_Visible(View view)
        {
            return !m_hiddenIn.Contains(view);
        }

        public void set_Visible(View view, bool visible)
        {
            if (visible)
            {
                m_hiddenIn.Remove(view);
            }
            else
            {
                m_hiddenIn.Add(view);
            }
        }
    }

    public class Element
    {
        private string m_uniqueId;

        public Document Document { get; internal set; }
        public ElementId Id { get; set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        /// <summary>
        /// The element's own geometry, as get_Geometry returns it.
        /// </summary>
        public List<GeometryObject> GeometryObjects { get; } = new List<GeometryObject>();

        /// <summary>
        /// An element with RPC (render) content, such as an entourage.
        /// </summary>
        public bool HasRpcContent { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }

        public string UniqueId
        {
            // Without a set value the id is built from the document title and the element id in
            // hex, while Revit gives each element a fixed string made of a GUID and the hex id.
            get { return m_uniqueId ?? string.Format("{0}-{1:x8}", Document == null ? "" : Document.Title, Id == null ? -1 : Id.IntegerValue); }
            set { m_uniqueId = value; }
        }

        public ElementId GetTypeId()
        {
            return TypeId;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return Parameters.FirstOrDefault(p => p.Definition.BuiltInParameter == parameterId);
        }

        /// <summary>
        /// The options are ignored and the same stored geometry comes back for every detail level
        /// and view, while Revit builds the geometry from the options.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            return GeometryObjects.Count == 0 ? null : new GeometryElement(GeometryObjects);
        }

        /// <summary>
        /// The view is ignored and the one stored box is returned, while Revit returns the box for
        /// that view, or the model box for null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            return BoundingBox;
        }

        public bool IsHidden(View view)
        {
            return view != null && view.Document == Document && view.m_hiddenIds.Contains(Id);
        }

        public virtual bool IsExternalFileReference()
        {
            return false;
        }

        /// <summary>
        /// The materials of the element's faces and meshes.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (GeometryObject o in GeometryObjects)
            {
                if (o is Solid)
                {
                    ids.AddRange(((Solid)o).Faces.Select(f => f.MaterialElementId));
                }
                else if (o is Mesh)
                {
                    ids.Add(((Mesh)o).MaterialElementId);
                }
            }
            return ids.Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    public class Family : Element
    {
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class FamilyInstance : Element
    {
        private FamilySymbol m_symbol;

        public FamilySymbol Symbol
        {
            get { return m_symbol; }
            set
            {
                m_symbol = value;
                TypeId = value == null ? ElementId.InvalidElementId : value.Id;
            }
        }

        public Element SuperComponent { get; set; }
        public Element Host { get; set; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = Color.InvalidColorValue;

        /// <summary>
        /// 0 (opaque) to 100 (fully transparent).
        /// </summary>
        public int Transparency { get; set; }
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class Phase : Element
    {
    }

    public class PhaseArray
    {
        private readonly List<Phase> m_phases = new List<Phase>();

        public int Size { get { return m_phases.Count; } }

        public Phase this[int index] { get { return m_phases[index]; } }

        public void Append(Phase phase)
        {
            m_phases.Add(phase);
        }
    }

    public class Part : Element
    {
    }

    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
    }

    public class SelectionFilterElement : Element
    {
        private ICollection<ElementId> m_ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds()
        {
            return m_ids;
        }

        public void SetElementIds(ICollection<ElementId> ids)
        {
            m_ids = ids;
        }
    }

    public class SpatialElement : Element
    {
    }

    public class RevitLinkType : ElementType
    {
        public override bool IsExternalFileReference()
        {
            return true;
        }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance()
        {
            Category = new Category("RVT Links");
        }

        public Document LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;

        public Document GetLinkDocument()
        {
            return LinkDocument;
        }

        public Transform GetTotalTransform()
        {
            return Transform;
        }
    }

    public class ProjectInfo
    {
        public string Name { get; set; } = "";
    }

    public class Workset
    {
        public Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }
        public string Name { get; }
    }

    public class WorksetId
    {
        public WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
    }

    public class WorksetTable
    {
        private readonly Dictionary<int, Workset> m_worksets = new Dictionary<int, Workset>();

        public Workset GetWorkset(WorksetId id)
        {
            Workset workset;
            return m_worksets.TryGetValue(id.IntegerValue, out workset) ? workset : null;
        }

        public void Add(Workset workset)
        {
            m_worksets[workset.Id.IntegerValue] = workset;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
    }
}
