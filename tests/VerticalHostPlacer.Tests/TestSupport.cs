using Autodesk.Revit.DB;

// The command tests read what the commands' dialogs write to the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VerticalHostPlacer.Tests;

internal static class TestSupport
{
    /// <summary>Runs a change of the model in a transaction of its own.</summary>
    public static T Edit<T>(this Document document, Func<T> change)
    {
        using var transaction = new Transaction(document, "Test");
        transaction.Start();
        T result = change();
        transaction.Commit();
        return result;
    }

    public static List<T> All<T>(this Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    public static string PointOf(FamilyInstance instance) => ((LocationPoint)instance.Location).Point.ToString();
}
