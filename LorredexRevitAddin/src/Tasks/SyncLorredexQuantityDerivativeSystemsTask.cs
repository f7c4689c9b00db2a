/*
 * Brings the document's quantity-based materials in line with a set of quantity derivative systems
 * from the web app. It first reads the existing materials outside any transaction and sorts their
 * ids into those still listed by some system and those that are not. Then, in one transaction, it
 * deletes the unlisted ones and creates a material for each listed quantity unit not yet in the
 * document, naming it from its category chain. Any exception rolls back the whole sync, deletions
 * included.
 */
using Autodesk.Revit.DB;
using Lorredex.Revit.Implementations;
using Lorredex.Revit.Models;
using Lorredex.Revit.Models.ApiModels;
using Lorredex.Revit.Addin.Implementations;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace Lorredex.Revit.Addin.Tasks
{
    internal class SyncLorredexQuantityDerivativeSystemsTask : BaseExternalEventRevitTask<IEnumerable<CompleteQuantityDerivativeSystem>, object>
    {
        private readonly ILogger logger;
        private readonly ILorredexMaterialsRepository materialsRepository;


        public SyncLorredexQuantityDerivativeSystemsTask(ILogger logger,
                                                       ILorredexMaterialsRepository materialsRepository) : base("SyncLorredexQuantityDerivativeSystemsTask")
        {
            this.logger = logger;
            this.materialsRepository = materialsRepository;
        }


        public override object ExecuteLogic(UIApplication uiApp, IEnumerable<CompleteQuantityDerivativeSystem> input)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            var existingMaterials = this.materialsRepository.GetDocumentMaterials(doc);
            logger.Log($"Found {existingMaterials.Count()} existing materials in active document.");
            HashSet<string> materialIdsToDelete = new HashSet<string>();
            HashSet<string> materialIdHasBeenAdded = new HashSet<string>();
            // A material is kept if any system has its id as a key of QuantityUnitsById. An empty
            // input therefore marks every existing material for deletion.
            foreach (var material in existingMaterials)
            {
                bool exists = false;
                foreach (var system in input)
                {
                    if (system.QuantityUnitsById.ContainsKey(material.Id))
                    {
                        exists = true;
                        // Only ids already in the document go into this set, so existing materials
                        // are never updated here. A new unit listed by several systems is passed
                        // to CreateOrUpdateDocumentMaterial once per system.
                        materialIdHasBeenAdded.Add(material.Id); // add incase it comes twice
                        break;
                    }
                }
                if (!exists)
                { 
                    materialIdsToDelete.Add(material.Id);
                }
            }
            logger.Log($"Found {materialIdsToDelete.Count()} deprecated materials in active document.");
            using (Transaction trans = new Transaction(doc))
            {
                trans.Start("Sync V-quest materials");
                string name = "";
                try
                {
                    // Deletions come first, inside the same transaction as the creations, so a
                    // later failure undoes them too.
                    foreach (var materialId in materialIdsToDelete)
                    {
                        this.materialsRepository.DeleteDocumentMaterial(doc, materialId);
                    }
                    logger.Log($"Deleted deprecated materials from active document.");
                    foreach (var system in input)
                    {
                        foreach (var qu in system.QuantityUnitsById.Values)
                        {
                            if (!materialIdHasBeenAdded.Contains(qu.Id))
                            {
                                // Also feeds the error message, which therefore names the last
                                // unit being built, or is empty if a deletion failed.
                                name = qu.Name;

                                string cid = qu.CategoryId;
                                // Walks up from the unit's category, prepending each name, until
                                // the id is blank or missing from QuantityUnitCategoriesById.
                                // Example: unit Brick in c2, c2 is Outer with parent c1, c1 is
                                // Walls with no parent, type Area. This gives "Outer - Brick",
                                // then "Walls - Outer - Brick", then "Walls - Outer - Brick -
                                // Area".
                                while (!string.IsNullOrWhiteSpace(cid) &&  system.QuantityUnitCategoriesById.TryGetValue(cid, out QuantityUnitCategory category))
                                {
                                    name = category.Name + " - " + name;
                                    cid = category.ParentCategoryId;
                                }
                                name = name + " - " + qu.QuantityType;

                                LorredexMaterial material = new LorredexMaterial()
                                {
                                    Id = qu.Id,
                                    Name = name,
                                    QuantityType = qu.QuantityType,
                                    ColorHex = qu.ColorHex
                                };
                                logger.Log($"About to add material with id: {material.Id} and name: {material.Name} to the active document.");

                                // Id, quantity type and color come straight from the unit; only
                                // the name is built.
                                this.materialsRepository.CreateOrUpdateDocumentMaterial(doc, material);
                            }
                        }
                    }
                    doc.Regenerate();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    string message = name + "\n" + ex.Message;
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
