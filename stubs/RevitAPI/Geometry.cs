// Stand-in for the Revit API (RevitAPI.dll): points, transforms, boxes, lines and box solids.
// Not Autodesk's code; it holds only what the add-in calls, doing the plain geometric work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    /// <summary>A rotation (three basis vectors) plus a translation.</summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };

        private XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>The basis is orthonormal, so the inverse rotation is its transpose.</summary>
        public Transform Inverse
        {
            get
            {
                // A basis with scale or shear gets a wrong inverse from this transpose, whereas
                // Revit's Inverse inverts any transform.
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = XYZ.Zero - t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var p = points.ToList();
            if (p.Count == 0) return null;
            return new BoundingBoxXYZ(new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
                                      new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public abstract class GeometryObject { }

    /// <summary>Curves are straight lines here: the add-in reads end points and evaluates along them.</summary>
    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
    }

    public class Line : Curve
    {
        private readonly XYZ _a, _b;
        private Line(XYZ a, XYZ b) { _a = a; _b = b; }
        /// <summary>
        /// No length check is made; Revit throws when the two points lie closer than its
        /// short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ a, XYZ b) => new Line(a, b);
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Math.Max(Length, 1e-12);
            return _a + (_b - _a) * t;
        }
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_a), transform.OfPoint(_b));
    }

    public class Options { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        public GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    /// <summary>An axis-aligned box, the only solid the model file and the checks need.</summary>
    public class Solid : GeometryObject
    {
        public Solid(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
        public double Volume => (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);

        /// <summary>Clips the line to the box (slab method); the part inside is the one segment.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // The options are ignored and only the inside segment is returned; Revit's options can
            // ask for the outside segments instead.
            XYZ a = curve.GetEndPoint(0), d = curve.GetEndPoint(1) - a;
            double t0 = 0, t1 = 1;
            double[] o = { a.X, a.Y, a.Z }, v = { d.X, d.Y, d.Z }, lo = { Min.X, Min.Y, Min.Z }, hi = { Max.X, Max.Y, Max.Z };
            for (int i = 0; i < 3 && t0 <= t1; i++)
            {
                if (Math.Abs(v[i]) < 1e-12)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) t1 = -1;
                    continue;
                }
                double ta = (lo[i] - o[i]) / v[i], tb = (hi[i] - o[i]) / v[i];
                t0 = Math.Max(t0, Math.Min(ta, tb));
                t1 = Math.Min(t1, Math.Max(ta, tb));
            }
            var segments = new List<Curve>();
            if (t1 > t0) segments.Add(Line.CreateBound(a + d * t0, a + d * t1));
            return new SolidCurveIntersection(segments);
        }
    }

    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }
}
