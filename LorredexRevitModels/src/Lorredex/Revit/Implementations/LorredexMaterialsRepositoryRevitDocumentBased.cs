/*
 * Maps Lorredex materials onto Revit Material elements, keeping id, name and quantity type as a
 * stored record on each element. Every public lookup rescans the document through GetAllById, so
 * nothing is cached between calls. New materials are named from the prefix plus the record name
 * and get their colour once; updates only rewrite the stored record. Material.Create and
 * Document.Delete require callers to hold an open Revit transaction.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Drawing;
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Implementations
{
    public class LorredexMaterialsRepositoryRevitDocumentBased : ILorredexMaterialsRepository
    {
        /// <summary>
        /// Reads and writes the stored record on a material element under the schema given to the
        /// constructor.
        /// </summary>
        private readonly GenericElementExternalDataProvider<RevitDocumentBasedLorredexMaterialStoredData> externalDataProvider;
        private readonly string materialPrefix;

        public LorredexMaterialsRepositoryRevitDocumentBased(Guid exStoreSchemaGuid, string exStoreSchemaName, string exStorageFieldName, string materialPrefix)
        {
            externalDataProvider = new GenericElementExternalDataProvider<RevitDocumentBasedLorredexMaterialStoredData>(exStoreSchemaGuid, exStoreSchemaName, exStorageFieldName);
            this.materialPrefix = materialPrefix;
        }

        /// <summary>
        /// Matches existing materials by stored id, not by name.
        /// </summary>
        public ILorredexMaterial CreateOrUpdateDocumentMaterial(Document document, ILorredexMaterial material)
        {
            Dictionary<string, RevitDocumentBasedLorredexMaterial> matById = GetAllById(document);
            Material revitMaterial;
            if (matById.ContainsKey(material.Id))
            {
                revitMaterial = matById[material.Id].RevitMaterial;
            }
            else
            {
                var name = materialPrefix + material.Name;
                var revitName = ReplaceIllegalNameCharacters(name);
                if (!Material.IsNameUnique(document, revitName))
                {
                    // The sanitised name is already taken, so nothing is created or written, and
                    // the caller gets the same object back as on success.
                    return material;
                }
                ElementId revitMaterialId = Material.Create(document, revitName);
                revitMaterial = document.GetElement(revitMaterialId) as Material;
                // Only the first seven characters are used, so alpha is dropped: "#ff8800cc"
                // becomes "#ff8800". A null, empty or shorter value such as "#fff" falls back to
                // grey "#ababab".
                System.Drawing.Color color = ColorTranslator.FromHtml(string.IsNullOrEmpty(material.ColorHex) || material.ColorHex.Length < 7 ? "#ababab" : material.ColorHex.Substring(0, 7));
                revitMaterial.Color = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
            }
            // For an existing material only the stored record is rewritten; its Revit name and
            // colour stay as they were.
            WriteToRevitMaterial(revitMaterial, material);
            return material;
        }

        public IEnumerable<ILorredexMaterial> GetDocumentMaterials(Document document)
        {
            // Materials without a stored record are absent, and duplicate ids appear once.
            return GetAllById(document).Values;
        }

        public ILorredexMaterial GetDocumentMaterial(Document document, string id)
        {
            Dictionary<string, RevitDocumentBasedLorredexMaterial> matById = GetAllById(document);
            // An unknown id gives null rather than an exception.
            if (!matById.ContainsKey(id))
            {
                return null;
            }
            return matById[id];
        }

        public void DeleteDocumentMaterial(Document document, string id)
        {
            Dictionary<string, RevitDocumentBasedLorredexMaterial> matById = GetAllById(document);
            // An unknown id is silently ignored.
            if (!matById.ContainsKey(id))
            {
                return;
            }
            RevitDocumentBasedLorredexMaterial material = matById[id];
            // Deletes the whole Revit material element, not just its stored record.
            document.Delete(material.RevitMaterial.Id);
        }

        public ILorredexMaterial GetDocumentMaterial(Material material)
        {
            // Reads this element directly without a document scan; returns null when it has no
            // stored record.
            return ReadfromRevitMaterial(material);
        }

        private Dictionary<string, RevitDocumentBasedLorredexMaterial> GetAllById(Document document)
        {
            Dictionary<string, RevitDocumentBasedLorredexMaterial> matById = new Dictionary<string, RevitDocumentBasedLorredexMaterial>();
            // Scans the whole materials category on every call; elements that are not Material or
            // are no longer valid are skipped.
            foreach (Autodesk.Revit.DB.Element element in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Materials).ToElements())
            {
                if (!(element is Material) || !element.IsValidObject)
                {
                    continue;
                }
                RevitDocumentBasedLorredexMaterial material = ReadfromRevitMaterial(element as Material);
                // Materials without a stored record give null and are left out.
                if (material != null && !matById.ContainsKey(material.Id))
                {
                    // A duplicated material carries the same stored id; the first one is kept.
                    matById.Add(material.Id, material);
                }
            }

            return matById;
        }

        private RevitDocumentBasedLorredexMaterial ReadfromRevitMaterial(Material rvtMaterial)
        {
            RevitDocumentBasedLorredexMaterialStoredData data = externalDataProvider.Read(rvtMaterial, null);
            if (data == null)
            {
                return null;
            }
            return new RevitDocumentBasedLorredexMaterial()
            {
                Id = data.Id,
                Name = data.Name,
                QuantityType = data.QuantityType,
                RevitMaterial = rvtMaterial
            };
        }

        /// <summary>
        /// ColorHex is not part of the stored record; colour lives only on the Revit material's
        /// Color.
        /// </summary>
        private void WriteToRevitMaterial(Material rvtMaterial, ILorredexMaterial data)
        {
            externalDataProvider.Write(rvtMaterial, new RevitDocumentBasedLorredexMaterialStoredData()
            {
                Id = data.Id,
                Name = data.Name,
                QuantityType = data.QuantityType
            });
        }

        /// <summary>
        /// Runs on the prefix plus the name, so "Wall™\n" becomes "Wall(tm)".
        /// </summary>
        private string ReplaceIllegalNameCharacters(string name)
        {
            // see https://www.revitapidocs.com/2019/1649e1a0-9e0e-10f6-09f0-b7a54f621818.htm
            return name.Replace("™", "(tm)").Replace("\r", "").Replace("\n", "");
        }
    }
}
