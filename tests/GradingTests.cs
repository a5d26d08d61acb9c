/*
 * xUnit tests that build a drawing in memory and run the grading calculation on it. Each drawing
 * is a TIN ground surface made by a height function, with a 20 × 20 pad polyline or a 3D base
 * added to it. GradingCalculatorService, given a fresh Civil3DService, returns a result for each
 * base, and the tests check its daylight line, cut and fill lines, area, volumes, benches and base
 * Z, plus surface sampling and rejected inputs. The tests share the static active document and
 * redirect the global Console, which is why parallel runs are switched off.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GradingDesign.Tests
{
    public class GradingTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each one starts with an empty database, and
        /// Ground makes it the active document.
        /// </summary>
        private readonly Database _db = new Database();

        // The drawing: a TIN surface "Terreno" on a 2 m grid from -40 to 60, made the active document
        private void Ground(Func<double, double, double> z)
        {
            TinSurface surface = new TinSurface("Terreno");
            Func<double, double, Point3d> at = (x, y) => new Point3d(x, y, z(x, y));
            // The cells start at -40, -38, … 58, so the last cell reaches 60: 50 × 50 cells and
            // 5000 triangles in all.
            for (double x = -40; x < 60; x += 2)
                for (double y = -40; y < 60; y += 2)
                {
                    // Each 2 m cell is split along its diagonal from (x, y) to (x + 2, y + 2) into
                    // two triangles.
                    surface.AddTriangle(at(x, y), at(x + 2, y), at(x + 2, y + 2));
                    surface.AddTriangle(at(x, y), at(x + 2, y + 2), at(x, y + 2));
                }
            _db.Add(surface);
            Application.DocumentManager.MdiActiveDocument = new Document(_db);
        }

        // Closed 20 x 20 square, counter-clockwise from (0, 0)
        private ObjectId Pad(double elevation)
        {
            Polyline pl = new Polyline { Closed = true, Elevation = elevation };
            pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(20, 20), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(0, 20), 0, 0, 0);
            return _db.Add(pl);
        }

        /// <summary>
        /// This is the distance from p to the pad square [0, 20]², and 0 inside it. For example,
        /// (24, 10) gives (4, 0), so 4, and (23, 23) gives (3, 3), so about 4.24.
        /// </summary>
        private static double OutsideSquare(Point3d p) => new Point2d(Math.Max(0, Math.Abs(p.X - 10) - 10), Math.Max(0, Math.Abs(p.Y - 10) - 10)).GetDistanceTo(new Point2d(0, 0));

        private static GradingResult Grade(ObjectId baseId, Action<GradingParameters> set = null, string surface = "Terreno")
        {
            // These are the defaults for every test: 50% slopes both ways and a 1 m step. The
            // optional action runs afterwards, so it can override any of them.
            GradingParameters p = new GradingParameters { BasePolylineId = baseId, TargetSurfaceName = surface, CutSlopePercent = 50, FillSlopePercent = 50, ResolutionStep = 1 };
            set?.Invoke(p);
            return new GradingCalculatorService(new Civil3DService()).CalculateGrading(p);
        }

        [Theory]
        [InlineData(8.0, false)]
        [InlineData(12.0, true)]
        public void WholeClosedOutline_CatchesAtHeightOverSlope(double groundZ, bool cut)
        {
            // With the pad at 10, ground at 8 gives a 2 m fill and ground at 12 gives a 2 m cut.
            Ground((x, y) => groundZ);
            GradingResult r = Grade(Pad(10));

            Assert.Empty(cut ? r.FillLines : r.CutLines);
            Assert.NotEmpty(cut ? r.CutLines : r.FillLines);
            // 2 m of height at 50% meets the ground 4 m out, fanned round the corners
            Assert.All(r.DaylightLine, p => Assert.Equal(4, OutsideSquare(p), 2));
            // The first and last points are equal, so the daylight line closes on itself around
            // the closed outline.
            Assert.Equal(r.DaylightLine[0], r.DaylightLine[r.DaylightLine.Count - 1]);
            // 400 + 4 x 20 x 4 + π 4², less the chords of the fans
            Assert.InRange(r.PadArea2D, 769, 770.3);
            // Pad 20 x 20 x 2 = 800, sides 4 x 20 x 4 x 2 / 2 = 320, corner cones π 4² 2 / 3 = 33.5
            Assert.InRange(cut ? r.CutVolume : r.FillVolume, 1153.5 * 0.98, 1153.5 * 1.02);
            // The other volume must be exactly zero, with no tolerance.
            Assert.Equal(0, cut ? r.FillVolume : r.CutVolume);
            Assert.Equal(10, r.PadMinElevation);
            Assert.Equal(10, r.PadMaxElevation);
        }

        [Fact]
        public void RegionOnly_WrapsPastTheSeam()
        {
            Ground((x, y) => 8);
            // Perimeter 80: start 70 to end 10 is (0, 10) -> (0, 0) -> (10, 0)
            GradingResult r = Grade(Pad(10), p => { p.GradeRegionOnly = true; p.StartDistance = 70; p.EndDistance = 10; });

            Assert.NotEmpty(r.FillLines);
            // The extra 0.001 lets a start point land just past 10 through rounding and still
            // count as lying on the two sides of the region.
            Assert.All(r.FillLines, l => Assert.True((l[0].X == 0 && l[0].Y <= 10.001) || (l[0].Y == 0 && l[0].X <= 10.001)));
            // The base region runs in polyline order from the start distance to the end distance,
            // passing the vertex (0, 0).
            Assert.Equal(new Point3d(0, 10, 10), r.BaseRegionLine[0]);
            Assert.Contains(new Point3d(0, 0, 10), r.BaseRegionLine);
            Assert.Equal(new Point3d(10, 0, 10), r.BaseRegionLine[r.BaseRegionLine.Count - 1]);
            Assert.Equal(r.DaylightLine[0], r.DaylightLine[r.DaylightLine.Count - 1]);
            // Daylight polygon through the ungraded base: the whole pad plus the slopes of the region
            Assert.InRange(r.PadArea2D, 492, 400 + 2 * 10 * 4 + Math.PI * 4);
        }

        [Fact]
        public void Benches_BreakProfilesAndGiveCrests()
        {
            Ground((x, y) => 2);
            // A flat 2 m bench is set after every 3 m of fill height.
            GradingResult r = Grade(Pad(10), p => { p.UseFillBenches = true; p.FillMaxHeight = 3; p.FillBenchWidth = 2; p.FillBenchSlopePercent = 0; });

            // 8 m down: face to 7, bench, face to 4, bench, last face to the ground at 2
            Assert.All(r.FillLines, l => Assert.Equal(new[] { 10.0, 7, 7, 4, 4, 2 }, l.Select(pt => Math.Round(pt.Z, 6))));
            // Four lines come from the two benches, each bench having two edges at the same height
            // (7, 7 and 4, 4).
            Assert.Equal(4, r.FeatureLines.Count);
            // Each bench edge holds one point per fill line plus one.
            Assert.All(r.FeatureLines, crest => Assert.Equal(r.FillLines.Count + 1, crest.Count));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ThreeDBases_InterpolateZAlongTheBase(bool featureLine)
        {
            Ground((x, y) => 5);
            // The vertex Z values are 10, 12, 14 and 12, all above the flat ground at 5, so the
            // whole outline is fill.
            Point3dCollection pts = new Point3dCollection { new Point3d(0, 0, 10), new Point3d(20, 0, 12), new Point3d(20, 20, 14), new Point3d(0, 20, 12) };
            // The theory runs the same outline once as a Polyline3d and once as a FeatureLine.
            GradingResult r = Grade(_db.Add(featureLine ? (Entity)new FeatureLine(pts, true) : new Polyline3d(pts, true)));

            Assert.Equal(10, r.PadMinElevation);
            Assert.Equal(14, r.PadMaxElevation);
            // At the midpoint of the edge from Z 10 to Z 12, linear interpolation gives 11. The
            // far edge, from 14 to 12, gives 13.
            Assert.Equal(11, r.FillLines.Single(l => l[0].X == 10 && l[0].Y == 0)[0].Z, 6);
            Assert.Equal(13, r.FillLines.Single(l => l[0].X == 10 && l[0].Y == 20)[0].Z, 6);
            Assert.Empty(r.CutLines);
        }

        [Fact]
        public void SurfaceCache_InterpolatesInsideAndIsNaNOutside()
        {
            Ground((x, y) => 1 + 0.1 * x + 0.2 * y * y);
            SurfaceCache cache = new Civil3DService().GetSurfaceCache("Terreno", 0, 0, 10, 10);

            // In the triangle (2, 4) (4, 4) (4, 6): Z at the vertices 4.4, 4.6, 8.6
            Assert.Equal(0.25 * 4.4 + 0.25 * 4.6 + 0.5 * 8.6, cache.GetElevationAt(3.5, 5), 9);
            // x = -45 lies outside the grid, which starts at -40.
            Assert.True(double.IsNaN(cache.GetElevationAt(-45, 5)));
            // The lower bound 50 is two triangles for each of the 5 × 5 cells between 0 and 10 on
            // both axes.
            Assert.InRange(cache.AllTriangles.Count, 50, 2 * 8 * 8);
        }

        [Fact]
        public void CheckedMistakes_GiveEmptyResults()
        {
            Ground((x, y) => 8);
            ObjectId pad = Pad(10);
            // An empty surface name and an unknown one both give an empty result.
            Assert.Empty(Grade(pad, surface: "").FillLines);
            Assert.Empty(Grade(pad, surface: "Outra").FillLines);

            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Entity 0 is the TIN surface that Ground added first, so it is passed as the base on
            // purpose.
            GradingResult r = Grade(_db.Entities[0].ObjectId);
            Assert.Contains("[ERRO] Entidade não suportada!", output.ToString());
            Assert.Empty(r.FillLines);
            Assert.Equal(0, r.FillVolume);
        }
    }
}
