using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services.Interfaces;

namespace GradingDesign.Services
{
    public class Civil3DService : ICivil3DService
    {
        /// <summary>
        /// Reads the triangles of the TIN surface of that name whose plan box meets the window,
        /// relative to the window's min corner. A name not in the drawing gives an empty cache.
        /// </summary>
        public SurfaceCache GetSurfaceCache(string surfaceName, double minX, double minY, double maxX, double maxY)
        {
            List<TriangleFast> triangles = new List<TriangleFast>();
            Database db = Application.DocumentManager.MdiActiveDocument.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId surfaceId in CivilApplication.ActiveDocument.GetSurfaceIds())
                {
                    if (!(tr.GetObject(surfaceId, OpenMode.ForRead) is TinSurface surface) || surface.Name != surfaceName) continue;

                    foreach (TinSurfaceTriangle tri in surface.GetTriangles(false))
                    {
                        Point3d a = tri.Vertex1.Location;
                        Point3d b = tri.Vertex2.Location;
                        Point3d c = tri.Vertex3.Location;
                        TriangleFast t = new TriangleFast(a.X - minX, a.Y - minY, a.Z, b.X - minX, b.Y - minY, b.Z, c.X - minX, c.Y - minY, c.Z);

                        // The window, relative to its own min corner, is 0..maxX - minX by 0..maxY - minY
                        if (t.MaxX >= 0 && t.MinX <= maxX - minX && t.MaxY >= 0 && t.MinY <= maxY - minY) triangles.Add(t);
                    }
                }
                tr.Commit();
            }

            return new SurfaceCache(minX, minY, triangles);
        }
    }
}
