/*
 * Read and Write look the schema up by its GUID on every call. Write builds and registers the
 * schema, with its one string field, the first time it is needed, so a Read before any Write
 * returns the given default. Read also returns the default when the element has no valid entity
 * under the schema or the field is empty. Write serializes the value with Json.NET and replaces
 * the element's entity for that schema, which changes the model and so needs an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using System;

namespace Lorredex.Revit.Implementations
{
    /// <summary>
    /// Keeps a value as JSON text in one string field of an element's extensible storage.
    /// </summary>
    public class GenericElementExternalDataProvider<T>
    {
        private readonly Guid schemaGuid;
        private readonly string schemaName;
        private readonly string fieldName;

        public GenericElementExternalDataProvider(Guid schemaGuid, string schemaName, string fieldName)
        {
            this.schemaGuid = schemaGuid;
            this.schemaName = schemaName;
            this.fieldName = fieldName;
        }

        public T Read(Element element, T defaultValue)
        {
            Schema schema = Schema.Lookup(schemaGuid);
            if (schema == null) return defaultValue;
            Entity entity = element.GetEntity(schema);
            if (entity == null || !entity.IsValid()) return defaultValue;
            string json = entity.Get<string>(fieldName);
            // Non-empty text must be JSON for T, or Json.NET throws.
            return string.IsNullOrEmpty(json) ? defaultValue : JsonConvert.DeserializeObject<T>(json);
        }

        public void Write(Element element, T value)
        {
            Schema schema = Schema.Lookup(schemaGuid);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(schemaGuid);
                builder.SetSchemaName(schemaName);
                builder.AddSimpleField(fieldName, typeof(string));
                schema = builder.Finish();
            }
            Entity entity = new Entity(schema);
            entity.Set(fieldName, JsonConvert.SerializeObject(value));
            element.SetEntity(entity);
        }
    }
}
