// Stand-in for the host's API (Autodesk.Revit.ApplicationServices, .Creation and .UI): the session, its
// open documents, the active document's selection and external events, for tests. It is not the host's API.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public sealed class Application
    {
        internal readonly List<Document> Open = new();
        public Application() => Create = new Autodesk.Revit.Creation.Application();
        public Autodesk.Revit.Creation.Application Create { get; }
        public string SharedParametersFilename { get; set; } = "";
        public DocumentSet Documents => new(Open);
        /// <summary>Stand-in: the document and view in front in the session's UI.</summary>
        public Autodesk.Revit.UI.UIDocument? ActiveUIDocument { get; set; }
        public DefinitionFile? OpenSharedParameterFile()
            => string.IsNullOrEmpty(SharedParametersFilename) ? null : DefinitionFile.Read(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    public sealed class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
    }
}

namespace Autodesk.Revit.DB
{
    public sealed class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class DocumentSet : IEnumerable
    {
        private readonly List<Document> _docs;
        internal DocumentSet(IEnumerable<Document> docs) => _docs = docs.ToList();
        public IEnumerator GetEnumerator() => _docs.GetEnumerator();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Selection;

    public sealed class UIApplication : IDisposable
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) => Application = application;
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument? ActiveUIDocument => Application.ActiveUIDocument is { Document.IsValidObject: true } ui ? ui : null;
        /// <summary>Stand-in: the handle of the host's main window, set by whoever plays the host.</summary>
        public IntPtr MainWindowHandle { get; set; }
        public void Dispose() { }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document, View activeView) { Document = document; ActiveView = activeView; }
        public Document Document { get; }
        public View ActiveView { get; set; }
        public Selection.Selection Selection { get; } = new();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public enum Result { Failed = -1, Succeeded = 0 }

    /// <summary>What the host hands a command it runs.</summary>
    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>Raise queues the handler once; the host (here: a test) runs it later with Run.</summary>
    public sealed class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public bool IsPending { get; private set; }
        /// <summary>Stand-in: the session refuses requests (a modal state, shutting down).</summary>
        public bool Refusing { get; set; }
        public ExternalEventRequest Raise()
        {
            if (Refusing) return ExternalEventRequest.Denied;
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            return ExternalEventRequest.Accepted;
        }
        /// <summary>Stand-in: the host's idle moment, when a raised event's handler runs.</summary>
        public void Run(UIApplication app)
        {
            if (!IsPending) return;
            IsPending = false;
            _handler.Execute(app);
        }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public sealed class Selection
    {
        private List<Reference> _refs = new();
        private List<ElementId> _ids = new();
        public IList<Reference> GetReferences() => _refs.ToList();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetReferences(IList<Reference> references) { _refs = references.ToList(); _ids = _refs.Select(r => r.ElementId).ToList(); }
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); _refs = new(); }
    }
}
