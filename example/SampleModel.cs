using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VerticalHostPlacer.Example;

/// <summary>
/// The sample model, built on the Revit API stand-in as Revit would hold it: Level 1 at 0 ft with its floor plan as
/// the active view; three family types; an imported drawing moved off the origin, with a rectangle of 20 x 12 ft
/// (the bottom side drawn twice, the top side in two pieces with a 0.5 ft gap), a 2 ft stub and an arc; and a Revit
/// link, rotated a quarter turn and moved, whose drawing holds one 10 ft line.
/// </summary>
public sealed class SampleModel
{
    public SampleModel()
    {
        var linkDocument = new Document();
        using (var linkTransaction = new Transaction(linkDocument, "Linked drawing"))
        {
            linkTransaction.Start();
            LinkedDrawing = new ImportInstance(linkDocument, Transform.Identity, [Segment(0, 0, 10, 0)]);
            linkTransaction.Commit();
        }

        using var transaction = new Transaction(Document, "Sample model");
        transaction.Start();
        Level1 = new Level(Document, "Level 1", 0);
        UIDocument = new UIDocument(Document, new View(Document, "Level 1", Level1));
        Outlet = AddType("Outlet", "Duplex", FamilyPlacementType.WorkPlaneBased);
        JunctionBox = AddType("Junction Box", "Standard", FamilyPlacementType.OneLevelBased);
        WallSwitch = AddType("Switch", "Single Pole", FamilyPlacementType.OneLevelBasedHosted);
        Drawing = new ImportInstance(Document, Transform.CreateTranslation(new XYZ(10, 5, 0)),
        [
            Segment(0, 0, 20, 0), Segment(20, 0, 0, 0),
            Segment(20, 0, 20, 12),
            Segment(20, 12, 11, 12), Segment(10.5, 12, 0, 12),
            Segment(0, 12, 0, 0),
            Segment(24, 4, 26, 4),
            Arc.Create(new XYZ(32, 6, 0), 4, 0, Math.PI, XYZ.BasisX, XYZ.BasisY),
        ]);
        Link = new RevitLinkInstance(Document, linkDocument,
            Transform.CreateTranslation(new XYZ(50, 0, 0)).Multiply(Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2)));
        transaction.Commit();
    }

    public Document Document { get; } = new();
    public UIDocument UIDocument { get; }
    public Level Level1 { get; }

    /// <summary>Work-plane-based, and not yet active.</summary>
    public FamilySymbol Outlet { get; }

    /// <summary>One-level-based.</summary>
    public FamilySymbol JunctionBox { get; }

    /// <summary>Wall-hosted.</summary>
    public FamilySymbol WallSwitch { get; }

    public ImportInstance Drawing { get; }
    public RevitLinkInstance Link { get; }
    public ImportInstance LinkedDrawing { get; }

    /// <summary>Loads a family with one type, inside the open transaction.</summary>
    public FamilySymbol AddType(string family, string type, FamilyPlacementType placement) =>
        new(Document, new Family(Document, family, placement, new Category("Electrical Fixtures")), type);

    public static Line Segment(double x0, double y0, double x1, double y1) =>
        Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));
}
