/*
 * Supplies fixed settings: the local settings folder and file extension, the web app address and
 * window title, and the names and GUIDs of the storage schemas used for materials and for the
 * document's model data.
 */
using System;
using System.IO;
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Addin.Implementations
{
    internal class DefaultConstantsProvider : IConstantsProvider
    {
        /// <summary>
        /// A folder under the user's profile, recomputed on each read.
        /// </summary>
        public string AppTempDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Lorredex-for-revit");
        public string AppSettingFilesExtension => ".setting";
        public string WebAppUrl => "https://app.lorredex.example";
        public string AddinGuidString => "373A76B2-AB56-49E0-A401-8D9C752B5AB8";
        public string WebAppDialogTitle => "Lorredex for Revit";

        /// <summary>
        /// Reuses the add-in GUID string and parses it on every read, so changing AddinGuidString
        /// changes this schema too.
        /// </summary>
        public Guid MaterialExternalStorageSchemaGuid => Guid.Parse(AddinGuidString);
        public string MaterialExternalStorageSchemaName => "Lorredex";
        public string MaterialExternalStorageFieldName => "Data";
        /// <summary>
        /// Passed to the materials repository together with the schema values.
        /// </summary>
        public string MaterialsPrefix => "Lorredex - ";

        public Guid ModelStoreExternalStorageSchemaGuid => Guid.Parse("A2F2491A-812E-4B29-9784-6208A77D4BD8");
        public string ModelStoreExternalStorageSchemaName => "LorredexModelData";
        /// <summary>
        /// The same field name as for materials, kept apart by a different schema GUID and name.
        /// </summary>
        public string ModelStoreExternalStorageFieldName => "Data";
        public string ModelStoreDataStorageElementName => "LorredexExternalStorageDataElement";
    }
}
