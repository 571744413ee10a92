/*
 * Finds family types whose families are work-plane based. They come either from the current
 * selection, giving the first qualifying type or instance, or from the whole document as a sorted
 * list. FamilyTypeItem pairs each symbol with its family, type and category names.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VerticalHostPlacer.Core;

public sealed record FamilyTypeItem(FamilySymbol Symbol, string FamilyName, string TypeName, string CategoryName)
{
    public string Display => $"{FamilyName} : {TypeName}";
}

public static class FamilyCatalog
{
    public static bool IsWorkPlaneBased(Family family) =>
        family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased;

    /// <summary>
    /// Walks the selection in the order returned and maps instances to their types. Non-work-plane
    /// families are skipped, and null is returned when nothing qualifies.
    /// </summary>
    public static FamilySymbol? ResolveFromSelection(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        ICollection<ElementId> ids = uidoc.Selection.GetElementIds();

        foreach (ElementId id in ids)
        {
            Element? element = doc.GetElement(id);
            FamilySymbol? symbol = element switch
            {
                FamilySymbol s => s,
                FamilyInstance i => i.Symbol,
                _ => null
            };
            if (symbol != null && IsWorkPlaneBased(symbol.Family))
                return symbol;
        }

        return null;
    }

    public static IReadOnlyList<FamilyTypeItem> LoadWorkPlaneBased(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(s => IsWorkPlaneBased(s.Family))
            .Select(s => new FamilyTypeItem(
                s,
                s.Family.Name,
                s.Name,
                s.Category?.Name ?? s.Family.FamilyCategory?.Name ?? "Other"))
            .OrderBy(s => s.FamilyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.TypeName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
