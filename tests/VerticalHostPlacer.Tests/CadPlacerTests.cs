/*
 * Checks CadPlacer on the sample drawing: a work-plane type lands on a vertical reference plane
 * through the clicked segment, a one-level-based type lands on the level, and a refused placement
 * leaves the model untouched.
 */
using Autodesk.Revit.DB;
using VerticalHostPlacer.Core;
using VerticalHostPlacer.Example;

namespace VerticalHostPlacer.Tests;

public class CadPlacerTests
{
    private readonly SampleModel model = new();

    private Reference Click(double x, double y, double z) => new(model.Drawing, new XYZ(x, y, z));

    [Fact]
    public void PlacesAnInactiveWorkPlaneTypeOnANewVerticalPlaneThroughTheSegmentAndReusesIt()
    {
        // Both clicks are near the line y = 5. The second snaps (25, 4.8, 3) to (25, 5, 3),
        // keeping the click's height, and reuses the first click's plane.
        CadPlacer.PlaceFromPick(model.UIDocument, Click(20, 5.3, 4), model.Outlet);
        CadPlacer.PlaceFromPick(model.UIDocument, Click(25, 4.8, 3), model.Outlet);

        Assert.True(model.Outlet.IsActive);
        var plane = Assert.Single(model.Document.All<ReferencePlane>());
        Assert.Equal("VHP-CAD-001 (10, 5, 0) (0, -1, 0)", $"{plane.Name} {plane.GetPlane().Origin} {plane.GetPlane().Normal}");
        var instances = model.Document.All<FamilyInstance>();
        Assert.Equal(new[] { "(20, 5, 4)", "(25, 5, 3)" }, instances.Select(TestSupport.PointOf));
        Assert.All(instances, i => Assert.Same(plane, i.Host));
        Assert.All(instances, i => Assert.Equal("(1, 0, 0)", i.HandOrientation.ToString()));
    }

    [Fact]
    public void LiftsAOneLevelBasedTypeClickedAtLevelHeight12MAboveTheLevel()
    {
        // Clicked at height 0, the junction box is raised to 1.2 m, which is 1.2 / 0.3048 ≈ 3.937
        // ft.
        CadPlacer.Place(model.UIDocument, model.Drawing, new XYZ(20, 5.3, 0), model.JunctionBox);

        var instance = Assert.Single(model.Document.All<FamilyInstance>());
        Assert.Equal("(20, 5, 3.937)", TestSupport.PointOf(instance));
        Assert.Same(model.Level1, instance.Host);
    }

    [Fact]
    public void RefusesAWallHostedTypeAndLeavesTheDocumentAsItWas()
    {
        // A snapshot of every element, compared after the refusal to show that no element was
        // added or removed.
        var before = model.Document.All<Element>();
        var refused = Assert.Throws<InvalidOperationException>(() =>
            CadPlacer.PlaceFromPick(model.UIDocument, Click(20, 5.3, 4), model.WallSwitch));
        Assert.StartsWith("Switch is wall-hosted. This tool does not create walls.", refused.Message);
        Assert.Equal(before, model.Document.All<Element>());
    }

    [Fact]
    public void RefusesAClickWithNoLineNearIt()
    {
        var refused = Assert.Throws<InvalidOperationException>(() =>
            CadPlacer.PlaceFromPick(model.UIDocument, Click(100, 100, 4), model.Outlet));
        Assert.StartsWith("No line found at that click.", refused.Message);
        Assert.Empty(model.Document.All<ReferencePlane>());
    }
}
