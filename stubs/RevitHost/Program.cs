// Stand-in for Revit starting the add-in; not Autodesk's code. It does Revit's part and no more:
// reads the .addin manifests beside it, loads the add-in assembly they name, calls each
// application's OnStartup, opens the model file given (stubs/RevitAPI ModelFile), runs each
// command named on the command line with that document active, raises the idle after each, and
// calls OnShutdown at the end. Dialogs print themselves (TaskDialog in stubs/RevitAPI).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: RevitHost MODEL.json [COMMAND_FULL_CLASS_NAME ...]");
    return 2;
}

// Each <AddIn>: its type, the assembly (relative to the manifest) and the class.
var addins = Directory.GetFiles(AppContext.BaseDirectory, "*.addin")
    .SelectMany(f => XDocument.Load(f).Root!.Elements("AddIn").Select(a => (
        Type: (string?)a.Attribute("Type"),
        Assembly: Path.Combine(Path.GetDirectoryName(f)!, ((string?)a.Element("Assembly") ?? "").Replace('\\', Path.DirectorySeparatorChar)),
        ClassName: (string?)a.Element("FullClassName") ?? "")))
    .ToList();
object Create((string? Type, string Assembly, string ClassName) addin) =>
    Activator.CreateInstance(Assembly.LoadFrom(addin.Assembly).GetType(addin.ClassName, throwOnError: true)!)!;

// Windows always has the profile's AppData folder; here it may be missing, and then the add-in's
// %APPDATA% paths would resolve beside the working folder.
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);

var uiApp = new UIApplication();
var controlled = new UIControlledApplication(uiApp, "2025");
var apps = new List<IExternalApplication>();
foreach (var addin in addins.Where(a => a.Type == "Application"))
{
    try
    {
        var app = (IExternalApplication)Create(addin);
        apps.Add(app);
        Console.WriteLine($"[Host] {addin.ClassName}.OnStartup: {app.OnStartup(controlled)}");
    }
    catch (Exception ex)
    {
        // Here OnStartup cannot run: it builds the WPF pane, and WPF is not on this machine.
        Console.WriteLine($"[Host] {addin.ClassName}.OnStartup failed: {ex.GetType().Name}: {ex.Message}");
    }
}

var doc = ModelFile.Open(args[0]);
var view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
uiApp.OpenAndActivateDocument(doc, view);
Console.WriteLine($"[Host] Opened {doc.Title} ({new FilteredElementCollector(doc).Count()} elements)");

int rc = 0;
foreach (var name in args.Skip(1))
{
    var addin = addins.FirstOrDefault(a => a.Type == "Command" && a.ClassName == name);
    if (addin.ClassName == null)
    {
        Console.WriteLine($"[Host] {name} is not registered in any .addin manifest");
        rc = 1;
        continue;
    }
    try
    {
        string message = "";
        var result = ((IExternalCommand)Create(addin)).Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        Console.WriteLine($"[Host] {name}: {result}{(message.Length > 0 ? " — " + message : "")}");
        if (result == Result.Failed) rc = 1;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[Host] {name} threw {ex.GetType().Name}: {ex.Message}");
        rc = 1;
    }
    uiApp.RaiseIdling();
}

foreach (var app in apps) Console.WriteLine($"[Host] {app.GetType().FullName}.OnShutdown: {app.OnShutdown(controlled)}");
return rc;
