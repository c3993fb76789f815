// Stand-in for Revit's API (Autodesk.Revit.DB documents), written for this add-in: a document
// holds its elements in memory; collectors filter them, transactions undo deletions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> m_elements = new List<Element>();
        private readonly WorksetTable m_worksetTable = new WorksetTable();
        private int m_nextId = 1000;
        internal List<Element> m_deleted;

        public Document(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public ProjectInfo ProjectInformation { get; } = new ProjectInfo();
        public bool IsLinked { get; set; }
        public bool IsFamilyDocument { get; set; }
        public View ActiveView { get; set; }
        public PhaseArray Phases { get; } = new PhaseArray();
        public Units Units { get; } = new Units();

        public IEnumerable<Element> Elements { get { return m_elements; } }

        /// <summary>
        /// Adds the element to this document, giving it the next free id unless it has one.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == null)
            {
                element.Id = new ElementId(m_nextId);
            }
            m_nextId = Math.Max(m_nextId, element.Id.IntegerValue + 1);
            element.Document = this;
            m_elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id)
        {
            return id == null ? null : m_elements.FirstOrDefault(e => e.Id == id);
        }

        public Element GetElement(string uniqueId)
        {
            return m_elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        public Units GetUnits()
        {
            return Units;
        }

        public WorksetTable GetWorksetTable()
        {
            return m_worksetTable;
        }

        /// <summary>
        /// Deletes the element and every element hosted in it or nested in it, and returns their
        /// ids. Only inside a transaction, which can undo it.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (m_deleted == null)
            {
                throw new InvalidOperationException("Modifying a document needs an open transaction.");
            }
            Element element = GetElement(id);
            if (element == null)
            {
                throw new ArgumentException("The element is not in the document.");
            }
            List<Element> removed = new List<Element> { element };
            for (int i = 0; i < removed.Count; i++)
            {
                removed.AddRange(m_elements.OfType<FamilyInstance>().Where(f => !removed.Contains(f) && (f.Host == removed[i] || f.SuperComponent == removed[i])));
            }
            m_elements.RemoveAll(removed.Contains);
            m_deleted.AddRange(removed);
            return removed.Select(e => e.Id).ToList();
        }

        internal void Restore(IEnumerable<Element> elements)
        {
            m_elements.AddRange(elements);
        }

        /// <summary>
        /// Whether the view shows the element: not hidden in it, and neither its category nor a
        /// parent category hidden.
        /// </summary>
        internal static bool IsVisibleIn(Element element, View view)
        {
            if (element.IsHidden(view))
            {
                return false;
            }
            for (Category c = element.Category; c != null; c = c.Parent)
            {
                if (!c.get_Visible(view))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class FailureHandlingOptions
    {
        public bool ClearAfterRollback { get; private set; }

        public FailureHandlingOptions SetClearAfterRollback(bool clear)
        {
            ClearAfterRollback = clear;
            return this;
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack
    }

    /// <summary>
    /// The name given here and the failure handling options are ignored, and a rollback only brings
    /// back deleted elements, while Revit gives the transaction that name and a rollback discards
    /// every change made in it.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private FailureHandlingOptions m_options = new FailureHandlingOptions();
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            m_document = document;
        }

        public FailureHandlingOptions GetFailureHandlingOptions()
        {
            return m_options;
        }

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            m_options = options;
        }

        /// <summary>
        /// Start always succeeds, even while another transaction on the document is open, and drops
        /// the record of deletions made so far, where Revit throws.
        /// </summary>
        public TransactionStatus Start()
        {
            m_document.m_deleted = new List<Element>();
            return m_status = TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            m_document.Restore(m_document.m_deleted);
            m_document.m_deleted = null;
            return m_status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;

        public ElementClassFilter(Type type)
        {
            m_type = type;
        }

        /// <summary>
        /// Any type is accepted here, while Revit throws for API types that are not native element
        /// classes, such as Room, which must be collected through a base class such as
        /// SpatialElement.
        /// </summary>
        internal override bool Passes(Element element)
        {
            return m_type.IsInstanceOfType(element);
        }
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly IEnumerator<Element> m_inner;

        internal FilteredElementIterator(IEnumerator<Element> inner)
        {
            m_inner = inner;
        }

        public Element Current { get { return m_inner.Current; } }
        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext()
        {
            return m_inner.MoveNext();
        }

        public void Reset()
        {
            m_inner.Reset();
        }

        public void Dispose()
        {
            m_inner.Dispose();
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_elements;

        public FilteredElementCollector(Document document)
        {
            m_elements = document.Elements;
        }

        /// <summary>
        /// The elements visible in the view; throws when the view is not in the document.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null)
            {
                throw new ArgumentException("The view is not a view of this document.");
            }
            m_elements = document.Elements.Where(e => !(e is View) && Document.IsVisibleIn(e, view));
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            m_elements = m_elements.Where(e => !(e is ElementType));
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_elements = m_elements.Where(filter.Passes);
            return this;
        }

        public IList<Element> ToElements()
        {
            return m_elements.ToList();
        }

        public FilteredElementIterator GetElementIterator()
        {
            return new FilteredElementIterator(m_elements.ToList().GetEnumerator());
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return m_elements.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
