/*
 * Adds nothing to BuildingVariant; it gives the link action's payload its own type.
 */
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Addin.Dialogs.PayloadModels
{
    internal class LinkBuildingVariantPayload : BuildingVariant
    {
    }
}
