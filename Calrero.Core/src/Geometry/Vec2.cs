using System;
using System.Globalization;

namespace Calrero.Core.Geometry
{
    /// <summary>Immutable 2D vector / point in map units.</summary>
    public readonly struct Vec2
    {
        public readonly double X;
        public readonly double Y;

        public Vec2(double x, double y)
        {
            X = x; Y = y;
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator /(Vec2 a, double k) => new Vec2(a.X / k, a.Y / k);

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSquared => X * X + Y * Y;

        /// <summary>Direction angle atan2(Y, X), radians in (-π, π].</summary>
        public double Angle => Math.Atan2(Y, X);

        /// <summary>This vector rotated +90° (counter-clockwise).</summary>
        public Vec2 Perp => new Vec2(-Y, X);

        public double Dot(Vec2 b) => X * b.X + Y * b.Y;

        /// <summary>2D cross product (z of the 3D one): positive when b lies to the left.</summary>
        public double Cross(Vec2 b) => X * b.Y - Y * b.X;

        /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
        public Vec2 Normalized()
        {
            double len = Length;
            return len > 0 ? new Vec2(X / len, Y / len) : this;
        }

        /// <summary>This vector rotated counter-clockwise by <paramref name="angle"/> radians.</summary>
        public Vec2 Rotate(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Vec2(c * X - s * Y, s * X + c * Y);
        }

        public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;
        public static double DistanceSquared(Vec2 a, Vec2 b) => (a - b).LengthSquared;

        /// <summary>Unit vector at direction <paramref name="angle"/> radians.</summary>
        public static Vec2 FromAngle(double angle) => new Vec2(Math.Cos(angle), Math.Sin(angle));

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3})", X, Y);
    }
}
