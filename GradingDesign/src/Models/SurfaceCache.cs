using System;
using System.Collections.Generic;

namespace GradingDesign.Models
{
    /// <summary>
    /// The ground triangles of one window of a TIN surface, stored relative to (OffsetX, OffsetY).
    /// The triangles sit in a plan grid of buckets, so a lookup tests only its own cell's triangles.
    /// </summary>
    public class SurfaceCache
    {
        private readonly List<TriangleFast>[] _cells;
        private readonly int _columns;
        private readonly int _rows;
        private readonly double _minX;
        private readonly double _minY;
        private readonly double _cellSize = 1.0;

        public SurfaceCache(double offsetX, double offsetY, List<TriangleFast> triangles)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
            AllTriangles = triangles;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (TriangleFast t in triangles)
            {
                minX = Math.Min(minX, t.MinX); minY = Math.Min(minY, t.MinY);
                maxX = Math.Max(maxX, t.MaxX); maxY = Math.Max(maxY, t.MaxY);
            }
            if (triangles.Count > 0)
            {
                // About one triangle per cell on an even mesh
                int perSide = (int)Math.Ceiling(Math.Sqrt(triangles.Count));
                _cellSize = Math.Max(Math.Max(maxX - minX, maxY - minY) / perSide, 1e-6);
                _minX = minX;
                _minY = minY;
                _columns = CellOf(maxX, _minX) + 1;
                _rows = CellOf(maxY, _minY) + 1;
            }
            _cells = new List<TriangleFast>[_columns * _rows];

            foreach (TriangleFast t in triangles)
                for (int row = CellOf(t.MinY, _minY); row <= CellOf(t.MaxY, _minY); row++)
                    for (int col = CellOf(t.MinX, _minX); col <= CellOf(t.MaxX, _minX); col++)
                        (_cells[row * _columns + col] ?? (_cells[row * _columns + col] = new List<TriangleFast>())).Add(t);
        }

        public double OffsetX { get; }
        public double OffsetY { get; }
        public List<TriangleFast> AllTriangles { get; }

        private int CellOf(double value, double min) => (int)Math.Floor((value - min) / _cellSize);

        /// <summary>
        /// Ground Z at a drawing point, on the plane of the triangle that holds it; NaN off the surface.
        /// </summary>
        public double GetElevationAt(double x, double y)
        {
            double px = x - OffsetX;
            double py = y - OffsetY;
            int col = CellOf(px, _minX);
            int row = CellOf(py, _minY);
            if (col < 0 || row < 0 || col >= _columns || row >= _rows || _cells[row * _columns + col] == null) return double.NaN;

            foreach (TriangleFast t in _cells[row * _columns + col])
            {
                if (px < t.MinX || px > t.MaxX || py < t.MinY || py > t.MaxY) continue;

                // Barycentric weights of the point; all of them >= 0 inside or on the edge
                double det = (t.BY - t.CY) * (t.AX - t.CX) + (t.CX - t.BX) * (t.AY - t.CY);
                if (Math.Abs(det) < 1e-12) continue;
                double wa = ((t.BY - t.CY) * (px - t.CX) + (t.CX - t.BX) * (py - t.CY)) / det;
                double wb = ((t.CY - t.AY) * (px - t.CX) + (t.AX - t.CX) * (py - t.CY)) / det;
                double wc = 1.0 - wa - wb;
                const double EPS = -1e-9;
                if (wa >= EPS && wb >= EPS && wc >= EPS) return wa * t.AZ + wb * t.BZ + wc * t.CZ;
            }
            return double.NaN;
        }
    }
}
