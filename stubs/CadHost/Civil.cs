// Stand-in for the Civil side of the CAD host (Autodesk.Civil, .ApplicationServices,
// .DatabaseServices): the active Civil document's surfaces, a TIN surface built from triangles,
// and a feature line through its elevation points.
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil
{
    public enum FeatureLinePointType { ElevationPoint }
}

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => new CivilDocument(Application.DocumentManager.MdiActiveDocument.Database);
    }

    public class CivilDocument
    {
        private readonly Database _database;

        public CivilDocument(Database database) { _database = database; }

        public ObjectIdCollection GetSurfaceIds()
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (Entity entity in _database.Entities)
                if (entity is DatabaseServices.TinSurface) ids.Add(entity.ObjectId);
            return ids;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceVertex
    {
        public TinSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public class TinSurfaceTriangle
    {
        public TinSurfaceTriangle(Point3d a, Point3d b, Point3d c)
        {
            Vertex1 = new TinSurfaceVertex(a);
            Vertex2 = new TinSurfaceVertex(b);
            Vertex3 = new TinSurfaceVertex(c);
        }

        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
    }

    public class TinSurface : Entity
    {
        private readonly List<TinSurfaceTriangle> _triangles = new List<TinSurfaceTriangle>();

        public TinSurface(string name) { Name = name; }

        public string Name { get; set; }

        /// <summary>Stand-in's way to build the surface.</summary>
        public void AddTriangle(Point3d a, Point3d b, Point3d c) => _triangles.Add(new TinSurfaceTriangle(a, b, c));

        /// <summary>
        /// includeHiddenTriangles is ignored, and every added triangle comes back in a List. Civil
        /// 3D returns its own triangle collection.
        /// </summary>
        public List<TinSurfaceTriangle> GetTriangles(bool includeHiddenTriangles) => _triangles;
    }

    public class FeatureLine : Entity
    {
        private readonly Point3dCollection _points;

        public FeatureLine(Point3dCollection points, bool closed)
        {
            _points = points;
            Closed = closed;
        }

        public bool Closed { get; set; }

        /// <summary>
        /// The point type is ignored, and all stored points are returned.
        /// </summary>
        public Point3dCollection GetPoints(FeatureLinePointType type) => _points;

        /// <summary>Explodes into one 3D polyline through its points.</summary>
        public void Explode(DBObjectCollection entitySet) => entitySet.Add(new Polyline3d(_points, Closed));
    }
}
