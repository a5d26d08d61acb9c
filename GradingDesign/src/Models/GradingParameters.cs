using Autodesk.AutoCAD.DatabaseServices;

namespace GradingDesign.Models
{
    public class GradingParameters
    {
        public ObjectId BasePolylineId { get; set; }
        public string TargetSurfaceName { get; set; }

        // Region along the base line, in distance from its start
        public bool GradeRegionOnly { get; set; }
        public double StartDistance { get; set; }
        public double EndDistance { get; set; }

        public double ResolutionStep { get; set; }
        public double CutSlopePercent { get; set; }
        public double FillSlopePercent { get; set; }

        // Benches: a bench of the given width and slope after every max height of slope face
        public bool UseCutBenches { get; set; }
        public bool UseFillBenches { get; set; }
        public double CutMaxHeight { get; set; }
        public double FillMaxHeight { get; set; }
        public double CutBenchWidth { get; set; }
        public double FillBenchWidth { get; set; }
        public double CutBenchSlopePercent { get; set; }
        public double FillBenchSlopePercent { get; set; }
    }
}
