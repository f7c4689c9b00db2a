/*
 * Stores the chosen building variant as the active document's link through the model store, inside
 * one transaction, so the document can later be matched to that variant.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using System;
using Lorredex.Revit.Implementations;

namespace Lorredex.Revit.Addin.Tasks
{
    internal class LinkDocumentToBuildingVariantTask : BaseExternalEventRevitTask<BuildingVariant, object>
    {
        private readonly ILogger logger;
        private readonly IModelStore modelStore;

        public LinkDocumentToBuildingVariantTask(ILogger logger, IModelStore modelStore) : base("LinkDocumentToBuildingVariantTask")
        {
            this.logger = logger;
            this.modelStore = modelStore;
        }


        public override object ExecuteLogic(UIApplication uiApp, BuildingVariant input)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc))
            {
                trans.Start("Link V-quest buildin variant");
                try
                {
                        // The store writes into the document, which is why a transaction is open;
                        // Regenerate and then Commit make the change part of the document's undo
                        // history.
                        this.modelStore.SetDocumentLinkedBuildingVariant(doc, input);
                        doc.Regenerate();
                        trans.Commit();
                }
                catch (Exception ex)
                {
                    // On failure every nested message is shown and the transaction is rolled back,
                    // so any earlier link stays in place.
                    string message = ex.Message;
                    for (Exception exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        message += "\n" + exInner.Message;
                    }
                    TaskDialog.Show("error", message);
                    trans.RollBack();
                    throw;
                }
            }
            return null;
        }

        
    }
}
