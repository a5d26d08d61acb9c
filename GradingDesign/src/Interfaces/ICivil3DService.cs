/*
 * Reads a surface's triangles within a plan window. GradingCommands supplies Civil3DService for
 * it.
 */
using GradingDesign.Models;

namespace GradingDesign.Services.Interfaces
{
    public interface ICivil3DService
    {
        SurfaceCache GetSurfaceCache(string surfaceName, double minX, double minY, double maxX, double maxY);
    }
}
