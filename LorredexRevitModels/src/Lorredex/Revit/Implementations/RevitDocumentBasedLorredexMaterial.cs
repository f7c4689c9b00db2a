/*
 * Pairs a Lorredex material with its Revit material. The stored-data class keeps only id, name and
 * quantity type, so colour and the Revit material are not part of what is stored.
 */
using Autodesk.Revit.DB;
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Implementations
{
    public class RevitDocumentBasedLorredexMaterial : ILorredexMaterial
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string QuantityType { get; set; }
        public string ColorHex { get; set; }
        public Material RevitMaterial { get; set; }
    }

    /// <summary>
    /// What the materials repository keeps in each material's extensible storage.
    /// </summary>
    public class RevitDocumentBasedLorredexMaterialStoredData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string QuantityType { get; set; }
    }
}
