/*
 * Exports a Revit model, as seen through one view, into a file built with the inherited entity
 * calls. SaveSPFile creates the writer and calls ImportInternal, which opens a root entity and
 * collects elements through a context manager into a tree keyed by document, category, family and
 * type. It then walks that tree depth-first, opening one entity per level and giving each element
 * an include and its parameters. ScanDocument is a second route that collects per view and writes
 * geometry itself through ProcessElement. Helpers read m_currentDocument, which the document loops
 * switch. Only GetAllLevels, reached through LevelSelector, fills m_levels, which viewpoint
 * creation reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MELRONO.Properties;

namespace MELRONO
{
    /// <summary>
    /// Most collections here are created once in the constructor and only added to, never cleared.
    /// These include m_Includes, m_UserFieldTypes, m_filters, m_documents and
    /// m_itemToGarsatoFilterMap. State left by one export therefore stays in place if the same
    /// instance runs another.
    /// </summary>
    public class DataGenerator : CMelrono3DImporterInterface
    {
        /// <summary>
        /// SaveSPFile returns SUCCESS only when both the import and the write report true. It
        /// returns CANCEL when that fails and the cancel form's flag is set, and FAILURE in every
        /// other case, including any caught exception.
        /// </summary>
        public enum GeneratorStatus { SUCCESS, FAILURE, CANCEL }
        /// <summary>
        /// Created in SaveSPFile and closed in its finally block.
        /// </summary>
        private SaveData m_Writer = null;
        /// <summary>
        /// Kept from the constructor, and the only source of units and of ProcessSharedCoordinates'
        /// counterpart state.
        /// </summary>
        private readonly Autodesk.Revit.ApplicationServices.Application m_RevitApp;
        /// <summary>
        /// The host document. It stays fixed, while m_currentDocument moves to each linked document
        /// during the document loops.
        /// </summary>
        private readonly Document m_ActiveDocument;
        /// <summary>
        /// Read by the geometry, material, parameter and room helpers. Those helpers therefore work
        /// on whichever document the enclosing loop last assigned here.
        /// </summary>
        private Document m_currentDocument = null;
        /// <summary>
        /// The view passed to the constructor. Visibility tests run against it, it is set on
        /// m_ViewOptions, and the exporter and camera code read it as View3D.
        /// </summary>
        private View m_activeView = null;
        /// <summary>
        /// One options object shared by every get_Geometry call in this class, so all geometry is
        /// taken as it appears in m_activeView.
        /// </summary>
        private Autodesk.Revit.DB.Options m_ViewOptions = null;
        /// <summary>
        /// Filled by ScanCategories, keyed by category name. When two categories share a name, the
        /// first one met is kept.
        /// </summary>
        private SortedDictionary<string, Category> m_Categories = null;
        /// <summary>
        /// Maps elevation to the level names at that height. The SortedDictionary keeps elevations
        /// ascending, so ProcessActiveViewCamera can take entry i + 1 as the level above entry i.
        /// </summary>
        private SortedDictionary<double, List<string>> m_levels;
        /// <summary>
        /// Filled through the ref argument by LevelSelectorForm. LevelSelector then removes every
        /// level name not in this list from m_levels.
        /// </summary>
        public List<string> m_selectedLevels;
        /// <summary>
        /// Phases of the document being processed. ImportElementParameters reads them to add a
        /// sequence number to phase values.
        /// </summary>
        private PhaseArray m_currentDocPhases = null;

        /// <summary>
        /// Filter name to member ids, filled by ScanFilters. Dictionary.Add throws if two selection
        /// filters on the view share a name.
        /// </summary>
        private Dictionary<string, ICollection<ElementId>> m_filters;

        private WorksetTable m_worksetTable = null;
        private Autodesk.Revit.DB.Units m_docUnits = null;
        /// <summary>
        /// Element id to the ids of every sheet filter that element belongs to. ProcessSheets
        /// builds it, and AddItemToFilters reads it once the element's entity is open.
        /// </summary>
        private Dictionary<ElementId, List<CMelronoID>> m_itemToGarsatoFilterMap;

        /// <summary>
        /// Element UniqueId to the id of the include-library entity that holds its geometry. An
        /// element's geometry is written once, and every later request reuses that include.
        /// </summary>
        private Dictionary<string, CMelronoID> m_Includes;
        /// <summary>
        /// User field name to the type first registered under it. AddEntityUserFieldWrapper uses it
        /// so that each name written carries only one type.
        /// </summary>
        private SortedDictionary<string, CMelronoUserFieldType> m_UserFieldTypes;
        /// <summary>
        /// Document, then category, then family, then family type, then a list of CMelronoIDs. The
        /// context manager fills it, and TreeProcessDocumentsCE walks it in that nesting.
        /// </summary>
        private Dictionary<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> m_garsatoEntitiesTree;
        public int m_garsatoEntitiesTreeCounter;
        /// <summary>
        /// Resolves each collected CMelronoID back to a Revit element. TreeProcessElementsCE
        /// indexes it directly, so an ID missing here throws. The exception ends the build, and
        /// SaveSPFile reports FAILURE.
        /// </summary>
        private Dictionary<CMelronoID, ElementId> m_melronoIdToElementId;
        /// <summary>
        /// Placement of each linked document. Documents without an entry are processed with a
        /// default CMelronoTransform.
        /// </summary>
        private Dictionary<Document, Autodesk.Revit.DB.Transform> m_linkTransforms;

        /// <summary>
        /// Shown during import. Its progress calls track the work, and its CancelProcess flag is
        /// polled after each DoEvents call.
        /// </summary>
        public RevitExportCancelForm m_RevitExportCancel = new RevitExportCancelForm();
        /// <summary>
        /// Pairs a document with the transform that places it in the export. ScanDocument gives the
        /// master document a default transform.
        /// </summary>
        public struct DocumentListItem
        {
            public Document document;
            public CMelronoTransform transform;
        }
        /// <summary>
        /// ScanDocument adds the master document first and then each visible link instance. Index 0
        /// is therefore the master.
        /// </summary>
        private List<DocumentListItem> m_documents;
        /// <summary>
        /// Ids gathered by the custom exporter. IsHiddenElement treats any element absent from this
        /// list as hidden unless told to ignore the list.
        /// </summary>
        private List<ElementId> m_visibleElements;
        /// <summary>
        /// When revitApp is null, every field keeps its declared default. Any later method that
        /// reads a document, view or dictionary then throws a NullReferenceException.
        /// </summary>
        public DataGenerator(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, View view)
            : base(true, true)
        {
            if (null != revitApp)
            {
                m_RevitApp = revitApp;
                m_ActiveDocument = doc;
                m_currentDocument = doc;
                m_activeView = view;
                m_docUnits = doc.GetUnits();
                m_ViewOptions = m_RevitApp.Create.NewGeometryOptions();
                m_ViewOptions.ComputeReferences = true;
                m_Includes = new Dictionary<string, CMelronoID>();
                m_UserFieldTypes = new SortedDictionary<string, CMelronoUserFieldType>();
                // Setting View makes get_Geometry return geometry at this view's detail level, and
                // IncludeNonVisibleObjects = false leaves out objects the view does not draw.
                m_ViewOptions.View = m_activeView;
                m_ViewOptions.IncludeNonVisibleObjects = false;
                m_filters = new Dictionary<string, ICollection<ElementId>>();
                m_documents = new List<DocumentListItem>();
                m_visibleElements = new List<ElementId>();
                m_worksetTable = doc.GetWorksetTable();
                m_itemToGarsatoFilterMap = new Dictionary<ElementId, List<CMelronoID>>();
                m_garsatoEntitiesTree = new Dictionary<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>>();
                m_linkTransforms = new Dictionary<Document, Autodesk.Revit.DB.Transform>();
                m_melronoIdToElementId = new Dictionary<CMelronoID, ElementId>();
            }
        }

        // I needed a shortcut to get from System.String to MELRONO.CMelronoString
        public static MELRONO.CMelronoString synstr(string str)
        {
            return new MELRONO.CMelronoString(str);
        }

        /// <summary>
        /// Writes the whole export to fileName. Calls ImportInternal to build the entity tree, then
        /// WriteSPFile to store it. The outcome is reported as a GeneratorStatus rather than
        /// thrown.
        /// </summary>
        public GeneratorStatus SaveSPFile(string fileName)
        {
            // Failure is the default; a cancelled import reports CANCEL.
            GeneratorStatus retval = GeneratorStatus.FAILURE;
            try
            {
                m_Writer = new SaveDataAsSP(fileName);
                m_Writer.CreateFile();

                // The && short-circuits, so WriteSPFile runs only when ImportInternal returned
                // true. A cancelled import returns false there and falls through to the CANCEL
                // check.
                if (this.ImportInternal() && WriteSPFile(synstr(fileName)))
                    retval = GeneratorStatus.SUCCESS;
                else if (m_RevitExportCancel.CancelProcess)
                    retval = GeneratorStatus.CANCEL;
            }
            catch (System.Security.SecurityException)
            {
                // A SecurityException gets its own message. Every other exception gets the general
                // one, and both paths report FAILURE.
                MessageBox.Show(RevitExportResource.ERR_SECURITY_EXCEPTION,
                                RevitExportResource.MESSAGE_BOX_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                m_RevitExportCancel.Close();
                retval = GeneratorStatus.FAILURE;
            }
            catch (System.Exception)
            {
                MessageBox.Show(RevitExportResource.ERR_EXCEPTION,
                                RevitExportResource.MESSAGE_BOX_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                m_RevitExportCancel.Close();
                retval = GeneratorStatus.FAILURE;
            }
            finally
            {
                // The file is released also when an exception was thrown.
                m_Writer.CloseFile();
                m_RevitExportCancel.Close();
            }
            return retval;
        }

        /// <summary>
        /// Measures are set to centimetres before any entity is opened. The root entity gets the
        /// document title, then the project name, then "root". For example, an empty title and an
        /// empty project name give an entity named "root" with id "0".
        /// </summary>
        public override bool ImportInternal()
        {
            SetUnits(CMelronoExternalDistanceUnitType.MelronoMeasurementUnitCentimeter);
            string strDocument = m_ActiveDocument.Title;
            if (strDocument.Length == 0)
            {
                // A null project name leaves strDocument empty, so the "root" fallback below still
                // applies.
                if (m_ActiveDocument.ProjectInformation.Name != null)
                    strDocument = m_ActiveDocument.ProjectInformation.Name;
            }
            if (strDocument.Length == 0)
                strDocument = "root";

            // Every category, document and room entity created during the import nests under this
            // root until the CloseEntity below.
            OpenEntity(synstr(strDocument), synstr("0"));
            //custom exporter
            ImportThroughCustomExporter();
            // Lets the form process a pending click on its cancel button before the flag is read.
            System.Windows.Forms.Application.DoEvents();
            CloseEntity();
            // Returning false here makes SaveSPFile skip WriteSPFile and report CANCEL.
            if (m_RevitExportCancel.CancelProcess)
            {
                m_RevitExportCancel.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs in three phases: collection, building the entity tree from the collected data, and
        /// optionally rooms. Each phase relabels the progress form. Rooms are written after the
        /// tree, so they become siblings of the category entities under the root.
        /// </summary>
        private void ImportThroughCustomExporter()
        {
            m_RevitExportCancel.Show();
            m_RevitExportCancel.SetCurProgress(0);
            m_RevitExportCancel.SetProgressLabel("Collecting data...");

            // The cast gives null when the active view is not a 3D view.
            CustomExporterCollectElements(m_ActiveDocument, m_activeView as View3D);

            m_RevitExportCancel.SetProgressLabel("Building 3D tree...");
            // m_garsatoEntitiesTreeCounter is set during collection and used as the maximum of the
            // build progress bar. Each element written moves the bar by one.
            m_RevitExportCancel.SetMaxProgress(m_garsatoEntitiesTreeCounter);
            m_RevitExportCancel.SetCurProgress(0);

            CustomExporterBuildTree();

            if (Settings.Default.s_generateWorkspaces)
            {
                System.Windows.Forms.Application.DoEvents();
                m_RevitExportCancel.SetProgressLabel("Processing workspaces...");
                // Rooms are gathered once for each document that produced tree entries. Each
                // document uses its link transform, or a default transform for the host.
                foreach (KeyValuePair<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> pair in m_garsatoEntitiesTree)
                {
                    CMelronoTransform docTrans = null;
                    if (m_linkTransforms.ContainsKey(pair.Key))
                    {
                        docTrans = RevitTransformToGarsatoTransform(m_linkTransforms[pair.Key]);
                    }
                    else
                    {
                        docTrans = new CMelronoTransform();
                    }
                    // GetDocumentRooms collects from m_currentDocument, so it has to point at this
                    // document first.
                    m_currentDocument = pair.Key;
                    //get all rooms
                    GetDocumentRooms(docTrans);
                }
            }
            System.Windows.Forms.Application.DoEvents();
            m_RevitExportCancel.SetProgressLabel("Postprocessing...");
        }

        /// <summary>
        /// The manager receives this instance and writes its results straight into the three fields
        /// passed by ref. Its two passes run in this order, photo-render context first.
        /// </summary>
        private void CustomExporterCollectElements(Document activeDoc, View3D activeView)
        {
            // The context manager fills the entity tree, the link transforms and the
            // CMelronoID-to-ElementId map through the ref arguments. The tree built later reads all
            // three.
            GarsatoExportContextManager contextManager = new GarsatoExportContextManager(this, activeDoc, activeView, ref m_garsatoEntitiesTree, ref m_linkTransforms, ref m_melronoIdToElementId);
            // Fills m_garsatoEntitiesTree, m_linkTransforms and m_melronoIdToElementId through the
            // ref arguments given to its constructor. The tree built later reads all three.
            contextManager.RunIPhotoRenderContext();
            contextManager.RunIModelExportContext();
        }

        private void CustomExporterBuildTree()
        {
            TreeProcessDocumentsCE(m_garsatoEntitiesTree);
        }

        /// <summary>
        /// Rebuilds m_Categories on each call from the active document's non-type elements.
        /// Elements without a category are skipped, and the first category seen under each name is
        /// the one kept.
        /// </summary>
        public SortedDictionary<string, Category> ScanCategories()
        {
            m_Categories = new SortedDictionary<string, Category>();
            FilteredElementCollector collector = new FilteredElementCollector(m_ActiveDocument);
            collector.WhereElementIsNotElementType();
            FilteredElementIterator it = collector.GetElementIterator();
            while (it.MoveNext())
            {
                Element element = it.Current;
                if (null != element.Category && !m_Categories.ContainsKey(element.Category.Name))
                    m_Categories.Add(element.Category.Name, element.Category);
            }
            return m_Categories;
        }

        /// <summary>
        /// The order of steps matters. The visible-element list is gathered before any
        /// IsHiddenElement test, since that test reads it. The master is added before the links, so
        /// ElementAt(0) is the master for ProcessSheets. Sheet filters are mapped before elements
        /// are written, so AddItemToFilters can find them.
        /// </summary>
        private void ScanDocument()
        {
            // Runs while m_currentDocument still holds the host document, set in the constructor.
            // That is where the filter ids resolve.
            ScanFilters();
            m_RevitExportCancel.Show();

            GetAllElementsThroughCustomExporter(ref m_visibleElements);

            DocumentListItem masterItem;
            masterItem.document = m_ActiveDocument;
            masterItem.transform = new CMelronoTransform();
            m_documents.Add(masterItem);

            GetLinkedModels(m_ActiveDocument, ref m_documents);

            ProcessActiveViewCamera();
            // Sheet filters are built only from the master document.
            ProcessSheets(m_documents.ElementAt(0).document);

            int docIndex = 0;
            foreach (DocumentListItem document in m_documents)
            {
                ++docIndex;
                // The document counter appears only when there are links to process.
                if (m_documents.Count > 1) 
                {
                    m_RevitExportCancel.upperLabel.Text = "Document " + docIndex.ToString() + " of " + m_documents.Count.ToString();
                }

                m_currentDocument = document.document;

                // if more than one document, this is a hierarchy
                bool hierarchy = m_documents.Count > 1;
                // With links, each document is wrapped in its own entity. For a host "A" and one
                // link "B", this gives "A - master" and then "B - linked". The name doubles as the
                // id.
                if (hierarchy)
                {
                    string docTitle = m_currentDocument.Title;
                    if (docTitle.Length == 0)
                        docTitle = m_currentDocument.ProjectInformation.Name;                   
                    if (docTitle.Length == 0)
                        docTitle = "Untitled Document";

                    string strDocument;
                    if (docIndex > 1)
                        strDocument = docTitle + " - linked";
                    else
                        strDocument = docTitle + " - master";

                    OpenEntity(synstr(strDocument), synstr(strDocument));
                } 

                m_currentDocPhases = m_currentDocument.Phases;

                SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<string>>>> entitiesTree =
                    new SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<string>>>>();
                // Pass "1/2" fills the tree and drives the progress bar to the element count. Pass
                // "2/2" resets the bar, and TreeProcessElements moves it one step per element
                // against the same maximum.
                TreeCollectElements(ref entitiesTree);
                m_RevitExportCancel.SetCurProgress(0);
                m_RevitExportCancel.SetProgressLabel("2/2");

                TreeProcessCategories(entitiesTree);

                if (hierarchy)
                {
                    // A linked document's transform is set on its wrapper entity while that entity
                    // is still open, so all of its contents move with it.
                    if (docIndex > 1)
                        SetTransform(document.transform);
                    CloseEntity();
                }

                // Rooms are written after the wrapper closes, so they sit outside the document
                // entity. They carry the document's transform themselves.
                if (Settings.Default.s_generateWorkspaces)
                {
                    //get all rooms
                    GetDocumentRooms(document.transform);
                }
            }        
        }

        /// <summary>
        /// Only selection filters are kept. Other filters on the view resolve to something other
        /// than SelectionFilterElement and are passed over.
        /// </summary>
        private void ScanFilters() 
        {
            foreach (ElementId viewFilter in m_activeView.GetFilters())
            {
                SelectionFilterElement filterElement = m_currentDocument.GetElement(viewFilter) as SelectionFilterElement;
                if (null != filterElement)
                {
                    string filterName = filterElement.Name;
                    ICollection<ElementId> filterMembers = filterElement.GetElementIds();
                    m_filters.Add( filterName, filterMembers );
                }
            }
        }

        /// <summary>
        /// Reads each base point's angle, east/west, north/south and elevation parameters. Only a
        /// non-shared point produces a transform, which is a rotation about Z followed by an
        /// offset. The offset is the point's coordinates minus the minimum corner of its bounding
        /// box in the active view.
        /// </summary>
        private void ProcessSharedCoordinates()
        {
            ElementClassFilter projectInfoFilter = new ElementClassFilter(typeof(BasePoint));
            FilteredElementCollector collector = new FilteredElementCollector(m_currentDocument);
            collector.WherePasses(projectInfoFilter);
            FilteredElementIterator it = collector.GetElementIterator();
            while (it.MoveNext())
            {
                BasePoint point = it.Current as BasePoint;
                if (null != point)
                {
                    double angle = 0.0;
                    double ew = 0.0;
                    double ns = 0.0;
                    double elev = 0.0;

                    Parameter p = point.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
                    if (null != p)
                    {
                        if (point.IsShared)
                            p.AsDouble();
                        else
                            angle = p.AsDouble();
                    }

                    p = point.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
                    if (null != p)
                    {
                        if (point.IsShared)
                            p.AsDouble();
                        else
                            ew = p.AsDouble();
                    }
                    p = point.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
                    if (null != p)
                    {
                        if (point.IsShared)
                            p.AsDouble();
                        else
                            ns = p.AsDouble();
                    }
                    p = point.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
                    if (null != p)
                    {
                        if (point.IsShared)
                            p.AsDouble();
                        else
                            elev = p.AsDouble();
                    }

                    // Revit stores angles internally in radians, so the parameter value goes to
                    // Math.Cos and Math.Sin unchanged.
                    double radians = angle;
                    BoundingBoxXYZ box = point.get_BoundingBox(m_activeView);
                    double minX = box.Min.X;
                    double minY = box.Min.Y;
                    double minZ = box.Min.Z;
                    if (!point.IsShared)
                    {
                        // This uses the same row layout as RevitTransformToGarsatoTransform, with
                        // the rotation in the upper-left 2×2 block and the offset in the last row.
                        // For example, angle 0, east/west 10 and box minimum X of 2 give an
                        // identity rotation with X offset 8.
                        CMelronoTransform basePointTrans = new CMelronoTransform(
                        (float)Math.Cos(radians), (float)-Math.Sin(radians), 0, 0,
                        (float)Math.Sin(radians), (float)Math.Cos(radians), 0, 0,
                        0, 0, 1, 0,
                        (float)(ew - minX), (float)(ns - minY), (float)(elev - minZ), 1);

                        SetTransform(basePointTrans);
                    }
                }
            }
        }

        /// <summary>
        /// Groups the current document's non-type elements into category, family and type buckets
        /// of UniqueIds. Later, TreeProcessElements looks each element up again by UniqueId in the
        /// same document.
        /// </summary>
        private void TreeCollectElements(ref SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<string>>>> entitiesTree)
        {
            FilteredElementCollector collector = null;
            try
            {
                // Limits collection to elements in the active view. The constructor throws when
                // the view id is not usable in this document, as with a linked document, and the
                // fallback then takes every element of the document.
                collector = new FilteredElementCollector(m_currentDocument, m_activeView.Id);
            }
            catch (Exception)
            {
                collector = new FilteredElementCollector(m_currentDocument);
            }
            collector.WhereElementIsNotElementType();
            // Count() runs the collector once just to size the bar. The foreach below runs it
            // again.
            m_RevitExportCancel.SetMaxProgress(collector.Count());
            m_RevitExportCancel.SetCurProgress(0);
            m_RevitExportCancel.SetProgressLabel("1/2");
            foreach (Element element in collector)
            {
                m_RevitExportCancel.IncrProgress();
                System.Windows.Forms.Application.DoEvents();
                if (m_RevitExportCancel.CancelProcess)
                {
                    return;
                }
                // These names are used only where the lookup below leaves a value untouched.
                string category = "Unnamed Category";
                string family = "Unnamed Family";
                string familyType = "Unnamed Type";

                GetElementCategoryFamilyType(element, m_currentDocument, ref category, ref family, ref familyType);

                // Parts take the category, family and type of the element they were made from.
                // That moves them out of the "Parts" bucket whenever the original names are
                // present.
                if (category == "Parts")
                {
                    Part ePart = element as Part;
                    if (null != ePart)
                    {
                        GetPartCategoryFamilyType(ePart, m_currentDocument, ref category, ref family, ref familyType);
                    }                    
                }
                // With the setting on, a nested family instance is filed under its outermost host.
                // Its own names are replaced only when all three host names are non-empty.
                if (Settings.Default.s_nestedAsSeparate)
                {
                    string newCategory = "";
                    string newFamily = "";
                    string newFamilyType = "";
                    if (GetElementCategoryFamilyTypeTopLevelForNested(element, m_currentDocument, ref newCategory, ref newFamily, ref newFamilyType))
                    {
                        if (newCategory.Length > 0 && newFamily.Length > 0 && newFamilyType.Length > 0)
                        {
                            category = newCategory;
                            family = newFamily;
                            familyType = newFamilyType;
                        }
                    }
                }

                try
                {
                    // Buckets are created on first use, so only combinations that actually occur
                    // appear. Every level is a SortedDictionary, so the tree is later written in
                    // name order.
                    if (!entitiesTree.ContainsKey(category))
                    {
                        entitiesTree.Add(category, new SortedDictionary<string, SortedDictionary<string, List<string>>>());
                    }
                    if (!entitiesTree[category].ContainsKey(family))
                    {
                        entitiesTree[category].Add(family, new SortedDictionary<string, List<string>>());
                    }
                    if (!entitiesTree[category][family].ContainsKey(familyType))
                    {
                        entitiesTree[category][family].Add(familyType, new List<string>());
                    }
                    entitiesTree[category][family][familyType].Add(element.UniqueId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Resolves names in a set order. The category name falls back to "Other". The family comes
        /// from the instance's Family, else the non-empty ELEM_FAMILY_PARAM, else the type's
        /// FamilyName, else the category name. The type name falls back to the family name. For
        /// example, an element with no category, family parameter or type gives "Other" for all
        /// three.
        /// </summary>
        public bool GetElementCategoryFamilyType(Element el, Document doc, ref string category, ref string family, ref string familyType)
        {
            Category cat = el.Category;
            string eCategory = "Other";
            if (cat != null)
            {
                eCategory = cat.Name; 
            }

            bool isFamilyNamed = true;
            string eFamily = eCategory;
            FamilyInstance feFamInst = el as FamilyInstance;
            if (feFamInst != null)
            {
                FamilySymbol feFamSym = feFamInst.Symbol;
                if (feFamSym != null)
                {
                    Family feFam = feFamSym.Family;
                    if (feFam != null)
                    {
                        eFamily = feFam.Name;
                        isFamilyNamed = false;
                    }
                }
            }
            else
            {
                Parameter pFamily = el.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM);
                if (pFamily != null && pFamily.AsString() != null && pFamily.AsString().Length > 0)
                {
                    eFamily = pFamily.AsString();
                    isFamilyNamed = false;
                }
            }

            string eFamilyType = eFamily;
            ElementType eType = doc.GetElement(el.GetTypeId()) as ElementType;
            if (eType != null)
            {
                eFamilyType = eType.Name;
                // isFamilyNamed still true means eFamily holds only the category fallback, so the
                // type's family name takes its place.
                if (isFamilyNamed)
                    eFamily = eType.FamilyName;
            }

            // A null part leaves the matching ref argument as the caller passed it and makes the
            // method return false. The other parts are still written.
            bool gotValidData = true;
            if (eCategory != null)
            {
                category = eCategory;
            }
            else gotValidData = false;

            if (eFamily != null)
            {
                family = eFamily;
            }
            else gotValidData = false;

            if (eFamilyType != null)
            {
                familyType = eFamilyType;
            }
            else gotValidData = false;

            return gotValidData;
        }
        /// <summary>
        /// Climbs the SuperComponent chain and overwrites the three names at each step, so they end
        /// up holding the outermost host's values. For C nested in B nested in A, the first pass
        /// reads B and moves to A, and the second reads A and returns true. A non-nested element
        /// returns false with the names untouched.
        /// </summary>
        private bool GetElementCategoryFamilyTypeTopLevelForNested(Element el, Document doc, ref string category, ref string family, ref string familyType)
        {
            FamilyInstance elFamInst = el as FamilyInstance;
            if (elFamInst != null) // it is a nested element
            {
                if (elFamInst.SuperComponent != null)
                {
                    int iAntiEndlessLoop = 0;
                    el = elFamInst.SuperComponent;
                    while (iAntiEndlessLoop < 1024) // this loop will end before index 1024, in other case it is nested family bug
                    {
                        ++iAntiEndlessLoop;
                        GetElementCategoryFamilyType(el, doc, ref category, ref family, ref familyType);
                        elFamInst = el as FamilyInstance;
                        if (elFamInst != null)
                        {
                            if (elFamInst.SuperComponent != null)
                            {
                                el = elFamInst.SuperComponent;
                            }
                            else return true;
                        }
                        else return true;
                    }
                }
                else return false;
                
            }
            // Also reached when the loop cap is hit. By then the names have been overwritten, but
            // the false return makes TreeCollectElements ignore them.
            return false;
        }

        //gets the category, family and type of a part element
        private bool GetPartCategoryFamilyType(Part part, Document doc, ref string category, ref string family, ref string familyType)
        {
            // Each name is taken from the PART_ORIG_* parameter that records the original element.
            // A null value leaves that ref argument unchanged and makes the result false.
            string eCategory = part.get_Parameter(BuiltInParameter.PART_ORIG_CATEGORY_NAME).AsString();
            
            string eFamily = part.get_Parameter(BuiltInParameter.PART_ORIG_FAMILY_NAME).AsString();
            
            string eFamilyType = part.get_Parameter(BuiltInParameter.PART_ORIG_TYPE_NAME).AsString();
            
            bool gotValidData = true;

            if (eCategory != null)
                category = eCategory;
            else gotValidData = false;

            if (eFamily != null)
                family = eFamily;
            else gotValidData = false;

            if (eFamilyType != null)
                familyType = eFamilyType;
            else gotValidData = false;

            return gotValidData;
        }

        /// <summary>
        /// Skips the listed categories and any category whose name starts with "Analytical ". Each
        /// remaining category becomes an entity whose name and id are both the category name. Its
        /// families and types get ids by concatenation: category "Doors", family "Single" and type
        /// "36x84" give "DoorsSingle" and then "DoorsSingle36x84".
        /// </summary>
        private void TreeProcessCategories(SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<string>>>> categories)
        {
            foreach (KeyValuePair<string, SortedDictionary<string, SortedDictionary<string, List<string>>>> kvp in categories)
            {
                if (kvp.Key != "Parts" && kvp.Key != "Rooms" && 
                    !kvp.Key.StartsWith("Analytical ") && kvp.Key != "Detail Items" 
                    && kvp.Key != "Runs" && kvp.Key != "<Area Boundary>"
                    && kvp.Key != "<Room Separation>" && kvp.Key != "Guid Grid" && kvp.Key != "Other"
                    && kvp.Key != "Reference Planes" && kvp.Key != "Structural Framing Tags")
                {
                    this.OpenEntity(synstr(kvp.Key), synstr(kvp.Key));
                    TreeProcessFamilies(kvp.Value, kvp.Key, kvp.Key);
                    this.CloseEntity();
                }
            }
        }

        private void TreeProcessFamilies(SortedDictionary<string, SortedDictionary<string, List<string>>> families, string parentID, string parentName)
        {
            foreach (KeyValuePair<string, SortedDictionary<string, List<string>>> kvp in families)
            {
                System.Windows.Forms.Application.DoEvents();
                // For Floors, Roofs and Walls, a family whose name equals its category name gets
                // no entity of its own, so its types sit directly under the category. The id still
                // gets the family name appended. "Walls"/"Walls"/"Generic" therefore gives the
                // type id "WallsWallsGeneric".
                if (kvp.Key == "Floors" || kvp.Key == "Roofs" || kvp.Key == "Walls")
                {
                    if (kvp.Key == parentName)
                    {
                        TreeProcessFamilyTypes(kvp.Value, parentID + kvp.Key, kvp.Key);
                        continue;
                    }
                }

                this.OpenEntity(synstr(kvp.Key), synstr(parentID + kvp.Key));
                TreeProcessFamilyTypes(kvp.Value, parentID + kvp.Key, kvp.Key);
                this.CloseEntity();
            }
        }

        /// <summary>
        /// Each family type becomes one entity holding the entities of its elements.
        /// </summary>
        private void TreeProcessFamilyTypes(SortedDictionary<string, List<string>> familyTypes, string parentID, string parentName)
        {
            foreach (KeyValuePair<string, List<string>> kvp in familyTypes)
            {
                this.OpenEntity(synstr(kvp.Key), synstr(parentID + kvp.Key));
                TreeProcessElements(kvp.Value);
                this.CloseEntity();
            }
        }

        /* Custom Exporter */

        private void TreeProcessDocumentsCE(Dictionary<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> documents)
        {
            // if more than one document, this is a hierarchy
            bool hierarchy = documents.Count > 1;
            // Wraps each document in its own entity only when the tree holds more than one
            // document. The wrapper name ends in " - linked" or " - master", chosen by IsLinked
            // rather than by position. A linked document's transform is set right after its
            // wrapper opens.
            foreach (KeyValuePair<Document, SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>>> doc_pair in documents)
            {
                m_currentDocument = doc_pair.Key;
                string docTitle = m_currentDocument.Title;
                if (docTitle.Length == 0)
                    docTitle = m_currentDocument.ProjectInformation.Name;
                if (docTitle.Length == 0)
                    docTitle = "Untitled Document";

                if (hierarchy)
                {
                    string strDocument;
                    if (m_currentDocument.IsLinked)
                        strDocument = docTitle + " - linked";
                    else
                        strDocument = docTitle + " - master";

                    OpenEntity(synstr(strDocument), synstr(strDocument));
                }

                m_currentDocPhases = m_currentDocument.Phases;

                            // link transform
                if (m_linkTransforms.ContainsKey(doc_pair.Key))
                {
                    CMelronoTransform currentDocTransform = RevitTransformToGarsatoTransform(m_linkTransforms[doc_pair.Key]);
                    SetTransform(currentDocTransform);
                }

                TreeProcessCategoriesCE(doc_pair.Value);

                if (hierarchy)
                    this.CloseEntity();

                // Each level checks the flag after its CloseEntity. An early return therefore
                // unwinds through all the enclosing loops with every opened entity closed.
                if (m_RevitExportCancel.CancelProcess)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike TreeProcessCategories, this list lets "Parts" and "Other" through, so those
        /// categories are written on this path.
        /// </summary>
        private void TreeProcessCategoriesCE(SortedDictionary<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>> categories)
        {
            foreach (KeyValuePair<string, SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>>> kvp in categories)
            {
                if (kvp.Key != "Rooms" &&
                    !kvp.Key.StartsWith("Analytical ") && kvp.Key != "Detail Items"
                    && kvp.Key != "Runs" && kvp.Key != "<Area Boundary>"
                    && kvp.Key != "<Room Separation>" && kvp.Key != "Guid Grid"
                    && kvp.Key != "Reference Planes" && kvp.Key != "Structural Framing Tags")
                {
                    this.OpenEntity(synstr(kvp.Key), synstr(kvp.Key));
                    TreeProcessFamiliesCE(kvp.Value, kvp.Key, kvp.Key);
                    this.CloseEntity();

                    if (m_RevitExportCancel.CancelProcess)
                    {
                        return;
                    }
                }
            }
        }

        private void TreeProcessFamiliesCE(SortedDictionary<string, SortedDictionary<string, List<CMelronoID>>> families, string parentID, string parentName)
        {
            foreach (KeyValuePair<string, SortedDictionary<string, List<CMelronoID>>> kvp in families)
            {
                System.Windows.Forms.Application.DoEvents();
                // Applies the same Floors/Roofs/Walls rule as TreeProcessFamilies, keeping type
                // ids identical between the two paths.
                if ((kvp.Key == "Floors" || kvp.Key == "Roofs" || kvp.Key == "Walls") && kvp.Key == parentName)
                {
                    TreeProcessFamilyTypesCE(kvp.Value, parentID + kvp.Key, kvp.Key);
                }
                else
                {
                    this.OpenEntity(synstr(kvp.Key), synstr(parentID + kvp.Key));
                    TreeProcessFamilyTypesCE(kvp.Value, parentID + kvp.Key, kvp.Key);
                    this.CloseEntity();
                }

                if (m_RevitExportCancel.CancelProcess)
                {
                    return;
                }
            }
        }

        private void TreeProcessFamilyTypesCE(SortedDictionary<string, List<CMelronoID>> familyTypes, string parentID, string parentName)
        {
            foreach (KeyValuePair<string, List<CMelronoID>> kvp in familyTypes)
            {
                this.OpenEntity(synstr(kvp.Key), synstr(parentID + kvp.Key));
                TreeProcessElementsCE(kvp.Value);
                this.CloseEntity();

                if (m_RevitExportCancel.CancelProcess)
                {
                    return;
                }
            }
        }

        //custom exporter
        private void TreeProcessElementsCE(List<CMelronoID> elements)
        {
            // Progress moves once per collected ID, even when the element no longer resolves. The
            // bar therefore reaches the count that ImportThroughCustomExporter set as its maximum.
            // Each resolved element becomes an entity named after the element, with its UniqueId
            // as the entity id.
            foreach (CMelronoID melrono_id in elements)
            {
                m_RevitExportCancel.IncrProgress();

                // get element
                Element element = m_currentDocument.GetElement(m_melronoIdToElementId[melrono_id]);
                if (null != element)
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (m_RevitExportCancel.CancelProcess)
                    {
                        return;
                    }
                    this.OpenEntity(synstr(element.Name), synstr(element.UniqueId));
                    try
                    {
                        // Geometry was already written as an include by the custom exporter, so
                        // here the element only references it by its CMelronoID.
                        this.InsertInclude(new CMelronoInclude(melrono_id));

                        ImportElementParameters(m_currentDocument, element);

                        if (element.UniqueId.Length > 0)
                        {
                            CMelronoID usrUniqueID = this.AddEntityUserField(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA,
                                (synstr("UID")), (synstr("")));
                            this.AddEntityUserFieldStringValue(usrUniqueID, synstr(element.UniqueId));
                        }

                        // ElementId.ToString gives the id's integer value as text, which is stored
                        // in the "ElementID" field next to "UID".
                        if (element.Id.ToString().Length > 0)
                        {
                            CMelronoID usrElementID = this.AddEntityUserField(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA,
                                (synstr("ElementID")), (synstr("")));
                            this.AddEntityUserFieldStringValue(usrElementID, synstr(element.Id.ToString()));
                        }
                    }
                    catch (Exception)
                    {
                        // Failures are reported one element at a time and the loop goes on. The
                        // CloseEntity below sits outside the try, so the element's entity is
                        // closed in either case.
                        MessageBox.Show("Element " + element.Id.ToString() + " (" + element.UniqueId + ") was not processed correctly due to an error.");
                    }
                    this.CloseEntity();
                }
            }
        }

        /// <summary>
        /// The ScanDocument counterpart of TreeProcessElementsCE. It writes geometry itself through
        /// ProcessElement. Parameters, UID, sheet filters and dependencies are added only when some
        /// geometry was written. An element without geometry still leaves an empty entity.
        /// </summary>
        private void TreeProcessElements(List<string> elements)
        {
            foreach (string uniqueId in elements)
            {
                m_RevitExportCancel.IncrProgress();

                // get element
                Element element = m_currentDocument.GetElement(uniqueId);
                if (null != element)
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (m_RevitExportCancel.CancelProcess)
                    {
                        return;
                    }
                    this.OpenEntity(synstr(element.Name), synstr(element.UniqueId));
                    try
                    {
                        if (ProcessElement(element))
                        {
                            ImportElementParameters(m_currentDocument, element);

                            if (element.UniqueId.Length > 0)
                            {
                                CMelronoID usrUniqueID = this.AddEntityUserField(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA,
                                    (synstr("UID")), (synstr("")));
                                this.AddEntityUserFieldStringValue(usrUniqueID, synstr((element.UniqueId)));
                            }

                            AddItemToFilters(element.Id);

                            // The dependency scan starts a transaction in the document, so it runs
                            // only for the host document and only when the setting is on.
                            if (!m_currentDocument.IsLinked && Settings.Default.s_elementDependencies)
                            {
                                ProcessForTaskGeneration(m_currentDocument, element);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Element " + element.Id.ToString() + " (" + element.UniqueId + ") was not processed correctly due to an error.");
                    }
                    this.CloseEntity();
                }
            }
        }

        /// <summary>
        /// Returns the first view whose name matches exactly, or InvalidElementId when none does.
        /// </summary>
        private ElementId FindView(Document doc, string activeViewName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);

            collector.OfClass(typeof(View));

            IEnumerable<Element> viewsInDoc = from view in collector.ToList()
                                            where view.Name == activeViewName
                                            select view;

            // Looks up the view within the collector
            if (viewsInDoc.Count() > 0)
            {
                return (viewsInDoc.First() as View).Id;
            }

            return Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        /// <summary>
        /// First() throws when no view has that name, so callers must pass a name that exists in
        /// doc.
        /// </summary>
        private View FindRevitView(Document doc, string activeViewName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(View));

            IEnumerable<Element> viewsInDoc = from view in collector.ToList()
                                              where view.Name == activeViewName
                                              select view;

            return viewsInDoc.First() as View;
        }

        /// <summary>
        /// Returns false at once for a null element, one with no geometry, or one hidden in the
        /// active view. Otherwise it first writes nested GeometryInstances, then writes the
        /// element's own geometry once into the include library, and finally inserts that include
        /// into the entity currently open. ignoreVisibilityList is true for symbols and rooms,
        /// which do not appear in m_visibleElements.
        /// </summary>
        private bool ProcessElement(Element element, bool ignoreVisibilityList = false)
        {
            if (null == element)
            {
                return false;
            }
            GeometryElement geometry = element.get_Geometry(m_ViewOptions);
            if (null == geometry || geometry.Count() == 0)
            {
                return false;
            }

            if (IsHiddenElement(element, m_activeView, ignoreVisibilityList))
                return false;

            // Any exception ends processing quietly. The return value then reflects only what was
            // handled before it.
            bool bHandled = false;
            try
            {
                foreach (GeometryObject geometryObject in geometry)
                {
                    if (Visibility.Invisible == geometryObject.Visibility)
                        continue;

                    GeometryInstance instance = geometryObject as GeometryInstance;
                    if (null != instance)
                    {
                        bHandled = ProcessInstance(instance) | bHandled;
                    }
                }
                // The library entity is opened even if nothing ends up in it. Its id is recorded
                // only when geometry was handled, so an element that produced nothing is tried
                // again on its next call.
                if (!m_Includes.ContainsKey(element.UniqueId))
                {
                    this.OpenIncludeLibrary();
                    CMelronoID componentLibraryId = this.OpenEntity();
                    try
                    {
                        // GeometryInstance objects match no branch in ProcessGeometry, so only the
                        // element's direct solids, meshes and curves land in the library. The
                        // instances are handled above.
                        bHandled = ProcessGeometry(element) | bHandled;
                    }
                    finally
                    {
                        // Closed also when ProcessGeometry throws, so later entities do not land
                        // in the library.
                        this.CloseEntity();
                        this.CloseIncludeLibrary();
                    }
                    if (bHandled)
                    {
                        m_Includes.Add(element.UniqueId, componentLibraryId);
                    }
                }
                // A family symbol has one UniqueId. Every instance that ProcessInstance reaches
                // through the same symbol therefore inserts the same include instead of repeating
                // its geometry.
                if (m_Includes.ContainsKey(element.UniqueId))
                {
                    this.InsertInclude(new CMelronoInclude(m_Includes[element.UniqueId]));
                    bHandled = true;
                }
            }
            catch (Exception)
            { }
            return bHandled;
        }

        /// <summary>
        /// Writes a part's geometry into an entity named "Part". Parts that come from an external
        /// file, have no geometry, or are hidden in the active view return false without an entity.
        /// </summary>
        private bool ProcessPart(Element element)
        {
            if (element.IsExternalFileReference())
            {
                return false;
            }
            GeometryElement geometry = element.get_Geometry(m_ViewOptions);
            if (null == geometry)
            {
                return false;
            }

            if (element.IsHidden(m_activeView))
                return false;

            this.OpenEntity(synstr("Part"), synstr(element.UniqueId));
            bool bHandled = ProcessGeometry(element);
            this.CloseEntity();
            return bHandled;
        }

        /// <summary>
        /// An instance that is not visible returns false without creating an entity. Otherwise an
        /// unnamed entity holds the symbol's include, and the instance transform set on it moves
        /// the symbol geometry to the place where the instance sits.
        /// </summary>
        private bool ProcessInstance(GeometryInstance instance)
        {
            bool bHandled = false;
            if (Visibility.Visible != instance.Visibility)
            {
                return false;
            }
            this.OpenEntity();
            Element symbol = instance.Symbol;
            if (null != symbol)
            {
                bHandled = ProcessElement(symbol, true);
            }
            if (null != instance.Transform)
            {
                CMelronoTransform instanceTransform = RevitTransformToGarsatoTransform(instance.Transform);
                SetTransform(instanceTransform);
            }
            this.CloseEntity();
            return bHandled;
        }

        /// <summary>
        /// Returns the category name, not the element's own name, so the element needs a category.
        /// </summary>
        private string GetElementName(Element element)
        {
            return element.Category.Name;
        }

        /// <summary>
        /// Sends each visible geometry object to a writer by type, skipping objects whose graphics
        /// style category is "Light Source". Solids, meshes, polylines and bound lines count as
        /// handled only when their writer returns true. Arcs and ellipses always count. Other
        /// objects, such as GeometryInstance or unbound curves, are passed over.
        /// </summary>
        private bool ProcessGeometry(Element element)
        {
            GeometryElement geometry = element.get_Geometry(m_ViewOptions);
            if (null == geometry || geometry.Count() == 0)
            {
                return false;
            }

            bool bHandled = false;
            foreach (GeometryObject geometryObject in geometry)
            {
                if (Visibility.Invisible == geometryObject.Visibility)
                    continue;
                // An invalid GraphicsStyleId makes GetElement return null, which counts as "not a
                // light source" and lets the object through.
                GraphicsStyle gStyle = m_currentDocument.GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle;
                if (gStyle == null || gStyle.GraphicsStyleCategory.Name!="Light Source")
                {
                    Solid solid = geometryObject as Solid;
                    if (null != solid)
                    {
                        if (ProcessSolid(solid, null, element.UniqueId))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    PolyLine polyline = geometryObject as PolyLine;
                    if (null != polyline)
                    {
                        if (ScanPolyline(polyline, null))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Mesh mesh = geometryObject as Mesh;
                    if (null != mesh)
                    {
                        if (ScanMesh(mesh, null, mesh.MaterialElementId, element.UniqueId))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Curve baseCurve = geometryObject as Curve;
                    // Every Line is a Curve, so the test reduces to a Line that is bound. An
                    // unbound line has no endpoints for ScanLine to read.
                    if (null != geometryObject as Line && null != baseCurve && baseCurve.IsBound)
                    {
                        Line line = geometryObject as Line;
                        if (ScanLine(line, null))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Arc arc = geometryObject as Arc;
                    if (null != arc)
                    {
                        ScanArc(arc, null);
                        bHandled = true;
                        continue;
                    }
                    Ellipse ellipse = geometryObject as Ellipse;
                    if (null != ellipse)
                    {
                        ScanEllipse(ellipse, null);
                        bHandled = true;
                        continue;
                    }
                }
            }
            return bHandled;
        }

        /// <summary>
        /// Applies the same dispatch to geometry given directly. Materials are looked up through
        /// the UniqueId passed in, not through an element read here.
        /// </summary>
        private bool ProcessGeometry(GeometryElement gElement, string elementUID)
        {
            if (null == gElement || gElement.Count() == 0)
            {
                return false;
            }

            bool bHandled = false;
            foreach (GeometryObject geometryObject in gElement)
            {
                if (Visibility.Invisible == geometryObject.Visibility)
                    continue;
                GraphicsStyle gStyle = m_currentDocument.GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle;
                if (gStyle == null || gStyle.GraphicsStyleCategory.Name != "Light Source")
                {
                    Solid solid = geometryObject as Solid;
                    if (null != solid)
                    {
                        if (ProcessSolid(solid, null, elementUID))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    PolyLine polyline = geometryObject as PolyLine;
                    if (null != polyline)
                    {
                        if (ScanPolyline(polyline, null))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Mesh mesh = geometryObject as Mesh;
                    if (null != mesh)
                    {
                        if (ScanMesh(mesh, null, mesh.MaterialElementId, elementUID))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Curve baseCurve = geometryObject as Curve;
                    if (null != geometryObject as Line && null != baseCurve && baseCurve.IsBound)
                    {
                        Line line = geometryObject as Line;
                        if (ScanLine(line, null))
                        {
                            bHandled = true;
                        }
                        continue;
                    }
                    Arc arc = geometryObject as Arc;
                    if (null != arc)
                    {
                        ScanArc(arc, null);
                        bHandled = true;
                        continue;
                    }
                    Ellipse ellipse = geometryObject as Ellipse;
                    if (null != ellipse)
                    {
                        ScanEllipse(ellipse, null);
                        bHandled = true;
                        continue;
                    }
                }
            }
            return bHandled;
        }

        /// <summary>
        /// Writes one polyline in its own entity. The Revit coordinates are narrowed from double to
        /// float without any transform, and any exception makes the result false with the entity
        /// still closed.
        /// </summary>
        bool ScanPolyline(PolyLine polyline, Autodesk.Revit.DB.Transform transform)
        {
            this.OpenEntity();
            bool ret = true;
            try
            {
                int nCount = polyline.NumberOfCoordinates;
                if (nCount < 2)
                {
                    ret = false;
                }
                CMelronoPoint3DArray melronoVertices = new CMelronoPoint3DArray();
                melronoVertices.SetSize(nCount);
                for (int i = 0; i < nCount; i++)
                {
                    Autodesk.Revit.DB.XYZ coordinate = polyline.GetCoordinate(i);
                    melronoVertices.set(i, new CMelronoPoint3D((float)coordinate.X, (float)coordinate.Y, (float)coordinate.Z));
                }
                this.InsertPolyline(new CMelronoPolyline(melronoVertices));
            }
            catch (Exception)
            {
                ret = false;
            }
            this.CloseEntity();
            return ret;
        }

        /// <summary>
        /// Writes one triangulated shell with its own material in a new entity. Vertices are moved
        /// by transform when one is given. Faces are stored as a count followed by indices:
        /// triangles (0,1,2) and (0,2,3) become [3,0,1,2,3,0,2,3]. The early returns come before
        /// OpenEntity, so a rejected mesh leaves no entity.
        /// </summary>
        bool ScanMesh(Mesh mesh, Autodesk.Revit.DB.Transform transform, ElementId materialElementId, string elementUID)
        {
            if (null == mesh)
            {
                return false;
            }
            bool res = false;
            try
            {
                CMelronoPoint3DArray melronoVertices = new CMelronoPoint3DArray();

                IList<Autodesk.Revit.DB.XYZ> vertices = mesh.Vertices;
                int triangleCount = mesh.NumTriangles;
                int nCount = vertices.Count();
                if (triangleCount < 1 || nCount < 3)
                    return false;

                melronoVertices.SetSize(nCount);
                for (int i = 0; i < nCount; i++)
                {
                    Autodesk.Revit.DB.XYZ p = vertices.ElementAt(i);
                    if (null != transform)
                        p = transform.OfPoint(p);

                    melronoVertices.set(i, new CMelronoPoint3D((float)p.X, (float)p.Y, (float)p.Z));
                }

                List<int> melronoPolygonsStl = new List<int>();
                melronoPolygonsStl.Capacity = triangleCount * 4;
                for (int i = 0; i < triangleCount; i++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(i);
                    uint p1 = triangle.get_Index(0);
                    uint p2 = triangle.get_Index(1);
                    uint p3 = triangle.get_Index(2);

                    // A triangle pointing past the vertex list is dropped rather than written.
                    if (p1 < nCount && p2 < nCount && p3 < nCount)
                    {
                        melronoPolygonsStl.Add(3);
                        melronoPolygonsStl.Add((int)p1);
                        melronoPolygonsStl.Add((int)p2);
                        melronoPolygonsStl.Add((int)p3);
                    }
                }
                // Fewer than four entries means not one triangle survived, so no shell is written.
                if (melronoPolygonsStl.Count() < 4)
                {
                    return false;
                }
                CMelronoIntArray melronoPolygons = new CMelronoIntArray(melronoPolygonsStl);

                this.OpenEntity();
                // The material is resolved once for each mesh. For solids, that means once per
                // face, using the face's own material id.
                CMelronoMaterial material = MelronoMaterialByMaterialElementID(materialElementId, elementUID);
                this.SetMaterial(material);
                this.InsertShell(new CMelronoShell(melronoVertices, melronoPolygons));
                this.CloseEntity();
                res = true;
            }
            catch (Exception)
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Writes a two-point polyline in its own entity. An exception while reading the endpoints
        /// gives false, and the entity is closed either way.
        /// </summary>
        public bool ScanLine(Autodesk.Revit.DB.Line line, Autodesk.Revit.DB.Transform transform)
        {
            bool res = false;
            this.OpenEntity();
            try
            {
                Autodesk.Revit.DB.XYZ p1 = line.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ p2 = line.GetEndPoint(1);
                CMelronoPoint3D p1xyz = new CMelronoPoint3D((float)p1.X, (float)p1.Y, (float)p1.Z);
                CMelronoPoint3D p2xyz = new CMelronoPoint3D((float)p2.X, (float)p2.Y, (float)p2.Z);
                this.InsertPolyline(new CMelronoPolyline(p1xyz, p2xyz));

                res = true;
            }
            catch (Exception)
            {}

            this.CloseEntity();

            return res;
        }

        /// <summary>
        /// The arc becomes a polyline through the points Tessellate returns, so its smoothness is
        /// whatever Revit's tessellation gives.
        /// </summary>
        public void ScanArc(Autodesk.Revit.DB.Arc arc, Autodesk.Revit.DB.Transform transform)
        {
            IList<Autodesk.Revit.DB.XYZ> tesselatedList = arc.Tessellate();
            ScanTesselated(tesselatedList, "tesselated arc");
        }

        void ScanEllipse(Ellipse ellipse, Autodesk.Revit.DB.Transform transform)
        {
            ScanTesselated(ellipse.Tessellate(), "tesselated ellipse");
        }

        /// <summary>
        /// Writes the points as one open polyline in a new entity. An empty list still produces an
        /// entity with an empty polyline.
        /// </summary>
        public void ScanTesselated(IList<Autodesk.Revit.DB.XYZ> tesselatedList, string tesselatedName)
        {
            int nCount = tesselatedList.Count;
            CMelronoPoint3DArray melronoVertices = new CMelronoPoint3DArray();
            melronoVertices.SetSize(nCount);
            for (int i = 0; i < nCount; i++)
            {
                Autodesk.Revit.DB.XYZ p = tesselatedList.ElementAt<Autodesk.Revit.DB.XYZ>(i);
                melronoVertices.set(i, new CMelronoPoint3D((float)p.X, (float)p.Y, (float)p.Z));
            }
            this.OpenEntity();
            this.InsertPolyline(new CMelronoPolyline(melronoVertices));
            this.CloseEntity();
        }

        CMelronoMaterial MelronoMaterialByMaterialElementID(ElementId materialElementId, string elementUID)
        {
            CMelronoMaterial mat = new CMelronoMaterial();
            try
            {
                // The invalid element id means the face or mesh names no material. The material
                // is then looked for first on the family symbol, then on the element's category,
                // and white is used if neither gives one.
                if (materialElementId == ElementId.InvalidElementId)
                {
                    bool def = true;

                    FamilyInstance fi = m_currentDocument.GetElement(elementUID) as FamilyInstance;
                    if (fi != null)
                    {
                        // The first id that resolves to a Material sets the colour, and the loop
                        // stops there.
                        List<ElementId> mats = fi.Symbol.GetMaterialIds(true).ToList<ElementId>();
                        foreach (ElementId elId in mats)
                        {
                            if (elId != ElementId.InvalidElementId && elId != null)
                            {
                                Material m = m_currentDocument.GetElement(elId) as Material;
                                if (m != null)
                                {
                                    def = false;
                                    // Revit stores transparency as 0 to 100 and colour channels as
                                    // 0 to 255. Both are scaled to 0 to 1. The transmission is a
                                    // grey made from the transparency.
                                    float transp = m.Transparency / 100.0f;
                                    CMelronoColorRGB diffuseCol = new CMelronoColorRGB((m.Color.Red / 255.0f), (m.Color.Green / 255.0f), (m.Color.Blue / 255.0f));
                                    CMelronoColorRGB transpCol = new CMelronoColorRGB(transp, transp, transp);
                                    mat.setDiffuse(diffuseCol);
                                    mat.setTransmission(transpCol);
                                    break;
                                }
                            }
                        }
                    }

                    try
                    {
                        if (def)
                        {
                            // Any exception here, for example from a UniqueId that no longer
                            // resolves, is caught by the inner try and leaves def true, so the
                            // material falls back to white.
                            Category c = m_currentDocument.GetElement(elementUID).Category;
                            if (c != null)
                            {
                                Material m = c.Material;
                                if (m != null && m.Id != ElementId.InvalidElementId)
                                {
                                    def = false;
                                    float transp = m.Transparency / 100.0f;
                                    CMelronoColorRGB diffuseCol = new CMelronoColorRGB((m.Color.Red / 255.0f), (m.Color.Green / 255.0f), (m.Color.Blue / 255.0f));
                                    CMelronoColorRGB transpCol = new CMelronoColorRGB(transp, transp, transp);
                                    mat.setDiffuse(diffuseCol);
                                    mat.setTransmission(transpCol);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    { }

                    if (def)
                    {
                        // The fallback sets only a white diffuse colour. Transmission stays at the
                        // CMelronoMaterial default.
                        mat.setDiffuse(new CMelronoColorRGB(1.0f, 1.0f, 1.0f));
                    }
                }
                else
                {
                    Material material = m_currentDocument.GetElement(materialElementId) as Material;
                    if (null != material)
                    {
                        // For example, Color (255, 128, 0) with Transparency 50 gives diffuse
                        // (1.0, 0.502, 0.0) and transmission (0.5, 0.5, 0.5).
                        float transp = material.Transparency / 100.0f;
                        CMelronoColorRGB diffuseCol = new CMelronoColorRGB((material.Color.Red / 255.0f), (material.Color.Green / 255.0f), (material.Color.Blue / 255.0f));
                        CMelronoColorRGB transpCol = new CMelronoColorRGB(transp, transp, transp);
                        mat.setDiffuse(diffuseCol);
                        mat.setTransmission(transpCol);
                    }
                }
            }
            catch (Exception)
            { }
            return mat;
        }

        /// <summary>
        /// Groups the meshes of all of the solid's faces under one entity, with each visible face
        /// triangulated into its own shell. It returns true whenever the solid has faces, even if
        /// no shell came out of them.
        /// </summary>
        bool ProcessSolid(Solid solid, Autodesk.Revit.DB.Transform transform, string elementUID)
        {
            FaceArray faces = solid.Faces;
            if (faces.IsEmpty)
            {
                return false;
            }

            this.OpenEntity();

            foreach (Face face in faces)
            {
                if (Visibility.Visible != face.Visibility)
                    continue;
                Mesh mesh = face.Triangulate();
                if (null == mesh)
                {
                    continue;
                }
                ScanMesh(mesh, transform, face.MaterialElementId, elementUID);
            }
            this.CloseEntity();
            return true;
        }

        /// <summary>
        /// Adds a text field to the open entity only when both strings are non-empty. The name
        /// skips AddEntityUserFieldWrapper, so it is neither filtered nor registered in
        /// m_UserFieldTypes.
        /// </summary>
        private void InsertMetadata(string name, string value)
        {
            if (name.Length > 0 && value.Length > 0)
            {
                CMelronoID usrUniqueID = this.AddEntityUserField(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA,
                    (synstr(name)), (synstr("")));
                this.AddEntityUserFieldStringValue(usrUniqueID, synstr(value));
            }
        }
        /// <summary>
        /// Collects the instance parameters first, then the family symbol's or element type's
        /// parameters under a "Family Parameter: " or "Type Parameter: " prefix. Add throws on a
        /// repeated name and the catch drops it, so the first parameter seen under a name wins. The
        /// SortedDictionary makes the fields come out in name order.
        /// </summary>
        private void ImportElementParameters(Document document, Element element)
        {
            SortedDictionary<string, Parameter> allParams = new SortedDictionary<string, Parameter>();
            foreach (Parameter p in element.Parameters)
            {
                try
                {
                    allParams.Add(p.Definition.Name, p);
                }
                catch (Exception)
                { }
            }
            FamilyInstance famInst = element as FamilyInstance;
            if (famInst != null)
            {
                FamilySymbol fSym = famInst.Symbol;
                if (fSym != null)
                {
                    foreach (Parameter p in fSym.Parameters)
                    {
                        try
                        {
                            allParams.Add("Family Parameter: " + p.Definition.Name, p);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            else
            {
                ElementType elType = m_currentDocument.GetElement(element.GetTypeId()) as ElementType;
                if (elType != null)
                {
                    foreach (Parameter p in elType.Parameters)
                    {
                        try
                        {
                            allParams.Add("Type Parameter: " + p.Definition.Name, p);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            foreach (KeyValuePair<string, Parameter> pair in allParams)
            {
                string paramName = pair.Key;
                // The name is tested both before and after "PG_" is removed, and it must pass both
                // tests. With the match string "PG_", "PG_Area" passes the first test but is
                // skipped once it becomes "Area".
                if (skipParameter(paramName))
                    continue;
                if (paramName.StartsWith("PG_"))
                    paramName = paramName.Remove(0, 3); // clear "Parameter Group" prefix
                if (skipParameter(paramName))
                    continue;
                if (paramName.Length == 0)
                    continue;

                string value = "";
                bool isStringValue = false;
                switch (pair.Value.StorageType)
                {
                    case StorageType.Double:
                        // Converts from Revit internal units, where length is in feet, into the
                        // display units set in the host document's format options. A length of 10
                        // shown in millimetres is written as 3048. Linked documents use the host's
                        // units here too.
                        Autodesk.Revit.DB.FormatOptions fo = m_ActiveDocument.GetUnits().GetFormatOptions(pair.Value.Definition.UnitType);
                        float converted = (float)UnitUtils.ConvertFromInternalUnits(pair.Value.AsDouble(), fo.DisplayUnits);
                        CMelronoID usrFloatID = this.AddEntityUserFieldWrapper(CMelronoUserFieldType.MELRONO_UF_TYPE_FLOAT, ref paramName);
                        this.AddEntityUserFieldFloatValue(usrFloatID, converted);
                        break;
                    case StorageType.ElementId:
                        ElementId elid = pair.Value.AsElementId();
                        // Negative ids, such as the "none" id, and ids that no longer resolve skip
                        // the whole parameter through continue, including the phase handling
                        // below.
                        if (elid.IntegerValue < 0)
                            continue;
                        if (document.GetElement(elid) == null)
                            continue;
                        value += document.GetElement(elid).Name;
                        isStringValue = true;
                        break;
                    case StorageType.Integer:
                        if (Autodesk.Revit.DB.ParameterType.YesNo == pair.Value.Definition.ParameterType)
                        {
                            CMelronoID usrBoolID = this.AddEntityUserFieldWrapper(CMelronoUserFieldType.MELRONO_UF_TYPE_BOOLEAN, ref paramName);
                            // Both branches write a boolean field. The "True"/"False" text is
                            // built, but isStringValue stays false, so no text field is added.
                            if (pair.Value.AsInteger() == 0)
                            {
                                value += "False";
                                this.AddEntityUserFieldBoolValue(usrBoolID, false);
                            }
                            else
                            {
                                value += "True";
                                this.AddEntityUserFieldBoolValue(usrBoolID, true);
                            }
                        }
                        else
                        { 
                            // The Workset parameter stores an integer workset id. It is written as
                            // the workset name, and skipped if the id does not resolve in the
                            // workset table of the element's document.
                            if (paramName == "Workset")
                            {
                                Workset ws = document.GetWorksetTable().GetWorkset(new WorksetId(pair.Value.AsInteger()));
                                if (null == ws)
                                    continue;
                                CMelronoID usrStringId = this.AddEntityUserFieldWrapper(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA, ref paramName);
                                this.AddEntityUserFieldStringValue(usrStringId, synstr(ws.Name));
                            }
                            else
                            {
                                // Writes an integer field. The text copy in value is not written
                                // later because isStringValue stays false.
                                CMelronoID usrIntID = this.AddEntityUserFieldWrapper(CMelronoUserFieldType.MELRONO_UF_TYPE_INTEGER, ref paramName);
                                value += pair.Value.AsInteger().ToString();
                                this.AddEntityUserFieldIntegerValue(usrIntID, pair.Value.AsInteger());
                                
                            }
                        }
                        break;
                    case StorageType.String:
                        // A null string appends as empty, and the Length test below then drops the
                        // parameter.
                        value += pair.Value.AsString();
                        isStringValue = true;
                        break;
                    case StorageType.None:
                    default:
                        value = "Unexposed parameter";
                        isStringValue = true;
                        break;
                }
                // Appends the phase's position in the document's phase list. With phases
                // "Existing" and "New Construction", the value "New Construction" becomes "New
                // Construction; seqNo=1". A name that matches no phase gets seqNo=0.
                if (null != m_currentDocPhases && m_currentDocPhases.Size > 0)
                {
                    if (paramName.StartsWith("PHASING.Phase Created") ||
                        paramName.StartsWith("PHASING.Phase Demolished"))
                    {
                        if (value != "-1") //"None"
                        {
                            int seqNo = 0;
                            for (int i = 0; i < m_currentDocPhases.Size; ++i)
                                if (m_currentDocPhases[i].Name == value)
                                {
                                    seqNo = i;
                                    break;
                                }
                            value += "; seqNo=" + seqNo.ToString();
                            isStringValue = true;
                        }
                    }
                }
                if (value.Length == 0)
                    continue;

                if (isStringValue)
                {
                    if (!skipParameter(paramName))
                    {
                        CMelronoID usrStringID = this.AddEntityUserFieldWrapper(CMelronoUserFieldType.MELRONO_UF_TYPE_ALPHA, ref paramName);
                        this.AddEntityUserFieldStringValue(usrStringID, synstr(value));
                    }
                }
            }
        }

        /// <summary>
        /// Removes control and surrogate characters from the name. If the name is already
        /// registered with another type, it appends "." plus the type. For example, an integer
        /// "Mark" after a text "Mark" becomes "Mark.MELRONO_UF_TYPE_INTEGER". Because name is
        /// passed by ref, the caller's variable holds the changed name afterwards.
        /// </summary>
        private CMelronoID AddEntityUserFieldWrapper(CMelronoUserFieldType type, ref string name)
        {
            name = FilterString(name);
            if (m_UserFieldTypes.ContainsKey(name) && m_UserFieldTypes[name] != type)
            {
                name = name + "." + type.ToString();
            }
            if (!m_UserFieldTypes.ContainsKey(name))
            {
                m_UserFieldTypes.Add(name, type);
            }
            return this.AddEntityUserField(type, synstr(name), synstr(""));
        }

        /// <summary>
        /// Returns false, so nothing is skipped, when the setting is off or the match list is null.
        /// Otherwise a name is kept only if it contains one of the match strings, compared
        /// case-sensitively. An empty list therefore skips every name.
        /// </summary>
        private bool skipParameter(string parameterName)
        {
            if (!Settings.Default.s_onlyMatchingUserFields)
                return false;

            System.Collections.ArrayList stringsToMatch = Settings.Default.s_stringsToMatch;
            if (null == stringsToMatch)
                return false;

            foreach (string match in stringsToMatch)
            {
                if (parameterName.Contains(match))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the elements that depend on this one by deleting it inside a transaction and
        /// rolling back. Document.Delete returns the ids of everything the deletion removes. After
        /// the rollback those elements exist again, so GetElement can read their UniqueIds.
        /// </summary>
        private void ProcessForTaskGeneration(Document document, Element element)
        {
            using (Transaction t = new Transaction(document, "dependencies"))
            {
                ICollection<ElementId> ids = null;
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                // Failures posted during the trial deletion are cleared after the rollback, so no
                // warning from it reaches the user.
                o.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(o);
                t.Start();
                try
                {
                    ids = document.Delete(element.Id);
                }
                catch (Exception)
                {
                    t.RollBack();
                    return;
                }
                t.RollBack();
                string deletedList = "";
                foreach (ElementId el_id in ids)
                {
                    Element el = document.GetElement(el_id);
                    if (el != null)
                    {
                        if (el.UniqueId != element.UniqueId)
                        {
                            // The list ends in a semicolon, for example "uid1;uid2;", and leaves
                            // out the element itself.
                            deletedList += el.UniqueId + ";";
                        }
                    }
                }
                if (deletedList.Length > 0)
                {
                    this.InsertMetadata("MELRONO_DEPENDENT.Unique IDs", deletedList);
                }
            }
        }

        /// <summary>
        /// Runs a Revit CustomExporter over the active view and copies the element ids its context
        /// gathered. If the export throws, the list passed in is left as it was.
        /// </summary>
        private void GetAllElementsThroughCustomExporter(ref List<ElementId> elements)
        {
            ExportContext context = new ExportContext(m_currentDocument);
            using (CustomExporter exporter = new CustomExporter(m_currentDocument, context))
            {
                exporter.IncludeGeometricObjects = true;
                try
                {
                    exporter.Export(m_activeView as View3D);
                    elements = new List<ElementId>(context.m_elements);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Adds one item for each link instance visible in the active view. The opened document
        /// whose title matches the link type name, ignoring case, supplies the document, and the
        /// instance's total transform places it. A link placed twice appears twice, each time with
        /// its own transform.
        /// </summary>
        private void GetLinkedModels(Document doc, ref List<DocumentListItem> linksList)
        {
            FilteredElementCollector docCollector = new FilteredElementCollector(doc);
            docCollector.OfClass(typeof(RevitLinkInstance));

            foreach (Element instance in docCollector)
            {
                try
                {
                    RevitLinkInstance linkInstance = instance as RevitLinkInstance;
                    if(null == linkInstance)
                        continue;
                    
                    Document linkedDocument = linkInstance.GetLinkDocument();
                    RevitLinkType linkType = doc.GetElement(linkInstance.GetTypeId()) as RevitLinkType;
                    if (linkType != null)
                    {
                        foreach (Document openedDoc in m_RevitApp.Documents)
                        {
                            if (openedDoc.Title.ToUpper() == linkType.Name.ToUpper())
                            {
                                if (!(instance.IsHidden(m_activeView)))
                                {
                                    Autodesk.Revit.DB.Transform totTrans = linkInstance.GetTotalTransform();
                                    DocumentListItem item;
                                    item.document = openedDoc;
                                    item.transform = RevitTransformToGarsatoTransform(totTrans);
                                    linksList.Add(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Writes each Room among m_currentDocument's spatial elements as a workspace entity
        /// holding its parameters, its geometry and documentTransform. Other spatial element kinds
        /// are passed over. After an exception the room is still marked and closed, so the entity
        /// stays in the tree.
        /// </summary>
        public void GetDocumentRooms(CMelronoTransform documentTransform)
        {
            FilteredElementCollector collector = new FilteredElementCollector(m_currentDocument).OfClass(typeof(SpatialElement));
            foreach (var element in collector)
            {
                SpatialElement spatial = (SpatialElement)element;
                System.Windows.Forms.Application.DoEvents();
                if (m_RevitExportCancel.CancelProcess)
                {
                    return;
                }
                if (spatial is Room)
                {
                    Room room = spatial as Room;
                    this.OpenEntity(synstr(room.Name.ToString()), synstr(room.UniqueId));
                    try
                    {
                        ImportElementParameters(m_currentDocument, room);
                        // Rooms are not in the custom exporter's list, so the visibility list is
                        // ignored for them.
                        ProcessElement(room, true);
                        SetTransform(documentTransform);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Exception in GetDocumentRooms: " + ex.Message);
                    }
                    MarkEntityAsWorkspace(CurrentEntity());
                    this.CloseEntity();
                }
            }
        }

        /// <summary>
        /// Copies the view's eye position, up and forward vectors into a perspective camera. Each
        /// selected level name then gets a viewpoint with a bottom cutting plane at its elevation
        /// and an optional top plane. m_levels must already be filled by LevelSelector whenever
        /// viewpoints are enabled.
        /// </summary>
        private void ProcessActiveViewCamera()
        {
            View3D view = m_activeView as View3D;

            ViewOrientation3D viewOrientation = view.GetOrientation();

            if (viewOrientation == null)
                return;

            CMelronoViewpointCamera camera = new CMelronoViewpointCamera();
            camera.setPosition(new CMelronoPoint3D((float)viewOrientation.EyePosition.X, (float)viewOrientation.EyePosition.Y, (float)viewOrientation.EyePosition.Z));
            camera.setUp(new CMelronoPoint3D((float)viewOrientation.UpDirection.X, (float)viewOrientation.UpDirection.Y, (float)viewOrientation.UpDirection.Z));
            camera.setForwards(new CMelronoPoint3D((float)viewOrientation.ForwardDirection.X, (float)viewOrientation.ForwardDirection.Y, (float)viewOrientation.ForwardDirection.Z));
            camera.setProjectionMode(CMelronoCameraProjectionMode.MELRONO_CPM_PERSPECTIVE);
            SetCamera(camera);

            if (Settings.Default.s_createViewpoints)
            {
                for (int i = 0; i < m_levels.Count; ++i)
                {
                    foreach (string levelName in m_levels.ElementAt(i).Value)
                    {
                        CMelronoViewpoint viewPoint = new CMelronoViewpoint();
                        var parentName = synstr("");
                        viewPoint.setName(synstr(levelName));
                        viewPoint.setIsViewpoint(true);
                        viewPoint.setIsFocusTime(false);
                        viewPoint.setViewpoint(camera);

                        CMelronoID cp1 = InsertCuttingPlane(levelName + " - Bottom", (float)m_levels.ElementAt(i).Key, false);
                        if (cp1.isValid() && !cp1.isNULL())
                            viewPoint.addCuttingPlaneID(cp1);

                        // The top plane is at the next higher elevation. With levels "L1" at 0 and
                        // "L2" at 10, L1 gets planes at 0 and 10, while L2, the highest, gets only
                        // its bottom plane.
                        if (Settings.Default.s_useLevelAbove)
                        {
                            if (i < m_levels.Count - 1)
                            {
                                float newElevation = (float)m_levels.ElementAt(i + 1).Key;
                                CMelronoID cp2 = InsertCuttingPlane(levelName + " - Top", newElevation, true);
                                if (cp2.isValid() && !cp2.isNULL())
                                    viewPoint.addCuttingPlaneID(cp2);
                            }
                        }
                        else
                        {
                            // Without the level above, the top plane sits at the level's elevation
                            // plus the configured distance times the factor shown.
                            CMelronoID cp2 = InsertCuttingPlane(levelName + " - Top",
                                (float)m_levels.ElementAt(i).Key + (float)Settings.Default.s_numericDistanceFromLevel * 3.28084f,
                                true);
                            if (cp2.isValid() && !cp2.isNULL())
                                viewPoint.addCuttingPlaneID(cp2);
                        }

                        this.AddViewpoint(viewPoint, parentName);
                    }
                }
            }
        }

        // Scans all worksheets and creates filters for all elements on the view on those worksheets
        private void ProcessSheets(Document doc) 
        {
            // Makes one include filter for each plan view placed on a sheet. Each element visible
            // in that plan is recorded against the filter's id. Entities are added to the filters
            // later, through AddItemToFilters, as each element is written.
            if(!Settings.Default.s_createFiltersFromSheets)
                return;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            IList<Element> allSheets = collector.OfClass(typeof(ViewSheet)).ToElements();

            Dictionary<string, ElementId> sheetsAndViews = new Dictionary<string, ElementId>();
            foreach(Element sheet in allSheets)
            {
                // Enumerate all views on sheet
                foreach(ElementId v in (sheet as ViewSheet).GetAllPlacedViews())
                {
                    ViewPlan placedView = doc.GetElement(v) as ViewPlan;
                    if(null != placedView) 
                    {             
                        // Only plan views on sheets become filters. The filter name is "<sheet> -
                        // <view>"; of two plan views with one name on a sheet (a floor plan and a
                        // ceiling plan), the later one is kept.
                        sheetsAndViews[sheet.Name + " - " + placedView.ViewName] = placedView.Id;
                    }
                }
            }

            foreach(KeyValuePair<string, ElementId> s2v in sheetsAndViews) 
            {
                // Create filter for sheet
                CMelrono3DFilter filter3D = new CMelrono3DFilter();
                filter3D.setName(synstr(s2v.Key));
                filter3D.setPolarity(CMelronoFilterPolarity.MELRONO_FP_INCLUDE);
                CMelrono3DSubFilter subFilter = new CMelrono3DSubFilter();
                subFilter.setInUse(true);
                subFilter.setPolarity(CMelronoFilterPolarity.MELRONO_FP_INCLUDE);
                filter3D.set3DFilter(subFilter);

                // A filter whose id comes back invalid or NULL gets no members recorded.
                CMelronoID filterID = this.Add3DFilter(filter3D, synstr(""));
                if (filterID.isValid() && !filterID.isNULL())
                {
                    ViewPlan vp = doc.GetElement(s2v.Value) as ViewPlan;
                    FilteredElementCollector docCollector = null;
                    try
                    {
                        docCollector = new FilteredElementCollector(doc, s2v.Value);
                    }
                    catch (Exception)
                    { }
                    docCollector.WhereElementIsNotElementType();

                    foreach (Element el in docCollector)
                    {
                        // The visibility test uses the plan view itself and ignores the 3D
                        // visibility list, since that list was built from the active view.
                        if (!IsHiddenElement(el, vp, true))
                        {
                            List<CMelronoID> filtersHit;
                            if(m_itemToGarsatoFilterMap.TryGetValue(el.Id, out filtersHit))
                            {
                                // Already used by another filter
                                filtersHit.Add(filterID);
                            }
                            else 
                            {
                                // First time in filter
                                filtersHit = new List<CMelronoID>();
                                filtersHit.Add(filterID);
                                m_itemToGarsatoFilterMap.Add(el.Id, filtersHit);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the currently open entity to every sheet filter recorded for this element id. It
        /// must be called while the element's entity is open, and any error is ignored.
        /// </summary>
        private void AddItemToFilters(ElementId e) 
        {
            if(!Settings.Default.s_createFiltersFromSheets)
                return;

            try 
            {
                List<CMelronoID> filtersHit;
                if(m_itemToGarsatoFilterMap.TryGetValue(e, out filtersHit))
                {
                    foreach(CMelronoID filterId in filtersHit)
                    {
                        this.AddEntityTo3DFilter(filterId, true);
                    }
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// A link moved 5 units along X with no rotation gives the rows (1,0,0,0), (0,1,0,0),
        /// (0,0,1,0) and (5,0,0,1). Every value is narrowed to float.
        /// </summary>
        public CMelronoTransform RevitTransformToGarsatoTransform(Autodesk.Revit.DB.Transform rTransform)
        {
            if (rTransform != null)
            {
                // Basis X, Y and Z fill the first three rows and the origin fills the last row,
                // with 0,0,0,1 in the fourth column. A null transform gives a default
                // CMelronoTransform.
                return new CMelronoTransform(
                (float)rTransform.BasisX.X, (float)rTransform.BasisX.Y, (float)rTransform.BasisX.Z, 0,
                (float)rTransform.BasisY.X, (float)rTransform.BasisY.Y, (float)rTransform.BasisY.Z, 0,
                (float)rTransform.BasisZ.X, (float)rTransform.BasisZ.Y, (float)rTransform.BasisZ.Z, 0,
                (float)rTransform.Origin.X, (float)rTransform.Origin.Y, (float)rTransform.Origin.Z, 1);
            }
            else
            {
                return new CMelronoTransform();
            }
        }

        /// <summary>
        /// Rebuilds m_levels from the active document. Levels at exactly the same elevation share
        /// one entry and keep their collection order.
        /// </summary>
        private void GetAllLevels()
        {
            // Get levels
            FilteredElementCollector collector = new FilteredElementCollector(m_ActiveDocument);
            IList<Element> allLevels = collector.OfClass(typeof(Level)).ToElements();
            m_levels = new SortedDictionary<double, List<string>>();
            foreach (var item in allLevels)
            {
                Level level = item as Level;
                if (null != level)
                {
                    double elevation = level.Elevation;
                    string name = level.Name;
                    if (!m_levels.ContainsKey(elevation))
                    {
                        List<string> newList = new List<string>(1);
                        newList.Add(name);
                        m_levels.Add(elevation, newList);
                    }
                    else
                    {
                        m_levels[elevation].Add(name);
                    }
                }
            }
        }

        // Create Cutting Plane
        private CMelronoID InsertCuttingPlane(string name, float elevation, bool isTop)
        {
            // Builds a cutting plane at the given elevation and registers it under an empty parent
            // name. Bottom planes set entry 6, the third value of the second row, to -1, so they
            // face the opposite way from top planes. Entry 14 is the Z translation and carries the
            // elevation.
            CMelronoCuttingPlane cP = new CMelronoCuttingPlane();
            CMelronoString parentName = synstr("");

            // Row-major layout with the translation in the last row, the same layout
            // RevitTransformToGarsatoTransform uses. Rows two and three swap Y and Z, which turns
            // the plane so its normal runs along the model's vertical axis.
            float[] matrix = { 1, 0, 0, 0,
			   0, 0, 1, 0,
			   0, 1, 0, 0,
			   0, 0, 0, 1,};
            if (!isTop)
                matrix[6] = -1;

            matrix[14] = elevation;
            CMelronoTransform trans = new CMelronoTransform(matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5], matrix[6], matrix[7],
                matrix[8], matrix[9], matrix[10], matrix[11], matrix[12], matrix[13], matrix[14], matrix[15]);

            CMelronoString melrono_name = synstr(name);
            cP.setName(melrono_name);
            cP.setTransform(trans);
            cP.setShowManipulator(false);

            return this.AddCuttingPlane(cP, parentName);
        }

        /// <summary>
        /// Runs four checks in order and stops at the first that reports hidden: hidden in the
        /// view, hidden by temporary hide/isolate, then the category or any parent category
        /// switched off, and finally absence from m_visibleElements unless ignoreVisibilityList is
        /// set.
        /// </summary>
        private bool IsHiddenElement(Element e, View view, bool ignoreVisibilityList = false)
        {
            bool isHidden = e.IsHidden(view);
            if (view.IsTemporaryHideIsolateActive() && !isHidden)
            {
                isHidden = !view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, e.Id);
            }
            if (!isHidden)
            {
                for (Category c = e.Category; c != null && !isHidden; c = c.Parent)
                {
                    try
                    {
                        // Category visibility is read from the view the element is tested
                        // against.
                        isHidden = !c.get_Visible(view);
                    }
                    catch (Exception)
                    { }
                }
            }
            if (!isHidden && !ignoreVisibilityList)
            {
                // This is a linear search of the list on every call.
                isHidden = !m_visibleElements.Exists(x => x == e.Id);
            }
            return isHidden;
        }

        /// <summary>
        /// Does nothing unless viewpoints are enabled, and returns OK in that case. Otherwise it
        /// fills m_levels and, with manual selection, shows every level name in ascending elevation
        /// order. A dialog result other than OK is returned with m_levels unpruned. After OK,
        /// unselected names are removed and elevations left empty are dropped.
        /// </summary>
        public DialogResult LevelSelector()
        {
            if (Settings.Default.s_createViewpoints)
            {
                GetAllLevels();
                if (Settings.Default.s_levelManualSelection)
                {
                    m_selectedLevels = new List<string>();
                    LevelSelectorForm levelSelector = new LevelSelectorForm(ref m_selectedLevels);
                    foreach (KeyValuePair<double, List<string>> kvp in m_levels)
                    {
                        foreach (string s in kvp.Value)
                        {
                            levelSelector.checkedListBoxLevels.Items.Add(s);
                        }
                    }
                    DialogResult res = levelSelector.ShowDialog();
                    if (DialogResult.OK != res)
                        return res;

                    int i = 0;
                    // Indexes advance only when nothing was removed, because a removal shifts the
                    // next item into the current slot. With ["L2a", "L2b"] and only "L2b"
                    // selected, "L2a" is removed, j stays at 0, and "L2b" is then kept.
                    while (i < m_levels.Count)
                    {
                        int j = 0;
                        while (j < m_levels.ElementAt(i).Value.Count)
                        {
                            if (!m_selectedLevels.Contains(m_levels.ElementAt(i).Value.ElementAt(j)))
                            {
                                m_levels.ElementAt(i).Value.Remove(m_levels.ElementAt(i).Value.ElementAt(j));
                            }
                            else
                            {
                                ++j;
                            }
                        }
                        if (m_levels.ElementAt(i).Value.Count == 0)
                        {
                            m_levels.Remove(m_levels.ElementAt(i).Key);
                        }
                        else
                        {
                            ++i;
                        }
                    }
                }
            }
            return DialogResult.OK;
        }

        /// <summary>
        /// Removes control and surrogate characters one at a time. "A\tB" becomes "AB", and a
        /// character outside the Basic Multilingual Plane disappears entirely because both halves
        /// of its surrogate pair are dropped.
        /// </summary>
        public string FilterString(string input)
        {
            string result = "";
            foreach (char c in input)
            {
                if (Char.IsControl(c) || Char.IsSurrogate(c) || Char.IsHighSurrogate(c) || Char.IsLowSurrogate(c))
                {
                    continue;
                }
                result += c.ToString();
            }
            return result;
        }
    }
}
