// Stand-in for the Revit API (the document, its transactions and failures in Autodesk.Revit.DB): Revit cannot
// run here, so the add-in builds and runs against this library. Only the members that the add-in, its example
// and its tests call; the document really holds, finds, hosts and deletes its elements.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public sealed record ElementId(long Value)
{
    public static ElementId InvalidElementId { get; } = new(-1);
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}

public class Document
{
    private List<Element> elements = new();
    private long lastId;

    public Document() => Create = new Creation.Document(this);

    public Creation.Document Create { get; }
    internal Transaction OpenTransaction { get; set; }
    internal IEnumerable<Element> Elements => elements;

    /// <summary>Null for an unknown or deleted id.</summary>
    public Element GetElement(ElementId id) => elements.Find(e => e.Id == id);

    public void Regenerate()
    {
    }

    /// <summary>Deletes the elements and the family instances that they host; returns the ids deleted.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        EnsureTransaction();
        var gone = elements.Where(e => elementIds.Contains(e.Id)).ToList();
        for (int i = 0; i < gone.Count; i++)
            gone.AddRange(elements.OfType<FamilyInstance>().Where(f => f.Host == gone[i] && !gone.Contains(f)));
        elements.RemoveAll(gone.Contains);
        return gone.Select(e => e.Id).ToList();
    }

    /// <summary>Posts a failure to the open transaction, which deals with it at Commit.</summary>
    public void PostFailure(FailureMessage failure)
    {
        EnsureTransaction();
        OpenTransaction.Failures.Add(failure);
    }

    internal bool Contains(Element element) => elements.Contains(element);

    internal ElementId Add(Element element)
    {
        EnsureTransaction();
        elements.Add(element);
        return new ElementId(++lastId);
    }

    internal List<Element> Snapshot() => elements.ToList();
    internal void Restore(List<Element> snapshot) => elements = snapshot;

    private void EnsureTransaction()
    {
        if (OpenTransaction == null)
            throw new InvalidOperationException("Modifying the document is forbidden outside of an open transaction.");
    }
}

/// <summary>The elements whose class is the one asked for or derives from it.</summary>
public sealed class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document document;
    private Type type = typeof(Element);

    public FilteredElementCollector(Document document) => this.document = document;

    public FilteredElementCollector OfClass(Type type)
    {
        this.type = type;
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => document.Elements.Where(type.IsInstanceOfType).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

/// <summary>One change to a document: disposed without Commit, it rolls the document back to its elements at Start.</summary>
public sealed class Transaction : IDisposable
{
    private readonly Document document;
    private FailureHandlingOptions options = new();
    private List<Element> before;

    public Transaction(Document document, string name) => this.document = document;

    internal List<FailureMessage> Failures { get; } = new();

    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;

    public TransactionStatus Start()
    {
        if (document.OpenTransaction != null)
            throw new InvalidOperationException("A transaction is already open in this document.");
        before = document.Snapshot();
        document.OpenTransaction = this;
        return TransactionStatus.Started;
    }

    /// <summary>Runs the failures preprocessor on the posted failures. A warning it leaves is shown; an error it
    /// leaves rolls the transaction back.</summary>
    public TransactionStatus Commit()
    {
        if (document.OpenTransaction != this)
            throw new InvalidOperationException("The transaction has not been started.");
        if (Failures.Count > 0 && options.Preprocessor?.PreprocessFailures(new FailuresAccessor(Failures))
            == FailureProcessingResult.ProceedWithRollBack)
            return RollBack();
        var left = Failures.Where(f => f.IsPending).ToList();
        bool error = left.Any(f => f.GetSeverity() == FailureSeverity.Error);
        if (!error || !options.ClearAfterRollback)
            left.ForEach(f => Console.WriteLine($"{f.GetSeverity()}: {f.Description}"));
        if (error)
            return RollBack();
        End();
        return TransactionStatus.Committed;
    }

    public void Dispose()
    {
        if (document.OpenTransaction == this)
            RollBack();
    }

    private TransactionStatus RollBack()
    {
        document.Restore(before);
        End();
        return TransactionStatus.RolledBack;
    }

    private void End()
    {
        document.OpenTransaction = null;
        Failures.Clear();
    }
}

public sealed class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor { get; private set; }
    internal bool ClearAfterRollback { get; private set; }

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
    {
        Preprocessor = preprocessor;
        return this;
    }

    public FailureHandlingOptions SetClearAfterRollback(bool clear)
    {
        ClearAfterRollback = clear;
        return this;
    }

    /// <summary>Warnings are shown on the console here, so delaying them changes nothing.</summary>
    public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) => this;
}

public enum FailureSeverity { Warning, Error }
public enum FailureResolutionType { DetachElements, DeleteElements }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

/// <summary>A failure posted in a transaction, with the resolutions that it offers (the first is its default).</summary>
public sealed class FailureMessage
{
    private readonly FailureSeverity severity;
    private readonly FailureResolutionType[] resolutions;
    private FailureResolutionType current;

    public FailureMessage(FailureSeverity severity, string description, params FailureResolutionType[] resolutions)
    {
        this.severity = severity;
        this.resolutions = resolutions;
        Description = description;
        current = resolutions.FirstOrDefault();
    }

    public string Description { get; }
    public bool IsDeleted { get; internal set; }
    public FailureResolutionType? AppliedResolution { get; internal set; }
    internal bool IsPending => !IsDeleted && AppliedResolution == null;

    public FailureSeverity GetSeverity() => severity;
    public bool HasResolutions() => resolutions.Length > 0;
    public bool HasResolutionOfType(FailureResolutionType type) => resolutions.Contains(type);
    public void SetCurrentResolutionType(FailureResolutionType type) => current = type;
    internal void Resolve() => AppliedResolution = HasResolutions() ? current : null;
}

public sealed class FailuresAccessor
{
    private readonly List<FailureMessage> failures;

    internal FailuresAccessor(List<FailureMessage> failures) => this.failures = failures;

    public IList<FailureMessage> GetFailureMessages() => failures.Where(f => f.IsPending).ToList();
    public void DeleteWarning(FailureMessage failure) => failure.IsDeleted = true;
    public void ResolveFailure(FailureMessage failure) => failure.Resolve();
}
