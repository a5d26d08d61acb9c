/*
 * Computes a grading model around a picked base line against a named target surface. It turns the
 * line into a flat plan polyline plus a Z lookup, casts slope rays outward from vertices and
 * evenly spaced stations until each meets the ground, and drops rays whose catch point lies nearer
 * another part of the base. From the surviving ribs it builds cut and fill profile lines, crest
 * lines, a daylight outline, a plan area and cut/fill volumes. All work happens inside one
 * transaction in CalculateGrading, which owns the plan polyline and passes it, the surface cache
 * and the Z lookup closure to the private helpers. GetProfileZ and BuildProfile apply the same
 * slope and bench rules, so catch points, drawn profiles and strip volumes agree.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services.Interfaces;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace GradingDesign.Services
{
    /// <summary>
    /// Holds no per-run state beyond the injected surface service; each CalculateGrading call
    /// builds its own plan polyline, surface cache and rib list.
    /// </summary>
    public class GradingCalculatorService : IGradingCalculatorService
    {
        /// <summary>
        /// Used only to fetch the surface cache covering the base extents padded by
        /// MAX_SEARCH_DISTANCE.
        /// </summary>
        private readonly ICivil3DService _civilService;
        /// <summary>
        /// Longest horizontal reach of a ray, in drawing units; also the padding added on every
        /// side of the base extents when the surface cache is requested, so the cached area matches
        /// the ray reach from any point of the base.
        /// </summary>
        private const double MAX_SEARCH_DISTANCE = 500.0;
        /// <summary>
        /// Horizontal stride of the ray march in ShootRay; the crossing inside a stride is found by
        /// linear interpolation between its two probes.
        /// </summary>
        private const double SEARCH_STEP = 0.5;

        public GradingCalculatorService(ICivil3DService civilService)
        {
            _civilService = civilService;
        }

        /// <summary>
        /// One slope ray: where it starts on the base, where it met the ground, and what is needed
        /// to rebuild its profile later.
        /// </summary>
        private class GradingRib
        {
            /// <summary>
            /// Plan position on the base with Z from the Z sensor; every design height of the
            /// profile is measured from this Z.
            /// </summary>
            public Point3d BasePt { get; set; }
            /// <summary>
            /// Interpolated meeting point with the ground; its Z is the design profile Z at that
            /// distance, not the sampled ground Z.
            /// </summary>
            public Point3d CatchPt { get; set; }
            /// <summary>
            /// Set for rays cast from a corner fan or corner bisector; FilterOverlappingRibs keeps
            /// these without testing them.
            /// </summary>
            public bool IsCorner { get; set; }
            /// <summary>
            /// True when the ground 0.1 out from the base is above the base Z, so the slope climbs;
            /// false makes it descend.
            /// </summary>
            public bool IsCut { get; set; }
            /// <summary>
            /// Unit plan vector the ray travels along, used again to place profile points and
            /// volume slices.
            /// </summary>
            public Vector2d Direction { get; set; }
            /// <summary>
            /// Multiplies the slope ratio and divides the bench width; 1.0 for ordinary and fan
            /// rays, the cosine of half the angle between the outward normals for bisector rays.
            /// </summary>
            public double SlopeAdjustment { get; set; }
        }

        /// <summary>
        /// Returns the default result when no base or surface is given, when the base can't be read
        /// as an Entity, or for an unsupported type; an exception inside the main try is reported,
        /// the transaction is aborted and whatever was already filled in is returned.
        /// </summary>
        public GradingResult CalculateGrading(GradingParameters parameters)
        {
            // Decides whether a station distance is graded. A start above the end means the range
            // wraps through distance 0, e.g. start 80 and end 20 on a 100-long closed line keeps
            // 0–20 and 80–100; the 0.0001 margin keeps the exact bounds.
            bool IsInRegion(double d)
            {
                // With region grading off every station is graded.
                if (!parameters.GradeRegionOnly) return true;
                if (parameters.StartDistance <= parameters.EndDistance)
                {
                    return d >= parameters.StartDistance - 0.0001 && d <= parameters.EndDistance + 0.0001;
                }
                else
                {
                    return d >= parameters.StartDistance - 0.0001 || d <= parameters.EndDistance + 0.0001;
                }
            }

            GradingResult result = new GradingResult();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ObjectId baseId = parameters.BasePolylineId;

            // Nothing is computed without a base and a surface name.
            if (baseId.IsNull || string.IsNullOrEmpty(parameters.TargetSurfaceName))
                return result;

            // Filled by the corner and station shots in station order; reordered for a wrapping
            // region and then filtered.
            List<GradingRib> allRawRibs = new List<GradingRib>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Declared outside the try so the finally block can dispose it whether or not
                // grading succeeds.
                Polyline pl = null;
                try
                {
                    // The base may be any entity; only Polyline, Polyline3d and FeatureLine are
                    // accepted below.
                    Entity baseEnt = tr.GetObject(parameters.BasePolylineId, OpenMode.ForRead) as Entity;
                    if (baseEnt == null) return result;

                    // Plan polyline that every distance, tangent, extent and area computation
                    // works on; it is rebuilt from points unless the base is already a 2D
                    // polyline.
                    pl = new Polyline();
                    List<Point3d> source3dPoints = new List<Point3d>();
                    // Running Z extremes of the source points, reported as the pad elevation
                    // range.
                    double minZ = double.MaxValue;
                    double maxZ = double.MinValue;

                    // A 2D polyline is cloned and flattened to elevation 0; its single elevation
                    // becomes both extremes and is later returned by the Z sensor for every point.
                    if (baseEnt is Polyline oldPl)
                    {
                        // The empty polyline is discarded before the clone replaces it.
                        pl.Dispose();
                        pl   = oldPl.Clone() as Polyline;
                        pl.Elevation = 0.0;
                        minZ = oldPl.Elevation;
                        maxZ = oldPl.Elevation;
                    }
                    else
                    {
                        // Collects 3D points in travel order from a 3D polyline or feature line;
                        // they later give both the plan vertices and the Z profile.
                        List<Point3d> rawPts = new List<Point3d>();
                        bool isClosed = false;

                        if (baseEnt is Polyline3d oldPl3d)
                        {
                            isClosed = oldPl3d.Closed;
                            // Vertices are read in order, keeping their Z for the Z sensor.
                            foreach (ObjectId vertId in oldPl3d)
                            {
                                PolylineVertex3d v = tr.GetObject(vertId, OpenMode.ForRead) as PolylineVertex3d;
                                rawPts.Add(v.Position);
                            }
                        }
                        else if (baseEnt is FeatureLine fl)
                        {
                            isClosed = fl.Closed;
                            DBObjectCollection explodedCollection = new DBObjectCollection();
                            // A failed explode leaves the collection empty, which falls through to
                            // reading the feature line's elevation points.
                            try { fl.Explode(explodedCollection); } catch { }

                            if (explodedCollection.Count > 0)
                            {
                                // Each exploded piece contributes its points in turn; non-3D
                                // pieces are sampled every 0.25 so curved parts become short
                                // straight plan segments.
                                foreach (DBObject flSubEnt in explodedCollection)
                                {
                                    if (flSubEnt is Polyline3d flp3d)
                                    {
                                        foreach (ObjectId vertId in flp3d)
                                        {
                                            using (PolylineVertex3d v = tr.GetObject(vertId, OpenMode.ForRead) as PolylineVertex3d)
                                                rawPts.Add(v.Position);
                                        }
                                    }
                                    else if (flSubEnt is Polyline p2d)
                                    {
                                        // Samples at 0, 0.25, 0.5 … below the length, then the
                                        // exact end point, e.g. length 0.6 gives 0, 0.25, 0.5,
                                        // 0.6.
                                        double len = p2d.Length;
                                        for (double d = 0; d < len; d += 0.25) rawPts.Add(p2d.GetPointAtDist(d));
                                        rawPts.Add(p2d.EndPoint);
                                    }
                                    else if (flSubEnt is Curve c)
                                    {
                                        // For a general curve the length is taken as the distance
                                        // at its end parameter.
                                        double len = c.GetDistanceAtParameter(c.EndParam);
                                        for (double d = 0; d < len; d += 0.25) rawPts.Add(c.GetPointAtDist(d));
                                        rawPts.Add(c.EndPoint);
                                    }
                                    // Exploded pieces are not added to the database, so each is
                                    // disposed once its points are read.
                                    flSubEnt.Dispose();
                                }
                            }
                            else
                            {
                                // Used only when exploding produced nothing.
                                var fpts = fl.GetPoints(FeatureLinePointType.ElevationPoint);
                                foreach (Point3d fpt in fpts) rawPts.Add(fpt);
                            }
                        }
                        else
                        {
                            // Any other entity type is refused and the result stays at its
                            // defaults.
                            ed.WriteMessage("\n[ERRO] Entidade não suportada!");
                            return result;
                        }

                        // Drops a point within 0.001 in plan of the last kept one, so pieces that
                        // share an end point or repeated samples don't create zero-length
                        // segments; the dropped point's Z is not used.
                        List<Point3d> validPts = new List<Point3d>();
                        for (int i = 0; i < rawPts.Count; i++)
                        {
                            if (validPts.Count > 0 && new Point2d(rawPts[i].X, rawPts[i].Y).GetDistanceTo(new Point2d(validPts[validPts.Count - 1].X, validPts[validPts.Count - 1].Y)) < 0.001) continue;
                            validPts.Add(rawPts[i]);
                        }
                        // For a closed source, a last point repeating the first in plan is
                        // removed, because closing the polyline adds that segment itself.
                        if (isClosed && validPts.Count > 2 && new Point2d(validPts[validPts.Count - 1].X, validPts[validPts.Count - 1].Y).GetDistanceTo(new Point2d(validPts[0].X, validPts[0].Y)) < 0.001) validPts.RemoveAt(validPts.Count - 1);

                        // Plan vertices and source3dPoints are filled together, so the Z sensor's
                        // segments follow the same path as the plan polyline.
                        for (int i = 0; i < validPts.Count; i++)
                        {
                            pl.AddVertexAt(i, new Point2d(validPts[i].X, validPts[i].Y), 0, 0, 0);
                            source3dPoints.Add(validPts[i]);
                            if (validPts[i].Z < minZ) minZ = validPts[i].Z;
                            if (validPts[i].Z > maxZ) maxZ = validPts[i].Z;
                        }

                        // With fewer than three distinct points the polyline stays open even for a
                        // closed source; otherwise the first point is appended again so the Z
                        // sensor also sees the closing segment.
                        if (isClosed && validPts.Count > 2)
                        {
                            pl.Closed = true;
                            source3dPoints.Add(validPts[0]);
                        }
                    }

                    // Covers the case with no points at all, where the extremes would still hold
                    // their starting sentinels.
                    if (minZ == double.MaxValue) minZ = 0;
                    if (maxZ == double.MinValue) maxZ = 0;
                    result.PadMinElevation = minZ;
                    result.PadMaxElevation = maxZ;

                    // Z lookup used for every base point: a 2D base returns its elevation;
                    // otherwise the point is projected in plan onto each source segment and the Z
                    // of the nearest projection is interpolated. E.g. segment (0,0,10)–(10,0,20)
                    // and point (4,3): t = 0.4, projection (4,0), Z = 14.
                    Func<Point3d, double> ZSensor = (pt) =>
                    {
                        if (baseEnt is Polyline basePl) return basePl.Elevation;
                        // Without source points the Z is 0.
                        if (source3dPoints == null || source3dPoints.Count == 0) return 0.0;
                        
                        double minDistance = double.MaxValue;
                        // Fallback when every segment is degenerate: the first point's Z.
                        double closestZ = source3dPoints[0].Z;

                        for (int i = 0; i < source3dPoints.Count - 1; i++)
                        {
                            Point3d p1 = source3dPoints[i];
                            Point3d p2 = source3dPoints[i + 1];

                            double dx = p2.X - p1.X;
                            double dy = p2.Y - p1.Y;
                            double segmentLengthSq = dx * dx + dy * dy;

                            // Segments shorter than about 0.0001 are skipped so the projection
                            // never divides by zero.
                            if (segmentLengthSq < 1e-8) continue;

                            double t = ((pt.X - p1.X) * dx + (pt.Y - p1.Y) * dy) / segmentLengthSq;
                            // Clamping keeps the projection on the segment, so a point beyond an
                            // end takes that end's Z.
                            t = Math.Max(0.0, Math.Min(1.0, t)); 

                            double projX = p1.X + t * dx;
                            double projY = p1.Y + t * dy;
                            double distSq = (pt.X - projX) * (pt.X - projX) + (pt.Y - projY) * (pt.Y - projY);

                            // Only a strictly smaller distance replaces the best, so at equal
                            // distance the earlier segment's Z is kept.
                            if (distSq < minDistance)
                            {
                                minDistance = distSq;
                                closestZ = p1.Z + t * (p2.Z - p1.Z);
                            }
                        }
                        return closestZ;
                    };

                    // Amostra a linha base entre duas distâncias (a cada 0,5 e nos vértices), com a cota lida pelo sensor de Z.
                    List<Point3d> SampleBoundaryCurve(double startD, double endD, bool forward)
                    {
                        // Distances are collected first and turned into points afterwards. Forward
                        // example: start 1.2, end 3.0 and a vertex at 2.0 give 1.2, 1.7, 2.0, 2.2,
                        // 2.7, 3.0.
                        List<double> sampleDistances = new List<double>();
                        double sampleStep = 0.5;

                        if (forward)
                        {
                            for (double sd = startD; sd < endD; sd += sampleStep) sampleDistances.Add(sd);
                            sampleDistances.Add(endD);

                            // Integer parameters between the two distances are vertices; only
                            // those strictly inside the range are added, since both ends are
                            // already present.
                            int firstParam = (int)Math.Ceiling(pl.GetParameterAtDistance(startD));
                            int lastParam = (int)Math.Floor(pl.GetParameterAtDistance(endD));
                            for (int k = firstParam; k <= lastParam; k++)
                            {
                                double vertexD = pl.GetDistanceAtParameter(k);
                                if (vertexD > startD && vertexD < endD) sampleDistances.Add(vertexD);
                            }
                            sampleDistances.Sort();
                        }
                        else
                        {
                            // Backward sampling steps down from startD; vertices are found between
                            // the floor and ceiling parameters, and the list is sorted then
                            // reversed so it runs from start to end.
                            for (double sd = startD; sd > endD; sd -= sampleStep) sampleDistances.Add(sd);
                            sampleDistances.Add(endD);

                            int firstParam = (int)Math.Floor(pl.GetParameterAtDistance(startD));
                            int lastParam = (int)Math.Ceiling(pl.GetParameterAtDistance(endD));
                            for (int k = firstParam; k >= lastParam; k--)
                            {
                                double vertexD = pl.GetDistanceAtParameter(k);
                                if (vertexD < startD && vertexD > endD) sampleDistances.Add(vertexD);
                            }
                            sampleDistances.Sort();
                            sampleDistances.Reverse();
                        }

                        List<Point3d> sampled = new List<Point3d>();
                        // Sentinel far below any distance so the first sample is kept; later ones
                        // within 0.001 of the previous kept one are skipped, which removes a
                        // vertex that coincides with a stepped sample.
                        double lastSampleD = -999;
                        foreach (double sd in sampleDistances)
                        {
                            if (Math.Abs(sd - lastSampleD) > 0.001)
                            {
                                // Distances are clamped to the polyline length; if the point
                                // lookup still throws, the end point is used.
                                double clampedD = Math.Max(0, Math.Min(sd, pl.Length));
                                Point3d samplePt;
                                try { samplePt = pl.GetPointAtDist(clampedD); }
                                catch { samplePt = pl.GetPointAtParameter(pl.EndParam); }

                                // The plan point takes its Z from the sensor, so boundary lines
                                // follow the source elevations rather than the flattened polyline.
                                sampled.Add(new Point3d(samplePt.X, samplePt.Y, ZSensor(samplePt)));
                                lastSampleD = sd;
                            }
                        }
                        return sampled;
                    }

                    // Station spacing with a floor of 0.01, the same value as the duplicate
                    // tolerance of the station loop.
                    double resStep = parameters.ResolutionStep > 0.01 ? parameters.ResolutionStep : 0.01;
                    double totalLength = pl.Length;
                    // Orientation decides which side of the tangent is outward for every ray.
                    bool isClockwise = IsClockwise(pl);

                    // Garante que os limites inicial e final estão na ordem correta para o loop de tesseluação.
                    if (parameters.GradeRegionOnly && !pl.Closed)
                    {
                        // For an open line a reversed range is swapped on the caller's parameters
                        // object, so everything after this, including IsInRegion and the region
                        // outlines, sees start ≤ end; a closed line keeps the reversed order to
                        // mean a wrap through distance 0.
                        if (parameters.StartDistance > parameters.EndDistance)
                        {
                            double tempD = parameters.StartDistance;
                            parameters.StartDistance = parameters.EndDistance;
                            parameters.EndDistance = tempD;
                        }
                    }

                    // ========================================================
                    // ARQUITETURA DE RECORTE E SLICING EXATO DA MALHA
                    // ========================================================
                    Extents3d ext = pl.GeometricExtents;
                    // The cache spans the plan extents grown by MAX_SEARCH_DISTANCE on each side,
                    // matching the longest ray.
                    SurfaceCache cache = _civilService.GetSurfaceCache(parameters.TargetSurfaceName, ext.MinPoint.X - MAX_SEARCH_DISTANCE, ext.MinPoint.Y - MAX_SEARCH_DISTANCE, ext.MaxPoint.X + MAX_SEARCH_DISTANCE, ext.MaxPoint.Y + MAX_SEARCH_DISTANCE);
                    
                    // Stations: every vertex distance, regular steps of resStep, the full length
                    // on a closed line, and the region bounds when grading a region.
                    List<double> criticalDistances = new List<double>();
                    // Vertex distances are added so corners become stations even when they fall
                    // between regular steps.
                    for(int i = 0; i < pl.NumberOfVertices; i++) criticalDistances.Add(pl.GetDistanceAtParameter(i));
                    
                    // Adiciona a discretização da linha base (para a borda da terraplanagem)
                    for (double d = 0; d < totalLength; d += resStep) criticalDistances.Add(d);
                    // On a closed line the full length gives one more station at the seam, shot
                    // from the end of the closing segment.
                    if (pl.Closed) criticalDistances.Add(totalLength);
                    
                    // Garante que a exata Região Inicial e a Região Final estejam na lista 
                    // para que o Motor gere NotchPts não nulos nestes extremos e desenhe as Cristas.
                    if (parameters.GradeRegionOnly)
                    {
                        criticalDistances.Add(parameters.StartDistance);
                        criticalDistances.Add(parameters.EndDistance);
                    }

                    // Sorting puts stations in travel order; the rib list inherits this order.
                    criticalDistances.Sort();

                    // Last station that was actually shot; stations skipped as out of region don't
                    // update it.
                    double lastD = -999;
                    foreach (double d in criticalDistances)
                    {
                        // A station within 0.01 of the last shot one, such as a regular step
                        // landing on a vertex, is dropped.
                        if (Math.Abs(d - lastD) < 0.01) continue; // Pula duplicatas exatas
                        if (!IsInRegion(d)) continue;

                        bool isExactVertex = false;
                        int vertexIndex = -1;

                        // A station within 0.01 of a vertex distance is treated as that vertex;
                        // the first matching index wins.
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            if (Math.Abs(d - pl.GetDistanceAtParameter(i)) < 0.01)
                            {
                                isExactVertex = true;
                                vertexIndex = i;
                                break;
                            }
                        }

                        if (isExactVertex)
                        {
                            // Vertices take the corner path; when it declines (turn below the
                            // corner threshold, or an error) a plain perpendicular shot is made
                            // instead.
                            if (!ProcessCornerVertex(pl, vertexIndex, isClockwise, parameters, allRawRibs, cache, ZSensor, ed))
                                ShootAtDistance(pl, d, isClockwise, parameters, allRawRibs, cache, ZSensor, ed);
                        }
                        else
                        {
                            ShootAtDistance(pl, d, isClockwise, parameters, allRawRibs, cache, ZSensor, ed);
                        }
                        lastD = d;
                    }

                    // Reordena: nervuras do trecho principal seguidas das nervuras após a emenda.
                    if (parameters.GradeRegionOnly && pl.Closed && parameters.StartDistance > parameters.EndDistance)
                    {
                        // For a closed line with a wrapping range the sorted ribs start at 0 and
                        // jump to the start bound; this splits them so the list runs continuously
                        // from the start bound round the seam to the end bound. E.g. start 80, end
                        // 20 on length 100: ribs 0–20 go to wrapRibs, 80–100 to mainRibs, giving
                        // 80…100 then 0…20.
                        List<GradingRib> mainRibs = new List<GradingRib>();
                        List<GradingRib> wrapRibs = new List<GradingRib>();

                        foreach (GradingRib rib in allRawRibs)
                        {
                            double baseD = 0;
                            // Each rib's base distance is recovered from its plan point; if that
                            // lookup throws, the rib counts as distance 0.
                            try { baseD = pl.GetDistAtPoint(pl.GetClosestPointTo(new Point3d(rib.BasePt.X, rib.BasePt.Y, 0), false)); } catch { }

                            // A rib on the seam itself (distance 0) cast after the main span is the one
                            // at the total length, and ends the main span.
                            if (baseD <= parameters.EndDistance + 0.1 && !(baseD < 0.001 && mainRibs.Count > 0))
                                wrapRibs.Add(rib);
                            else
                                mainRibs.Add(rib);
                        }

                        // Main span first, then the ribs past the seam.
                        allRawRibs.Clear();
                        allRawRibs.AddRange(mainRibs);
                        allRawRibs.AddRange(wrapRibs);
                    }

                    // A correção topológica espacial anula falsos-positivos do rolamento suave da superfície.
                    List<GradingRib> finalRibs = FilterOverlappingRibs(allRawRibs, pl, ed);

                    // Collects catch points in rib order; for a region or a closed line it is
                    // later closed into a ring.
                    Point3dCollection daylightLine = new Point3dCollection();
                    double padCut = 0;
                    double padFill = 0;

                    // Volume over the pad itself, from surface triangles inside the plan polyline,
                    // seeds the totals before slope strips are added.
                    CalculatePadVolume(pl, cache, ZSensor, out double pCut, out double pFill, ed);
                    padCut += pCut;
                    padFill += pFill;

                    // Gera os volumes para cada rib raiz
                    List<List<Point3d>> allProfiles = new List<List<Point3d>>();
                    // Each surviving rib yields one profile, one entry in the cut or fill lines,
                    // one daylight point and, paired with its successor, one volume strip.
                    for (int i = 0; i < finalRibs.Count; i++)
                    {
                        GradingRib g = finalRibs[i];
                        
                        // Plan length of the rib, which BuildProfile uses to place the final catch
                        // point.
                        double catchDist = new Point2d(g.BasePt.X, g.BasePt.Y).GetDistanceTo(new Point2d(g.CatchPt.X, g.CatchPt.Y));
                        List<Point3d> profilePoints = BuildProfile(g.BasePt, g.Direction, catchDist, g.IsCut, parameters, g.SlopeAdjustment, g.CatchPt.Z);
                        
                        allProfiles.Add(profilePoints);

                        Point3dCollection profileLine = new Point3dCollection();
                        foreach (var p in profilePoints) profileLine.Add(p);
                        
                        // Cut and fill profiles go to separate collections according to the rib's
                        // side.
                        if (g.IsCut) result.CutLines.Add(profileLine);
                        else result.FillLines.Add(profileLine);

                        daylightLine.Add(g.CatchPt);

                        // Volumes Quantitativos usando Trapézios
                        if (i < finalRibs.Count - 1)
                        {
                            // Strip volume between this rib and the next: both are walked outward
                            // in 0.5 slices up to the longer catch distance, and each slice adds
                            // the mean design-minus-ground height times the plan width between the
                            // ribs times the slice length; an exception drops only this strip.
                            try 
                            {
                                GradingRib g1 = finalRibs[i];
                                GradingRib g2 = finalRibs[i + 1];

                                double catchDist1 = new Point2d(g1.BasePt.X, g1.BasePt.Y).GetDistanceTo(new Point2d(g1.CatchPt.X, g1.CatchPt.Y));
                                double catchDist2 = new Point2d(g2.BasePt.X, g2.BasePt.Y).GetDistanceTo(new Point2d(g2.CatchPt.X, g2.CatchPt.Y));
                                
                                double maxSearchDist = Math.Max(catchDist1, catchDist2);
                                double step = 0.5; // Resolução da integração trapezoidal
                                
                                for (double d = 0; d < maxSearchDist; d += step)
                                {
                                    // The last slice is shortened to end at the longer catch
                                    // distance, e.g. a maximum of 1.2 gives slices 0–0.5, 0.5–1.0
                                    // and 1.0–1.2 with midpoints 0.25, 0.75 and 1.1.
                                    double chunkLen = Math.Min(d + step, maxSearchDist) - d;
                                    double midD = d + chunkLen / 2.0;
                                    
                                    // A rib shorter than the midpoint stays at its catch point, so
                                    // the strip narrows toward the longer rib.
                                    double dL = Math.Min(midD, catchDist1);
                                    double dR = Math.Min(midD, catchDist2);

                                    double x1 = g1.BasePt.X + g1.Direction.X * dL;
                                    double y1 = g1.BasePt.Y + g1.Direction.Y * dL;
                                    
                                    double x2 = g2.BasePt.X + g2.Direction.X * dR;
                                    double y2 = g2.BasePt.Y + g2.Direction.Y * dR;
                                    
                                    // Slice width: plan distance between the two rib points at
                                    // this midpoint.
                                    double currentChunkLen = new Point2d(x1, y1).GetDistanceTo(new Point2d(x2, y2));

                                    // Design Z at each rib point, from the same profile rule that
                                    // placed the catch points.
                                    double dzProjectLeft = g1.BasePt.Z + GetProfileZ(dL, g1.IsCut, parameters, g1.SlopeAdjustment);
                                    double dzProjectRight = g2.BasePt.Z + GetProfileZ(dR, g2.IsCut, parameters, g2.SlopeAdjustment);

                                    double dzGroundLeft = cache.GetElevationAt(x1, y1);
                                    double dzGroundRight = cache.GetElevationAt(x2, y2);

                                    // Where the cache has no ground the design Z is used, so that
                                    // side contributes zero height.
                                    if (double.IsNaN(dzGroundLeft)) dzGroundLeft = dzProjectLeft;
                                    if (double.IsNaN(dzGroundRight)) dzGroundRight = dzProjectRight;

                                    double diffA = dzProjectLeft - dzGroundLeft;
                                    double diffB = dzProjectRight - dzGroundRight;

                                    if (midD > catchDist1) diffA = 0.0; // se o rib acabou (corda), a extrusão deste ponto é o CatchPt.Z
                                    if (midD > catchDist2) diffB = 0.0;

                                    double avgDiff = (diffA + diffB) / 2.0;
                                    
                                    // A positive mean (design above ground) is fill, a negative
                                    // one cut. E.g. heights 0.4 and 0.2, width 2.0 and slice 0.5
                                    // give 0.3 × 2.0 × 0.5 = 0.3 of fill.
                                    double volInc = Math.Abs(avgDiff) * currentChunkLen * chunkLen;
                                    if (avgDiff > 0) padFill += volInc;
                                    else if (avgDiff < 0) padCut += volInc;
                                }
                            }
                            catch { }
                        }
                    }

                    // Desenha as "cristas" longitudinais (onde um estaqueamento do plano de talude encaixa com outro)
                    int maxPts = 0;
                    // Crest rows go up to the longest profile; shorter profiles end their crests
                    // earlier.
                    foreach (var p in allProfiles) if (p.Count > maxPts) maxPts = p.Count;
                    // Crests wrap from the last rib back to the first only for a closed line
                    // graded all round.
                    bool isClosedLoop = pl.Closed && !parameters.GradeRegionOnly;

                    // Pula i=0 (base) e último i (CatchPoint) para não duplicar este PolyLine com as faces cortes e não criar pontas soltas
                    for (int i = 1; i < maxPts - 1; i++)
                    {
                        // One pass per intermediate profile index i, e.g. a profile of base, bench
                        // top, bench end and catch feeds rows 1 and 2.
                        Point3dCollection featureLine = new Point3dCollection();
                        // r equal to the profile count is the extra pass that returns to rib 0 on
                        // a closed loop.
                        for (int r = 0; r <= allProfiles.Count; r++)
                        {
                            if (!isClosedLoop && r == allProfiles.Count) break; // Não conecta a ponta final com a inicial se for um talude livre

                            int rIdx = r == allProfiles.Count ? 0 : r; // Loop fechado retornando ao primeiro rib
                            var prof = allProfiles[rIdx];
                            
                            // Check if this segment represents a transition between cut and fill (daylight intersection)
                            bool isTransition = false;
                            // A change between cut and fill from the previous rib ends the current
                            // crest; on the wrap pass the previous rib is the last one.
                            if (r > 0)
                            {
                                int prevIdx = r - 1;
                                if (finalRibs[rIdx].IsCut != finalRibs[prevIdx].IsCut)
                                {
                                    isTransition = true;
                                }
                            }

                            // Se for transição, fecha a linha atual e inicia uma nova linha, mas sem criar "corda" entre os pontos de emenda.
                            // Isso independe do índice i, pois os pontos de emenda ficam sempre à mesma altura ou com desvios extremos.
                            if (isTransition)
                            {
                                if (featureLine.Count > 0)
                                {
                                    // A crest is kept only when it has at least two points.
                                    if (featureLine.Count > 1) result.FeatureLines.Add(featureLine);
                                    featureLine = new Point3dCollection();
                                }
                            }

                            // Index i is used only where it is an interior point of this profile;
                            // at or past the catch point the crest is closed, so crests stop short
                            // of daylight points.
                            if (i < prof.Count - 1)
                                featureLine.Add(prof[i]);
                            else
                            {
                                // Fim das nervuras. Fecha a crista atual
                                if (featureLine.Count > 1) result.FeatureLines.Add(featureLine);
                                featureLine = new Point3dCollection();
                            }
                        }
                        // Keeps the row's last open crest.
                        if (featureLine.Count > 1) result.FeatureLines.Add(featureLine);
                    }

                    // Desenha a "Terra Original" na região sendo terraplanada como solicitado
                    if (parameters.GradeRegionOnly)
                    {
                        // Base outline of the graded range with source Z; for a wrapping range it
                        // runs from the start bound to the end of the line, then from 0 to the end
                        // bound, skipping the seam point's repeat.
                        Point3dCollection baseRegionLine = new Point3dCollection();
                        double actualStart = parameters.StartDistance;
                        double actualEnd = parameters.EndDistance;

                        if (pl.Closed && actualStart > actualEnd)
                        {
                            foreach (Point3d p in SampleBoundaryCurve(actualStart, totalLength, true)) baseRegionLine.Add(p);
                            List<Point3d> sideB = SampleBoundaryCurve(0.0, actualEnd, true);
                            for (int i = 1; i < sideB.Count; i++) baseRegionLine.Add(sideB[i]);
                        }
                        else
                        {
                            // Swapped locally only; for an open line the bounds were already
                            // ordered earlier.
                            if (actualStart > actualEnd) { double temp = actualStart; actualStart = actualEnd; actualEnd = temp; }
                            foreach (Point3d p in SampleBoundaryCurve(actualStart, actualEnd, true)) baseRegionLine.Add(p);
                        }
                        result.BaseRegionLine = baseRegionLine;
                    }

                    // A daylight outline needs at least two catch points.
                    if (daylightLine.Count > 1)
                    {
                        // For a region the catch points are closed into a ring: down the last
                        // profile to its base, along the base back to the start bound (round the
                        // ungraded part of a closed line, or back along the graded base of an open
                        // one), up the first profile and back to the first catch point.
                        if (parameters.GradeRegionOnly && allProfiles.Count > 0)
                        {
                            double actualStart = parameters.StartDistance;
                            double actualEnd = parameters.EndDistance;

                            // Copies, so reversing doesn't alter the stored profiles.
                            List<Point3d> notchLine = new List<Point3d>(allProfiles[allProfiles.Count - 1]);
                            notchLine.Reverse();
                            List<Point3d> endCatchPoints = new List<Point3d>(allProfiles[0]);

                            // Index 0 after reversing is the last catch point already in the list;
                            // each sampled part below likewise skips its first point, which
                            // repeats the previous end.
                            for (int i = 1; i < notchLine.Count; i++)
                            {
                                daylightLine.Add(notchLine[i]);
                            }

                            if (pl.Closed)
                            {
                                if (actualStart <= actualEnd)
                                {
                                    List<Point3d> part1 = SampleBoundaryCurve(actualEnd, totalLength, true);
                                    for (int i = 1; i < part1.Count; i++) daylightLine.Add(part1[i]);

                                    List<Point3d> part2 = SampleBoundaryCurve(0.0, actualStart, true);
                                    for (int i = 1; i < part2.Count; i++) daylightLine.Add(part2[i]);
                                }
                                else
                                {
                                    List<Point3d> part1 = SampleBoundaryCurve(actualEnd, actualStart, true);
                                    for (int i = 1; i < part1.Count; i++) daylightLine.Add(part1[i]);
                                }
                            }
                            else
                            {
                                // The bounds are ordered here, so walking backward from the end
                                // bound to the start bound returns along the graded base.
                                List<Point3d> part = SampleBoundaryCurve(actualEnd, actualStart, false);
                                for (int i = 1; i < part.Count; i++) daylightLine.Add(part[i]);
                            }

                            // Index 0 of the first profile is its base point at the start bound,
                            // which the base sampling just added.
                            for (int i = 1; i < endCatchPoints.Count; i++)
                            {
                                daylightLine.Add(endCatchPoints[i]);
                            }

                            // Repeats the first point to close the ring.
                            daylightLine.Add(daylightLine[0]);
                            result.DaylightLine = daylightLine;
                        }
                        else if (pl.Closed)
                        {
                            // A closed line graded all round closes its catch points into a ring.
                            daylightLine.Add(daylightLine[0]);
                            result.DaylightLine = daylightLine;
                        }
                        else
                        {
                            // An open line graded along its whole length keeps the catch points as
                            // an open chain.
                            result.DaylightLine = daylightLine;
                        }

                        // Plan area of whichever outline was stored; an open chain is measured as
                        // if closed by its chord.
                        result.PadArea2D = CalculatePolygonArea2D(result.DaylightLine);
                    }

                    // Totals include the pad triangles and every slope strip.
                    result.CutVolume = padCut;
                    result.FillVolume = padFill;
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    // The message includes the stack; aborting discards the transaction while the
                    // partly filled result is still returned below.
                    ed.WriteMessage($"\n[ERRO FATAL NO MOTOR PRINCIPAL]: {ex.Message}\nStack: {ex.StackTrace}");
                    tr.Abort();
                }
                finally
                {
                    // The plan polyline (new or cloned) is never added to the drawing.
                    pl?.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Constrói o array de pontos desenhado na sessão, contendo as quebras/bermas (se ativadas).
        /// </summary>
        private List<Point3d> BuildProfile(Point3d startPt, Vector2d dir, double catchDist, bool isCut, GradingParameters p, double slopeAdjustment, double catchZ)
        {
            // Every return path starts with the base point and ends with the catch point; bench
            // breaks are inserted between them only when benches are on for this side.
            List<Point3d> pts = new List<Point3d>();
            pts.Add(startPt);

            bool useBench = isCut ? p.UseCutBenches : p.UseFillBenches;

            if (!useBench)
            {
                // Talude SEM Berma: linha reta do ponto base até o ponto de captura
                pts.Add(new Point3d(startPt.X + dir.X * catchDist, startPt.Y + dir.Y * catchDist, catchZ));
                return pts;
            }

            // Se usa Berma, desenha até o catchDist quebrando os passos - considerando os multiplicadores em curva!
            // Na base da geometria (pl) o talud projetado é o valor multiplicado
            double slopeRatio  = (isCut ? p.CutSlopePercent : p.FillSlopePercent) / 100.0 * slopeAdjustment;
            // Cut rises, fill drops.
            double zDir        = isCut ? 1.0 : -1.0;

            // Each slope run climbs or drops maxHeight before a bench starts.
            double maxHeight   = isCut ? p.CutMaxHeight : p.FillMaxHeight;
            // Bench width and bench slope are scaled by the same adjustment as in GetProfileZ, so
            // breaks land where that function's heights change rate.
            double benchWidth  = (isCut ? p.CutBenchWidth : p.FillBenchWidth) / slopeAdjustment;
            double benchRatio  = (isCut ? p.CutBenchSlopePercent : p.FillBenchSlopePercent) / 100.0 * slopeAdjustment;

            if (slopeRatio < 0.00001) // proteção contra slope zero
            {
                pts.Add(new Point3d(startPt.X + dir.X * catchDist, startPt.Y + dir.Y * catchDist, catchZ));
                return pts;
            }

            // Horizontal length of one slope run, e.g. maxHeight 2 at 50% slope gives 4.
            double heightToTravel = maxHeight / slopeRatio;
            double currentProjectedDist = 0.0;
            double currentZ = startPt.Z;

            // Alternates slope runs and benches while the next break stays at least 0.005 short of
            // the catch. E.g. cut, 50%, maxHeight 2, bench width 1, flat bench, catch at 10:
            // breaks at 4 (Z+2), 5 (Z+2) and 9 (Z+4); the bench to 10 doesn't fit, so the catch
            // point ends the list.
            while (currentProjectedDist < catchDist)
            {
                // Quebra 1: Chega no Topo da Berma
                if (currentProjectedDist + heightToTravel < catchDist - 0.005)
                {
                    currentProjectedDist += heightToTravel;
                    currentZ += (zDir * maxHeight);
                    pts.Add(new Point3d(startPt.X + dir.X * currentProjectedDist, startPt.Y + dir.Y * currentProjectedDist, currentZ));
                }
                else
                {
                    break;
                }

                // Quebra 2: Fim da largura da Berma
                if (currentProjectedDist + benchWidth < catchDist - 0.005)
                {
                    currentProjectedDist += benchWidth;
                    currentZ += (zDir * (benchWidth * benchRatio));
                    pts.Add(new Point3d(startPt.X + dir.X * currentProjectedDist, startPt.Y + dir.Y * currentProjectedDist, currentZ));
                }
                else
                {
                    break;
                }
            }

            // Fechamento Final (Cata a superfície)
            pts.Add(new Point3d(startPt.X + dir.X * catchDist, startPt.Y + dir.Y * catchDist, catchZ));

            return pts;
        }

        /// <summary>
        /// Calcula a área projetada em planta da polilinha final de terraplenagem (DaylightLine).
        /// </summary>
        private double CalculatePolygonArea2D(Point3dCollection pts)
        {
            // Fewer than three points enclose no area.
            if (pts == null || pts.Count < 3) return 0.0;
            
            double area = 0.0;
            // Shoelace sum over consecutive pairs including last to first; when the ring already
            // repeats its first point, that closing term is zero.
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p1 = pts[i];
                Point3d p2 = pts[i == pts.Count - 1 ? 0 : i + 1]; // O algoritmo de área geométrica calcula o wraparound, se for polígono
                area += (p1.X * p2.Y) - (p2.X * p1.Y);
            }
            // The absolute value makes the outline's direction irrelevant.
            return Math.Abs(area / 2.0);
        }

        /// <summary>
        /// Correção de Sobreposição Espacial:
        /// Compara, em planta, o comprimento de cada Rib com a distância do seu ponto de captura até a linha base.
        /// Se o ponto de captura estiver mais próximo de outro trecho da linha base do que do seu próprio ponto base,
        /// o Rib é descartado da lista final para desenhar apenas os limites mais externos da fronteira de terraplanagem.
        /// </summary>
        private List<GradingRib> FilterOverlappingRibs(List<GradingRib> rawRibs, Curve baseCurve, Editor ed)
        {
            // Keeps corner rays and any ray whose catch point is no more than OVERLAP_TOL closer
            // to some part of the base than to its own base point. E.g. a rib 10 long whose catch
            // point lies 6 from another side of the base is dropped; at 9.97 it is kept.
            List<GradingRib> filtered = new List<GradingRib>();
            double OVERLAP_TOL = 0.05; // 5cm de tolerância, o que bypassa "empates" acidentais às extremidades microplanas
            foreach (var rib in rawRibs)
            {
                if (rib.IsCorner) { filtered.Add(rib); continue; } // os cantos de geometria dura JAMAIS podem ser removidos

                double distOriented = new Point2d(rib.BasePt.X, rib.BasePt.Y).GetDistanceTo(new Point2d(rib.CatchPt.X, rib.CatchPt.Y));
                // If the closest-point lookup throws, the rib is measured against its own length
                // and kept.
                double distClosest = distOriented;

                try
                {
                    // The catch point is flattened to Z 0 to match the plan polyline.
                    Point3d closestP = baseCurve.GetClosestPointTo(new Point3d(rib.CatchPt.X, rib.CatchPt.Y, 0), false);
                    distClosest = new Point2d(rib.CatchPt.X, rib.CatchPt.Y).GetDistanceTo(new Point2d(closestP.X, closestP.Y));
                }
                catch { }

                // Se a distância para o lado ERRADO for significativamente menor que a distância do lado correto 
                // (desconto da tolerância), o talude é historicamente espúrio e descartado silenciosamente.
                if (distClosest >= distOriented - OVERLAP_TOL)
                {
                    filtered.Add(rib);
                }
            }
            return filtered;
        }

        /// <summary>
        /// Handles a station on vertex i and returns false to let the caller shoot a plain
        /// perpendicular instead, when the turn is below the corner threshold or when anything
        /// throws.
        /// </summary>
        private bool ProcessCornerVertex(Polyline pl, int i, bool isClockwise, GradingParameters parameters, List<GradingRib> rawRibs, SurfaceCache cache, Func<Point3d, double> zSensor, Editor ed)
        {
            try 
            {
                // Plan point of the vertex; its Z comes from the sensor.
                Point3d pt = pl.GetPoint3dAt(i);
                double ptZ = zSensor(pt);
                Point3d ptWithZ = new Point3d(pt.X, pt.Y, ptZ);

                int n = pl.NumberOfVertices;
                Vector3d dIn;
                Vector3d dOut;

                // Directions just before and after the vertex are sampled 0.00001 parameter away;
                // on a closed line vertex 0's incoming side is the end of the closing segment.
                if (pl.Closed)
                {
                    dIn = pl.GetFirstDerivative(i == 0 ? pl.EndParam - 0.00001 : i - 0.00001);
                    dOut = pl.GetFirstDerivative(i + 0.00001);
                }
                else
                {
                    // An open end has only one side, so both directions match and the turn angle
                    // is zero, which sends the caller to a plain shot.
                    if (i == 0)
                    {
                        dOut = pl.GetFirstDerivative(0.00001);
                        dIn = dOut;
                    }
                    else if (i == n - 1)
                    {
                        dIn = pl.GetFirstDerivative(i - 0.00001);
                        dOut = dIn;
                    }
                    else
                    {
                        dIn = pl.GetFirstDerivative(i - 0.00001);
                        dOut = pl.GetFirstDerivative(i + 0.00001);
                    }
                }

                Vector2d vIn  = new Vector2d(dIn.X, dIn.Y).GetNormal();
                Vector2d vOut = new Vector2d(dOut.X, dOut.Y).GetNormal();

                double dot   = vIn.DotProduct(vOut);
                dot          = Math.Max(-1.0, Math.Min(1.0, dot));
                // Turn angle in radians; the dot product is clamped so rounding past ±1 can't
                // break Acos.
                double angle = Math.Acos(dot);

                // About 3.5 degrees; smaller turns are shot as ordinary stations.
                const double MIN_CORNER_ANGLE = 0.061;
                if (angle < MIN_CORNER_ANGLE)
                    return false;

                // COORDENADAS SEM INVERSÃO
                Vector2d outwardInBase  = isClockwise ? new Vector2d(-vIn.Y,  vIn.X) : new Vector2d(vIn.Y,  -vIn.X);
                // Left normals on a clockwise line and right normals on a counterclockwise one,
                // the same rule as ShootAtDistance, pointing away from the side the shoelace
                // orientation treats as inside.
                Vector2d outwardOutBase = isClockwise ? new Vector2d(-vOut.Y, vOut.X) : new Vector2d(vOut.Y, -vOut.X);

                // 2D cross product of the two directions; values within ±0.0001 count as no turn.
                double cross = vIn.X * vOut.Y - vIn.Y * vOut.X;
                bool leftTurn  = cross < -0.0001;
                bool rightTurn = cross >  0.0001;

                // The cross-sign test flips with orientation, so each branch means the same kind
                // of corner whichever way the line runs.
                bool isConcave = isClockwise ? leftTurn  : rightTurn;
                bool isConvex  = isClockwise ? rightTurn : leftTurn;

                // A turn past the angle threshold with a near-zero cross product, such as a
                // reversal, gets one ordinary ray along the outgoing normal.
                if (!isConcave && !isConvex)
                {
                    ShootAndAddRaw(ptWithZ, outwardOutBase, parameters, rawRibs, 1.0, false, cache);
                    return true;
                }

                // Fans rays between the two outward normals. E.g. a clockwise line turning from
                // (1,0) to (0,-1): normals at 90° and 0°, sweep 90°, 18 steps, so 19 rays every 5°
                // including both normals.
                if (isConcave)
                {
                    double angleIn  = outwardInBase.Angle;
                    double angleOut = outwardOutBase.Angle;

                    // Unwraps the outgoing angle so the sweep runs counterclockwise on a
                    // counterclockwise line and clockwise on a clockwise one.
                    if (!isClockwise)
                        while (angleOut < angleIn)  angleOut += 2 * Math.PI;
                    else
                        while (angleOut > angleIn)  angleOut -= 2 * Math.PI;

                    double sweepAngle = Math.Abs(angleOut - angleIn);
                    // At least one step, so both normals are shot even for a small sweep.
                    int numSteps = Math.Max(1, (int)Math.Ceiling(sweepAngle / (5.0 * Math.PI / 180.0)));

                    for (int step = 0; step <= numSteps; step++)
                    {
                        double currentAngle = angleIn + (angleOut - angleIn) * step / numSteps;
                        Vector2d currentDir = new Vector2d(Math.Cos(currentAngle), Math.Sin(currentAngle));

                        // Every fan ray is marked as a corner, so none is removed by the overlap
                        // filter; all use the unadjusted slope.
                        ShootAndAddRaw(ptWithZ, currentDir, parameters, rawRibs, 1.0, true, cache);
                    }
                }
                else if (isConvex)
                {
                    // One ray along the bisector of the normals; a zero-length bisector shoots
                    // nothing but still reports the corner as handled.
                    Vector2d bisector = outwardInBase + outwardOutBase;
                    if (bisector.Length > 1e-6)
                    {
                        bisector = bisector.GetNormal();
                        double halfAngle = Math.Abs(outwardInBase.GetAngleTo(outwardOutBase)) / 2.0;
                        // Along the bisector, the distance from each adjacent edge is cos(half
                        // angle) times the ray distance, so the slope is scaled by it. E.g.
                        // normals 90° apart give 0.707, so a 50% slope rises about 35.4 per 100
                        // along the bisector.
                        double slopeAdjustment = Math.Cos(halfAngle);

                        ShootAndAddRaw(ptWithZ, bisector, parameters, rawRibs, slopeAdjustment, true, cache);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Returning false lets the caller fall back to a plain shot at this station.
                ed.WriteMessage($"\n[ERRO ProcessCornerVertex (Vértice {i})]: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Decides cut or fill from the ground 0.1 out along the ray and records a rib only if a
        /// catch point is found; a ray starting off the surface records nothing.
        /// </summary>
        private void ShootAndAddRaw(Point3d pt, Vector2d dir, GradingParameters parameters, List<GradingRib> rawRibs, double slopeAdjustment, bool isCorner, SurfaceCache cache)
        {
            double dzNear = cache.GetElevationAt(pt.X + dir.X * 0.1, pt.Y + dir.Y * 0.1);
            if (double.IsNaN(dzNear)) return; // Se o rib interno já nasce fora da malha, descarta a perna

            // Ground above the base means cut, so the slope rises to meet it.
            bool isCut = dzNear > pt.Z;
            Point3d intersection = ShootRay(pt, dir, parameters, slopeAdjustment, cache, isCut);
            
            // Point3d.Origin is the no-catch value returned by ShootRay.
            if (intersection != Point3d.Origin)
            {
                rawRibs.Add(new GradingRib { BasePt = pt, CatchPt = intersection, IsCorner = isCorner, IsCut = isCut, Direction = dir, SlopeAdjustment = slopeAdjustment });
            }
        }

        /// <summary>
        /// Marches outward in SEARCH_STEP strides comparing design Z with ground Z, and returns the
        /// interpolated crossing, or Point3d.Origin when the ground leaves the cache or no crossing
        /// appears within MAX_SEARCH_DISTANCE.
        /// </summary>
        private Point3d ShootRay(Point3d startPt, Vector2d outwardDir, GradingParameters parameters, double slopeAdjustment, SurfaceCache cache, bool isCut)
        {
            double startZ = startPt.Z;
            double prevD = 0.0;
            double dDist = 0.0;
            // The previous design Z and ground Z start at the base Z and at the ground 0.1 out, at
            // distance 0.
            double prevProjZ = startZ;
            
            double prevGroundZ = cache.GetElevationAt(startPt.X + outwardDir.X * 0.1, startPt.Y + outwardDir.Y * 0.1);
            // No ground at the start means no ray.
            if (double.IsNaN(prevGroundZ)) return Point3d.Origin;

            while (dDist <= MAX_SEARCH_DISTANCE)
            {
                dDist += SEARCH_STEP;

                double cx = startPt.X + outwardDir.X * dDist;
                double cy = startPt.Y + outwardDir.Y * dDist;

                // Design Z from the shared profile rule, so catch points agree with the drawn
                // profiles and volumes.
                double projZ = startZ + GetProfileZ(dDist, isCut, parameters, slopeAdjustment);
                double groundZ = cache.GetElevationAt(cx, cy);
                
                if (double.IsNaN(groundZ)) return Point3d.Origin; // A projeção de talude varou os limites da malha sem interseção vital

                // Detecta Interseção
                if ((isCut && projZ >= groundZ) || (!isCut && projZ <= groundZ))
                {
                    // Interpolação Precisa (para o pedaço do talude baseado na sub-diferença)
                    double distDiff = dDist - prevD;
                    // The gap between ground and design shrinks from the previous probe to this
                    // one; interp is where it reaches zero. E.g. previous at 2.0 with design 10.0
                    // and ground 10.4, current at 2.5 with 10.25 and 10.2: interp = 0.4 / 0.45 ≈
                    // 0.889, crossing at ≈ 2.444.
                    double diffA = projZ - prevProjZ;
                    double diffB = groundZ - prevGroundZ;

                    double interp = (prevGroundZ - prevProjZ) / (diffA - diffB);
                    double finalD = prevD + distDiff * interp;
                    
                    // The catch point's Z is the design Z at the crossing, not the sampled ground.
                    double profZ = startZ + GetProfileZ(finalD, isCut, parameters, slopeAdjustment);
                    return new Point3d(startPt.X + outwardDir.X * finalD, startPt.Y + outwardDir.Y * finalD, profZ);
                }

                // This probe becomes the previous one for the next stride's interpolation.
                prevD = dDist;
                prevProjZ = projZ;
                prevGroundZ = groundZ;
            }
            return Point3d.Origin;
        }

        /// <summary>
        /// Shoots one ordinary ray from the point at distance d, perpendicular to the tangent on
        /// the outward side; an error is reported and no rib is added.
        /// </summary>
        private void ShootAtDistance(Polyline pl, double d, bool isClockwise, GradingParameters parameters, List<GradingRib> rawRibs, SurfaceCache cache, Func<Point3d, double> zSensor, Editor ed)
        {
            try 
            {
                // Distance is clamped to the line's length before the point and parameter lookups.
                double safeD = Math.Max(0, Math.Min(d, pl.Length));
                Point3d pt = pl.GetPointAtDist(safeD);
                double ptZ = zSensor(pt);
                Point3d ptWithZ = new Point3d(pt.X, pt.Y, ptZ);
                
                Vector3d dr = pl.GetFirstDerivative(pl.GetParameterAtDistance(safeD));
                Vector2d tangent = new Vector2d(dr.X, dr.Y).GetNormal();
                // Same outward-normal rule as ProcessCornerVertex.
                Vector2d vOut = isClockwise ? new Vector2d(-tangent.Y, tangent.X) : new Vector2d(tangent.Y, -tangent.X);
                
                ShootAndAddRaw(ptWithZ, vOut, parameters, rawRibs, 1.0, false, cache);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[ERRO ShootAtDistance (d={d:F2})]: {ex.Message}");
            }
        }

        

        /// <summary>
        /// Every cached surface triangle whose centroid falls inside the plan polygon adds its full
        /// plan area times the height between the design Z at the centroid and the triangle's mean
        /// Z; positive heights are fill. An error is reported and leaves whatever was summed so
        /// far.
        /// </summary>
        private void CalculatePadVolume(Polyline pl, SurfaceCache cache, Func<Point3d, double> zSensor, out double padCut, out double padFill, Editor ed)
        {
            padCut = 0;
            padFill = 0;
            try
            {
                // ALGORITMO CRUZAMENTO DE RAIOS (RAY CASTING)
                List<Point2d> pts = new List<Point2d>();
                // Polygon built from the vertices only, joined by straight edges.
                for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint2dAt(i));

                // Extents are moved into the cache's offset frame so triangle bounds can be
                // compared without shifting every triangle.
                double minX = pl.GeometricExtents.MinPoint.X - cache.OffsetX;
                double maxX = pl.GeometricExtents.MaxPoint.X - cache.OffsetX;
                double minY = pl.GeometricExtents.MinPoint.Y - cache.OffsetY;
                double maxY = pl.GeometricExtents.MaxPoint.Y - cache.OffsetY;

                foreach (TriangleFast tri in cache.AllTriangles)
                {
                    // Quick rejection of triangles whose bounds miss the pad's extents.
                    if (tri.MaxX < minX || tri.MinX > maxX || tri.MaxY < minY || tri.MinY > maxY) continue;

                    // CENTROIDE do triângulo na malha NormalizedMesh (onde tri.AX+OffsetX está
                    // o coordenada Xy real). Para bater com o pl.GeometricExtents, desnormaliza-se
                    // para as coordenadas reais do AutoCAD antes do ray casting.
                    double cx = (tri.AX + tri.BX + tri.CX) / 3.0;
                    double cy = (tri.AY + tri.BY + tri.CY) / 3.0;

                    // The centroid is shifted back to drawing coordinates for the polygon test and
                    // the Z sensor; a triangle crossing the boundary counts wholly or not at all
                    // by its centroid.
                    if (!IsPointInPolygon(new Point2d(cx + cache.OffsetX, cy + cache.OffsetY), pts)) continue;

                    // Plan area from the cross-product formula; the offset cancels out, so
                    // normalized coordinates give the same area.
                    double triArea = Math.Abs((tri.AX * (tri.BY - tri.CY) + tri.BX * (tri.CY - tri.AY) + tri.CX * (tri.AY - tri.BY)) / 2.0);
                    double baseTriZ = (tri.AZ + tri.BZ + tri.CZ) / 3.0;
                    double projectedZ = zSensor(new Point3d(cx + cache.OffsetX, cy + cache.OffsetY, 0));
                    double diff = projectedZ - baseTriZ;

                    // E.g. area 2.0, design 12.0 and triangle mean 11.5 give 0.5 × 2.0 = 1.0 of
                    // fill.
                    if (diff > 0) padFill += diff * triArea;
                    else padCut += Math.Abs(diff) * triArea;
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[ERRO CalculatePadVolume]: " + ex.Message);
            }
        }

        // Algoritmo clássico de Point in Polygon (Raycasting)
        private bool IsPointInPolygon(Point2d pt, List<Point2d> polygon)
        {
            // Even-odd rule: toggles for each edge whose crossing with the point's horizontal line
            // lies left of the point; j trails i so the closing edge from last to first is
            // included.
            bool inside = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                // The half-open Y test counts a vertex on the line once and never admits a
                // horizontal edge, so the division below never has a zero denominator.
                if ((polygon[i].Y < pt.Y && polygon[j].Y >= pt.Y) || (polygon[j].Y < pt.Y && polygon[i].Y >= pt.Y))
                {
                    if (polygon[i].X + (pt.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < pt.X)
                    {
                        inside = !inside;
                    }
                }
                j = i;
            }
            return inside;
        }

        /// <summary>
        /// Retorna o Z (deslocamento vertical integral) do perfil em uma distância horizontal específica em relação à nascente da polilinha base,
        /// calculando as bermas ou talude reto.
        /// </summary>
        private double GetProfileZ(double horizontalDist, bool isCut, GradingParameters p, double slopeAdjustment)
        {
            // Returns the signed height change from the base, positive for cut. Without benches it
            // is distance times slope ratio, e.g. 10 at 50% cut gives +5.
            double slopeRatio  = (isCut ? p.CutSlopePercent : p.FillSlopePercent) / 100.0 * slopeAdjustment;
            double zDir        = isCut ? 1.0 : -1.0;

            bool useBench = isCut ? p.UseCutBenches : p.UseFillBenches;

            if (!useBench)
            {
                return zDir * horizontalDist * slopeRatio;
            }

            double maxHeight   = isCut ? p.CutMaxHeight : p.FillMaxHeight;
            double benchWidth  = (isCut ? p.CutBenchWidth : p.FillBenchWidth) / slopeAdjustment;
            double benchRatio  = (isCut ? p.CutBenchSlopePercent : p.FillBenchSlopePercent) / 100.0 * slopeAdjustment;

            // A near-zero slope would make the slope run infinite, so the plain product is
            // returned.
            if (slopeRatio < 0.00001) return zDir * horizontalDist * slopeRatio;

            double heightToTravel = maxHeight / slopeRatio;
            // One cycle is a slope run plus a bench.
            double cycleLength = heightToTravel + benchWidth;
            
            // Number of complete bench cycles
            int numCycles = (int)Math.Floor(horizontalDist / cycleLength);
            // E.g. cut, 50%, maxHeight 2, bench width 1, flat bench: cycle 5; at distance 7 one
            // full cycle adds 2 and the remaining 2 on the slope adds 1, giving +3; at 4.5 the
            // remaining 0.5 lies on the bench, giving 2.
            double remainder = horizontalDist - (numCycles * cycleLength);
            
            // Accumulated height from FULL cycles
            double accumZ = numCycles * (maxHeight + (benchWidth * benchRatio));
            
            // Handle the remainder inside the current cycle
            if (remainder <= heightToTravel)
            {
                accumZ += remainder * slopeRatio;
            }
            else
            {
                accumZ += maxHeight; // finished the 1st segment (slope)
                double overflow = remainder - heightToTravel;
                accumZ += overflow * benchRatio; // the 2nd segment (bench)
            }

            return zDir * accumZ;
        }

        /// <summary>
        /// Identifica se uma polilinha foi desenhada girando no sentido Horário ou Anti-Horário.
        /// Matemática: Usa o teorema de Green (Fórmula do Cadarço, Shoelace Formula) para calcular a Área Assinada.
        /// Coordenadas no AutoCAD são X (Direita) e Y (Cima).
        /// Se a área assinada for negativa (< 0), significa que os pontos foram capturados no Sentido Horário.
        /// </summary>
        private bool IsClockwise(Polyline pl)
        {
            // Sums twice the signed area over all vertex pairs, closing last to first even for an
            // open line. E.g. (0,0), (0,1), (1,1), (1,0) sums to −2, so clockwise.
            double sum = 0.0;
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
               Point2d p1 = pl.GetPoint2dAt(i);
               Point2d p2 = pl.GetPoint2dAt(i == pl.NumberOfVertices - 1 ? 0 : i + 1);
               sum += (p1.X * p2.Y) - (p2.X * p1.Y);
            }
            // A zero sum, as for collinear points, counts as counterclockwise.
            return sum < 0.0; 
        }
    }
}
