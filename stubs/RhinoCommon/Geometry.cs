// Stand-in for the CAD host's RhinoCommon API: geometry types (Rhino.Geometry), doing the real math.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (!(len > 0) || double.IsInfinity(len))
            {
                return false;
            }
            X /= len;
            Y /= len;
            Z /= len;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Angle in radians between two vectors, 0..pi; NaN when either is zero.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            // A zero-length vector gives NaN here, whereas RhinoCommon's VectorAngle returns
            // RhinoMath.UnsetValue.
            if (!(la > 0) || !(lb > 0))
            {
                return double.NaN;
            }
            double c = (a * b) / (la * lb);
            return System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, c)));
        }

        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        internal double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Length => T1 - T0;
        public double Mid => 0.5 * (T0 + T1);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    public enum PlaneFitResult
    {
        Success = 0,
        Inconclusive = 1,
        Failure = -1
    }

    public struct Plane
    {
        /// <summary>Orthonormal right-handed frame with the given normal.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Vector3d z = normal;
            if (!z.Unitize())
            {
                XAxis = YAxis = ZAxis = Vector3d.Zero;
                return;
            }
            // Start from the world axis least aligned with the normal, so the projection never degenerates.
            double ax = System.Math.Abs(z.X), ay = System.Math.Abs(z.Y), az = System.Math.Abs(z.Z);
            Vector3d helper = ax <= ay && ax <= az ? Vector3d.XAxis : (ay <= az ? Vector3d.YAxis : Vector3d.ZAxis);
            Vector3d x = helper - z * (helper * z);
            x.Unitize();
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.ZAxis);

        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid
            && System.Math.Abs(XAxis.Length - 1) < 1e-9 && System.Math.Abs(YAxis.Length - 1) < 1e-9
            && System.Math.Abs(ZAxis.Length - 1) < 1e-9;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        /// <summary>Parameters of the projection of a point onto the plane.</summary>
        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            Vector3d d = testPoint - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return IsValid && testPoint.IsValid;
        }

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        /// <summary>Swaps the X and Y axes and reverses the normal; the frame stays right-handed.</summary>
        public void Flip()
        {
            Vector3d x = XAxis;
            XAxis = YAxis;
            YAxis = x;
            ZAxis = -ZAxis;
        }

        /// <summary>
        /// Least-squares plane: origin at the centroid, normal along the smallest eigenvector of the
        /// covariance matrix, X axis along the largest. Inconclusive for fewer than 3 points or points
        /// that are (nearly) coincident or collinear.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            plane = default(Plane);
            maximumDeviation = 0;
            if (points == null)
            {
                return PlaneFitResult.Failure;
            }
            var pts = new List<Point3d>(points);
            if (pts.Count < 3)
            {
                return PlaneFitResult.Inconclusive;
            }
            double cx = 0, cy = 0, cz = 0;
            foreach (Point3d p in pts)
            {
                cx += p.X;
                cy += p.Y;
                cz += p.Z;
            }
            var c = new Point3d(cx / pts.Count, cy / pts.Count, cz / pts.Count);
            var a = new double[3, 3];
            foreach (Point3d p in pts)
            {
                Vector3d d = p - c;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        a[i, j] += d[i] * d[j];
                    }
                }
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    a[i, j] /= pts.Count;
                    if (double.IsNaN(a[i, j]) || double.IsInfinity(a[i, j]))
                    {
                        return PlaneFitResult.Failure;
                    }
                }
            }
            Jacobi3(a, out double[] values, out Vector3d[] vectors);
            int[] order = { 0, 1, 2 };
            Array.Sort(order, (i, j) => values[i].CompareTo(values[j]));
            double small = values[order[0]], mid = values[order[1]], large = values[order[2]];
            if (!(large > 0) || mid <= 1e-12 * large)
            {
                return PlaneFitResult.Inconclusive;
            }
            Vector3d z = vectors[order[0]];
            Vector3d x = vectors[order[2]];
            z.Unitize();
            x = x - z * (x * z);
            x.Unitize();
            plane = new Plane { Origin = c, XAxis = x, YAxis = Vector3d.CrossProduct(z, x), ZAxis = z };
            foreach (Point3d p in pts)
            {
                maximumDeviation = System.Math.Max(maximumDeviation, System.Math.Abs((p - c) * z));
            }
            return small >= 0 || small > -1e-12 * large ? PlaneFitResult.Success : PlaneFitResult.Failure;
        }

        /// <summary>Cyclic Jacobi eigen-decomposition of a symmetric 3x3 matrix (destroys a).</summary>
        static void Jacobi3(double[,] a, out double[] values, out Vector3d[] vectors)
        {
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 64; sweep++)
            {
                double off = System.Math.Abs(a[0, 1]) + System.Math.Abs(a[0, 2]) + System.Math.Abs(a[1, 2]);
                double diag = System.Math.Abs(a[0, 0]) + System.Math.Abs(a[1, 1]) + System.Math.Abs(a[2, 2]);
                if (off == 0 || off <= 1e-18 * diag)
                {
                    break;
                }
                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0)
                        {
                            continue;
                        }
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = System.Math.Abs(theta) > 1e150
                            ? 0.5 / theta
                            : (theta >= 0 ? 1.0 : -1.0) / (System.Math.Abs(theta) + System.Math.Sqrt(theta * theta + 1));
                        double cs = 1 / System.Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq;
                            a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk;
                            a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq;
                            v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
                }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
            vectors = new Vector3d[3];
            for (int i = 0; i < 3; i++)
            {
                vectors[i] = new Vector3d(v[0, i], v[1, i], v[2, i]);
            }
        }

        public override string ToString() => "Origin=" + Origin + " X=" + XAxis + " Y=" + YAxis + " Z=" + ZAxis;
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius);

        public Point3d PointAt(double t) => Plane.PointAt(Radius * System.Math.Cos(t), Radius * System.Math.Sin(t));

        /// <summary>Angle (0..2pi) of the point's projection; the centre itself gives 0.</summary>
        public bool ClosestParameter(Point3d testPoint, out double t)
        {
            Plane.ClosestParameter(testPoint, out double u, out double v);
            t = u == 0 && v == 0 ? 0 : System.Math.Atan2(v, u);
            if (t < 0)
            {
                t += 2 * System.Math.PI;
            }
            return IsValid && testPoint.IsValid;
        }
    }

    public struct Arc
    {
        /// <summary>Arc of a circle over an angle interval in radians.</summary>
        public Arc(Circle circle, Interval angleIntervalRadians)
        {
            Plane = circle.Plane;
            Radius = circle.Radius;
            AngleDomain = angleIntervalRadians;
        }

        /// <summary>Arc from start through interior to end.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Vector3d a = pointOnInterior - startPoint, b = endPoint - startPoint;
            Vector3d n = Vector3d.CrossProduct(a, b);
            double nn = n * n;
            if (!(nn > 0))
            {
                Plane = default(Plane);
                Radius = 0;
                AngleDomain = new Interval(0, 0);
                return;
            }
            // Circumcentre of the three points.
            Vector3d offset = ((a * a) * Vector3d.CrossProduct(b, n) + (b * b) * Vector3d.CrossProduct(n, a)) / (2 * nn);
            Point3d center = startPoint + offset;
            Vector3d x = startPoint - center;
            Radius = x.Length;
            x.Unitize();
            n.Unitize();
            Plane = new Plane { Origin = center, XAxis = x, YAxis = Vector3d.CrossProduct(n, x), ZAxis = n };
            new Circle(Plane, Radius).ClosestParameter(endPoint, out double t1);
            AngleDomain = new Interval(0, t1);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public double Angle => AngleDomain.Length;
        public Point3d Center => Plane.Origin;
        public double Length => System.Math.Abs(Radius * Angle);
        public bool IsCircle => System.Math.Abs(Angle) >= 2 * System.Math.PI * (1 - 1e-12);
        public bool IsValid => Plane.IsValid && Radius > 0 && Angle != 0;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d EndPoint => PointAt(AngleDomain.T1);

        public Point3d PointAt(double t) => Plane.PointAt(Radius * System.Math.Cos(t), Radius * System.Math.Sin(t));

        /// <summary>Tight box: end points plus every axis extreme that lies on the arc.</summary>
        public BoundingBox GetBoundingBox()
        {
            BoundingBox box = Rhino.Geometry.BoundingBox.Empty;
            box.Union(StartPoint);
            box.Union(EndPoint);
            double t0 = System.Math.Min(AngleDomain.T0, AngleDomain.T1), t1 = System.Math.Max(AngleDomain.T0, AngleDomain.T1);
            for (int k = 0; k < 3; k++)
            {
                double cx = Plane.XAxis[k], cy = Plane.YAxis[k];
                if (cx == 0 && cy == 0)
                {
                    continue;
                }
                double crit = System.Math.Atan2(cy, cx);
                for (int h = 0; h < 2; h++)
                {
                    double t = crit + h * System.Math.PI;
                    double r = (t - t0) % (2 * System.Math.PI);
                    if (r < 0)
                    {
                        r += 2 * System.Math.PI;
                    }
                    if (t0 + r <= t1)
                    {
                        box.Union(PointAt(t0 + r));
                    }
                }
            }
            return box;
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;

        /// <summary>t = 0 at From, 1 at To.</summary>
        public Point3d PointAt(double t) => From + (To - From) * t;

        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public override string ToString() => From + " -> " + To;
    }

    public class Polyline : List<Point3d>
    {
        public Polyline()
        {
        }

        public Polyline(IEnumerable<Point3d> points) : base(points)
        {
        }

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Count; i++)
                {
                    len += this[i - 1].DistanceTo(this[i]);
                }
                return len;
            }
        }

        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>Box of the valid points; Empty when there are none.</summary>
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            if (points != null)
            {
                foreach (Point3d p in points)
                {
                    Union(p);
                }
            }
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>Min above Max, so it is invalid and any union replaces it.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;
        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));

        public bool Contains(Point3d p) => IsValid && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y
            && p.Z >= Min.Z && p.Z <= Max.Z;

        public void Union(Point3d point)
        {
            if (!point.IsValid)
            {
                return;
            }
            if (!IsValid)
            {
                Min = point;
                Max = point;
                return;
            }
            Min = new Point3d(System.Math.Min(Min.X, point.X), System.Math.Min(Min.Y, point.Y), System.Math.Min(Min.Z, point.Z));
            Max = new Point3d(System.Math.Max(Max.X, point.X), System.Math.Max(Max.Y, point.Y), System.Math.Max(Max.Z, point.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
            {
                return;
            }
            Union(other.Min);
            Union(other.Max);
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            a.Union(b);
            return a;
        }

        /// <summary>Grows the box by the amount on every side; an invalid box stays as it is.</summary>
        public void Inflate(double amount)
        {
            if (!IsValid)
            {
                return;
            }
            var d = new Vector3d(amount, amount, amount);
            Min = Min - d;
            Max = Max + d;
        }

        public override string ToString() => Min + " - " + Max;
    }

    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
        public virtual bool IsValid => true;
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class PointCloud : GeometryBase
    {
        readonly List<Point3d> _points = new List<Point3d>();
        readonly List<Color> _colors = new List<Color>();

        public PointCloud()
        {
        }

        public PointCloud(IEnumerable<Point3d> points)
        {
            foreach (Point3d p in points)
            {
                Add(p);
            }
        }

        public int Count => _points.Count;
        public bool ContainsColors { get; private set; }
        public override ObjectType ObjectType => ObjectType.PointSet;

        public void Add(Point3d point)
        {
            _points.Add(point);
            _colors.Add(Color.Empty);
        }

        public void Add(Point3d point, Color color)
        {
            _points.Add(point);
            _colors.Add(color);
            ContainsColors = true;
        }

        public Point3d[] GetPoints() => _points.ToArray();

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);

        public override GeometryBase Duplicate()
        {
            var copy = new PointCloud();
            copy._points.AddRange(_points);
            copy._colors.AddRange(_colors);
            copy.ContainsColors = ContainsColors;
            return copy;
        }
    }

    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;
        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        public abstract double GetLength();
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance;

        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>
        /// Closes the curve by moving its end onto its start when the gap is within tolerance
        /// (tolerance &lt;= 0: any gap). True when the curve is closed afterwards.
        /// </summary>
        public virtual bool MakeClosed(double tolerance)
        {
            if (IsClosed)
            {
                return true;
            }
            if (tolerance > 0 && PointAtStart.DistanceTo(PointAtEnd) > tolerance)
            {
                return false;
            }
            return SetEndPoint(PointAtStart) && IsClosed;
        }

        internal abstract bool SetEndPoint(Point3d point);
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to)
        {
            Line = new Line(from, to);
        }

        public LineCurve(Line line)
        {
            Line = line;
        }

        public Line Line { get; set; }

        /// <summary>Parameterized by arc length.</summary>
        public override Interval Domain => new Interval(0, Line.Length);
        public override bool IsClosed => false;
        public override bool IsValid => Line.IsValid;
        public override double GetLength() => Line.Length;

        public override Point3d PointAt(double t)
        {
            double len = Line.Length;
            return len > 0 ? Line.PointAt(t / len) : Line.From;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => Line.BoundingBox;
        public override GeometryBase Duplicate() => new LineCurve(Line);

        internal override bool SetEndPoint(Point3d point)
        {
            Line = new Line(Line.From, point);
            return true;
        }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc)
        {
            Arc = arc;
        }

        public ArcCurve(Circle circle)
        {
            Arc = new Arc(circle, new Interval(0, 2 * System.Math.PI));
        }

        public Arc Arc { get; private set; }
        public double Radius => Arc.Radius;
        public bool IsCircle => Arc.IsCircle;

        /// <summary>Parameterized by angle in radians, as the arc's angle interval.</summary>
        public override Interval Domain => Arc.AngleDomain;
        public override bool IsClosed => Arc.IsCircle;
        public override bool IsValid => Arc.IsValid;
        public override double GetLength() => Arc.Length;
        public override Point3d PointAt(double t) => Arc.PointAt(t);
        public override BoundingBox GetBoundingBox(bool accurate) => Arc.GetBoundingBox();
        public override GeometryBase Duplicate() => new ArcCurve(Arc);

        internal override bool SetEndPoint(Point3d point)
        {
            var arc = new Arc(Arc.StartPoint, Arc.MidPoint, point);
            if (!arc.IsValid)
            {
                return false;
            }
            Arc = arc;
            return true;
        }
    }

    public class PolyCurve : Curve
    {
        readonly List<Curve> _segments = new List<Curve>();

        /// <summary>Adds the curve (not a copy) as the next segment.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || ReferenceEquals(curve, this))
            {
                return false;
            }
            // The curve is appended as it is; RhinoCommon's Append moves the new segment's start
            // onto the polycurve's end and fails when the polycurve is closed, or when it already
            // has segments and the new segment is closed, and this stub does none of that.
            _segments.Add(curve);
            return true;
        }

        /// <summary>0 to the sum of the segments' domain lengths, segment after segment.</summary>
        public override Interval Domain
        {
            get
            {
                double len = 0;
                foreach (Curve c in _segments)
                {
                    len += c.Domain.Length;
                }
                return new Interval(0, len);
            }
        }

        public override bool IsClosed => _segments.Count > 0 && base.IsClosed;
        public override bool IsValid => _segments.Count > 0 && _segments.TrueForAll(c => c.IsValid);

        public override double GetLength()
        {
            double len = 0;
            foreach (Curve c in _segments)
            {
                len += c.GetLength();
            }
            return len;
        }

        public override Point3d PointAt(double t)
        {
            if (_segments.Count == 0)
            {
                return Point3d.Unset;
            }
            double start = 0;
            for (int i = 0; i < _segments.Count; i++)
            {
                Interval d = _segments[i].Domain;
                if (t <= start + d.Length || i == _segments.Count - 1)
                {
                    return _segments[i].PointAt(d.T0 + (t - start));
                }
                start += d.Length;
            }
            return Point3d.Unset;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (Curve c in _segments)
            {
                box.Union(c.GetBoundingBox(accurate));
            }
            return box;
        }

        public override GeometryBase Duplicate()
        {
            var copy = new PolyCurve();
            foreach (Curve c in _segments)
            {
                copy._segments.Add(c.DuplicateCurve());
            }
            return copy;
        }

        internal override bool SetEndPoint(Point3d point)
        {
            return _segments.Count > 0 && _segments[_segments.Count - 1].SetEndPoint(point);
        }
    }
}
