/*
 * Turns Revit's custom-export walk of a 3D view into a nested entity stream in the DataGenerator.
 * Elements, instances, faces, meshes and polylines each open an entity, fill it and close it, in
 * the same callback or in the matching End callback, so the generator's open and close calls stay
 * paired. Top-level elements of each document are also filed into a caller-owned tree keyed by
 * document, category, family and type, with a map from each new entity id back to its Revit
 * element. The manager tracks the current document and element depth, switches document when a
 * link is entered and restores it from a stack when the link ends, and caches the latest material
 * for the geometry that follows. A first pass through GarsatoExportContext writes geometry and
 * lists elements holding RPC content, and RunIModelExportContext then walks only those.
 * ExportContext is a separate minimal collector that records every visited element id and skips
 * faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Forms;
using System.Windows;

namespace MELRONO
{
    /// <summary>
    /// ExportContext for IPhotoRenderContext
    /// </summary>
    class ExportContext : IPhotoRenderContext
    {
        /// <summary>
        /// data members
        /// </summary>
        Document m_doc;
        /// <summary>
        /// Every element id passed to OnElementBegin, in visit order; no duplicate check is made.
        /// </summary>
        public List<ElementId> m_elements;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="document"></param>
        public ExportContext(Document document)
        {
            m_doc = document;
            m_elements = new List<ElementId>();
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
            // Never requests cancellation, so the walk always runs to the end.
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
        {
            m_elements.Add(elementId);
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
        {
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Skip keeps Revit from descending into faces, so face and mesh callbacks below them
            // are not reached.
            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }
    };

    /// <summary>
    /// Management class for custom export contexts
    /// responsible for writing out a visual structure in Garsato format based on Autodesk Revit export candidate scene.
    /// </summary>
    class GarsatoExportContextManager
    {
        /// <summary>
        /// data members
        /// </summary>
        Document m_doc;
        /// <summary>
        /// Document the exporter starts from; m_doc starts equal to it and changes only while
        /// inside links.
        /// </summary>
        Document m_masterDoc;
        View3D m_activeView;
        public List<ElementId> m_elements;
        public DataGenerator m_dg;
        /// <summary>
        /// Element depth inside the current document. At 0 the next element is top level and is
        /// filed into m_tree. OnElementBegin raises it, OnElementEnd lowers it, and entering a link
        /// resets it.
        /// </summary>
        int m_nestedness = 0;
        /// <summary>
        /// Document and depth saved when entering each link, so OnLinkEnd can restore the ones of
        /// the document that holds the link.
        /// </summary>
        Stack<KeyValuePair<Document, int>> m_linkParents = new Stack<KeyValuePair<Document, int>>();
        /// <summary>
        /// Last material id read in OnMaterial; a repeat of the same valid id reuses
        /// m_currentTransparency and m_currentColor instead of reading the node again.
        /// </summary>
        ElementId m_currentMaterialId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        double m_currentTransparency = 0;
        Color m_currentColor = new Color(0, 0, 0);
        /// <summary>
        /// Material applied to faces, meshes and polylines written after the latest OnMaterial;
        /// null until the first material arrives.
        /// </summary>
        CMelronoMaterial m_currentMelronoMaterial;
        /// <summary>
        /// Element most recently begun; OnRPC records it, since RPC nodes carry no element id of
        /// their own here.
        /// </summary>
        Autodesk.Revit.DB.ElementId m_currentElementId;
        /// <summary>
        /// First transform seen for each linked document, stored by OnLinkBegin.
        /// </summary>
        Dictionary<Autodesk.Revit.DB.Document, Autodesk.Revit.DB.Transform> m_linkTransforms;
        /// <summary>
        /// Maps document, category name, family name and type name to the entity ids of top-level
        /// elements.
        /// </summary>
        Dictionary<Autodesk.Revit.DB.Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> m_tree;
        Dictionary<CMelronoID, Autodesk.Revit.DB.ElementId> m_melronoIdToElementId;
        /// <summary>
        /// Ids added by OnRPC in the first pass and read by GarsatoRPCExportContext in the second;
        /// an element appears once per RPC node it yields.
        /// </summary>
        public List<ElementId> m_RPCObjects;

        /// <summary>
        /// constructor
        /// </summary>
        public GarsatoExportContextManager(DataGenerator dataGenerator, Document document, View3D activeView, ref Dictionary<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> tree, ref Dictionary<Document, Transform> linkTransforms, ref Dictionary<CMelronoID, ElementId> melronoIdToElementId)
        {
            // The caller's tree and maps are stored as given, not copied, so entries the callbacks
            // add are seen through the caller's own references.
            m_masterDoc = document;
            m_doc = document;
            m_activeView = activeView;
            m_dg = dataGenerator;
            m_elements = new List<ElementId>();
            m_tree = tree;
            m_linkTransforms = linkTransforms;
            m_melronoIdToElementId = melronoIdToElementId;
            m_RPCObjects = new List<Autodesk.Revit.DB.ElementId>();
        }

        /// <summary>
        /// export geometry using a custom IPhotoRenderContext
        /// </summary>
        public void RunIPhotoRenderContext()
        {
            // Each exporter pass opens the include library before the walk and closes it after,
            // also when Export throws; the exception then reaches the caller.
            GarsatoExportContext garsatoExportContext = new GarsatoExportContext(this);
            using (CustomExporter exporter = new CustomExporter(m_masterDoc, garsatoExportContext))
            {
                exporter.IncludeGeometricObjects = true;
                m_dg.OpenIncludeLibrary();
                try
                {
                    // Export walks m_activeView and calls back into this manager through the
                    // context until the walk ends or IsCanceled returns true.
                    exporter.Export(m_activeView);
                }
                finally
                {
                    m_dg.CloseIncludeLibrary();
                }
            }
        }

        /// <summary>
        /// export using a custom IModelExportContext (to grab RPCs)
        /// </summary>
        public void RunIModelExportContext()
        {
            // This second pass routes only elements already gathered in m_RPCObjects (see
            // GarsatoRPCExportContext). It must therefore run after RunIPhotoRenderContext has
            // filled that list.
            GarsatoRPCExportContext garsatoExportContext = new GarsatoRPCExportContext(this);
            using (CustomExporter exporter = new CustomExporter(m_masterDoc, garsatoExportContext))
            {
                exporter.IncludeGeometricObjects = true;
                m_dg.OpenIncludeLibrary();
                try
                {
                    exporter.Export(m_activeView);
                }
                finally
                {
                    m_dg.CloseIncludeLibrary();
                }
            }
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="elementId"></param>
        /// <returns></returns>
        public RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
        {
            // Kept so OnRPC knows which element its node belongs to.
            m_currentElementId = elementId;
            string cat = "";
            string fam = "";
            string type = "";
            Element elm = m_doc.GetElement(elementId);
            // An element of category "RVT Links" opens no entity here. The contents of its linked
            // document are walked after OnLinkBegin switches m_doc.
            m_dg.GetElementCategoryFamilyType(elm, m_doc, ref cat, ref fam, ref type);
            CMelronoID MelronoId = null;
            if (cat != "RVT Links")
            {
                MelronoId = m_dg.OpenEntity();
            }
            // Only top-level elements are filed. Example: a depth-0 element of document D with
            // category Walls, family F and type T gets its new id appended to
            // m_tree[D]["Walls"][F][T]. Depth then becomes 1 until its OnElementEnd.
            if (m_nestedness == 0 && cat != "RVT Links")
            {
                try
                {
                    // Missing levels are created on first use, so the first element of a new type
                    // builds its whole path.
                    if (!m_tree.ContainsKey(m_doc))
                        m_tree.Add(m_doc, new SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>());
                    if (!m_tree[m_doc].ContainsKey(cat))
                        m_tree[m_doc].Add(cat, new SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>());
                    if (!m_tree[m_doc][cat].ContainsKey(fam))
                        m_tree[m_doc][cat].Add(fam, new SortedDictionary<string, List<CMelronoID>>());
                    if (!m_tree[m_doc][cat][fam].ContainsKey(type))
                        m_tree[m_doc][cat][fam].Add(type, new List<CMelronoID>());
                    m_tree[m_doc][cat][fam][type].Add(MelronoId);
                    // Indexer assignment, so a repeated entity id overwrites the old entry instead
                    // of throwing.
                    m_melronoIdToElementId[MelronoId] = elementId;
                    // The counter rises only when filing got this far; any exception in this block
                    // is swallowed and the walk goes on.
                    m_dg.m_garsatoEntitiesTreeCounter++;
                }
                catch (Exception)
                {
                }
            }
            // Depth is raised for link elements too. OnLinkBegin relies on this: it sees depth 1
            // while a top-level link element is open.
            m_nestedness++;
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="elementId"></param>
        public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
        {
            string cat = "";
            string fam = "";
            string type = "";
            Element elm = m_doc.GetElement(elementId);
            // Category is read again so CloseEntity runs exactly when OnElementBegin opened an
            // entity. m_doc matches the one used at begin because OnLinkEnd has already restored
            // it.
            m_dg.GetElementCategoryFamilyType(elm, m_doc, ref cat, ref fam, ref type);
            if (cat != "RVT Links")
            {
                m_dg.CloseEntity();
            }
            m_nestedness--;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Each face becomes its own entity, and polymeshes reported inside the face are
            // written as its children.
            m_dg.OpenEntity();
            // Material from the most recent OnMaterial call, if any has arrived yet.
            if (m_currentMelronoMaterial != null)
                m_dg.SetMaterial(m_currentMelronoMaterial);
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnFaceEnd(FaceNode node)
        {
            m_dg.CloseEntity();
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // The instance entity carries the instance transform, so geometry written below it is
            // placed by that transform.
            m_dg.OpenEntity();
            // If conversion or setting fails, the entity stays open without a transform, and
            // OnInstanceEnd still closes it.
            try
            {
                CMelronoTransform MelronoTransform = m_dg.RevitTransformToGarsatoTransform(node.GetTransform());
                m_dg.SetTransform(MelronoTransform);
            }
            catch (Exception)
            {
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnInstanceEnd(InstanceNode node)
        {
            m_dg.CloseEntity();
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            Transform transform = node.GetTransform();
            Document document = node.GetDocument();
            // Parent document and depth are pushed for every link, even when no switch follows, so
            // each pop in OnLinkEnd matches one push.
            m_linkParents.Push(new KeyValuePair<Document, int>(m_doc, m_nestedness));
            // Example: a top-level link element at depth 0 raised depth to 1, so the link is
            // entered. m_doc becomes the linked document and depth returns to 0, so that
            // document's top-level elements are filed under it in m_tree. Above depth 1, m_doc and
            // depth stay unchanged.
            if (m_nestedness <= 1)
            {
                m_doc = document;
                m_nestedness = 0;
                // Only the first transform per linked document is stored; a later instance of the
                // same document leaves the stored one in place.
                if (m_linkTransforms.ContainsKey(document))
                {
                    if (!transform.AlmostEqual(m_linkTransforms[document]))
                    {
                    }
                }
                else
                {
                    m_linkTransforms.Add(document, transform);
                }
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnLinkEnd(LinkNode node)
        {
            // Restores the document and depth saved by the matching OnLinkBegin, so a link nested
            // in a linked document returns to that document.
            KeyValuePair<Document, int> parent = m_linkParents.Pop();
            // Example: for a link entered at depth 1, depth returns to 1 here, and the link
            // element's OnElementEnd then brings it back to 0.
            m_doc = parent.Key;
            m_nestedness = parent.Value;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnMaterial(MaterialNode node)
        {
            try
            {
                // A fresh material object is built on every call, so objects already passed to
                // SetMaterial are not changed by later materials.
                m_currentMelronoMaterial = new CMelronoMaterial();
                // With a valid id, transparency and color are read from the node only when the id
                // differs from the last one; otherwise the cached values are reused.
                if (node.MaterialId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    if (m_currentMaterialId != node.MaterialId)
                    {
                        m_currentTransparency = node.Transparency; // 0 is opaque, 1 is fully transparent
                                                                   // record the color
                        if (node.Color.IsValid)
                        {
                            m_currentColor = node.Color;
                        }
                        else
                        {
                            // An invalid node color falls back to mid grey (128, 128, 128).
                            m_currentColor = new Color(128, 128, 128);
                        }
                        m_currentMaterialId = node.MaterialId;
                    }
                    float t = (float)m_currentTransparency;
                    if (m_currentColor != null && m_currentColor.IsValid)
                    {
                        // Diffuse channels are byte values scaled to 0..1. For example, color
                        // (255, 128, 0) gives (1.0, about 0.502, 0.0).
                        CMelronoColorRGB c = new CMelronoColorRGB(m_currentColor.Red / 255f, m_currentColor.Green / 255f, m_currentColor.Blue / 255f);
                        m_currentMelronoMaterial.setDiffuse(c);
                    }
                    // Transparency fills all three transmission channels; 0.25 gives (0.25, 0.25,
                    // 0.25).
                    CMelronoColorRGB t1 = new CMelronoColorRGB(t, t, t);
                    m_currentMelronoMaterial.setTransmission(t1);
                }
                else
                {
                    // convert all that color information into a form we can use
                    m_currentTransparency = node.Transparency; // 0 is opaque, 1 is fully transparent
                    // Without a material id nothing is cached, and transparency and color are
                    // always read from the node.
                    float transparency = (float)m_currentTransparency;
                    CMelronoColorRGB transmission = new CMelronoColorRGB(transparency, transparency, transparency);

                    if (node.Color != null && node.Color.IsValid)
                    {
                        m_currentColor = node.Color;
                    }
                    else
                    {
                        m_currentColor = new Color(128, 128, 128);
                    }
                    CMelronoColorRGB color = new CMelronoColorRGB(m_currentColor.Red / 255f, m_currentColor.Green / 255f, m_currentColor.Blue / 255f);
                    m_currentMelronoMaterial.setDiffuse(color);
                    // This stores InvalidElementId, so the next valid material never matches it
                    // and is read fresh.
                    m_currentMaterialId = node.MaterialId;
                    m_currentMelronoMaterial.setTransmission(transmission);


                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnPolymesh(PolymeshTopology node)
        {
            CMelronoPoint3DArray points = new CMelronoPoint3DArray();
            IList<XYZ> vertices = node.GetPoints();
            int nFacets = node.NumberOfFacets;
            int nVertices = vertices.Count;
            // Ensure we are not dealing with a reduced polymesh
            // If we are, return without trying to populate the scene
            if (nFacets < 1 || nVertices < 3)
            {
                return;
            }
            // Points are copied in Revit's order and narrowed to float, so the facet indices below
            // refer to them directly.
            points.SetSize(nVertices);
            for (int i = 0; i < nVertices; ++i)
            {
                XYZ point = vertices.ElementAt(i);
                points.set(i, new CMelronoPoint3D((float)point.X, (float)point.Y, (float)point.Z));
            }
            List<int> faceBuffer = new List<int>();
            // Each triangle takes four slots, a count of 3 followed by its three vertex indices,
            // hence the capacity of nFacets * 4.
            faceBuffer.Capacity = nFacets * 4;
            for (int i = 0; i < nFacets; ++i)
            {
                PolymeshFacet f = node.GetFacet(i);
                int V1 = f.V1;
                int V2 = f.V2;
                int V3 = f.V3;
                // A facet with any index past the point list is dropped. Example: with 4 points,
                // facets (0,1,2) and (0,2,3) give [3,0,1,2,3,0,2,3], while a facet (1,2,4) would
                // be left out.
                if (V1 < nVertices && V2 < nVertices && V3 < nVertices)
                {
                    faceBuffer.Add(3);
                    faceBuffer.Add(V1);
                    faceBuffer.Add(V2);
                    faceBuffer.Add(V3);
                }
            }
            CMelronoIntArray facets = new CMelronoIntArray(faceBuffer);
            // Each mesh gets its own child entity under whatever entity is open, holding the shell
            // and the current material.
            m_dg.OpenEntity();
            m_dg.InsertShell(new CMelronoShell(points, facets));
            if (m_currentMelronoMaterial != null)
                m_dg.SetMaterial(m_currentMelronoMaterial);
            m_dg.CloseEntity();
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnRPC(RPCNode node)
        {
            // The node itself is not written; only its element is recorded for the second pass.
            // Several RPC nodes in one element add the same id again.
            m_RPCObjects.Add(m_currentElementId);
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="elementId"></param>
        public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
        {

        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnCurve(CurveNode node)
        {
            Autodesk.Revit.DB.Curve curve = node.GetCurve();
            // A null curve writes nothing but still returns Proceed.
            if (curve != null)
            {
                try
                {
                    // Unbounded curves are skipped. A bounded line goes to ScanLine, and any other
                    // bounded curve is first tessellated into points.
                    if (curve.IsBound)
                    {

                        Autodesk.Revit.DB.Line line = curve as Autodesk.Revit.DB.Line;
                        if (null != line)
                        {
                            m_dg.ScanLine(line, null);
                        }
                        else
                        {
                            IList<XYZ> tesselatedCurve = curve.Tessellate();
                            m_dg.ScanTesselated(tesselatedCurve, "Tesselated Curve");
                        }
                    }
                    else
                    {
                        return RenderNodeAction.Skip;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached after a write or after a swallowed exception; in both cases the walk
            // continues.
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            Autodesk.Revit.DB.PolyLine polyline = node.GetPolyline();
            if (polyline == null)
            {
                return RenderNodeAction.Skip;
            }
            // The entity is opened before the try and closed after the catch, so it is closed once
            // on every path, including when a step throws.
            m_dg.OpenEntity();
            try
            {
                int count = polyline.NumberOfCoordinates;
                // Fewer than two coordinates cannot form a segment, so the entity is closed here
                // before returning, keeping open and close paired.
                if (count < 2)
                {
                    m_dg.CloseEntity();
                    return RenderNodeAction.Skip;
                }
                CMelronoPoint3DArray points = new CMelronoPoint3DArray();
                points.SetSize(count);
                for (int i = 0; i < count; i++)
                {
                    XYZ point = polyline.GetCoordinate(i);
                    points.set(i, new CMelronoPoint3D((float)point.X, (float)point.Y, (float)point.Z));
                }
                m_dg.InsertPolyline(new CMelronoPolyline(points));
                if (m_currentMelronoMaterial != null)
                    m_dg.SetMaterial(m_currentMelronoMaterial);
            }
            catch (Exception)
            {
            }
            m_dg.CloseEntity();

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnPoint(PointNode node)
        {
            // Points, line segments and text are acknowledged without writing anything.
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="segment"></param>
        public void OnLineSegment(LineSegment segment)
        {
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="segments"></param>
        public void OnPolylineSegments(PolylineSegments segments)
        {
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="node"></param>
        public void OnText(TextNode node)
        {
        }

    };
}
