// Stand-in for the Revit API (the elements of Autodesk.Revit.DB and the creation of new ones): Revit cannot run
// here, so the add-in builds and runs against this library. Only the members that the add-in, its example and its
// tests call. What Revit makes by importing a drawing, linking a model or loading a family is made here with plain
// constructors, inside a transaction like any other change.
namespace Autodesk.Revit.DB;

public enum BuiltInParameter { ALL_MODEL_INSTANCE_COMMENTS, INSTANCE_FREE_HOST_OFFSET_PARAM }

public sealed class Parameter
{
    private object value;

    internal Parameter(string name, BuiltInParameter id, object value)
    {
        Name = name;
        Id = id;
        this.value = value;
    }

    public string Name { get; }
    internal BuiltInParameter Id { get; }
    public bool IsReadOnly => false;

    public bool Set(string value) => Store(value);
    public bool Set(double value) => Store(value);
    public string AsString() => value as string;

    private bool Store(object value)
    {
        this.value = value;
        return true;
    }
}

public abstract class Location;

public sealed class LocationPoint : Location
{
    internal LocationPoint(XYZ point) => Point = point;
    public XYZ Point { get; }
}

public sealed class LocationCurve : Location
{
    internal LocationCurve(Curve curve) => Curve = curve;
    public Curve Curve { get; }
}

/// <summary>An element of a document; made only inside the document's open transaction, it gets a new id.</summary>
public abstract class Element
{
    private protected readonly List<Parameter> parameters = [new("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null)];

    protected Element(Document document)
    {
        Document = document;
        Id = document.Add(this);
    }

    public Document Document { get; }
    public ElementId Id { get; }
    public virtual string Name { get; set; } = "";
    public bool IsValidObject => Document.Contains(this);
    public bool Pinned { get; set; }
    public Location Location { get; private protected set; }

    public virtual GeometryElement get_Geometry(Options options) => null;
    public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.Find(p => p.Id == parameterId);
    public Parameter LookupParameter(string name) => parameters.Find(p => p.Name == name);
}

/// <summary>An imported DWG/DXF: the drawing's curves, polylines and solids in its own coordinates, placed by a transform.</summary>
public sealed class ImportInstance : Element
{
    private readonly GeometryElement drawing;
    private readonly Transform transform;

    public ImportInstance(Document document, Transform transform, IEnumerable<GeometryObject> drawing) : base(document)
    {
        this.drawing = new GeometryElement(drawing);
        this.transform = transform;
    }

    public override GeometryElement get_Geometry(Options options) => new([new GeometryInstance(drawing, transform)]);
}

/// <summary>A Revit link: a linked document placed by its total transform.</summary>
public sealed class RevitLinkInstance : Element
{
    private readonly Document linkDocument;
    private readonly Transform totalTransform;

    public RevitLinkInstance(Document document, Document linkDocument, Transform totalTransform) : base(document)
    {
        this.linkDocument = linkDocument;
        this.totalTransform = totalTransform;
    }

    public Document GetLinkDocument() => linkDocument;
    public Transform GetTotalTransform() => totalTransform;
}

/// <summary>A model or detail line.</summary>
public sealed class CurveElement : Element
{
    public CurveElement(Document document, Curve curve) : base(document) => GeometryCurve = curve;

    public Curve GeometryCurve { get; }
    public override GeometryElement get_Geometry(Options options) => new([GeometryCurve]);
}

/// <summary>What a click or a host refers to: an element, inside a link the linked element, and the clicked point.</summary>
public sealed class Reference
{
    public Reference(Element element, XYZ globalPoint, Element linkedElement = null)
    {
        ElementId = element.Id;
        LinkedElementId = linkedElement?.Id ?? ElementId.InvalidElementId;
        GlobalPoint = globalPoint;
    }

    public ElementId ElementId { get; }
    public ElementId LinkedElementId { get; }
    public XYZ GlobalPoint { get; }
}

public sealed class ReferencePlane : Element
{
    private readonly Plane plane;

    internal ReferencePlane(Document document, XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec) : base(document)
    {
        XYZ x = (freeEnd - bubbleEnd).Normalize();
        XYZ y = cutVec.Normalize();
        plane = new Plane(bubbleEnd, x, y, x.CrossProduct(y));
    }

    /// <summary>Unique among the document's reference planes.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (new FilteredElementCollector(Document).OfClass(typeof(ReferencePlane))
                .Any(p => p != this && string.Equals(p.Name, value, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"The name {value} is already in use by another reference plane.");
            base.Name = value;
        }
    }

    public Plane GetPlane() => plane;
    public Reference GetReference() => new(this, null);
}

public sealed class Category
{
    public Category(string name) => Name = name;
    public string Name { get; }
}

public enum FamilyPlacementType { OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased }

/// <summary>A loaded family.</summary>
public sealed class Family : Element
{
    public Family(Document document, string name, FamilyPlacementType placementType, Category category) : base(document)
    {
        Name = name;
        FamilyPlacementType = placementType;
        FamilyCategory = category;
    }

    public FamilyPlacementType FamilyPlacementType { get; }
    public Category FamilyCategory { get; }
}

/// <summary>A type of a family; it can be placed only once activated.</summary>
public sealed class FamilySymbol : Element
{
    public FamilySymbol(Document document, Family family, string name) : base(document)
    {
        Family = family;
        Name = name;
    }

    public Family Family { get; }
    public Category Category => Family.FamilyCategory;
    public bool IsActive { get; private set; }
    public void Activate() => IsActive = true;
}

public sealed class FamilyInstance : Element
{
    internal FamilyInstance(Document document, FamilySymbol symbol, Element host, XYZ point, XYZ handOrientation) : base(document)
    {
        Symbol = symbol;
        Host = host;
        HandOrientation = handOrientation.Normalize();
        Name = symbol.Name;
        Location = new LocationPoint(point);
        parameters.Add(new Parameter("Offset from Host", BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, 0.0));
    }

    public FamilySymbol Symbol { get; }
    public Element Host { get; }

    /// <summary>The instance's own X direction: the reference direction it was placed with.</summary>
    public XYZ HandOrientation { get; }
}

public sealed class Level : Element
{
    public Level(Document document, string name, double elevation) : base(document)
    {
        Name = name;
        Elevation = elevation;
    }

    public double Elevation { get; }

    /// <summary>The project base point stands at the origin here, so this is the elevation.</summary>
    public double ProjectElevation => Elevation;
}

public sealed class View : Element
{
    /// <param name="genLevel">The level of a plan view; null for other views.</param>
    public View(Document document, string name, Level genLevel) : base(document)
    {
        Name = name;
        GenLevel = genLevel;
    }

    public Level GenLevel { get; }
}

public enum WallKind { Basic, Curtain, Stacked }

public sealed class WallType : Element
{
    public WallType(Document document, string name, WallKind kind, double width) : base(document)
    {
        Name = name;
        Kind = kind;
        Width = width;
    }

    public WallKind Kind { get; }
    public double Width { get; }
}

public abstract class HostObject : Element
{
    protected HostObject(Document document) : base(document)
    {
    }
}

public sealed class Wall : HostObject
{
    private Wall(Document document, Curve curve) : base(document) => Location = new LocationCurve(curve);

    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
        double height, double offset, bool flip, bool structural) => new(document, curve);
}

public enum ShellLayerType { Interior, Exterior }

public static class HostObjectUtils
{
    /// <summary>The side of a host object, referred to as the object itself.</summary>
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => [new(hostObject, null)];
}
