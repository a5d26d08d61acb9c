using System;

namespace GradingDesign.Models
{
    /// <summary>
    /// A surface triangle with X and Y relative to its cache's offset (Z as drawn), and its plan box.
    /// </summary>
    public class TriangleFast
    {
        public TriangleFast(double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz)
        {
            AX = ax; AY = ay; AZ = az;
            BX = bx; BY = by; BZ = bz;
            CX = cx; CY = cy; CZ = cz;
            MinX = Math.Min(ax, Math.Min(bx, cx));
            MaxX = Math.Max(ax, Math.Max(bx, cx));
            MinY = Math.Min(ay, Math.Min(by, cy));
            MaxY = Math.Max(ay, Math.Max(by, cy));
        }

        public double AX { get; }
        public double AY { get; }
        public double AZ { get; }
        public double BX { get; }
        public double BY { get; }
        public double BZ { get; }
        public double CX { get; }
        public double CY { get; }
        public double CZ { get; }
        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
    }
}
