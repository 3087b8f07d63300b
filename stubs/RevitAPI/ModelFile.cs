// Stand-in for opening a Revit model: reads a plain JSON document of elements into a Document.
// Not Autodesk's code and not Revit's file format (README, "Model files"). Each element names a
// stand-in class; its other keys are that class's properties in snake_case, converted to the
// property's type, plus a few keys of the file's own (point, line, family, type, parameters,
// connectors, solids). References to other elements are by id and are set once all are in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Autodesk.Revit.DB
{
    public static class ModelFile
    {
        private static readonly Dictionary<string, Type> Classes = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract).ToDictionary(t => t.Name);
        private static readonly HashSet<string> OwnKeys = new HashSet<string>
            { "class", "point", "line", "family", "type", "parameters", "connectors", "solids" };

        public static Document Open(string path)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return Read(json.RootElement, Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>A document: its own properties (title, units …), warnings, and elements.</summary>
        private static Document Read(JsonElement json, string title)
        {
            var doc = new Document(title);
            var later = new List<Action>();
            var types = new Dictionary<string, Element>();
            foreach (var p in json.EnumerateObject())
            {
                if (p.Name == "elements") continue;
                if (p.Name == "warnings") foreach (var w in p.Value.EnumerateArray()) doc.Warnings.Add(new FailureMessage());
                else Set(doc, doc, p.Name, p.Value, later);
            }
            foreach (var e in json.GetProperty("elements").EnumerateArray()) doc.Add(ReadElement(doc, e, later, types));
            // Types named by "family"/"type" take ids after the file's own elements.
            foreach (var t in types.Values) doc.Add(t);
            foreach (var set in later) set();
            return doc;
        }

        private static Element ReadElement(Document doc, JsonElement json, List<Action> later, Dictionary<string, Element> types)
        {
            var name = json.GetProperty("class").GetString();
            if (!Classes.TryGetValue(name, out var cls)) throw new InvalidDataException($"No element class '{name}'.");
            var point = json.TryGetProperty("point", out var p) ? (XYZ)Convert(typeof(XYZ), p) : null;
            var line = json.TryGetProperty("line", out var l) ? l.EnumerateArray().Select(q => (XYZ)Convert(typeof(XYZ), q)).ToArray() : null;

            // An MEP curve is made from its two ends; any other element gets a point or line location.
            Element e;
            if (typeof(MEPCurve).IsAssignableFrom(cls)) e = (Element)Activator.CreateInstance(cls, line[0], line[1]);
            else
            {
                e = (Element)Activator.CreateInstance(cls);
                if (line != null) e.Location = new LocationCurve(Line.CreateBound(line[0], line[1]));
                else if (point != null) e.Location = new LocationPoint(point);
            }
            // A symbol's "family" is its Family's id; the file's own "family" is a name.
            foreach (var prop in json.EnumerateObject())
                if (!OwnKeys.Contains(prop.Name) || prop.Name == "family" && prop.Value.ValueKind != JsonValueKind.String)
                    Set(doc, e, prop.Name, prop.Value, later);

            // "type" names the element's type (with "family", a family symbol), one per name.
            if (json.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
            {
                var family = json.TryGetProperty("family", out var f) ? f.GetString() : null;
                var key = family + "\n" + t.GetString();
                if (!types.TryGetValue(key, out var type))
                {
                    if (family == null) type = new ElementType { Name = t.GetString() };
                    else
                    {
                        types[family] = types.TryGetValue(family, out var fam) ? fam : new Family { Name = family };
                        type = new FamilySymbol { Name = t.GetString(), Category = e.Category, Family = (Family)types[family] };
                    }
                    types[key] = type;
                }
                if (e is FamilyInstance fi && type is FamilySymbol fs) fi.Symbol = fs;
                else later.Add(() => e.TypeId = type.Id);
            }

            if (json.TryGetProperty("parameters", out var ps))
                foreach (var prop in ps.EnumerateObject()) e.SetParameter(prop.Name, ParameterValue(prop.Value));

            if (json.TryGetProperty("solids", out var solids))
                foreach (var s in solids.EnumerateArray()) e.Geometry.Add((Solid)Convert(typeof(Solid), s));

            // A curve's connectors are its two ends; an instance's are made here. "joined" is the
            // [element id, connector index] this connector is joined to.
            if (json.TryGetProperty("connectors", out var cs))
            {
                int i = 0;
                foreach (var c in cs.EnumerateArray())
                {
                    var conn = e is MEPCurve mc ? mc.End(i++) : ((FamilyInstance)e).AddConnector(
                        (XYZ)Convert(typeof(XYZ), c.GetProperty("origin")), (Domain)Convert(typeof(Domain), c.GetProperty("domain")));
                    foreach (var prop in c.EnumerateObject())
                    {
                        if (prop.Name == "joined")
                        {
                            long id = prop.Value[0].GetInt64(); int index = prop.Value[1].GetInt32();
                            later.Add(() => conn.ConnectTo(ConnectorsOf(doc.GetElement(new ElementId(id))).ElementAt(index)));
                        }
                        else if (prop.Name != "domain") Set(doc, conn, prop.Name, prop.Value, later);
                    }
                }
            }
            return e;
        }

        private static IEnumerable<Connector> ConnectorsOf(Element e) =>
            ((e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors.Cast<Connector>()
            ?? throw new InvalidDataException($"Element {e?.Id} has no connectors to join.");

        /// <summary>Sets the property a snake_case key names; an element-typed one takes an id, set later.</summary>
        private static void Set(Document doc, object target, string key, JsonElement value, List<Action> later)
        {
            var prop = target.GetType().GetProperties().FirstOrDefault(q => string.Equals(q.Name, key.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"{target.GetType().Name} has no property '{key}'.");
            if (typeof(Element).IsAssignableFrom(prop.PropertyType))
            {
                var id = new ElementId(value.GetInt64());
                later.Add(() => prop.SetValue(target, doc.GetElement(id)));
            }
            else if (!prop.CanWrite && prop.GetValue(target) is IList list)
                foreach (var item in value.EnumerateArray()) list.Add(Convert(list.GetType().GetGenericArguments()[0], item));
            else prop.SetValue(target, Convert(prop.PropertyType, value));
        }

        /// <summary>Numbers, strings and enum names as they are; an array gives a constructor's
        /// arguments (a point's x, y, z), an object a new object's properties, and any other value
        /// a one-argument constructor's (an id's number).</summary>
        private static object Convert(Type type, JsonElement v)
        {
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return v.GetString();
            if (type == typeof(double)) return v.GetDouble();
            if (type == typeof(int)) return v.GetInt32();
            if (type == typeof(long)) return v.GetInt64();
            if (type == typeof(bool)) return v.GetBoolean();
            if (type.IsEnum) return Enum.Parse(type, v.GetString(), true);
            if (type == typeof(Category)) return Category.Get(Enum.Parse<BuiltInCategory>(v.GetString()));
            if (type == typeof(Document)) return Read(v, "Link");
            if (type == typeof(Curve)) return Line.CreateBound((XYZ)Convert(typeof(XYZ), v[0]), (XYZ)Convert(typeof(XYZ), v[1]));
            if (type.IsArray)
            {
                var items = Array.CreateInstance(type.GetElementType(), v.GetArrayLength());
                for (int i = 0; i < items.Length; i++) items.SetValue(Convert(type.GetElementType(), v[i]), i);
                return items;
            }
            if (v.ValueKind == JsonValueKind.Object)
            {
                var o = Activator.CreateInstance(type);
                foreach (var p in v.EnumerateObject()) Set(null, o, p.Name, p.Value, null);
                return o;
            }
            var args = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToArray() : new[] { v };
            var ctor = type.GetConstructors().First(c => c.GetParameters().Length == args.Length);
            return ctor.Invoke(ctor.GetParameters().Select((p, i) => Convert(p.ParameterType, args[i])).ToArray());
        }

        /// <summary>A whole number is an integer parameter, any other number a double, true/false 1/0.</summary>
        private static object ParameterValue(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt32(out var i) && !v.GetRawText().Contains('.') ? (object)i : v.GetDouble(),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => v.GetString(),
        };
    }
}
