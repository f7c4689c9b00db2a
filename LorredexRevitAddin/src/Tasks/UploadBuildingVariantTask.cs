/*
 * Sends model data for a building variant to an upload URL. It looks through all open documents,
 * not just the active one, for the first whose stored link has the requested variant id. The
 * retriever then gathers that document's model data, which is passed with the PUT URL and token to
 * the uploader. No transaction is opened.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Lorredex.Revit.Implementations;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using System;

namespace Lorredex.Revit.Addin.Tasks
{
    internal class UploadBuildingVariantTask : BaseExternalEventRevitTask<UploadBuildingVariantTaskInput, object>
    {
        private readonly ILogger logger;
        private readonly IModelStore modelStore;
        private readonly ILorredexBuildingVariantModelDataRetriever dataRetriever;
        private readonly ILorredexBuildingVariantModelDataUploader uploader;

        public UploadBuildingVariantTask(ILogger logger, 
                                         IModelStore modelStore,
                                         ILorredexBuildingVariantModelDataRetriever dataRetriever,
                                         ILorredexBuildingVariantModelDataUploader uploader) : base("UploadBuildingVariantTask")
        {
            this.logger = logger;
            this.modelStore = modelStore;
            this.dataRetriever = dataRetriever;
            this.uploader = uploader;
        }


        public override object ExecuteLogic(UIApplication uiApp, UploadBuildingVariantTaskInput input)
        {
            try
            {
                // Documents are matched by the linked variant's Id; a document with no link (null)
                // is skipped.
                Document doc = null;
                var docs = uiApp.Application.Documents;
                foreach (Document item in docs)
                {
                    var linkedVariant = this.modelStore.GetDocumentLinkedBuildingVariant(item);
                    if (linkedVariant != null && linkedVariant.Id == input.BuildingVariantId)
                    {
                        doc = item;
                        break;
                    }
                }

                // With no matching document the call ends quietly with null, the same result as a
                // success, and no dialog is shown.
                if (doc == null)
                {
                    return null;
                }

                var modelData = dataRetriever.GetBuildingVariantModelDataByRevitDocument(doc);

                uploader.UploadBuildingVariantModelData(modelData, input.PutUrl, input.Token);
            }
            catch (Exception ex)
            {
                // Errors from the lookup, the retrieval or the upload all end here and are passed
                // on after the dialog; there is no transaction to roll back.
                string message = ex.Message;
                for (Exception exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                {
                    message += "\n" + exInner.Message;
                }
                TaskDialog.Show("error", message);
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// Filled in the window's upload delegate from UploadBuildingVariantInformation: Id, PutUrl and
    /// Token.
    /// </summary>
    public class UploadBuildingVariantTaskInput
    {
        public string BuildingVariantId { get; set; }
        public string PutUrl { get; set; }
        public string Token { get; set; }
    }
}
