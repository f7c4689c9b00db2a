/*
 * Declares uploading model data to a put URL with a token; returns a bool.
 */
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Models
{
    public interface ILorredexBuildingVariantModelDataUploader
    {
        bool UploadBuildingVariantModelData(BuildingVariantModelData modelData, string putUrl, string token);
    }
}
