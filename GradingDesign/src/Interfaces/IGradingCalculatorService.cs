/*
 * Turns one set of grading parameters into a grading result.
 */
using GradingDesign.Models;

namespace GradingDesign.Services.Interfaces
{
    public interface IGradingCalculatorService
    {
        GradingResult CalculateGrading(GradingParameters parameters);
    }
}
