// Stand-in for the Revit API (Autodesk.Revit.UI, its Selection, Attributes and Exceptions): Revit cannot run here,
// so the add-in builds and runs against this library. Only the members that the add-in, its example and its tests
// call. The user's clicks are the References that the example or a test queues.
using Autodesk.Revit.DB;
using PickSelection = Autodesk.Revit.UI.Selection.Selection;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels, as by pressing Esc during a pick.</summary>
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement }

    public sealed class Selection
    {
        private List<ElementId> selected = new();
        private readonly Queue<Reference> clicks = new();

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

        /// <summary>Stand-in only: a click that the host's user makes at the next PickObject.</summary>
        public void QueueClick(Reference click) => clicks.Enqueue(click);

        /// <summary>The user's next click; with none left the user has pressed Esc.</summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt) => clicks.Count > 0
            ? clicks.Dequeue()
            : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class ElementSet;

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public sealed class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) => ActiveUIDocument = activeUIDocument;
        public UIDocument ActiveUIDocument { get; }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document, View activeView)
        {
            Document = document;
            ActiveView = activeView;
        }

        public Document Document { get; }
        public View ActiveView { get; }
        public PickSelection Selection { get; } = new();
    }

    public static class TaskDialog
    {
        /// <summary>Shows the dialog on the console.</summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"[{title}] {mainInstruction}");
    }
}
