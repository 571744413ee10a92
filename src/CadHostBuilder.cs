using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VerticalHostPlacer.Core;

/// <summary>
/// Converts the CAD host plan into real, editable Revit reference planes.
/// Each segment becomes a vertical reference plane, so its
/// wall-line shows as a dash in Top view — editable, movable in any
/// plan view. Recreation is idempotent: VHP planes are reused.
/// </summary>
public static class CadHostBuilder
{
    /// <summary>Comment carried by walls a family placement created —
    /// CleanupUnused deletes the ones that host nothing.</summary>
    public const string WallComment = "VHP-CAD-Host";

    public const string PlanePrefix = "VHP-CAD";
    private const int MaxPlanes = 80;
    private const double MinLength = 3.0; // ft
    private const double PlaneMatchTol = 0.02; // ft

    public static void ConfigureTransaction(Transaction tx)
    {
        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
        // The preprocessor lets the transaction commit without the user having to dismiss failure
        // dialogs.
        fho.SetFailuresPreprocessor(new JoinFailureHandler());
        // If the transaction rolls back, its pending failures are cleared rather than shown.
        fho.SetClearAfterRollback(true);
        fho.SetDelayedMiniWarnings(true);
        tx.SetFailureHandlingOptions(fho);
    }

    public static int Build(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        View view = uidoc.ActiveView;

        // Before rebuilding, remove the VHP walls that host nothing; walls with placed families stay.
        DeleteUnusedVhpWalls(doc);

        var segments = CadGeometry.CollectHostSegments(doc);
        var existingNames = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
                .Cast<ReferencePlane>().Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);
        int created = 0;
        int nameIdx = 1;
        foreach (var (start, end) in segments)
        {
            // Caps the planes per build at 80.
            if (created >= MaxPlanes) break;
            // The ends are flattened for the length test only. Plane matching and creation use the
            // original points.
            XYZ flatStart = new(start.X, start.Y, 0);
            XYZ flatEnd = new(end.X, end.Y, 0);
            // Length is measured on the XY projection, so Z differences in the CAD data do not
            // count toward the 3 ft minimum.
            if (flatStart.DistanceTo(flatEnd) < MinLength) continue;

            if (FindMatchingPlane(doc, start, end) != null)
            {
                // A reused plane is still counted, so the MaxPlanes cap and the return value cover
                // reused and new planes alike.
                created++; // same geometry: plane already exists, reuse as-is
                continue;
            }
            if (!TryBuildPlaneVectors(start, end, out var bubble, out var free, out var cutRef))
                continue;
            try
            {
                ReferencePlane rp = doc.Create.NewReferencePlane(bubble, free, cutRef, view);
                string name;
                // Names run VHP-CAD-001, VHP-CAD-002 and so on. Any name already in the document
                // is skipped, compared without regard to case, so an assignment never clashes.
                do { name = $"{PlanePrefix}-{nameIdx:000}"; nameIdx++; }
                while (existingNames.Contains(name));
                rp.Name = name;
                // The new name is recorded so later segments in this loop skip it.
                existingNames.Add(name);
                created++;
            }
            catch
            {
                // a segment that can't form a valid plane (e.g. degenerate
                // tangent) is skipped rather than failing the whole build
            }
        }
        return created;
    }

    /// <summary>Deletes VHP walls not hosting any family, plus VHP
    /// reference planes not hosting any family. Existing user walls
    /// (comment ≠ VHP-CAD-Host) are always left alone.</summary>
    public static int CleanupUnused(Document doc)
    {
        int deleted = DeleteUnusedVhpWalls(doc);
        // Host ids are collected after the walls are deleted, so instances that were hosted by
        // removed walls do not count.
        var hostIds = new HashSet<ElementId>(
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Select(fi => fi.Host?.Id).OfType<ElementId>());
        var planes = new List<ElementId>();
        foreach (ReferencePlane rp in new FilteredElementCollector(doc)
                     .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            if (rp.Name != null && rp.Name.StartsWith(PlanePrefix, StringComparison.Ordinal)
                && !hostIds.Contains(rp.Id))
                planes.Add(rp.Id);
        if (planes.Count > 0) doc.Delete(planes);
        return deleted + planes.Count;
    }

    private static int DeleteUnusedVhpWalls(Document doc)
    {
        var hostIds = new HashSet<ElementId>(
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Select(fi => fi.Host?.Id).OfType<ElementId>());
        var toDelete = new List<ElementId>();
        foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            string? comment = w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            // Only walls whose comment exactly equals WallComment are touched. A null comment
            // never matches.
            if (comment != WallComment) continue;
            // A wall that still hosts a family instance is kept.
            if (hostIds.Contains(w.Id)) continue;
            toDelete.Add(w.Id);
        }
        if (toDelete.Count > 0) doc.Delete(toDelete);
        return toDelete.Count;
    }

    private static ReferencePlane? FindMatchingPlane(Document doc, XYZ a, XYZ b)
    {
        foreach (ReferencePlane rp in new FilteredElementCollector(doc)
                     .OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
        {
            if (rp.Name == null || !rp.Name.StartsWith(PlanePrefix, StringComparison.Ordinal)) continue;
            Plane p = rp.GetPlane();
            // Match = both CAD ends on (or near) the plane, within a small tolerance.
            if (Math.Abs(p.Normal.Normalize().DotProduct(a - p.Origin)) > PlaneMatchTol) continue;
            if (Math.Abs(p.Normal.Normalize().DotProduct(b - p.Origin)) > PlaneMatchTol) continue;
            return rp;
        }
        return null;
    }

    /// <summary>Bubble and free ends are the segment ends; cut is the
    /// direction perpendicular to the segment, preferably vertical.</summary>
    private static bool TryBuildPlaneVectors(XYZ a, XYZ b, out XYZ bubble, out XYZ free, out XYZ cut)
    {
        bubble = a;
        free = b;
        cut = XYZ.BasisZ;
        XYZ dir = b - a;
        // Spans under 1 mm cannot be normalized into a usable direction.
        if (dir.GetLength() < CadGeometry.MinSegmentLength) return false;
        XYZ d = dir.Normalize();
        // Gram-Schmidt step that removes the segment direction from Z. For a flat segment along X,
        // d·Z = 0, so cut stays BasisZ and the plane stands vertical through the wall line.
        cut = XYZ.BasisZ - d * d.DotProduct(XYZ.BasisZ);
        // A segment running along Z leaves nothing of Z after projection, so X is projected
        // instead.
        if (cut.GetLength() < 1e-6) cut = XYZ.BasisX - d * d.DotProduct(XYZ.BasisX);
        if (cut.GetLength() < 1e-6) cut = XYZ.BasisY;
        cut = cut.Normalize();
        // Rejects a cut vector almost parallel to the segment, since such vectors cannot span a
        // plane.
        return Math.Abs(d.DotProduct(cut)) < 0.98;
    }
}

/// <summary>Deletes warnings and resolves errors (detaching elements where
/// possible) so the transaction commits without dialogs.</summary>
internal sealed class JoinFailureHandler : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        var messages = accessor.GetFailureMessages();
        if (messages.Count == 0) return FailureProcessingResult.Continue;
        foreach (var msg in messages)
        {
            try
            {
                if (msg.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(msg);
                    continue;
                }
                if (msg.HasResolutionOfType(FailureResolutionType.DetachElements))
                {
                    // Detaching is preferred because it keeps both elements and only breaks their
                    // join.
                    msg.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                    accessor.ResolveFailure(msg);
                }
                else if (msg.HasResolutions())
                {
                    // This applies the message's default resolution.
                    accessor.ResolveFailure(msg);
                }
            }
            catch
            {
                // never let the handler throw
                try { if (msg.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(msg); }
                catch { }
            }
        }
        // The handler asks for commit even when some failures were left unresolved.
        return FailureProcessingResult.ProceedWithCommit;
    }
}
