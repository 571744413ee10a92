/*
 * Checks that CadGeometry.TryHitFromPick finds the nearest straight span to a click on an import,
 * a model line or a link, in model coordinates, and that MergeCollinear joins segments into runs.
 * Each hit is compared as one formatted string, so start, end, nearest point and distance are
 * checked together.
 */
using Autodesk.Revit.DB;
using VerticalHostPlacer.Core;
using VerticalHostPlacer.Example;

namespace VerticalHostPlacer.Tests;

public class CadGeometryTests
{
    private readonly SampleModel model = new();

    private bool Hit(Reference pick, out CadCurveHit hit) =>
        CadGeometry.TryHitFromPick(model.Document, pick, pick.GlobalPoint, out hit);

    /// <summary>
    /// The distance is rounded to three decimals so that results such as 0.3 compare as text.
    /// </summary>
    private static string Describe(CadCurveHit hit) => $"{hit.Start} {hit.End} {hit.PointOnCurve} {hit.Distance:0.###}";

    [Fact]
    public void HitsTheImportedLineNearTheClickInModelCoordinates()
    {
        Assert.True(Hit(new Reference(model.Drawing, new XYZ(20, 5.3, 4)), out var hit));
        // The click (20, 5.3, 4) is 0.3 ft from the line (10, 5)-(30, 5) in plan; its height plays
        // no part in the distance, and the nearest point comes back at z 0.
        Assert.Equal("(10, 5, 0) (30, 5, 0) (20, 5, 0) 0.3", Describe(hit));
    }

    [Fact]
    public void HitsAModelLine()
    {
        var line = model.Document.Edit(() => new CurveElement(model.Document, SampleModel.Segment(0, -10, 0, -20)));
        Assert.True(Hit(new Reference(line, new XYZ(1, -12, 0)), out var hit));
        Assert.Equal("(0, -10, 0) (0, -20, 0) (0, -12, 0) 1", Describe(hit));
    }

    [Fact]
    public void MapsAClickInsideARotatedMovedLinkIntoTheLinkAndTheHitBack()
    {
        const string expected = "(50, 0, 0) (50, 10, 0) (50, 6, 0) 0.2";
        Assert.True(Hit(new Reference(model.Link, new XYZ(50.2, 6, 4), model.LinkedDrawing), out var picked));
        Assert.Equal(expected, Describe(picked));
        // Without the linked element the whole linked document is searched.
        Assert.True(Hit(new Reference(model.Link, new XYZ(50.2, 6, 4)), out var searched));
        Assert.Equal(expected, Describe(searched));
    }

    [Fact]
    public void TurnsAnArcHitIntoA4FtTangentSpanThroughTheNearestPoint()
    {
        // The arc is centred on (42, 11) with a radius of 4 ft; its top is at (42, 15).
        Assert.True(Hit(new Reference(model.Drawing, new XYZ(42, 15.5, 0)), out var hit));
        // The span runs 2 ft to each side of the nearest point (42, 15) along the tangent, and the
        // distance is 15.5 - 15 = 0.5.
        Assert.Equal("(44, 15, 0) (40, 15, 0) (42, 15, 0) 0.5", Describe(hit));
    }

    [Fact]
    public void HitsTheNearestStepOfAPolyline()
    {
        var import = model.Document.Edit(() => new ImportInstance(model.Document, Transform.CreateTranslation(new XYZ(0, -40, 0)),
            [PolyLine.Create([new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0)])]));
        // Moved 40 ft in -y, the vertical step runs (10, -40)-(10, -30) and is 0.4 ft from the
        // click, against about 5 ft for the end of the horizontal step at (10, -40).
        Assert.True(Hit(new Reference(import, new XYZ(10.4, -35, 0)), out var hit));
        Assert.Equal("(10, -40, 0) (10, -30, 0) (10, -35, 0) 0.4", Describe(hit));
    }

    [Fact]
    public void FindsNothingBeyond15Ft()
    {
        var line = model.Document.Edit(() => new CurveElement(model.Document, SampleModel.Segment(0, -10, 0, -20)));
        // The drawing's line at y = 5 is 16 ft away, the model line at x = 0 is exactly 15 ft away
        // and the linked line at x = 50 is 15.5 ft away, and none of the three counts as a hit.
        Assert.False(Hit(new Reference(model.Drawing, new XYZ(20, -11, 0)), out _));
        Assert.False(Hit(new Reference(line, new XYZ(15, -12, 0)), out _));
        Assert.False(Hit(new Reference(model.Link, new XYZ(65.5, 6, 0), model.LinkedDrawing), out _));
    }

    private static string[] Merge(params (double X0, double Y0, double X1, double Y1)[] segments) => CadGeometry
        .MergeCollinear(segments.Select(s => (new XYZ(s.X0, s.Y0, 0), new XYZ(s.X1, s.Y1, 0))).ToList(), 1.0)
        .Select(run => $"{run.Start}-{run.End}").ToArray();

    [Fact]
    public void MergesCollinearSegmentsAcrossGapsUpTo1Ft()
    {
        // A 0.5 ft gap is within the 1 ft tolerance that Merge passes and joins; a 2 ft gap does
        // not.
        Assert.Equal(new[] { "(0, 0, 0)-(9, 0, 0)" }, Merge((0, 0, 4, 0), (4.5, 0, 9, 0)));
        Assert.Equal(new[] { "(0, 0, 0)-(4, 0, 0)", "(6, 0, 0)-(9, 0, 0)" }, Merge((0, 0, 4, 0), (6, 0, 9, 0)));
    }

    [Fact]
    public void MergesSegmentsDrawnTheOtherWayOrContainedInAnother()
    {
        Assert.Equal(new[] { "(0, 0, 0)-(10, 0, 0)" }, Merge((10, 0, 4, 0), (0, 0, 5, 0), (8, 0, 6, 0)));
    }

    [Fact]
    public void KeepsAParallelLineApartAndDropsRunsUnder3Ft()
    {
        Assert.Equal(new[] { "(0, 0, 0)-(10, 0, 0)", "(0, 0.1, 0)-(10, 0.1, 0)" },
            Merge((0, 0, 10, 0), (0, 0.1, 10, 0.1), (0, 5, 2.5, 5)));
    }
}
