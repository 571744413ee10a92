// Stand-in for the Revit API (geometry of Autodesk.Revit.DB): Revit cannot run here, so the add-in builds and
// runs against this library. Only the members that the add-in, its example and its tests call; real math.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>An immutable point or vector, in feet.</summary>
public sealed class XYZ
{
    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() => this * (1.0 / GetLength());
    public XYZ Negate() => this * -1.0;
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;

    // Rounded to a thousandth of a foot, with -0 shown as 0.
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})",
        Math.Round(X, 3) + 0.0, Math.Round(Y, 3) + 0.0, Math.Round(Z, 3) + 0.0);
}

/// <summary>An affine transform: a point maps to Origin + BasisX * x + BasisY * y + BasisZ * z.</summary>
public sealed class Transform
{
    internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
    {
        Origin = origin;
        BasisX = basisX;
        BasisY = basisY;
        BasisZ = basisZ;
    }

    public XYZ Origin { get; }
    public XYZ BasisX { get; }
    public XYZ BasisY { get; }
    public XYZ BasisZ { get; }

    public static Transform Identity => CreateTranslation(new XYZ(0, 0, 0));

    public static Transform CreateTranslation(XYZ offset) => new(offset, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    /// <summary>A rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through the origin.</summary>
    public static Transform CreateRotation(XYZ axis, double angle)
    {
        XYZ k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        return new Transform(new XYZ(0, 0, 0), Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
    }

    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

    /// <summary>The transform that applies <paramref name="right"/> first, then this one.</summary>
    public Transform Multiply(Transform right) =>
        new(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

    public Transform Inverse
    {
        get
        {
            // The rows of the inverse of the matrix whose columns are the bases.
            double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
            XYZ r0 = BasisY.CrossProduct(BasisZ) * (1 / det);
            XYZ r1 = BasisZ.CrossProduct(BasisX) * (1 / det);
            XYZ r2 = BasisX.CrossProduct(BasisY) * (1 / det);
            var linear = new Transform(new XYZ(0, 0, 0), new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
            return new Transform(linear.OfVector(Origin).Negate(), linear.BasisX, linear.BasisY, linear.BasisZ);
        }
    }

    public bool AlmostEqual(Transform other) =>
        Origin.DistanceTo(other.Origin) < 1e-9 && BasisX.DistanceTo(other.BasisX) < 1e-9
        && BasisY.DistanceTo(other.BasisY) < 1e-9 && BasisZ.DistanceTo(other.BasisZ) < 1e-9;
}

public abstract class GeometryObject
{
    internal abstract GeometryObject TransformedBy(Transform transform);
}

/// <summary>The nearest point of a curve: the point, its parameter on the curve and its distance.</summary>
public sealed class IntersectionResult
{
    internal IntersectionResult(XYZ point, double parameter, double distance)
    {
        XYZPoint = point;
        Parameter = parameter;
        Distance = distance;
    }

    public XYZ XYZPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
}

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public abstract IntersectionResult Project(XYZ point);
    public abstract IList<XYZ> Tessellate();
    public abstract Curve CreateTransformed(Transform transform);
    internal override GeometryObject TransformedBy(Transform transform) => CreateTransformed(transform);
}

public sealed class Line : Curve
{
    private readonly XYZ start;
    private readonly XYZ end;

    private Line(XYZ start, XYZ end)
    {
        this.start = start;
        this.end = end;
    }

    /// <summary>A bounded line; ends closer than Revit's 1/256 ft tolerance are refused.</summary>
    public static Line CreateBound(XYZ start, XYZ end) => start.DistanceTo(end) < 1.0 / 256
        ? throw new ArgumentException("The curve is too short for Revit's tolerance.")
        : new Line(start, end);

    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;

    /// <summary>The nearest point of the bounded line; the parameter is the length along it from the start.</summary>
    public override IntersectionResult Project(XYZ point)
    {
        XYZ d = end - start;
        double t = Math.Clamp((point - start).DotProduct(d) / d.DotProduct(d), 0, 1);
        XYZ nearest = start + d * t;
        return new IntersectionResult(nearest, t * d.GetLength(), point.DistanceTo(nearest));
    }

    public override IList<XYZ> Tessellate() => [start, end];
    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
}

/// <summary>A circular arc from startAngle to endAngle (radians, endAngle above startAngle) about its X and Y axes.</summary>
public sealed class Arc : Curve
{
    private readonly XYZ center;
    private readonly double radius;
    private readonly double startAngle;
    private readonly double endAngle;
    private readonly XYZ xAxis;
    private readonly XYZ yAxis;

    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        this.center = center;
        this.radius = radius;
        this.startAngle = startAngle;
        this.endAngle = endAngle;
        this.xAxis = xAxis.Normalize();
        this.yAxis = yAxis.Normalize();
    }

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
        new(center, radius, startAngle, endAngle, xAxis, yAxis);

    private XYZ At(double angle) => center + (xAxis * Math.Cos(angle) + yAxis * Math.Sin(angle)) * radius;

    public override XYZ GetEndPoint(int index) => At(index == 0 ? startAngle : endAngle);

    /// <summary>The nearest point of the arc; the parameter is its angle.</summary>
    public override IntersectionResult Project(XYZ point)
    {
        XYZ v = point - center;
        double angle = Math.Atan2(v.DotProduct(yAxis), v.DotProduct(xAxis));
        angle = startAngle + ((angle - startAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        // Off the arc's sweep the nearer end is the nearest point.
        if (angle > endAngle)
            angle = point.DistanceTo(At(startAngle)) <= point.DistanceTo(At(endAngle)) ? startAngle : endAngle;
        XYZ nearest = At(angle);
        return new IntersectionResult(nearest, angle, point.DistanceTo(nearest));
    }

    /// <summary>Origin: the point; BasisX: the first derivative (the tangent); BasisY: the second; BasisZ: the normal.
    /// A normalized parameter runs from 0 at the start to 1 at the end.</summary>
    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        double angle = normalized ? startAngle + parameter * (endAngle - startAngle) : parameter;
        XYZ radial = xAxis * Math.Cos(angle) + yAxis * Math.Sin(angle);
        XYZ tangent = (yAxis * Math.Cos(angle) - xAxis * Math.Sin(angle)) * radius;
        return new Transform(At(angle), tangent, radial * -radius, xAxis.CrossProduct(yAxis));
    }

    /// <summary>Points along the arc, its ends included, at most 7.5 degrees apart.</summary>
    public override IList<XYZ> Tessellate()
    {
        int steps = Math.Max(1, (int)Math.Ceiling((endAngle - startAngle) / (Math.PI / 24)));
        return Enumerable.Range(0, steps + 1).Select(i => At(startAngle + (endAngle - startAngle) * i / steps)).ToList();
    }

    public override Curve CreateTransformed(Transform transform) => new Arc(
        transform.OfPoint(center), radius, startAngle, endAngle, transform.OfVector(xAxis), transform.OfVector(yAxis));
}

public sealed class PolyLine : GeometryObject
{
    private readonly List<XYZ> coordinates;

    private PolyLine(IEnumerable<XYZ> coordinates) => this.coordinates = coordinates.ToList();

    public static PolyLine Create(IList<XYZ> coordinates) => new(coordinates);
    public IList<XYZ> GetCoordinates() => coordinates.ToList();
    internal override GeometryObject TransformedBy(Transform transform) => new PolyLine(coordinates.Select(transform.OfPoint));
}

/// <summary>A solid, made here from its edge curves.</summary>
public sealed class Solid : GeometryObject
{
    public Solid(IEnumerable<Curve> edgeCurves) => Edges.AddRange(edgeCurves.Select(c => new Edge(c)));

    public EdgeArray Edges { get; } = new();
    internal override GeometryObject TransformedBy(Transform transform) => new Solid(Edges.Select(e => e.AsCurve().CreateTransformed(transform)));
}

public sealed class Edge
{
    private readonly Curve curve;
    internal Edge(Curve curve) => this.curve = curve;
    public Curve AsCurve() => curve;
}

public sealed class EdgeArray : List<Edge>;

public sealed class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) => this.objects = objects.ToList();

    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal override GeometryObject TransformedBy(Transform transform) => new GeometryElement(objects.Select(o => o.TransformedBy(transform)));
}

/// <summary>Symbol geometry placed by a transform, as an import or a block holds it.</summary>
public sealed class GeometryInstance : GeometryObject
{
    private readonly GeometryElement symbol;

    internal GeometryInstance(GeometryElement symbol, Transform transform)
    {
        this.symbol = symbol;
        Transform = transform;
    }

    public Transform Transform { get; }
    public GeometryElement GetSymbolGeometry() => symbol;
    public GeometryElement GetInstanceGeometry() => (GeometryElement)symbol.TransformedBy(Transform);
    internal override GeometryObject TransformedBy(Transform transform) => new GeometryInstance(symbol, transform.Multiply(Transform));
}

public sealed class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

public sealed class Plane
{
    internal Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
    {
        Origin = origin;
        XVec = xVec;
        YVec = yVec;
        Normal = normal;
    }

    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
    public XYZ Normal { get; }
}
