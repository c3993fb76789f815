// Stand-in for Revit's API (Autodesk.Revit.DB custom export), written for this add-in: the
// CustomExporter walks a 3D view's elements and their geometry and calls the export context the
// way Revit does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip
    }

    public abstract class RenderNode
    {
    }

    public class ViewNode : RenderNode
    {
    }

    public class InstanceNode : RenderNode
    {
        private readonly ElementId m_symbolId;
        private readonly Transform m_transform;

        internal InstanceNode(ElementId symbolId, Transform transform)
        {
            m_symbolId = symbolId;
            m_transform = transform;
        }

        public ElementId GetSymbolId()
        {
            return m_symbolId;
        }

        public Transform GetTransform()
        {
            return m_transform;
        }
    }

    public class LinkNode : InstanceNode
    {
        private readonly Document m_document;

        internal LinkNode(ElementId symbolId, Transform transform, Document document)
            : base(symbolId, transform)
        {
            m_document = document;
        }

        public Document GetDocument()
        {
            return m_document;
        }
    }

    /// <summary>
    /// Unlike Revit's FaceNode, whose GetFace returns the face being exported, this node carries no
    /// face, so a context can only read that face's triangles from the OnPolymesh call that
    /// follows.
    /// </summary>
    public class FaceNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
        internal MaterialNode(Material material)
        {
            MaterialId = material == null ? ElementId.InvalidElementId : material.Id;
            Color = material == null ? Color.InvalidColorValue : material.Color;
            Transparency = material == null ? 0 : material.Transparency / 100.0;
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }

        /// <summary>
        /// 0 (opaque) to 1 (fully transparent).
        /// </summary>
        public double Transparency { get; }
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>
    /// Only the facets and their points are given here, while Revit's PolymeshTopology also gives
    /// normals and UV coordinates.
    /// </summary>
    public class PolymeshTopology
    {
        private readonly Mesh m_mesh;

        internal PolymeshTopology(Mesh mesh)
        {
            m_mesh = mesh;
        }

        public int NumberOfFacets { get { return m_mesh.NumTriangles; } }

        public IList<XYZ> GetPoints()
        {
            return m_mesh.Vertices;
        }

        public PolymeshFacet GetFacet(int index)
        {
            MeshTriangle t = m_mesh.get_Triangle(index);
            return new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2));
        }
    }

    public class RPCNode : RenderNode
    {
    }

    public class LightNode : RenderNode
    {
    }

    public class CurveNode : RenderNode
    {
        private readonly Curve m_curve;

        internal CurveNode(Curve curve)
        {
            m_curve = curve;
        }

        public Curve GetCurve()
        {
            return m_curve;
        }
    }

    public class PolylineNode : RenderNode
    {
        private readonly PolyLine m_polyline;

        internal PolylineNode(PolyLine polyline)
        {
            m_polyline = polyline;
        }

        public PolyLine GetPolyline()
        {
            return m_polyline;
        }
    }

    public class PointNode : RenderNode
    {
    }

    public class TextNode : RenderNode
    {
    }

    public class LineSegment
    {
    }

    public class PolylineSegments
    {
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IPhotoRenderContext : IExportContext
    {
    }

    public interface IModelExportContext : IExportContext
    {
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        RenderNodeAction OnPoint(PointNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public class CustomExporter : IDisposable
    {
        private readonly Document m_document;
        private readonly IExportContext m_context;
        private bool m_canceled;

        public CustomExporter(Document document, IExportContext context)
        {
            m_document = document;
            m_context = context;
        }

        /// <summary>
        /// This stub never reads the flag, so curves and polylines reach an IModelExportContext
        /// whether it is set or not; in Revit this flag turns on the output of such geometric
        /// objects.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }

        public void Export(View3D view)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }
            if (!m_context.Start())
            {
                return;
            }
            m_canceled = false;
            if (m_context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
            {
                ExportElements(m_document, view, Transform.Identity);
            }
            m_context.OnViewEnd(view.Id);
            m_context.Finish();
        }

        /// <summary>
        /// The body is empty in this stub, while Revit's Dispose frees the native exporter object.
        /// </summary>
        public void Dispose()
        {
        }

        private void ExportElements(Document document, View view, Transform transform)
        {
            foreach (Element element in document.Elements.ToList())
            {
                bool shown = element is RevitLinkInstance || element.GeometryObjects.Count > 0 || element.HasRpcContent;
                if (element is ElementType || element is View || !shown || !Document.IsVisibleIn(element, view))
                {
                    continue;
                }
                m_canceled = m_canceled || m_context.IsCanceled();
                if (m_canceled)
                {
                    return;
                }
                if (m_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    RevitLinkInstance link = element as RevitLinkInstance;
                    if (link != null)
                    {
                        Transform linkTransform = transform.Multiply(link.GetTotalTransform());
                        LinkNode node = new LinkNode(link.GetTypeId(), linkTransform, link.GetLinkDocument());
                        if (m_context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        {
                            ExportElements(link.GetLinkDocument(), view, linkTransform);
                            m_context.OnLinkEnd(node);
                        }
                    }
                    else if (element.HasRpcContent && m_context is IPhotoRenderContext)
                    {
                        m_context.OnRPC(new RPCNode());
                    }
                    else
                    {
                        ExportGeometry(element, element.GeometryObjects);
                    }
                }
                m_context.OnElementEnd(element.Id);
            }
        }

        private void ExportGeometry(Element element, IEnumerable<GeometryObject> geometry)
        {
            IModelExportContext modelContext = m_context as IModelExportContext;
            foreach (GeometryObject o in geometry)
            {
                if (o.Visibility != Visibility.Visible)
                {
                    continue;
                }
                if (o is GeometryInstance)
                {
                    GeometryInstance instance = (GeometryInstance)o;
                    InstanceNode node = new InstanceNode(instance.Symbol.Id, instance.Transform);
                    if (m_context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                    {
                        ExportGeometry(element, instance.Symbol.GeometryObjects);
                        m_context.OnInstanceEnd(node);
                    }
                }
                else if (o is Solid)
                {
                    foreach (Face face in ((Solid)o).Faces)
                    {
                        // OnMaterial is sent before every face and every mesh, even when the
                        // material is the same as the last one, while Revit reports a material
                        // only when it changes.
                        m_context.OnMaterial(new MaterialNode(MaterialOf(element, face.MaterialElementId)));
                        FaceNode node = new FaceNode();
                        if (m_context.OnFaceBegin(node) == RenderNodeAction.Proceed)
                        {
                            m_context.OnPolymesh(new PolymeshTopology(face.Triangulate()));
                            m_context.OnFaceEnd(node);
                        }
                    }
                }
                else if (o is Mesh)
                {
                    m_context.OnMaterial(new MaterialNode(MaterialOf(element, ((Mesh)o).MaterialElementId)));
                    m_context.OnPolymesh(new PolymeshTopology((Mesh)o));
                }
                else if (o is Curve && modelContext != null)
                {
                    // The Proceed or Skip that OnCurve and OnPolyline return is ignored here, and
                    // OnLineSegment and OnPolylineSegments are never called, while Revit follows a
                    // Proceed by sending the tessellated segments through those callbacks.
                    modelContext.OnCurve(new CurveNode((Curve)o));
                }
                else if (o is PolyLine && modelContext != null)
                {
                    modelContext.OnPolyline(new PolylineNode((PolyLine)o));
                }
            }
        }

        /// <summary>
        /// The material the geometry names, else its element's category material.
        /// </summary>
        private static Material MaterialOf(Element element, ElementId materialId)
        {
            Material material = element.Document.GetElement(materialId) as Material;
            if (material == null && element.Category != null)
            {
                material = element.Category.Material;
            }
            return material;
        }
    }
}
