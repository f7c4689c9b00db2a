/*
 * Holds a building variant's id and its project's id as strings.
 */
namespace Lorredex.Revit.Models.ApiModels
{
    public class BuildingVariant
    {
        public string Id { get; set; }
        public string ProjectId { get; set; }
    }
}
