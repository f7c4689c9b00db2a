/*
 * Declares how building variant model data is obtained from a Revit document.
 */
using Autodesk.Revit.DB;
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Models
{
    public interface ILorredexBuildingVariantModelDataRetriever
    {
        BuildingVariantModelData GetBuildingVariantModelDataByRevitDocument(Document document);
    }
}
