// Stand-in for the CAD host's geometry library (Autodesk.AutoCAD.Geometry): the points, vectors
// and collections that the plug-in uses, with real math.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public Vector2d GetNormal() => new Vector2d(X / Length, Y / Length);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;

        /// <summary>Angle from the X axis, in [0, 2π).</summary>
        public double Angle
        {
            get
            {
                double a = Math.Atan2(Y, X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
        }

        /// <summary>Angle between the two vectors, in [0, π].</summary>
        public double GetAngleTo(Vector2d v) => Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(v) / (Length * v.Length))));
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// The AutoCAD class is a disposable wrapper implementing IList. This stub is a plain List of
    /// points.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
    }
}
