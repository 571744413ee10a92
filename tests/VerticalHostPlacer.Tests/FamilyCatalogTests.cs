/*
 * Checks that FamilyCatalog lists the work-plane-based types and resolves the type to place from
 * the current selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using VerticalHostPlacer.Core;
using VerticalHostPlacer.Example;

namespace VerticalHostPlacer.Tests;

public class FamilyCatalogTests
{
    private readonly SampleModel model = new();

    [Fact]
    public void ListsOnlyWorkPlaneBasedTypesByFamilyThenType()
    {
        model.Document.Edit(() => new[]
        {
            model.AddType("Sign", "Large", FamilyPlacementType.WorkPlaneBased),
            model.AddType("Outlet", "Quad", FamilyPlacementType.WorkPlaneBased),
            model.AddType("access panel", "24x24", FamilyPlacementType.WorkPlaneBased),
        });

        // Rows sort by family, then type, without regard to case, so "access panel" comes before
        // "Outlet". The sample's one-level-based junction box and wall-hosted switch are left out.
        Assert.Equal(new[] { "access panel : 24x24", "Outlet : Duplex", "Outlet : Quad", "Sign : Large" },
            FamilyCatalog.LoadWorkPlaneBased(model.Document).Select(row => row.Display));
    }

    [Fact]
    public void ResolvesASelectedTypeOrASelectedInstancesTypeAndNothingElse()
    {
        var doc = model.Document;
        var selection = model.UIDocument.Selection;
        var instance = doc.Edit(() =>
        {
            model.Outlet.Activate();
            return doc.Create.NewFamilyInstance(new XYZ(0, 0, 4), model.Outlet, XYZ.BasisX, model.Level1, StructuralType.NonStructural);
        });

        // The selected work-plane type wins and the junction box is skipped. A placed outlet
        // resolves to its type, and a level with the junction box gives null.
        selection.SetElementIds([model.JunctionBox.Id, model.Outlet.Id]);
        Assert.Same(model.Outlet, FamilyCatalog.ResolveFromSelection(model.UIDocument));
        selection.SetElementIds([model.Level1.Id, instance.Id]);
        Assert.Same(model.Outlet, FamilyCatalog.ResolveFromSelection(model.UIDocument));
        selection.SetElementIds([model.Level1.Id, model.JunctionBox.Id]);
        Assert.Null(FamilyCatalog.ResolveFromSelection(model.UIDocument));
    }
}
