/*
 * Holds what one grading run yields: cut, fill and bench-crest lines as point collections, the
 * daylight and base-region lines, plan area, cut and fill volumes and the pad's elevation range.
 * The three lists start empty, so their Count can be read even when nothing was added.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace GradingDesign.Models
{
    public class GradingResult
    {
        public List<Point3dCollection> CutLines { get; } = new List<Point3dCollection>();
        public List<Point3dCollection> FillLines { get; } = new List<Point3dCollection>();
        public List<Point3dCollection> FeatureLines { get; } = new List<Point3dCollection>(); // bench crests
        public Point3dCollection DaylightLine { get; set; } = new Point3dCollection();
        public Point3dCollection BaseRegionLine { get; set; } = new Point3dCollection();
        public double PadArea2D { get; set; }
        public double CutVolume { get; set; }
        public double FillVolume { get; set; }
        public double PadMinElevation { get; set; }
        public double PadMaxElevation { get; set; }
    }
}
