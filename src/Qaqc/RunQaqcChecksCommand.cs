/*
 * Runs a fixed list of QAQC check codes on the active document, logging each summary and issue,
 * then shows one dialog line per code with its issue count and time.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin;
using SelleLix.RevitPlugin.Qaqc;
namespace SelleLix.RevitPlugin.Qaqc{
[Transaction(TransactionMode.Manual)]
public class RunQaqcChecksCommand:IExternalCommand{public Result Execute(ExternalCommandData commandData,ref string message,ElementSet elements){var doc=commandData.Application.ActiveUIDocument.Document;PluginLog.Clear();PluginLog.Info("Qaqc","RunQaqcChecks — doc="+doc.Title);var res="";
 foreach (var code in new[]{"RVT-ME-01","RVT-ME-02","RVT-ME-03","RVT-ME-04","RVT-ME-05","RVT-ME-06","RVT-ME-07","RVT-ME-09","RVT-ME-10","RVT-ME-11","RVT-ME-12","RVT-ME-13","RVT-PL-00","RVT-PL-01","RVT-PL-02","RVT-PL-03","RVT-PL-04","RVT-PL-05","RVT-PL-06","RVT-PL-07","RVT-PL-08","RVT-PL-09","RVT-PL-10","RVT-PL-11","RVT-PL-12"})
 {
  // A separate try per code means one thrown check is logged and listed as ERROR while later codes
  // still run.
  try{
   var result=QaqcChecks.Run(doc,code);
   PluginLog.Info("Qaqc",$"{code}: {result.Summary}");
   foreach(var i in result.Issues)
   {
    string list=string.Join(", ",i.Elements.ConvertAll(e=>e.Label+" (id "+e.ElementId+")"));
    PluginLog.Info("Qaqc",$"  [{i.Severity,-6}] {i.Id} {i.Title} | {i.Location} | {list}");
   }
   res+=$"{code}: {result.Issues.Count} issues in {result.ElapsedMs}ms\n";
  }
  catch(System.Exception ex)
  {
   PluginLog.Error("Qaqc",$"{code} threw",ex);
   res+=$"{code}: ERROR {ex.GetType().Name}: {ex.Message}\n";
  }
}
// Succeeded is returned even when checks threw; failures show only in the dialog text and log.
;TaskDialog.Show("QAQC checks",res+"\nDetails in %APPDATA%\\SelleLix\\debug.log");return Result.Succeeded;}
}
}
