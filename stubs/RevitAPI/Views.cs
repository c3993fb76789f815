// Stand-in for Revit's API (Autodesk.Revit.DB views), written for this add-in: views that hold
// which elements they hide, their orientation and what is placed on them.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Views hold hidden and temporarily isolated element ids, filter ids, a 3D orientation and, on
    /// sheets, placed view ids in memory.
    /// </summary>
    public enum TemporaryViewMode
    {
        TemporaryHideIsolate,
        RevealHiddenElements
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> m_hiddenIds = new HashSet<ElementId>();
        private HashSet<ElementId> m_isolatedIds;
        private readonly List<ElementId> m_filters = new List<ElementId>();

        public bool IsTemplate { get; set; }
        public string ViewName { get { return Name; } }

        public void HideElements(ICollection<ElementId> ids)
        {
            m_hiddenIds.UnionWith(ids);
        }

        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            m_isolatedIds = new HashSet<ElementId>(ids);
        }

        public bool IsTemporaryHideIsolateActive()
        {
            return m_isolatedIds != null;
        }

        /// <summary>
        /// This stub ignores the mode, unlike Revit, which answers per mode; only the isolation set
        /// counts.
        /// </summary>
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id)
        {
            return m_isolatedIds == null || m_isolatedIds.Contains(id);
        }

        public ICollection<ElementId> GetFilters()
        {
            return m_filters;
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D m_orientation;

        public ViewOrientation3D GetOrientation()
        {
            return m_orientation;
        }

        public void SetOrientation(ViewOrientation3D orientation)
        {
            m_orientation = orientation;
        }
    }

    public class ViewPlan : View
    {
    }

    public class ViewSheet : View
    {
        private readonly HashSet<ElementId> m_placedViews = new HashSet<ElementId>();

        public ISet<ElementId> GetAllPlacedViews()
        {
            return m_placedViews;
        }

        public void PlaceView(ElementId viewId)
        {
            m_placedViews.Add(viewId);
        }
    }
}
