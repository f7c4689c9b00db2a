using Autodesk.Revit.DB;
using Lorredex.Revit.Models.ApiModels;

namespace Lorredex.Revit.Models
{
    /// <summary>
    /// Keeps the link between a document and a building variant.
    /// </summary>
    public interface IModelStore
    {
        /// <summary>
        /// Retrieve property from the document
        /// </summary>
        BuildingVariant GetDocumentLinkedBuildingVariant(Document document);

        /// <summary>
        /// Write property to the document
        /// </summary>
        void SetDocumentLinkedBuildingVariant(Document document, BuildingVariant buildingVariant);
    }
}
