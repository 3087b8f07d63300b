// Stand-in for the Revit API (RevitAPI.dll): ids, categories, parameters and the element classes.
// Not Autodesk's code; it holds only what the add-in calls. Elements are plain in-memory objects
// that a Document numbers and holds; the public constructors and setters build a model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>Each category's id is its enum value, so casts between the two agree.</summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        /// <summary>
        /// OST_Walls and OST_DuctCurves carry Revit's own numbers, but each member after a base
        /// here just counts up by one, so their values differ from Revit's (doors are -2000023
        /// there).
        /// </summary>
        OST_Walls = -2000011, OST_Doors, OST_Windows, OST_Ceilings, OST_Rooms, OST_Levels, OST_Grids,
        OST_TextNotes, OST_GenericModel, OST_DetailComponents, OST_TitleBlocks, OST_MultiCategory,
        OST_MechanicalEquipment = -2001000, OST_PlumbingFixtures, OST_ElectricalEquipment,
        OST_ElectricalFixtures, OST_FireAlarmDevices, OST_Sprinklers,
        OST_DuctCurves = -2008000, OST_DuctFitting, OST_DuctAccessory, OST_DuctTerminal,
        OST_FlexDuctCurves, OST_FabricationDuctwork, OST_PipeCurves, OST_PipeFitting,
        OST_PipeAccessory, OST_FlexPipeCurves, OST_Conduit, OST_ConduitFitting, OST_CableTray,
        OST_CableTrayFitting,
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_Walls] = "Walls", [BuiltInCategory.OST_Doors] = "Doors",
            [BuiltInCategory.OST_Windows] = "Windows", [BuiltInCategory.OST_Ceilings] = "Ceilings",
            [BuiltInCategory.OST_Rooms] = "Rooms", [BuiltInCategory.OST_Levels] = "Levels",
            [BuiltInCategory.OST_Grids] = "Grids", [BuiltInCategory.OST_TextNotes] = "Text Notes",
            [BuiltInCategory.OST_GenericModel] = "Generic Models", [BuiltInCategory.OST_DetailComponents] = "Detail Items",
            [BuiltInCategory.OST_TitleBlocks] = "Title Blocks", [BuiltInCategory.OST_MultiCategory] = "Multi-Category",
            [BuiltInCategory.OST_MechanicalEquipment] = "Mechanical Equipment", [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures",
            [BuiltInCategory.OST_ElectricalEquipment] = "Electrical Equipment", [BuiltInCategory.OST_ElectricalFixtures] = "Electrical Fixtures",
            [BuiltInCategory.OST_FireAlarmDevices] = "Fire Alarm Devices", [BuiltInCategory.OST_Sprinklers] = "Sprinklers",
            [BuiltInCategory.OST_DuctCurves] = "Ducts", [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
            [BuiltInCategory.OST_DuctAccessory] = "Duct Accessories", [BuiltInCategory.OST_DuctTerminal] = "Air Terminals",
            [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts", [BuiltInCategory.OST_FabricationDuctwork] = "MEP Fabrication Ductwork",
            [BuiltInCategory.OST_PipeCurves] = "Pipes", [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
            [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories", [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes",
            [BuiltInCategory.OST_Conduit] = "Conduits", [BuiltInCategory.OST_ConduitFitting] = "Conduit Fittings",
            [BuiltInCategory.OST_CableTray] = "Cable Trays", [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings",
        };
        private static readonly Dictionary<BuiltInCategory, Category> All =
            Names.ToDictionary(kv => kv.Key, kv => new Category(kv.Key, kv.Value));

        private Category(BuiltInCategory bic, string name) { Id = new ElementId((long)bic); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public static Category Get(BuiltInCategory bic) => All.TryGetValue(bic, out var c) ? c : null;
        /// <summary>
        /// The document argument is ignored and the id is cast straight to a built-in category,
        /// giving null when it is not in the table; Revit looks the category up in the given
        /// document.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) => Get((BuiltInCategory)categoryId.Value);
    }

    public enum BuiltInParameter
    {
        /// <summary>
        /// Members are numbered from 0 here, while Revit's built-in parameters carry large negative
        /// ids, so these numbers do not match Revit's.
        /// </summary>
        INVALID = -1, ALL_MODEL_MARK, FIRE_RATING, RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM, RBS_DUCT_FLOW_PARAM, RBS_PIPE_DIAMETER_PARAM, ROOM_NAME, ROOM_NUMBER,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        /// <summary>
        /// These TypeId strings are short labels, not the longer schema identifiers Revit returns,
        /// so comparisons should go through these properties rather than literal strings.
        /// </summary>
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("unit:feet");
        public static ForgeTypeId FeetFractionalInches { get; } = new ForgeTypeId("unit:feetFractionalInches");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("unit:inches");
        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("unit:fractionalInches");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("unit:centimeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
    }

    /// <summary>Project units: only the length unit is kept.</summary>
    public class Units
    {
        public Units(ForgeTypeId lengthUnit) { LengthUnit = lengthUnit; }
        public ForgeTypeId LengthUnit { get; }
        /// <summary>
        /// Every spec other than Length gets format options with a null unit; Revit returns the
        /// project's own format options for each spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(specTypeId == SpecTypeId.Length ? LengthUnit : null);
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId _unit;
        internal FormatOptions(ForgeTypeId unit) { _unit = unit; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;
        internal Definition(string name, ForgeTypeId dataType) { Name = name; _dataType = dataType; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => _dataType;
    }

    /// <summary>A named value whose storage type follows the value it was given.</summary>
    public class Parameter
    {
        private object _value;
        internal Parameter(Element owner, string name, object value, StorageType storage, ForgeTypeId spec)
        {
            Owner = owner;
            _value = value;
            StorageType = storage;
            Definition = new Definition(name, spec);
        }
        public Element Owner { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Doubles come out as bare numbers in the stored units, with up to three decimals and no
        /// unit symbol, and an ElementId comes out as its number; Revit formats values in the
        /// project's display units.
        /// </summary>
        public string AsValueString() => _value is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : _value?.ToString();

        /// <summary>Like Revit: a read-only or non-string parameter refuses a string.</summary>
        public bool Set(string value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (StorageType != StorageType.String) throw new ArgumentException("The parameter does not store a string.");
            var old = _value;
            Owner.Document?.Record(() => _value = old);
            _value = value;
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(List<Parameter> items) { _items = items; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Element
    {
        /// <summary>Built-in parameters are the element's parameters of these names; a pipe's
        /// diameter is not the duct diameter (RBS_CURVE_DIAMETER_PARAM).</summary>
        private static readonly Dictionary<BuiltInParameter, string> BuiltInNames = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_MARK] = "Mark", [BuiltInParameter.FIRE_RATING] = "Fire Rating",
            [BuiltInParameter.RBS_CURVE_DIAMETER_PARAM] = "Diameter", [BuiltInParameter.RBS_PIPE_DIAMETER_PARAM] = "Diameter",
            [BuiltInParameter.RBS_CURVE_HEIGHT_PARAM] = "Height", [BuiltInParameter.RBS_CURVE_WIDTH_PARAM] = "Width",
            [BuiltInParameter.RBS_DUCT_FLOW_PARAM] = "Flow", [BuiltInParameter.ROOM_NAME] = "Name",
            [BuiltInParameter.ROOM_NUMBER] = "Number",
        };

        private readonly List<Parameter> _parameters = new List<Parameter>();
        private string _name;

        public Document Document { get; internal set; }
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; }
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The view that owns a view-specific element (a title block's sheet, say).</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        /// <summary>Explicit extents; without them the box is taken from solids or the location.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>The geometry get_Geometry hands out (box solids, instances).</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public virtual string Name
        {
            get => _name;
            set { var old = _name; Document?.Record(() => _name = old); _name = value; }
        }

        public virtual ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            BuiltInNames.TryGetValue(parameterId, out var n)
            && !(parameterId == BuiltInParameter.RBS_CURVE_DIAMETER_PARAM && this is Plumbing.Pipe or Plumbing.FlexPipe) ? LookupParameter(n) : null;
        public ParameterSet Parameters => new ParameterSet(_parameters);

        /// <summary>Adds or replaces a parameter; its storage type follows the value (null: a string).</summary>
        public Parameter SetParameter(string name, object value, ForgeTypeId spec = null)
        {
            if (value is long l) value = (int)l;
            var storage = value switch
            {
                double _ => StorageType.Double,
                int _ => StorageType.Integer,
                ElementId _ => StorageType.ElementId,
                _ => StorageType.String,
            };
            _parameters.RemoveAll(p => p.Definition.Name == name);
            var p = new Parameter(this, name, value, storage, spec ?? (storage == StorageType.Double ? SpecTypeId.Number : null));
            _parameters.Add(p);
            return p;
        }

        /// <summary>
        /// The view is ignored; Revit gives the element's extents as drawn in that view when one is
        /// passed, and the model box for null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoundingBox != null) return BoundingBox;
            var solids = Geometry.OfType<Solid>().ToList();
            if (solids.Count > 0) return BoundingBoxXYZ.Around(solids.SelectMany(s => new[] { s.Min, s.Max }));
            if (Location is LocationCurve lc) return BoundingBoxXYZ.Around(new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) });
            if (Location is LocationPoint lp) return new BoundingBoxXYZ(lp.Point, lp.Point);
            return null;
        }

        /// <summary>
        /// The options are ignored, so detail level and view settings change nothing; Revit uses
        /// them to choose which geometry it returns.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);
    }

    public class ElementType : Element { }

    public class Family : Element { }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class Instance : Element
    {
        /// <summary>Placement; without one, a point location gives a translation.</summary>
        public Transform Transform { get; set; }
        public Transform GetTransform() =>
            Transform ?? Transform.CreateTranslation((Location as LocationPoint)?.Point ?? XYZ.Zero);
        /// <summary>
        /// Same as GetTransform here; Revit's total transform also folds in the transform of the
        /// instance's type geometry, so the two can differ there.
        /// </summary>
        public Transform GetTotalTransform() => GetTransform();
    }

    public class FamilyInstance : Instance
    {
        private MEPModel _mepModel;
        public FamilyInstance() { }
        public FamilyInstance(FamilySymbol symbol, XYZ point)
        {
            Symbol = symbol;
            Category = symbol?.Category;
            Location = point == null ? null : new LocationPoint(point);
        }
        public FamilySymbol Symbol { get; set; }
        public XYZ FacingOrientation { get; set; } = new XYZ(0, 1, 0);
        public MEPModel MEPModel => _mepModel;
        /// <summary>An instance's name is its type's name, as in Revit.</summary>
        public override string Name { get => base.Name ?? Symbol?.Name; set => base.Name = value; }
        public override ElementId GetTypeId() => Symbol?.Id ?? TypeId;

        /// <summary>Gives the instance an MEP model with one more connector.</summary>
        public Connector AddConnector(XYZ origin, Domain domain)
        {
            _mepModel ??= new MEPModel(this);
            var c = new Connector(this, origin, domain);
            _mepModel.ConnectorManager.Connectors.Add(c);
            return c;
        }
    }

    public class ImportInstance : Instance { }

    public class RevitLinkInstance : Instance
    {
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public class Level : Element
    {
        public Level() { Category = Category.Get(BuiltInCategory.OST_Levels); }
        public double Elevation { get; set; }
    }

    public class Grid : Element
    {
        public Grid() { Category = Category.Get(BuiltInCategory.OST_Grids); }
        public Curve Curve { get; set; }
    }

    public class HostObject : Element { }

    public class Wall : HostObject
    {
        public Wall() { Category = Category.Get(BuiltInCategory.OST_Walls); }
    }

    public class HostObjAttributes : ElementType { }

    public class WallType : HostObjAttributes { }

    public class TextElement : Element
    {
        private string _text;
        public string Text
        {
            get => _text;
            set { var old = _text; Document?.Record(() => _text = old); _text = value; }
        }
    }

    public class TextNote : TextElement
    {
        public TextNote() { Category = Category.Get(BuiltInCategory.OST_TextNotes); }
    }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
    }

    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public double Thickness { get; set; }
    }

    /// <summary>A reference to an element, or to an element inside a linked model.</summary>
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;
        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance) { LinkedElementId = ElementId };
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class FailureMessage { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room() { Category = Category.Get(BuiltInCategory.OST_Rooms); }
        /// <summary>A room is its bounding box here.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            var bb = get_BoundingBox(null);
            return bb != null && point.X >= bb.Min.X && point.X <= bb.Max.X && point.Y >= bb.Min.Y
                && point.Y <= bb.Max.Y && point.Z >= bb.Min.Z && point.Z <= bb.Max.Z;
        }
    }
}
