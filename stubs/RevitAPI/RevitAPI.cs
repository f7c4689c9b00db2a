// Stand-in for the Revit API, a host program that can't be had here. It holds only the members that
// the add-in calls, plus what the host stand-in needs to open models, raise Idling and run external
// events. Documents live in memory; changes need a started transaction, and RollBack restores them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    public enum RegenerationOption { Manual }

    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application(string versionName) { VersionName = versionName; }

        public string VersionName { get; }
        public DocumentSet Documents { get; } = new DocumentSet();
        /// <summary>Stand-in: the document the user works in.</summary>
        public Document ActiveDocument { get; set; }

        /// <summary>Reads a JSON model: title, elements with per-material area and volume, plain materials.</summary>
        public Document OpenDocumentFile(string path)
        {
            JObject model = JObject.Parse(File.ReadAllText(path));
            var document = new Document(this, (string)model["title"]);
            foreach (var name in model["materials"] ?? new JArray())
            {
                document.Add(new Material((string)name));
            }
            foreach (var element in model["elements"] ?? new JArray())
            {
                var loaded = new Element { Name = (string)element["name"] };
                foreach (JProperty material in element["materials"] ?? new JObject())
                {
                    loaded.Quantities[material.Name] = new[] { (double)material.Value["area"], (double)material.Value["volume"] };
                }
                document.Add(loaded);
            }
            Documents.List.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        internal readonly List<Document> List = new List<Document>();
        public int Size => List.Count;
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class ElementSet
    {
    }

    public enum BuiltInCategory { OST_Materials }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public override string ToString() => $"#{Red:x2}{Green:x2}{Blue:x2}";
    }

    public class Document
    {
        private readonly Autodesk.Revit.ApplicationServices.Application application;
        internal readonly List<Element> Elements = new List<Element>();
        internal Transaction OpenTransaction;
        private int nextId = 1;

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string title)
        {
            this.application = application;
            Title = title;
        }

        public string Title { get; }

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id.Equals(id));

        /// <summary>
        /// Only the given element is removed in this stub, unlike Revit, which also deletes the
        /// elements that depend on it and returns their ids too.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            Element element = GetElement(id);
            if (element == null) return new List<ElementId>();
            CheckModifiable();
            Elements.Remove(element);
            element.IsValidObject = false;
            return new List<ElementId> { id };
        }

        /// <summary>
        /// Does nothing in this stub, unlike Revit, where Regenerate brings the model's derived
        /// geometry and parameters up to date after changes.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Stand-in: closes the document in its application.</summary>
        public bool Close(bool saveModified)
        {
            // saveModified is ignored and the active document can be closed here, unlike Revit,
            // which saves when it is true and will not close the active document through this
            // method.
            application.Documents.List.Remove(this);
            if (application.ActiveDocument == this) application.ActiveDocument = application.Documents.List.LastOrDefault();
            return true;
        }

        internal void Add(Element element)
        {
            element.Document = this;
            element.Id = new ElementId(nextId++);
            Elements.Add(element);
        }

        internal void CheckModifiable()
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }
    }

    public class Element
    {
        private string name;
        internal readonly Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();
        /// <summary>Area and volume per material name, read from the model file.</summary>
        internal readonly Dictionary<string, double[]> Quantities = new Dictionary<string, double[]>();

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public bool IsValidObject { get; internal set; } = true;

        public string Name
        {
            get => name;
            set { Document?.CheckModifiable(); name = value; }
        }

        public Entity GetEntity(Schema schema) => Entities.TryGetValue(schema.GUID, out Entity entity) ? entity.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            Document.CheckModifiable();
            Entities[entity.Schema.GUID] = entity.Copy();
        }

        /// <summary>The materials of this element that exist in the document, found by name.</summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            Document.Elements.OfType<Material>().Where(m => Quantities.ContainsKey(m.Name)).Select(m => m.Id).ToList();

        /// <summary>
        /// usePaintMaterial is ignored in this stub, unlike Revit, where true reads the painted
        /// area of the material; GetMaterialIds likewise ignores returnPaintMaterials.
        /// </summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => Quantity(materialId, 0);

        public double GetMaterialVolume(ElementId materialId) => Quantity(materialId, 1);

        private double Quantity(ElementId materialId, int index) =>
            Document.GetElement(materialId) is Material m && Quantities.TryGetValue(m.Name, out double[] q) ? q[index] : 0;

        internal virtual object[] Save() => new object[] { name, new Dictionary<Guid, Entity>(Entities) };

        internal virtual void Restore(object[] state)
        {
            name = (string)state[0];
            Entities.Clear();
            foreach (var pair in (Dictionary<Guid, Entity>)state[1]) Entities.Add(pair.Key, pair.Value);
            IsValidObject = true;
        }
    }

    public class Material : Element
    {
        private Color color = new Color(128, 128, 128);

        internal Material(string name) { Name = name; }

        public Color Color
        {
            get => color;
            set { Document.CheckModifiable(); color = value; }
        }

        public static bool IsNameUnique(Document document, string name) =>
            !document.Elements.OfType<Material>().Any(m => m.Name == name);

        public static ElementId Create(Document document, string name)
        {
            document.CheckModifiable();
            if (!IsNameUnique(document, name)) throw new ArgumentException("The name is already in use.");
            var material = new Material(name);
            document.Add(material);
            return material.Id;
        }

        /// <summary>A copy under a new name, with this material's colour and extensible storage.</summary>
        public Material Duplicate(string name)
        {
            var copy = (Material)Document.GetElement(Create(Document, name));
            copy.color = color;
            foreach (var pair in Entities) copy.Entities.Add(pair.Key, pair.Value.Copy());
            return copy;
        }

        internal override object[] Save() => base.Save().Concat(new object[] { color }).ToArray();

        internal override void Restore(object[] state)
        {
            base.Restore(state);
            color = (Color)state[2];
        }
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            document.CheckModifiable();
            var storage = new DataStorage();
            document.Add(storage);
            return storage;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        /// <summary>
        /// This stub lets an unfiltered collector be read, unlike Revit, which throws when elements
        /// are asked for before any filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }

        /// <summary>
        /// The category is ignored and every Material passes, which matches Revit only because
        /// OST_Materials is the one value this enum has.
        /// </summary>
        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            elements = elements.Where(e => e is Material);
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        /// <summary>The stand-in has no element types, so every element passes.</summary>
        public FilteredElementCollector WhereElementIsNotElementType() => this;

        public IList<Element> ToElements() => elements.ToList();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Started, Committed, RolledBack }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private List<Element> elementsAtStart;
        private Dictionary<Element, object[]> statesAtStart;

        public Transaction(Document document) { this.document = document; }

        public TransactionStatus Start(string name)
        {
            // Starting while another transaction is open just replaces it here, unlike Revit,
            // which throws because a document allows one open transaction at a time.
            elementsAtStart = document.Elements.ToList();
            statesAtStart = elementsAtStart.ToDictionary(e => e, e => e.Save());
            document.OpenTransaction = this;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            document.OpenTransaction = null;
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            foreach (var element in document.Elements.Except(elementsAtStart)) element.IsValidObject = false;
            document.Elements.Clear();
            foreach (var element in elementsAtStart)
            {
                element.Restore(statesAtStart[element]);
                document.Elements.Add(element);
            }
            document.OpenTransaction = null;
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (document.OpenTransaction == this) RollBack();
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, string name, List<string> fields) { GUID = guid; SchemaName = name; Fields = fields; }

        public Guid GUID { get; }
        public string SchemaName { get; }
        internal List<string> Fields { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (schemas) return schemas.TryGetValue(guid, out Schema schema) ? schema : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (schemas) schemas[schema.GUID] = schema;
            return schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private string name;
        private readonly List<string> fields = new List<string>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            name = schemaName;
            return this;
        }

        /// <summary>Only string fields are kept.</summary>
        public void AddSimpleField(string fieldName, Type fieldType) => fields.Add(fieldName);

        public Schema Finish() => Schema.Register(new Schema(guid, name, fields));
    }

    public class Entity
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal Entity() { }

        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<FieldType>(string fieldName, FieldType value)
        {
            // Only string values are kept in this stub, and any other field type fails the cast,
            // unlike Revit, which also stores numbers, GUIDs, element ids and more.
            if (!Schema.Fields.Contains(fieldName)) throw new ArgumentException("No such field: " + fieldName);
            values[fieldName] = (string)(object)value;
        }

        public FieldType Get<FieldType>(string fieldName) =>
            values.TryGetValue(fieldName, out string value) ? (FieldType)(object)value : default(FieldType);

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in values) copy.values.Add(pair.Key, pair.Value);
            return copy;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;

    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling;

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }

        /// <summary>Stand-in: what Revit does when it has nothing else to do.</summary>
        public void RaiseIdling(object sender) => Idling?.Invoke(sender, new IdlingEventArgs());
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<PushButton> Items { get; } = new List<PushButton>();

        public PushButton AddItem(PushButtonData data)
        {
            var button = new PushButton(data);
            Items.Add(button);
            return button;
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        internal ContextualHelp ContextualHelp { get; private set; }

        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
    }

    public class PushButton
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            ToolTip = data.ToolTip;
            LargeImage = data.LargeImage;
            ContextualHelp = data.ContextualHelp;
        }

        public string Name { get; }
        public string ItemText { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; }
        public System.Windows.Media.ImageSource LargeImage { get; }
        public ContextualHelp ContextualHelp { get; }
    }

    public enum ContextualHelpType { Url }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted }

    public class ExternalEvent
    {
        private static readonly ConcurrentQueue<ExternalEvent> raised = new ConcurrentQueue<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            // Each call queues the handler again and reports Accepted, unlike Revit, which returns
            // Pending for an event already raised but not yet run, so its handler runs once.
            raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Stand-in: the host runs the raised handlers on its own thread; returns how many ran.</summary>
        public static int RunRaised(UIApplication app)
        {
            int count = 0;
            while (raised.TryDequeue(out ExternalEvent e))
            {
                e.handler.Execute(app);
                count++;
            }
            return count;
        }
    }

    public enum TaskDialogResult { Close }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // Prints and returns at once in this stub, unlike Revit, which shows a modal dialog
            // and returns the button the user chose.
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }
}
