// Stand-in for Revit's API (application, UI and command interface), written for this add-in:
// what a host hands an external command when it runs it.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public Options NewGeometryOptions()
        {
            return new Options();
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public DocumentSet Documents { get; } = new DocumentSet();
    }
}

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> m_documents = new List<Document>();

        /// <summary>
        /// Always adds the document and returns true, even when it is already in the set, while
        /// Revit does not add it again and returns false.
        /// </summary>
        public bool Insert(Document document)
        {
            m_documents.Add(document);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return m_documents.GetEnumerator();
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_elements = new List<Element>();

        public IEnumerator GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        /// <summary>
        /// Setting it makes the view the document's active view; a template or a view of another
        /// document is refused.
        /// </summary>
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate)
                {
                    throw new ArgumentException("The view cannot be made the active view.");
                }
                Document.ActiveView = value;
            }
        }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}
