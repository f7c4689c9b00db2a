/*
 * Declares an async task taking and returning untyped objects, exposing their expected types.
 */
using System;
using System.Threading.Tasks;

namespace Lorredex.Revit.Models
{
    public interface IRevitTask
    {
        Type InputType { get; }
        Type OutputType { get; }
        Task<object> ExecuteAsync(object data);
    }
}
