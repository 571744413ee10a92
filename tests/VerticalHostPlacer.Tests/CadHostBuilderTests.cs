/*
 * Checks CadHostBuilder's handling of the hosts it owns. CleanupUnused removes VHP-CAD- planes and
 * WallComment walls that host nothing. ConfigureTransaction lets a transaction commit despite
 * posted failures. Build makes one named vertical plane per merged run of the sample drawing. Each
 * model change runs through Edit and commits in a transaction of its own.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using VerticalHostPlacer.Core;
using VerticalHostPlacer.Example;

namespace VerticalHostPlacer.Tests;

public class CadHostBuilderTests
{
    private readonly SampleModel model = new();

    private ReferencePlane NewPlane(string name, double y)
    {
        var plane = model.Document.Create.NewReferencePlane(new XYZ(0, y, 0), new XYZ(10, y, 0), XYZ.BasisZ, model.UIDocument.ActiveView);
        plane.Name = name;
        return plane;
    }

    private Wall NewWall(string comment, double y)
    {
        var wall = Wall.Create(model.Document, SampleModel.Segment(0, y, 10, y), ElementId.InvalidElementId, model.Level1.Id, 10, 0, false, false);
        wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(comment);
        return wall;
    }

    [Fact]
    public void CleanupDeletesOnlyTheVhpPlanesAndWallsThatHostNothing()
    {
        var doc = model.Document;
        // Activates both types before placing, then makes a used and an unused plane and wall of
        // the builder's own, plus a plane and a wall it does not own; only the used and the
        // foreign ones are returned as expected survivors.
        var kept = doc.Edit(() =>
        {
            model.Outlet.Activate();
            model.WallSwitch.Activate();
            var usedPlane = NewPlane("VHP-CAD-001", 0);
            NewPlane("VHP-CAD-002", 1);
            var otherPlane = NewPlane("Grid A", 2);
            var usedWall = NewWall(CadHostBuilder.WallComment, 3);
            NewWall(CadHostBuilder.WallComment, 4);
            var otherWall = NewWall("Existing", 5);
            doc.Create.NewFamilyInstance(usedPlane.GetReference(), new XYZ(5, 0, 4), XYZ.BasisZ, model.Outlet);
            doc.Create.NewFamilyInstance(new XYZ(5, 3, 4), model.WallSwitch, XYZ.BasisY, usedWall, StructuralType.NonStructural);
            return new Element[] { usedPlane, otherPlane, usedWall, otherWall };
        });

        Assert.Equal(2, doc.Edit(() => CadHostBuilder.CleanupUnused(doc)));
        // The survivors are compared in collector order, so they are listed in creation order.
        Assert.Equal(kept, doc.All<Element>().Where(e => e is ReferencePlane or Wall));
        Assert.Equal(2, doc.All<FamilyInstance>().Count);
    }

    [Fact]
    public void ConfiguredTransactionDeletesWarningsResolvesErrorsByDetachingAndCommits()
    {
        var warning = new FailureMessage(FailureSeverity.Warning, "Lines overlap.");
        var error = new FailureMessage(FailureSeverity.Error, "Elements can't be joined.",
            FailureResolutionType.DeleteElements, FailureResolutionType.DetachElements);
        using var transaction = new Transaction(model.Document, "Test");
        CadHostBuilder.ConfigureTransaction(transaction);
        transaction.Start();
        var level = new Level(model.Document, "Level 2", 10);
        model.Document.PostFailure(warning);
        model.Document.PostFailure(error);

        // Commit must succeed: the warning is deleted, the error takes DetachElements although
        // DeleteElements is offered first, and the level made inside stays valid.
        Assert.Equal(TransactionStatus.Committed, transaction.Commit());
        Assert.True(warning.IsDeleted);
        Assert.Equal(FailureResolutionType.DetachElements, error.AppliedResolution);
        Assert.True(level.IsValidObject);
    }

    [Fact]
    public void BuildMakesOneVerticalPlanePerMergedRunAndReusesThemWhenBuiltAgain()
    {
        var doc = model.Document;
        var usedWall = doc.Edit(() =>
        {
            model.WallSwitch.Activate();
            NewPlane("VHP-CAD-002", -50);
            NewWall(CadHostBuilder.WallComment, -60);
            var wall = NewWall(CadHostBuilder.WallComment, -70);
            doc.Create.NewFamilyInstance(new XYZ(5, -70, 4), model.WallSwitch, XYZ.BasisY, wall, StructuralType.NonStructural);
            return wall;
        });
        // The existing VHP-CAD-002 keeps its name, so new planes take the free numbers 001 and 003
        // to 006. Each row gives name, origin, x direction and normal: horizontal runs face (0,
        // -1, 0) and vertical runs face (1, 0, 0).
        string[] planes =
        [
            "VHP-CAD-002 (0, -50, 0) (1, 0, 0) (0, -1, 0)",
            "VHP-CAD-001 (10, 5, 0) (1, 0, 0) (0, -1, 0)",
            "VHP-CAD-003 (30, 5, 0) (0, 1, 0) (1, 0, 0)",
            "VHP-CAD-004 (10, 17, 0) (1, 0, 0) (0, -1, 0)",
            "VHP-CAD-005 (10, 5, 0) (0, 1, 0) (1, 0, 0)",
            "VHP-CAD-006 (50, 0, 0) (0, 1, 0) (1, 0, 0)",
        ];
        IEnumerable<string> Planes() => doc.All<ReferencePlane>()
            .Select(p => $"{p.Name} {p.GetPlane().Origin} {p.GetPlane().XVec} {p.GetPlane().Normal}");

        Assert.Equal(5, doc.Edit(() => CadHostBuilder.Build(model.UIDocument)));
        Assert.Equal(planes, Planes());
        // Build removed the unused builder wall at y = -60 but kept the one hosting the switch.
        Assert.Equal(new[] { usedWall }, doc.All<Wall>());
        Assert.Single(doc.All<FamilyInstance>());
        // A second Build reports the same 5 and leaves names and geometry unchanged, so existing
        // planes are matched rather than duplicated.
        Assert.Equal(5, doc.Edit(() => CadHostBuilder.Build(model.UIDocument)));
        Assert.Equal(planes, Planes());
    }
}
