using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Bridge;
using SelleLix.RevitPlugin.Navigation;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Builds small stand-in models for the tests (lengths in feet, sizes in inches).</summary>
    internal static class Model
    {
        public static XYZ P(double x, double y, double z = 0) => new XYZ(x, y, z);

        public static T Sys<T>(this Document doc, string name) where T : MEPSystem, new() => doc.Add(new T { Name = name });

        /// <summary>A pipe, on a system, whose type (if named) is a plain element type.</summary>
        public static Pipe Pipe(this Document doc, XYZ a, XYZ b, MEPSystem? sys = null, double diaIn = 4, string? type = null)
        {
            var p = new Pipe(a, b) { MEPSystem = sys };
            if (type != null) p.TypeId = doc.Add(new ElementType { Name = type }).Id;
            p.SetParameter("Diameter", diaIn / 12);
            return doc.Add(p);
        }

        public static Duct Duct(this Document doc, XYZ a, XYZ b, MEPSystem? sys = null, double widthIn = 12, double heightIn = 12, double flowCfs = 0)
        {
            var d = new Duct(a, b) { MEPSystem = sys };
            d.SetParameter("Width", widthIn / 12);
            d.SetParameter("Height", heightIn / 12);
            d.SetParameter("Flow", flowCfs);
            return doc.Add(d);
        }

        /// <summary>A family instance of a new family and type in the given category.</summary>
        public static FamilyInstance Instance(this Document doc, BuiltInCategory category, string family, string type, XYZ at)
        {
            var symbol = doc.Add(new FamilySymbol { Name = type, Category = Category.Get(category), Family = doc.Add(new Family { Name = family }) });
            return doc.Add(new FamilyInstance(symbol, at));
        }

        /// <summary>The test run's one UI application, wired as App.OnStartup wires Revit's: the
        /// navigator's bootstrap on ViewActivated (it subscribes once per process) and the bridge event.</summary>
        public static readonly UIApplication Revit = Wire(new UIApplication());

        private static UIApplication Wire(UIApplication app)
        {
            app.ViewActivated += RevitNavigator.OnViewActivated;
            PluginState.BridgeHandler = new BridgeEventHandler();
            PluginState.BridgeEvent = ExternalEvent.Create(PluginState.BridgeHandler);
            return app;
        }

        /// <summary>Makes the document the active one, with the view (if any) active.</summary>
        public static UIDocument Open(this Document doc, View? view = null) => Revit.OpenAndActivateDocument(doc, view);
    }
}
