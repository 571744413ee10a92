// Stand-in for the Revit API (Autodesk.Revit.Creation, Autodesk.Revit.DB.Structure): Revit cannot run here, so
// the add-in builds and runs against this library. Only the members that the add-in, its example and its tests call.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates reference planes and family instances in its document.</summary>
    public sealed class Document
    {
        private readonly DB.Document document;

        internal Document(DB.Document document) => this.document = document;

        /// <summary>Origin bubbleEnd, XVec along freeEnd - bubbleEnd, YVec cutVec, Normal XVec x YVec.</summary>
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
            new(document, bubbleEnd, freeEnd, cutVec);

        /// <summary>A work-plane-based instance, hosted on the element that the reference refers to.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol) =>
            symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased
                ? Place(location, symbol, document.GetElement(reference.ElementId), referenceDirection)
                : throw new ArgumentException("The family is not work plane based.");

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host,
            StructuralType structuralType) => Place(location, symbol, host, referenceDirection);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, level, XYZ.BasisX);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level,
            StructuralType structuralType) => Place(location, symbol, host, XYZ.BasisX);

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element host, XYZ referenceDirection)
        {
            if (!symbol.IsActive)
                throw new ArgumentException("The symbol is not active.");
            // As Revit does, a warning when an instance of the same type already stands at the same point.
            if (new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Any(f => f.Symbol == symbol && ((LocationPoint)f.Location).Point.DistanceTo(location) < 1e-6))
                document.PostFailure(new FailureMessage(FailureSeverity.Warning, "There are identical instances in the same place."));
            return new FamilyInstance(document, symbol, host, location, referenceDirection);
        }
    }
}
