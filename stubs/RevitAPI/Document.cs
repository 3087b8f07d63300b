// Stand-in for the Revit API (RevitAPI.dll): the document, its collector and transactions.
// Not Autodesk's code; it holds only what the add-in calls. A Document is an in-memory list of
// elements; the collector really filters it; changes need an open transaction and roll back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        private readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        private long _nextId = 1000;

        public Document(string title) { Title = title; }
        public string Title { get; set; }
        public Guid CreationGUID { get; set; } = Guid.NewGuid();
        public Units Units { get; set; } = new Units(UnitTypeId.Feet);
        public IList<FailureMessage> Warnings { get; } = new List<FailureMessage>();
        internal Transaction OpenTransaction { get; set; }
        internal IEnumerable<Element> Elements => _elements;

        /// <summary>Takes an element into the model: an id unless it has one, and a unique id
        /// made of this document's creation GUID and the id in hex, as Revit mints them.</summary>
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId);
            _nextId = Math.Max(_nextId, element.Id.Value + 1);
            element.UniqueId ??= $"{CreationGUID}-{element.Id.Value:x8}";
            element.Document = this;
            _elements.Add(element);
            _byId[element.Id.Value] = element;
            _byUniqueId[element.UniqueId] = element;
            return element;
        }

        public Element GetElement(ElementId id) => id != null && _byId.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => uniqueId != null && _byUniqueId.TryGetValue(uniqueId, out var e) ? e : null;
        public IList<FailureMessage> GetWarnings() => Warnings;
        public Units GetUnits() => Units;

        /// <summary>Every change goes through here: refused outside a transaction, else undoable.</summary>
        internal void Record(Action undo)
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            OpenTransaction.Undo.Add(undo);
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        internal readonly List<Action> Undo = new List<Action>();
        private TransactionStatus _status;

        public Transaction(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null) throw new InvalidOperationException("A transaction is already open.");
            _doc.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            return _status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.OpenTransaction = null;
        }

        /// <summary>A transaction left open is rolled back, as Revit does.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public abstract class ElementQuickFilter : ElementFilter { }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _ids = new HashSet<long>(categories.Select(c => (long)c)); }
        internal override bool Passes(Element element) => element.Category != null && _ids.Contains(element.Category.Id.Value);
    }

    /// <summary>Filters the document's elements; a view id keeps the elements that view owns.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _query;

        public FilteredElementCollector(Document document) { _query = document.Elements.ToList(); }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            _query = _query.Where(e => e.OwnerViewId == viewId);
        }

        private FilteredElementCollector Where(Func<Element, bool> keep) { _query = _query.Where(keep); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.Id.Value == (long)category);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public Element FirstElement() => _query.FirstOrDefault();
        public ICollection<ElementId> ToElementIds() => _query.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _query.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
