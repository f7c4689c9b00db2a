/*
 * Creates or updates one quantity-based material in the active document from a web app payload,
 * inside its own transaction, and reports any error in a dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using System;
using System.Linq;
using Lorredex.Revit.Implementations;
using Lorredex.Revit.Addin.Implementations;
using Newtonsoft.Json;

namespace Lorredex.Revit.Addin.Tasks
{
    internal class CreateLorredexMaterialTask : BaseExternalEventRevitTask<CreateMaterialPayload, object>
    {
        private readonly ILogger logger;
        private readonly ILorredexMaterialsRepository materialsRepository;

        public CreateLorredexMaterialTask(ILogger logger, ILorredexMaterialsRepository materialsRepository) : base("CreateLorredexMaterialTask")
        {
            this.logger = logger;
            this.materialsRepository = materialsRepository;
        }


        public override object ExecuteLogic(UIApplication uiApp, CreateMaterialPayload input)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            // Material changes need an open transaction. Regenerate runs before Commit so the
            // document is brought up to date within it.
            using (Transaction trans = new Transaction(doc))
            {
                trans.Start("Create V-quest material");
                // Declared before the try so the error message can show it; it is still empty if
                // the failure comes before the name is built.
                string name = "";
                try
                {
                    // Name format: the category names joined by " - ", then the payload name and
                    // the quantity type. With Walls, Outer in the list after this call, Brick and
                    // Area, it becomes "Walls - Outer - Brick - Area".
                    input.CategoryNames.Reverse();
                    name = $"{string.Join(" - ", input.CategoryNames)} - {input.Name} - {input.QuantityType}";
                    LorredexMaterial material = new LorredexMaterial()
                    {
                        Id = input.Id,
                        Name = name,
                        QuantityType = input.QuantityType,
                        ColorHex = input.ColorHex
                    };
                    logger.Log($"About to add material with id: {material.Id} and name: {material.Name} to the active document.");
                    this.materialsRepository.CreateOrUpdateDocumentMaterial(doc, material);
                    doc.Regenerate();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Shows the name and the messages of the exception and of every inner
                    // exception, one per line. RollBack then discards any partial change.
                    string message = name + "\n" + ex.Message;
                    for (Exception exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        message += "\n" + exInner.Message;
                    }
                    TaskDialog.Show("error", message);
                    trans.RollBack();
                    // Passed on, so the awaiting caller's task fails.
                    throw;
                }
            }
            return null;
        }
    }
}
