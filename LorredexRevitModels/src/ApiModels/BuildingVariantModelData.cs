using System.Collections.Generic;

namespace Lorredex.Revit.Models.ApiModels
{
    /// <summary>
    /// The document's quantities, summed per Lorredex material id.
    /// </summary>
    public class BuildingVariantModelData
    {
        public Dictionary<string, double> QuantitiesByMaterialId { get; set; } = new Dictionary<string, double>();
    }
}
