/*
 * Walks every element the collector returns. For each material an element reports, paint materials
 * excluded, it asks the materials repository for the matching Lorredex material. Lorredex ids
 * become the keys of the result, so several Revit materials mapped to one id add into one total.
 */
using Autodesk.Revit.DB;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Implementations
{
    /// <summary>
    /// Sums each element's area or volume per Lorredex material, by the material's quantity type.
    /// </summary>
    public class LorredexBuildingVariantModelDataRetriever : ILorredexBuildingVariantModelDataRetriever
    {
        private readonly ILogger logger;
        private readonly ILorredexMaterialsRepository materialsRepository;

        public LorredexBuildingVariantModelDataRetriever(ILogger logger, ILorredexMaterialsRepository materialsRepository)
        {
            this.logger = logger;
            this.materialsRepository = materialsRepository;
        }

        public BuildingVariantModelData GetBuildingVariantModelDataByRevitDocument(Document document)
        {
            var data = new BuildingVariantModelData();
            foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements())
            {
                foreach (ElementId materialId in element.GetMaterialIds(false))
                {
                    Material material = document.GetElement(materialId) as Material;
                    // Ids that aren't Material elements, and materials the repository gives null
                    // for, add nothing.
                    ILorredexMaterial lorredexMaterial = material == null ? null : materialsRepository.GetDocumentMaterial(material);
                    if (lorredexMaterial == null) continue;
                    double quantity;
                    // Only the exact strings Area and Volume are read, in Revit's internal units;
                    // any other type is logged once per element and material.
                    if (lorredexMaterial.QuantityType == "Area")
                    {
                        quantity = element.GetMaterialArea(materialId, false);
                    }
                    else if (lorredexMaterial.QuantityType == "Volume")
                    {
                        quantity = element.GetMaterialVolume(materialId);
                    }
                    else
                    {
                        logger.Log($"Skipped material {lorredexMaterial.Id} of unknown quantity type {lorredexMaterial.QuantityType}.");
                        continue;
                    }
                    // A first sighting leaves sum at 0, so one step either inserts or adds: walls
                    // giving 3.5 and 2 for id M1 end at 5.5.
                    data.QuantitiesByMaterialId.TryGetValue(lorredexMaterial.Id, out double sum);
                    data.QuantitiesByMaterialId[lorredexMaterial.Id] = sum + quantity;
                }
            }
            return data;
        }
    }
}
