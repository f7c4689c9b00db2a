/*
 * Adds nothing to UploadBuildingVariantInformation; it gives the upload action's payload its own
 * type.
 */
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Addin.Dialogs.PayloadModels
{
    class UploadBuildingVariantPayload: UploadBuildingVariantInformation
    {
    }
}
