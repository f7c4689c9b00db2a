/*
 * Declares a material record with id, name, quantity type and colour hex, and a per-document
 * repository to list, find by id or Revit material, create or update, and delete such records.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Lorredex.Revit.Models
{
    public interface ILorredexMaterial
    {
        string Id { get; }
        string Name { get; }
        string QuantityType { get; }
        string ColorHex { get; }
    }

    public interface ILorredexMaterialsRepository
    {
        IEnumerable<ILorredexMaterial> GetDocumentMaterials(Document document);
        ILorredexMaterial GetDocumentMaterial(Document document, string id);
        ILorredexMaterial GetDocumentMaterial(Material material);
        ILorredexMaterial CreateOrUpdateDocumentMaterial(Document document, ILorredexMaterial material);
        void DeleteDocumentMaterial(Document document, string id);
    }
}
