/*
 * Declares read-only settings: temp directory, settings file extension, web app address and dialog
 * title, add-in id, and the schema ids, names and field names for material and model-store
 * external storage.
 */
using System;

namespace Lorredex.Revit.Models
{
    public interface IConstantsProvider
    {
        string AppTempDirectoryPath { get; }
        string AppSettingFilesExtension { get; }
        string WebAppUrl { get; }
        string WebAppDialogTitle { get; }
        string AddinGuidString { get; }

        Guid MaterialExternalStorageSchemaGuid { get; }
        string MaterialExternalStorageSchemaName { get; }
        string MaterialExternalStorageFieldName { get; }
        string MaterialsPrefix { get; }

        Guid ModelStoreExternalStorageSchemaGuid { get; }
        string ModelStoreExternalStorageSchemaName { get; }
        string ModelStoreExternalStorageFieldName { get; }
        string ModelStoreDataStorageElementName { get; }
    }
}
