// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices). The host is
// not rebuilt: a drawing is a list of entities made in code, an ObjectId holds its object, and a
// transaction hands that object back. Polyline has straight segments only: bulges are not drawn.
// Curve parameters follow the host's rule: vertex i at parameter i, EndParam the last vertex
// (open) or the vertex count (closed).
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public bool IsNull => Object == null;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class DBObjectCollection : List<DBObject>
    {
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId => new ObjectId(this);
        public void Dispose() { }
    }

    public abstract class Entity : DBObject
    {
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public abstract class Curve : Entity
    {
        public abstract double EndParam { get; }
        public abstract Point3d EndPoint { get; }
        public abstract double GetDistanceAtParameter(double param);
        public abstract Point3d GetPointAtDist(double dist);
        public abstract Point3d GetClosestPointTo(Point3d point, bool extend);
    }

    public class Polyline : Curve
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => _vertices.Count;
        public double Length => GetDistanceAtParameter(EndParam);
        public override double EndParam => Closed ? _vertices.Count : _vertices.Count - 1;
        public override Point3d EndPoint => GetPointAtParameter(EndParam);

        public Extents3d GeometricExtents
        {
            get
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Point2d p in _vertices)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
                return new Extents3d(new Point3d(minX, minY, Elevation), new Point3d(maxX, maxY, Elevation));
            }
        }

        /// <summary>
        /// Bulge, start width and end width are all dropped, though the host stores them per
        /// vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, pt);
        public Point2d GetPoint2dAt(int index) => _vertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_vertices[index].X, _vertices[index].Y, Elevation);

        public object Clone()
        {
            Polyline copy = new Polyline { Closed = Closed, Elevation = Elevation };
            copy._vertices.AddRange(_vertices);
            return copy;
        }

        private int Segments => (int)EndParam;
        private Point2d SegmentStart(int s) => _vertices[s];
        private Point2d SegmentEnd(int s) => _vertices[(s + 1) % _vertices.Count];
        private double SegmentLength(int s) => SegmentStart(s).GetDistanceTo(SegmentEnd(s));
        private int SegmentAt(double param) => Math.Max(0, Math.Min(Segments - 1, (int)Math.Floor(param)));

        public override double GetDistanceAtParameter(double param)
        {
            double dist = 0;
            // Here a parameter past EndParam gives the full length, and a negative one gives 0.
            // The host rejects parameters off the curve.
            for (int s = 0; s < Segments && param > s; s++) dist += Math.Min(1.0, param - s) * SegmentLength(s);
            return dist;
        }

        public double GetParameterAtDistance(double dist)
        {
            for (int s = 0; s < Segments; s++)
            {
                double len = SegmentLength(s);
                // Here a distance past the length clamps to the end, and a negative one to the
                // start. The host rejects distances off the curve.
                if (dist <= len || s == Segments - 1) return s + (len > 0 ? Math.Max(0, Math.Min(1.0, dist / len)) : 0);
                dist -= len;
            }
            return 0;
        }

        public Point3d GetPointAtParameter(double param)
        {
            int s = SegmentAt(param);
            Point2d a = SegmentStart(s), b = SegmentEnd(s);
            double t = param - s;
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, Elevation);
        }

        public override Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));

        /// <summary>The segment's vector at that parameter.</summary>
        public Vector3d GetFirstDerivative(double param)
        {
            int s = SegmentAt(param);
            return new Vector3d(SegmentEnd(s).X - SegmentStart(s).X, SegmentEnd(s).Y - SegmentStart(s).Y, 0);
        }

        private double GetClosestParameter(Point3d point)
        {
            double best = 0, bestDistSq = double.MaxValue;
            for (int s = 0; s < Segments; s++)
            {
                Point2d a = SegmentStart(s), b = SegmentEnd(s);
                double dx = b.X - a.X, dy = b.Y - a.Y, lenSq = dx * dx + dy * dy;
                double t = lenSq > 0 ? Math.Max(0, Math.Min(1.0, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lenSq)) : 0;
                double ex = a.X + t * dx - point.X, ey = a.Y + t * dy - point.Y;
                if (ex * ex + ey * ey < bestDistSq) { bestDistSq = ex * ex + ey * ey; best = s + t; }
            }
            return best;
        }

        /// <summary>
        /// extend is ignored, and the nearest point always lies on the polyline's own segments.
        /// </summary>
        public override Point3d GetClosestPointTo(Point3d point, bool extend) => GetPointAtParameter(GetClosestParameter(point));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetClosestParameter(point));
    }

    public class PolylineVertex3d : DBObject
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; }
    }

    /// <summary>Enumerates the ids of its vertices.</summary>
    public class Polyline3d : Entity, IEnumerable
    {
        private readonly List<ObjectId> _vertexIds = new List<ObjectId>();

        public Polyline3d(Point3dCollection vertices, bool closed)
        {
            foreach (Point3d p in vertices) _vertexIds.Add(new PolylineVertex3d(p).ObjectId);
            Closed = closed;
        }

        public bool Closed { get; set; }
        public IEnumerator GetEnumerator() => _vertexIds.GetEnumerator();
    }

    /// <summary>The drawing: its entities are numbered by their place in Entities.</summary>
    public class Database
    {
        public List<Entity> Entities { get; } = new List<Entity>();
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>Stand-in's way to draw an entity.</summary>
        public ObjectId Add(Entity entity)
        {
            Entities.Add(entity);
            return entity.ObjectId;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>The plug-in only reads the drawing, so Commit and Abort have nothing to keep or undo.</summary>
    public class Transaction : IDisposable
    {
        /// <summary>
        /// The open mode is ignored, and the object comes back as is, with no read or write state.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;
        public void Commit() { }
        public void Abort() { }
        public void Dispose() { }
    }
}
