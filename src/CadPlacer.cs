/*
 * Places one family instance on a clicked line, either an imported CAD line or a model or detail
 * line, inside a single transaction. The public entry points turn a pick or a CAD import plus a
 * click point into a CadCurveHit, and then hand it to the core Place method. Place branches on the
 * family's placement type. Work-plane-based families go onto a vertical reference plane through
 * the line's segment: a prefixed plane already lying along that segment is reused, and otherwise a
 * new plane is created and numbered. One-level-based families are placed free at the curve point
 * and an elevation above the level. After placement, the instance's host offset is zeroed before
 * commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VerticalHostPlacer.Core;

public static class CadPlacer
{
    /// <summary>
    /// Reference planes created here are named with this prefix, and FindMatchingPlane only reuses
    /// planes whose names start with it.
    /// </summary>
    private const string PlanePrefix = "VHP-CAD";
    private const string WallComment = "VHP-CAD-Host";
    /// <summary>
    /// Both segment endpoints must lie within this distance of a prefixed plane for that plane to
    /// be reused.
    /// </summary>
    private const double PlaneMatchTol = 0.01; // ft ≈ 3 mm

    /// <summary>Places one family symbol on a picked CAD curve.</summary>
    public static void PlaceFromPick(UIDocument uidoc, Reference pick, FamilySymbol symbol)
    {
        // The clicked model point is passed on as the pick point, so the placement height later
        // follows its Z.
        XYZ point = pick.GlobalPoint;
        if (!CadGeometry.TryHitFromPick(uidoc.Document, pick, point, out CadCurveHit hit))
            throw new InvalidOperationException("No line found at that click. Click an imported CAD line, model line, or detail line.");
        Place(uidoc, hit, point, symbol);
    }

    /// <summary>Places one family symbol on a CAD curve near <paramref name="pickPoint"/>.</summary>
    public static void Place(UIDocument uidoc, ImportInstance cad, XYZ pickPoint, FamilySymbol symbol)
    {
        if (!CadGeometry.TryHitNearestCurve(cad, pickPoint, out CadCurveHit hit))
            throw new InvalidOperationException("No CAD line, polyline, or arc found near that click.");

        Place(uidoc, hit, pickPoint, symbol);
    }

    /// <summary>
    /// Symbol activation, any plane creation and the new instance all happen in one transaction. An
    /// exception thrown before Commit disposes the transaction uncommitted, which rolls all of
    /// these back.
    /// </summary>
    public static void Place(UIDocument uidoc, CadCurveHit hit, XYZ pickPoint, FamilySymbol symbol)
    {
        Document doc = uidoc.Document;

        using Transaction tx = new(doc, "Place vertical host on CAD");
        CadHostBuilder.ConfigureTransaction(tx);
        tx.Start();

        // Revit will not place an inactive symbol, so activation and a regenerate must come before
        // NewFamilyInstance.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            doc.Regenerate();
        }

        FamilyInstance? instance;
        switch (symbol.Family.FamilyPlacementType)
        {
            case FamilyPlacementType.WorkPlaneBased:
                instance = PlaceOnReferencePlane(doc, uidoc.ActiveView, hit, pickPoint, symbol);
                break;
            // Wall-hosted families are refused with a message rather than being placed.
            case FamilyPlacementType.OneLevelBasedHosted:
                throw new InvalidOperationException(
                    $"{symbol.Family.Name} is wall-hosted. This tool does not create walls.\n" +
                    "Use a face-based / work-plane family (Place on Vertical Face / Work Plane).");
            case FamilyPlacementType.OneLevelBased:
                instance = PlaceFreeOnCadLine(doc, uidoc.ActiveView, hit, pickPoint, symbol);
                break;
            default:
                throw new InvalidOperationException(
                    $"{symbol.Family.Name} : {symbol.Name} is {symbol.Family.FamilyPlacementType} and cannot be hosted on CAD.");
        }

        if (instance == null)
            throw new InvalidOperationException($"Revit could not place {symbol.Family.Name} : {symbol.Name}.");

        // Runs after placement and inside the same transaction, so the instance ends up sitting on
        // its plane instead of offset from it.
        TryZeroOffsetFromHost(instance);
        tx.Commit();
    }

    /// <summary>
    /// Gets the plane, then takes the curve point's X and Y with the click's Z, and projects that
    /// point onto the plane. The placement direction comes from the curve direction flattened into
    /// the plane.
    /// </summary>
    private static FamilyInstance PlaceOnReferencePlane(Document doc, View view, CadCurveHit hit, XYZ pickPoint, FamilySymbol symbol)
    {
        ReferencePlane plane = FindOrCreateVerticalPlane(doc, view, hit);

        XYZ origin = new(hit.PointOnCurve.X, hit.PointOnCurve.Y, pickPoint.Z);
        Plane p = plane.GetPlane();
        // The point moves along the normal by its signed distance from the plane. On a reused
        // plane whose endpoints lie within 0.01 ft, a point on the segment therefore shifts by at
        // most that tolerance.
        XYZ projected = ProjectOntoPlane(p, origin);
        XYZ xDir = ReferenceDirectionOnPlane(p, hit.Direction);

        // The reference-based overload is tried first and the element-based overload second. If
        // both fail, both messages go into one exception.
        try
        {
            return doc.Create.NewFamilyInstance(plane.GetReference(), projected, xDir, symbol);
        }
        catch (Exception planeException)
        {
            // Fallback API shape: point + refplane typed as Element.
            try
            {
                return doc.Create.NewFamilyInstance(
                    projected,
                    symbol,
                    xDir,
                    plane,
                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not host {symbol.Family.Name} : {symbol.Name} on a reference plane.\n{planeException.Message}\n{ex.Message}");
            }
        }
    }

    /// <summary>
    /// The elevation is measured from the level's project elevation, and a click within 0.05 ft of
    /// the level falls back to a default height. For a level at 10 ft, a pick Z of 10.02 gives a
    /// difference of 0.02, so the default is used and Z becomes 13.937. A pick Z of 14 keeps an
    /// elevation of 4, giving Z 14.
    /// </summary>
    private static FamilyInstance PlaceFreeOnCadLine(Document doc, View view, CadCurveHit hit, XYZ pickPoint, FamilySymbol symbol)
    {
        Level level = GetLevel(doc, view, pickPoint);
        double elevation = pickPoint.Z - level.ProjectElevation;
        if (Math.Abs(elevation) < 0.05)
            elevation = 3.9370078740157477; // 1.2 m in feet

        // Project the CAD line into model space at this elevation.
        XYZ world = new(hit.PointOnCurve.X, hit.PointOnCurve.Y, level.ProjectElevation + elevation);
        return doc.Create.NewFamilyInstance(world, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
    }

    private static FamilyInstance PlaceOnWall(Document doc, View view, CadCurveHit hit, XYZ pickPoint, FamilySymbol symbol)
    {
        Level level = GetLevel(doc, view, pickPoint);
        Wall wall = FindOrCreateHostWall(doc, hit, level);
        doc.Regenerate();

        XYZ placementPoint = new(hit.PointOnCurve.X, hit.PointOnCurve.Y, level.Elevation + 3.0);
        XYZ hostDir = hit.Direction;
        if (Math.Abs(hostDir.Z) > 0.9) hostDir = XYZ.BasisX;

        XYZ wallNormal = XYZ.BasisZ.CrossProduct(new XYZ(hostDir.X, hostDir.Y, 0).Normalize());
        if (wallNormal.IsZeroLength())
            wallNormal = XYZ.BasisX;

        try
        {
            var sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            if (sideFaces != null && sideFaces.Count > 0 &&
                symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
            {
                return doc.Create.NewFamilyInstance(sideFaces[0], placementPoint, XYZ.BasisZ, symbol);
            }
        }
        catch { }

        try
        {
            return doc.Create.NewFamilyInstance(placementPoint, symbol, wallNormal, wall, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        }
        catch
        {
            return doc.Create.NewFamilyInstance(placementPoint, symbol, wall, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        }
    }

    private static Wall FindOrCreateHostWall(Document doc, CadCurveHit hit, Level level)
    {
        Line target = HorizontalLine(hit, level.Elevation);

        Wall? existing = FindMatchingWall(doc, target);
        if (existing != null)
            return existing;

        WallType wallType = GetHostWallType(doc);
        Wall wall = Wall.Create(doc, target, wallType.Id, level.Id, 10.0, 0, false, false);

        Parameter? comment = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        comment?.Set(WallComment);
        wall.Pinned = true;
        return wall;
    }

    private static Wall? FindMatchingWall(Document doc, Line target)
    {
        XYZ a = target.GetEndPoint(0);
        XYZ b = target.GetEndPoint(1);

        foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            Parameter? comment = w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comment?.AsString() != WallComment)
                continue;

            if (w.Location is not LocationCurve lc || lc.Curve is not Line line)
                continue;

            if ((Dist2d(line.GetEndPoint(0), a) < 0.05 && Dist2d(line.GetEndPoint(1), b) < 0.05) ||
                (Dist2d(line.GetEndPoint(0), b) < 0.05 && Dist2d(line.GetEndPoint(1), a) < 0.05))
                return w;
        }
        return null;
    }

    private static WallType GetHostWallType(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(t => t.Kind == WallKind.Basic)
            .OrderBy(t => t.Width)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("No basic wall type is loaded. The wall-hosted family needs a wall along the CAD line.");
    }

    /// <summary>Horizontal line at world Z along the CAD segment.</summary>
    private static Line HorizontalLine(CadCurveHit hit, double z)
    {
        XYZ a = new(hit.Start.X, hit.Start.Y, z);
        XYZ b = new(hit.End.X, hit.End.Y, z);

        if (a.DistanceTo(b) < CadGeometry.MinSegmentLength)
        {
            XYZ dir = new XYZ(hit.Direction.X, hit.Direction.Y, 0);
            if (dir.IsZeroLength()) dir = XYZ.BasisX;
            dir = dir.Normalize();
            a = new XYZ(hit.PointOnCurve.X, hit.PointOnCurve.Y, z) - dir;
            b = new XYZ(hit.PointOnCurve.X, hit.PointOnCurve.Y, z) + dir;
        }

        return Line.CreateBound(a, b);
    }

    /// <summary>
    /// Uses the view's generating level when it has one. Otherwise it takes the level whose project
    /// elevation is nearest the point's Z: with levels at 0 and 12 and Z 7, level 12 wins because 5
    /// is less than 7. It throws if the document has no levels.
    /// </summary>
    private static Level GetLevel(Document doc, View view, XYZ point)
    {
        if (view.GenLevel != null)
            return view.GenLevel;

        return new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => Math.Abs(l.ProjectElevation - point.Z))
            .FirstOrDefault()
            ?? throw new InvalidOperationException("No level found to host the wall.");
    }

    /// <summary>
    /// Reuse is tried before creation, so repeated picks on the same segment share one plane. It
    /// throws when the segment is shorter than MinSegmentLength.
    /// </summary>
    private static ReferencePlane FindOrCreateVerticalPlane(Document doc, View view, CadCurveHit hit)
    {
        ReferencePlane? existing = FindMatchingPlane(doc, hit);
        if (existing != null)
            return existing;

        if (!TryBuildPlaneVectors(hit.Start, hit.End, out XYZ bubble, out XYZ free, out XYZ cut))
            throw new InvalidOperationException("CAD segment is too short to build a vertical reference plane.");

        // The bubble and free ends are the segment endpoints. The cut vector is the vertical
        // direction with its component along the segment removed, so a horizontal segment yields a
        // vertical plane containing it.
        ReferencePlane plane = doc.Create.NewReferencePlane(bubble, free, cut, view);
        plane.Name = NextPlaneName(doc);
        return plane;
    }

    private static ReferencePlane? FindMatchingPlane(Document doc, CadCurveHit hit)
    {
        foreach (ReferencePlane rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
        {
            // Planes without the prefix are ignored even when they coincide with the segment.
            if (rp.Name == null || !rp.Name.StartsWith(PlanePrefix, StringComparison.Ordinal))
                continue;

            Plane plane = rp.GetPlane();
            if (DistanceToPlane(plane, hit.Start) > PlaneMatchTol ||
                DistanceToPlane(plane, hit.End) > PlaneMatchTol)
                continue;

            XYZ normal = plane.Normal.Normalize();
            XYZ expected = ExpectedNormal(hit.Start, hit.End);
            // Taking the absolute value accepts either normal sign. The 0.98 threshold allows
            // about 11° between the plane normal and the expected one.
            if (Math.Abs(normal.DotProduct(expected)) > 0.98)
                return rp;
        }

        return null;
    }

    /// <summary>
    /// The out values are assigned before the length check, so callers get defined vectors even
    /// when false is returned.
    /// </summary>
    private static bool TryBuildPlaneVectors(XYZ a, XYZ b, out XYZ bubble, out XYZ free, out XYZ cut)
    {
        bubble = a;
        free = b;
        cut = XYZ.BasisZ;

        XYZ dir = b - a;
        if (dir.GetLength() < CadGeometry.MinSegmentLength)
            return false;

        dir = dir.Normalize();
        cut = PerpCut(dir);
        return cut.GetLength() > 1e-8;
    }

    /// <summary>Plane normal for a vertical plane containing the CAD segment.</summary>
    private static XYZ ExpectedNormal(XYZ a, XYZ b)
    {
        // For a segment along X, the cut is Z and the normal is X × Z = −Y.
        XYZ dir = (b - a).Normalize();
        XYZ cut = PerpCut(dir);
        return dir.CrossProduct(cut).Normalize();
    }

    /// <summary>
    /// Removes the component of Z along dir, so a horizontal dir (1,0,0) gives (0,0,1). For a
    /// vertical dir nothing remains, so X is used instead: dir (0,0,1) gives (1,0,0). Y is the last
    /// resort.
    /// </summary>
    private static XYZ PerpCut(XYZ dir)
    {
        XYZ cut = XYZ.BasisZ - dir * dir.DotProduct(XYZ.BasisZ);
        if (cut.GetLength() < 1e-6)
            cut = XYZ.BasisX - dir * dir.DotProduct(XYZ.BasisX);
        if (cut.GetLength() < 1e-6)
            cut = XYZ.BasisY;
        return cut.Normalize();
    }

    private static XYZ ProjectOntoPlane(Plane plane, XYZ point)
    {
        XYZ n = plane.Normal;
        double t = n.DotProduct(point - plane.Origin);
        return point - n * t;
    }

    private static double DistanceToPlane(Plane plane, XYZ point)
    {
        XYZ n = plane.Normal.Normalize();
        return Math.Abs(n.DotProduct(point - plane.Origin));
    }

    /// <summary>
    /// Horizontal distance only; Z differences are ignored.
    /// </summary>
    private static double Dist2d(XYZ a, XYZ b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// For a vertical plane built through the segment, the curve direction already lies in the
    /// plane. So a direction of (1,0,0) on a plane with normal (0,−1,0) comes back unchanged.
    /// </summary>
    private static XYZ ReferenceDirectionOnPlane(Plane plane, XYZ preferred)
    {
        XYZ n = plane.Normal.Normalize();
        XYZ up = XYZ.BasisZ;

        // The curve direction is used, projected into the plane; where nothing of it is left, the
        // plane's X is used for a near-horizontal plane, its Y otherwise.
        XYZ x = preferred - n * preferred.DotProduct(n);
        if (x.GetLength() >= 1e-8)
            return x.Normalize();
        return Math.Abs(n.DotProduct(up)) > 0.98 ? plane.XVec : plane.YVec.Normalize();
    }

    /// <summary>
    /// Collects existing plane names case-insensitively and returns the first free numbered name
    /// from 1 to 9999. The format pads to three digits, so 7 becomes "VHP-CAD-007" and 1234 stays
    /// four digits. If every number is taken, a GUID in N format is appended instead.
    /// </summary>
    private static string NextPlaneName(Document doc)
    {
        HashSet<string> used = new(
            new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
                .Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < 10000; i++)
        {
            string name = $"{PlanePrefix}-{i:000}";
            if (!used.Contains(name))
                return name;
        }

        return $"{PlanePrefix}-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Prefers the built-in free host offset parameter and falls back to a parameter looked up by
    /// name. It does nothing when neither exists or the parameter is read-only.
    /// </summary>
    private static void TryZeroOffsetFromHost(FamilyInstance instance)
    {
        Parameter? p = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM)
                       ?? instance.LookupParameter("Offset from Host");
        if (p == null || p.IsReadOnly)
            return;

        p.Set(0.0);
    }
}
