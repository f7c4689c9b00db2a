/*
 * Declares a single sink that receives log messages as strings.
 */
namespace Lorredex.Revit.Models
{
    public interface ILogger
    {
        void Log(string message);
    }
}
