/*
 * Gathers straight line segments from CAD imports in a Revit document and its loaded links, and
 * finds the CAD curve nearest a picked point. CollectHostSegments flattens each import's geometry,
 * breaks it into segments, transforms linked ones into host coordinates, then deduplicates and
 * joins collinear pieces into long runs at Z = 0. TryHitFromPick sends a pick to a handler by
 * element kind; each handler projects the pick onto candidate curves in plan and keeps the
 * closest. A hit further than 15 feet away in XY is rejected. Link hits are computed in link
 * coordinates and mapped back with the link's transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace VerticalHostPlacer.Core;

/// <summary>A CAD curve hit near a picked point.</summary>
public readonly record struct CadCurveHit(XYZ Start, XYZ End, XYZ PointOnCurve, double Distance)
{
    /// <summary>
    /// Unit vector from Start to End; a degenerate hit whose ends lie within 1e-8 of each other
    /// falls back to the X axis, so callers always get a usable direction.
    /// </summary>
    public XYZ Direction
    {
        get
        {
            var d = End - Start;
            return d.GetLength() < 1.0e-8 ? XYZ.BasisX : d.Normalize();
        }
    }

    /// <summary>
    /// Maps all three points through the transform but keeps Distance as it was measured, in the
    /// coordinates where the hit was found.
    /// </summary>
    public CadCurveHit Transformed(Transform transform) => new(
        transform.OfPoint(Start),
        transform.OfPoint(End),
        transform.OfPoint(PointOnCurve),
        Distance);
}

/// <summary>
/// Collects line segments from CAD imports (also inside Revit links) and
/// finds the CAD curve nearest a picked point.
/// </summary>
public static class CadGeometry
{
    /// <summary>
    /// A curve whose endpoints lie closer than this in 3D is never hit, and polyline pieces this
    /// short are skipped.
    /// </summary>
    internal const double MinSegmentLength = 0.0032808398950131233; // 1 mm
    /// <summary>
    /// Compared against plan (XY) length in AddSegment, so vertical edges and short pieces never
    /// enter the host segment list.
    /// </summary>
    private const double MinHostLength = 0.5;                   // drop near-nil slivers

    /// <summary>Segments of the CAD imports in the document and in its links, deduplicated and merged.</summary>
    public static List<(XYZ Start, XYZ End)> CollectHostSegments(Document doc)
    {
        var result = new List<(XYZ, XYZ)>();

        foreach (var import in new FilteredElementCollector(doc)
            .OfClass(typeof(ImportInstance))
            .Cast<ImportInstance>()
            .Where(i => i.IsValidObject))
        {
            // Host imports are read with an identity transform, which leaves their geometry as
            // returned by Revit.
            result.AddRange(CollectSegments(import, Transform.Identity));
        }

        foreach (var link in new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Where(i => i.IsValidObject && i.GetLinkDocument() != null))
        {
            var linkedDoc = link.GetLinkDocument()!;
            var transform = link.GetTotalTransform();

            foreach (var import in new FilteredElementCollector(linkedDoc)
                .OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>())
            {
                // Linked imports are read the same way and then moved into host coordinates by the
                // link's total transform, endpoint by endpoint.
                foreach (var (a, b) in CollectSegments(import, Transform.Identity))
                    result.Add((transform.OfPoint(a), transform.OfPoint(b)));
            }
        }

        // Exact repeats are dropped first, then collinear pieces are joined across gaps up to 1
        // foot; runs shorter than 3 feet are discarded and every result lies at Z = 0.
        return MergeCollinear(Dedupe(result), 1.0);
    }

    /// <summary>
    /// Greedy grouping: each unused segment seeds a run, and every later unused segment parallel to
    /// it and close to its line joins that run. Each segment ends up in at most one run.
    /// Zero-length seeds are consumed without output, and an empty input gives an empty list.
    /// </summary>
    public static List<(XYZ Start, XYZ End)> MergeCollinear(
        List<(XYZ Start, XYZ End)> segments,
        double gapFeet)
    {
        var result = new List<(XYZ, XYZ)>();
        var used = new bool[segments.Count];

        for (int i = 0; i < segments.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;

            var first = Flatten(segments[i].Start);
            var second = Flatten(segments[i].End);
            var direction = second - first;
            if (direction.GetLength() < 1.0e-8) continue;
            direction = direction.Normalize();
            // Makes direction canonical (positive X, or positive Y when X is near zero), so a seed
            // drawn either way gives the same run axis. Example: seed (5,0)→(0,0) has direction
            // (-1,0), which is flipped to (1,0); its interval becomes -5..0.
            if (direction.X < 0 || (Math.Abs(direction.X) < 1.0e-8 && direction.Y < 0))
                direction = direction.Negate();
            // Positions are measured along the run from the seed's flattened start, so the seed
            // always contributes 0 and its length (negative when the direction was flipped). Each
            // segment is kept as one interval, its two parameters in order.
            var intervals = new List<(double Start, double End)> { Interval(Param(first, first, direction), Param(first, second, direction)) };

            for (int j = i + 1; j < segments.Count; j++)
            {
                if (used[j]) continue;
                var a = Flatten(segments[j].Start);
                var b = Flatten(segments[j].End);
                var candidate = b - a;
                if (candidate.GetLength() < 1.0e-8) continue;
                candidate = candidate.Normalize();
                // A candidate is accepted when |dot| is at least 0.995, so parallel or
                // antiparallel segments pass and reversed drawing order does not matter.
                if (Math.Abs(direction.DotProduct(candidate)) < 0.995) continue;
                // Only the candidate's start is tested: its perpendicular offset from the seed's
                // line must be at most 0.05 feet.
                if (Math.Abs(CrossZ(direction, a - first)) > 0.05) continue;

                used[j] = true;
                intervals.Add(Interval(Param(first, a, direction), Param(first, b, direction)));
            }

            // Tuples sort by Start, then End, which the sweep below relies on.
            intervals.Sort();
            double start = intervals[0].Start;
            double end = intervals[0].End;
            for (int p = 1; p < intervals.Count; p++)
            {
                // Intervals are sorted by their start along the run; a run reaches the furthest end
                // it has met, and a gap up to gapFeet bridges it to the next interval. Example with
                // gap 1: segments 0..4 and 4.5..9 give one run 0..9; 0..4 and 6..9 give 0..4 and 6..9.
                if (intervals[p].Start - end <= gapFeet) end = Math.Max(end, intervals[p].End);
                else
                {
                    // A gap wider than gapFeet closes the current run, and the next interval
                    // starts a new one.
                    AddMerged(result, first, direction, start, end);
                    (start, end) = intervals[p];
                }
            }
            AddMerged(result, first, direction, start, end);
        }

        return result;
    }

    private static void AddMerged(List<(XYZ, XYZ)> result, XYZ origin, XYZ dir, double start, double end)
    {
        // Runs shorter than 3 feet are dropped, so the result holds only long lines.
        if (end - start < 3.0) return; // ignore debris
        // Rebuilds endpoints from the seed origin and canonical direction, so output points are
        // flat and ordered along that direction.
        result.Add((origin + dir * start, origin + dir * end));
    }

    private static XYZ Flatten(XYZ p) => new(p.X, p.Y, 0);
    private static double Param(XYZ origin, XYZ p, XYZ dir) => (p - origin).DotProduct(dir);
    private static (double Start, double End) Interval(double a, double b) => a <= b ? (a, b) : (b, a);
    /// <summary>
    /// Z of the 2D cross product; with u a unit vector this is the signed perpendicular distance of
    /// v from u's line.
    /// </summary>
    private static double CrossZ(XYZ u, XYZ v) => u.X * v.Y - u.Y * v.X;

    private static List<(XYZ Start, XYZ End)> CollectSegments(Element element, Transform extra)
    {
        var list = new List<(XYZ, XYZ)>();
        var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = true };
        var geometry = element.get_Geometry(options);
        if (geometry == null) return list;

        foreach (var flat in Flatten(geometry, extra))
            CollectFromObject(flat, list);

        return list;
    }

    private static void CollectFromObject(GeometryObject obj, List<(XYZ, XYZ)> list)
    {
        // Case order matters: Line is a Curve, so straight lines keep their exact endpoints, while
        // other curves are broken into tessellated chords.
        switch (obj)
        {
            case Line line:
                AddSegment(list, line.GetEndPoint(0), line.GetEndPoint(1));
                break;
            case Curve curve:
                {
                    var points = curve.Tessellate();
                    for (int i = 0; i < points.Count - 1; i++)
                        AddSegment(list, points[i], points[i + 1]);
                    break;
                }
            case PolyLine polyline:
                {
                    var points = polyline.GetCoordinates();
                    for (int i = 0; i < points.Count - 1; i++)
                        AddSegment(list, points[i], points[i + 1]);
                    break;
                }
            // Solids give one straight segment per edge, from the edge curve's end points only, so
            // a curved edge becomes its chord.
            case Solid solid:
                if (solid.Edges != null)
                {
                    foreach (var edge in solid.Edges)
                    {
                        if (edge is Edge e && e.AsCurve() is Curve curve)
                            AddSegment(list, curve.GetEndPoint(0), curve.GetEndPoint(1));
                    }
                }
                break;
        }
    }

    private static void AddSegment(List<(XYZ, XYZ)> list, XYZ a, XYZ b)
    {
        if (XyDistance(a, b) < MinHostLength) return;
        list.Add((a, b));
    }

    private static List<(XYZ Start, XYZ End)> Dedupe(List<(XYZ, XYZ)> raw)
    {
        // The key ignores Z, so segments that coincide in plan but sit at different heights count
        // as duplicates; the first one met is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<(XYZ, XYZ)>(raw.Count);

        foreach (var (a, b) in raw)
        {
            var key = SegmentKey(a, b);
            if (seen.Add(key)) result.Add((a, b));
        }

        return result;
    }

    /// <summary>Order-independent shape key at 0.01 ft resolution in XY.</summary>
    private static string SegmentKey(XYZ a, XYZ b)
    {
        var sa = $"{Math.Round(a.X, 2):0.00},{Math.Round(a.Y, 2):0.00}";
        var sb = $"{Math.Round(b.X, 2):0.00},{Math.Round(b.Y, 2):0.00}";
        // Putting the smaller endpoint string first makes the key independent of drawing
        // direction. Example: (3,4)→(1.001,2) and (1.004,2)→(3,4) both give "1.00,2.00|3.00,4.00".
        return string.CompareOrdinal(sa, sb) > 0 ? $"{sb}|{sa}" : $"{sa}|{sb}";
    }

    private static double XyDistance(XYZ a, XYZ b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static bool TryHitFromPick(Document doc, Reference pick, XYZ point, out CadCurveHit hit)
    {
        hit = default;
        // Dispatches on the picked element's kind; each path reports success only when a curve
        // lies within 15 feet in plan.
        var element = doc.GetElement(pick.ElementId);
        if (element == null)
            return false;

        if (element is ImportInstance import)
            return TryHitNearestCurve(import, point, out hit);

        if (element is RevitLinkInstance linkInstance)
            return TryHitInLink(linkInstance, pick, point, out hit);

        // DWG/DXF converted to Revit Lines is CurveElement, not ImportInstance.
        if (element is CurveElement curveElement)
            return TryHitCurveElement(curveElement, point, out hit);

        // Remaining elements are searched through their geometry for the nearest curve.
        return TryHitLineSource(element, point, out hit);
    }

    /// <summary>Classic Revit CAD import (Import DWG in project) - hit inside the DWG.</summary>
    public static bool TryHitNearestCurve(ImportInstance cad, XYZ pick, out CadCurveHit hit) =>
        TryHitNearestElement(cad, pick, Transform.Identity, out hit);

    /// <summary>DWG/DXF converted to native Revit curves.</summary>
    private static bool TryHitCurveElement(CurveElement curveElement, XYZ pick, out CadCurveHit hit)
    {
        hit = default;
        var curve = curveElement.GeometryCurve;
        if (curve == null)
            return false;
        // A single curve element has exactly one candidate, so the 15-foot limit is the only
        // filter.
        return TryHitCurve(curve, pick, out hit) && hit.Distance < 15.0;
    }

    private static bool TryHitLineSource(Element element, XYZ pick, out CadCurveHit hit)
    {
        hit = default;
        return element switch
        {
            ImportInstance import => TryHitNearestCurve(import, pick, out hit),
            CurveElement curveElement => TryHitCurveElement(curveElement, pick, out hit),
            _ => TryHitNearestElement(element, pick, Transform.Identity, out hit),
        };
    }

    private static bool TryHitInLink(RevitLinkInstance link, Reference pick, XYZ hostPoint, out CadCurveHit hit)
    {
        hit = default;
        var linkedDoc = link.GetLinkDocument();
        if (linkedDoc == null)
            return false;

        var transform = link.GetTotalTransform();
        // The host-space pick is moved into link coordinates, because linked geometry is read in
        // the link document's own space.
        XYZ picked = transform.Inverse.OfPoint(hostPoint);

        // The specifically picked linked element is tried first; only when it yields no close hit
        // does the search below scan every line source in the link.
        if (pick.LinkedElementId != ElementId.InvalidElementId)
        {
            Element? linked = linkedDoc.GetElement(pick.LinkedElementId);
            if (linked != null && TryHitLineSource(linked, picked, out var linkHit) && linkHit.Distance < 15.0)
            {
                hit = linkHit.Transformed(transform);
                return true;
            }
        }

        CadCurveHit? best = null;
        foreach (var element in LineSources(linkedDoc))
        {
            if (!TryHitLineSource(element, picked, out var candidate))
                continue;
            // Strict less-than keeps the earliest candidate on ties, and LineSources yields
            // imports before curve elements.
            if (best == null || candidate.Distance < best.Value.Distance)
                best = candidate;
        }

        if (best == null)
            return false;

        hit = best.Value.Transformed(transform);
        return hit.Distance < 15.0;
    }

    /// <summary>
    /// Lazy sequence: imports first, then curve elements that have geometry, so nothing is
    /// collected until the caller iterates.
    /// </summary>
    private static IEnumerable<Element> LineSources(Document doc)
    {
        foreach (var import in new FilteredElementCollector(doc)
            .OfClass(typeof(ImportInstance))
            .Cast<ImportInstance>()
            .Where(i => i.IsValidObject))
        {
            yield return import;
        }

        foreach (var curveElement in new FilteredElementCollector(doc)
            .OfClass(typeof(CurveElement))
            .Cast<CurveElement>()
            .Where(c => c.IsValidObject && c.GeometryCurve != null))
        {
            yield return curveElement;
        }
    }

    public static bool TryHitNearestElement(Element element, XYZ pick, Transform extra, out CadCurveHit hit)
    {
        hit = default;
        var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = true };
        var geometry = element.get_Geometry(options);
        if (geometry == null)
            return false;

        CadCurveHit? best = null;
        foreach (var flat in Flatten(geometry, extra))
        {
            foreach (var candidate in HitsFromObject(flat, pick))
            {
                // Every flattened object may yield several hits; only the smallest plan distance
                // survives.
                if (best == null || candidate.Distance < best.Value.Distance)
                    best = candidate;
            }
        }

        if (best == null)
            return false;

        hit = best.Value;
        return hit.Distance < 15.0;
    }

    private static IEnumerable<GeometryObject> Flatten(GeometryElement geometry, Transform extra)
    {
        foreach (var obj in geometry)
        {
            switch (obj)
            {
                // Instance geometry is used with the current extra transform unchanged; only the
                // fallback to symbol geometry composes the instance's own transform into extra.
                case GeometryInstance instance:
                    var instGeo = instance.GetInstanceGeometry();
                    if (instGeo != null)
                    {
                        foreach (var nested in Flatten(instGeo, extra))
                            yield return nested;
                        break;
                    }

                    var symbol = instance.GetSymbolGeometry();
                    if (symbol == null) break;
                    var nestedExtra = extra.Multiply(instance.Transform);
                    foreach (var nested in Flatten(symbol, nestedExtra))
                        yield return nested;
                    break;

                case GeometryElement element:
                    foreach (var nested in Flatten(element, extra))
                        yield return nested;
                    break;

                default:
                    // Only curves are actually transformed, and solids and polylines pass through
                    // unchanged. The identity check avoids creating copies when no transform has
                    // built up.
                    yield return extra.AlmostEqual(Transform.Identity)
                        ? obj
                        : TransformObject(obj, extra);
                    break;
            }
        }
    }

    private static GeometryObject TransformObject(GeometryObject obj, Transform transform)
    {
        if (obj is Curve curve)
            return curve.CreateTransformed(transform);
        return obj;
    }

    private static IEnumerable<CadCurveHit> HitsFromObject(GeometryObject obj, XYZ pick)
    {
        switch (obj)
        {
            case Line line:
                if (TryHitCurve(line, pick, out var straight))
                    yield return straight;
                yield break;
            // Arc must come before Curve because Arc is a Curve; arcs are reported as a short
            // tangent span instead of their chord.
            case Arc arc:
                if (TryHitCurve(arc, pick, out var arcHit))
                    yield return TangentSegment(arc, arcHit);
                yield break;
            case Curve curve:
                if (TryHitCurve(curve, pick, out var centerline))
                    yield return centerline;
                yield break;
            case PolyLine polyline:
                {
                    var coords = polyline.GetCoordinates();
                    for (int i = 0; i < coords.Count - 1; i++)
                    {
                        if (coords[i].DistanceTo(coords[i + 1]) < MinSegmentLength) continue;
                        // Line creation can fail on near-degenerate points, and such pieces are
                        // skipped.
                        Line? boundLine = TryBound(coords[i], coords[i + 1]);
                        if (boundLine != null && TryHitCurve(boundLine, pick, out var segHit))
                            yield return segHit;
                    }

                    yield break;
                }
            case Solid solid:
                if (solid.Edges == null) yield break;
                foreach (object? edge in solid.Edges)
                {
                    if (edge is Edge e && e.AsCurve() is { } edgeCurve && TryHitCurve(edgeCurve, pick, out var edgeHit))
                        yield return edgeHit;
                }
                yield break;
        }
    }

    private static Line? TryBound(XYZ a, XYZ b)
    {
        try { return Line.CreateBound(a, b); }
        catch { return null; }
    }

    /// <summary>
    /// Returns false for short curves and for any exception from the curve API, such as end points
    /// that cannot be read.
    /// </summary>
    private static bool TryHitCurve(Curve curve, XYZ pick, out CadCurveHit hit)
    {
        hit = default;
        try
        {
            var a = curve.GetEndPoint(0);
            var b = curve.GetEndPoint(1);
            double span = a.DistanceTo(b);
            if (span < MinSegmentLength) return false;

            // The pick is dropped to the curve's start height before projecting, and distance is
            // measured in XY only, so the pick's elevation never affects the match.
            XYZ sample = new XYZ(pick.X, pick.Y, a.Z);
            var result = curve.Project(sample);
            if (result == null) return false;

            XYZ onCurve = result.XYZPoint;
            double distance = XyDistance(pick, onCurve);
            hit = new CadCurveHit(a, b, onCurve, distance);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// For arcs, returns a short tangent span centred on the projected point.
    /// </summary>
    private static CadCurveHit TangentSegment(Arc arc, CadCurveHit projected)
    {
        try
        {
            // The arc is projected again to get the curve parameter at the hit point, which the
            // derivative call needs.
            var result = arc.Project(projected.PointOnCurve);
            XYZ tangent = arc.ComputeDerivatives(result.Parameter, false).BasisX.Normalize();
            XYZ mid = projected.PointOnCurve;
            // Keeps PointOnCurve and Distance but replaces the ends with a 4-foot tangent span, 2
            // feet either side of the hit. If the arc calls throw, the plain projection is
            // returned instead.
            return projected with
            {
                Start = mid - tangent * 2.0,
                End = mid + tangent * 2.0,
            };
        }
        catch { return projected; }
    }
}
