/*
 * Two adapters plug into Revit's CustomExporter and pass each traversal callback to one shared
 * GarsatoExportContextManager, which does the actual writing. Every Begin callback returns
 * whatever RenderNodeAction the manager chooses. GarsatoExportContext forwards every callback and
 * drives the geometry pass, in which the manager records each element that yields an RPC node in
 * m_RPCObjects. GarsatoRPCExportContext then drives a second pass that forwards element callbacks
 * only for elements in that list and skips all others, so it depends on the first pass having run.
 * Both poll the same cancel flag held by the manager's data generator.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Forms;

namespace MELRONO
{
    /// <summary>
    /// Custom IPhotoRenderContext
    /// </summary>
    class GarsatoExportContext : IPhotoRenderContext
    {
        /// <summary>
        /// Shared manager holding all export state (current document, depth, material, open
        /// entities), so contexts built on the same manager write into one result.
        /// </summary>
        public GarsatoExportContextManager contextManager;
        public GarsatoExportContext(GarsatoExportContextManager manager)
        {
            contextManager = manager;
        }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            // DoEvents runs queued Windows Forms messages so a cancel control can react while
            // Export holds the UI thread. The flag is read only after that, and a true result
            // tells Revit to stop the walk.
            System.Windows.Forms.Application.DoEvents();
            return contextManager.m_dg.m_RevitExportCancel.CancelProcess;
        }

        /// <summary>
        /// Begin callbacks return the manager's action unchanged, so every Proceed or Skip decision
        /// is made in the manager.
        /// </summary>
        public RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
        {
            return contextManager.OnElementBegin(elementId);
        }

        public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            contextManager.OnElementEnd(elementId);
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return contextManager.OnFaceBegin(node);
        }

        public void OnFaceEnd(FaceNode node)
        {
            contextManager.OnFaceEnd(node);
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return contextManager.OnInstanceBegin(node);
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            contextManager.OnInstanceEnd(node);
        }

        public void OnLight(LightNode node)
        {
            contextManager.OnLight(node);
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            return contextManager.OnLinkBegin(node);
        }

        public void OnLinkEnd(LinkNode node)
        {
            contextManager.OnLinkEnd(node);
        }

        public void OnMaterial(MaterialNode node)
        {
            contextManager.OnMaterial(node);
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            contextManager.OnPolymesh(node);
        }

        public void OnRPC(RPCNode node)
        {
            contextManager.OnRPC(node);
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return contextManager.OnViewBegin(node);
        }

        public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            contextManager.OnViewEnd(elementId);
        }
        /// <summary>
        /// Curve, polyline and point callbacks are forwarded the same way; the manager turns curves
        /// and polylines into line, tessellated or polyline output.
        /// </summary>
        public RenderNodeAction OnCurve(CurveNode node)
        {
            return contextManager.OnCurve(node);
        }
        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return contextManager.OnPolyline(node);
        }
        public RenderNodeAction OnPoint(PointNode node)
        {
            return contextManager.OnPoint(node);
        }
        public void OnLineSegment(LineSegment segment)
        {
            contextManager.OnLineSegment(segment);
        }
        public void OnPolylineSegments(PolylineSegments segments)
        {
            contextManager.OnPolylineSegments(segments);
        }
        public void OnText(TextNode node)
        {
            contextManager.OnText(node);
        }
    }


    /// <summary>
    /// Custom IModelExportContext
    /// </summary>
    class GarsatoRPCExportContext : IModelExportContext
    {
        /// <summary>
        /// This must be the same manager used for the geometry pass, because m_RPCObjects filled
        /// there is read here.
        /// </summary>
        public GarsatoExportContextManager contextManager;
        public GarsatoRPCExportContext(GarsatoExportContextManager manager)
        {
            contextManager = manager;
        }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            System.Windows.Forms.Application.DoEvents();
            // Same cancel check as the geometry pass, so one cancel flag stops either walk.
            return contextManager.m_dg.m_RevitExportCancel.CancelProcess;
        }

        public RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
        {
            // Only elements that produced an RPC node in the earlier pass reach the manager; with
            // an empty list every element is skipped and nothing is written.
            if (contextManager.m_RPCObjects.Contains(elementId))
                return contextManager.OnElementBegin(elementId);
            else
            {
                // Skip stops Revit from descending into the element, so none of its faces, meshes
                // or instances are forwarded.
                return RenderNodeAction.Skip;
            }
        }

        public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            // Same membership test as OnElementBegin, so the manager's CloseEntity and depth
            // decrement run only after a begin that was forwarded, keeping both balanced.
            if (contextManager.m_RPCObjects.Contains(elementId))
                contextManager.OnElementEnd(elementId);
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return contextManager.OnFaceBegin(node);
        }

        public void OnFaceEnd(FaceNode node)
        {
            contextManager.OnFaceEnd(node);
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return contextManager.OnInstanceBegin(node);
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            contextManager.OnInstanceEnd(node);
        }

        public void OnLight(LightNode node)
        {
            contextManager.OnLight(node);
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            return contextManager.OnLinkBegin(node);
        }

        public void OnLinkEnd(LinkNode node)
        {
            contextManager.OnLinkEnd(node);
        }

        public void OnMaterial(MaterialNode node)
        {
            contextManager.OnMaterial(node);
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            contextManager.OnPolymesh(node);
        }

        public void OnRPC(RPCNode node)
        {
            contextManager.OnRPC(node);
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return contextManager.OnViewBegin(node);
        }

        public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            contextManager.OnViewEnd(elementId);
        }
        public RenderNodeAction OnCurve(CurveNode node)
        {
            return contextManager.OnCurve(node);
        }
        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return contextManager.OnPolyline(node);
        }
        public RenderNodeAction OnPoint(PointNode node)
        {
            return contextManager.OnPoint(node);
        }
        public void OnLineSegment(LineSegment segment)
        {
            contextManager.OnLineSegment(segment);
        }
        public void OnPolylineSegments(PolylineSegments segments)
        {
            contextManager.OnPolylineSegments(segments);
        }

        public void OnText(TextNode node)
        {
            contextManager.OnText(node);
        }
    }
}
