/*
 * Both methods find the store by scanning the document's DataStorage elements for the configured
 * name. They then read or write the variant through a JSON provider under the given schema and
 * field. Getting returns null when no such element exists or nothing has been stored. Setting
 * creates and names the element when it is missing, then replaces the stored variant; this changes
 * the model, so the caller must hold an open transaction.
 */
using Autodesk.Revit.DB;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using System;
using System.Linq;

namespace Lorredex.Revit.Implementations
{
    /// <summary>
    /// Keeps the linked building variant in the document's DataStorage element of the given name.
    /// </summary>
    public class ModelStoreExternalDataProviderBased : IModelStore
    {
        private readonly string dataStorageElementName;
        private readonly GenericElementExternalDataProvider<BuildingVariant> externalDataProvider;

        public ModelStoreExternalDataProviderBased(string dataStorageElementName, Guid schemaGuid, string schemaName, string fieldName)
        {
            this.dataStorageElementName = dataStorageElementName;
            externalDataProvider = new GenericElementExternalDataProvider<BuildingVariant>(schemaGuid, schemaName, fieldName);
        }

        public BuildingVariant GetDocumentLinkedBuildingVariant(Document document)
        {
            Element storage = FindDataStorage(document);
            return storage == null ? null : externalDataProvider.Read(storage, null);
        }

        public void SetDocumentLinkedBuildingVariant(Document document, BuildingVariant buildingVariant)
        {
            Element storage = FindDataStorage(document);
            if (storage == null)
            {
                storage = DataStorage.Create(document);
                storage.Name = dataStorageElementName;
            }
            externalDataProvider.Write(storage, buildingVariant);
        }

        private Element FindDataStorage(Document document)
        {
            // If several DataStorage elements share the name, only the first in collector order is
            // read or written.
            return new FilteredElementCollector(document).OfClass(typeof(DataStorage)).ToElements()
                .FirstOrDefault(element => element.Name == dataStorageElementName);
        }
    }
}
