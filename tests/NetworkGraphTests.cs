/*
 * Runs BuildNetworkGraphCommand on a model with a supply-air system and a cold-water system, then
 * checks everything it writes. The command prints a folder under the temp path, writes a page
 * equal to NetworkViewerTemplate.Html and hands it to the default opener. It also writes
 * network-data.js, which assigns the graph as JSON. PATH and the console are swapped around the
 * call and put back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using SelleLix.RevitPlugin.Topology;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    public class NetworkGraphTests
    {
        [Fact]
        public void BuildNetworkGraphWritesTheViewerWithTheModelsNetwork()
        {
            var doc = new Document("Two systems");
            var sa = doc.Sys<MechanicalSystem>("SA 1");
            var cw = doc.Sys<PipingSystem>("DCW 1");
            var d1 = doc.Duct(P(0, 0, 10), P(10, 0, 10), sa);
            var d2 = doc.Duct(P(10, 0, 10), P(20, 0, 10), sa);
            // The ducts joined end to end, with the diffuser on d2's far end, make the supply
            // system one connected piece.
            d1.End(1).ConnectTo(d2.End(0));
            var diffuser = doc.Instance(BuiltInCategory.OST_DuctTerminal, "Diffuser", "24x24", P(20, 0, 9));
            diffuser.AddConnector(P(20, 0, 10), Domain.DomainHvac).ConnectTo(d2.End(1));
            // Two pipes of one system, not joined: two islands.
            var p1 = doc.Pipe(P(0, 5, 9), P(8, 5, 9), cw);
            doc.Pipe(P(12, 5, 9), P(20, 5, 9), cw);
            doc.Open();

            // A stand-in for the default browser opener records the page it is given.
            var fakeBin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fake-bin")).FullName;
            // A shell script named xdg-open writes its first argument to a .log file next to
            // itself.
            var opener = Path.Combine(fakeBin, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > \"$0.log\"\n");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var (path, stdout, console) = (Environment.GetEnvironmentVariable("PATH"), Console.Out, new StringWriter());
            // PATH is narrowed to that folder so the command's opener call runs the script.
            Environment.SetEnvironmentVariable("PATH", fakeBin);
            Console.SetOut(console);
            string message = "";
            try { Assert.Equal(Result.Succeeded, new BuildNetworkGraphCommand().Execute(new ExternalCommandData(Revit), ref message, new ElementSet())); }
            finally { Environment.SetEnvironmentVariable("PATH", path); Console.SetOut(stdout); }

            var dir = Regex.Match(console.ToString(), "Folder: (.+)").Groups[1].Value.Trim();
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "SelleLix"), dir);
            var page = Path.Combine(dir, "network-graph.html");
            Assert.Equal(NetworkViewerTemplate.Html, File.ReadAllText(page));
            // Polls up to 50 times at 100 ms, five seconds in all, because the command does not
            // wait for the opener to finish.
            for (int i = 0; i < 50 && !File.Exists(opener + ".log"); i++) Thread.Sleep(100);
            Assert.Equal(page, File.ReadAllText(opener + ".log").Trim());

            var js = File.ReadAllText(Path.Combine(dir, "network-data.js"));
            Assert.StartsWith("window.GRAPH_DATA = ", js);
            // The prefix and the trailing semicolon and newline are stripped to leave plain JSON.
            var data = JObject.Parse(js.Substring("window.GRAPH_DATA = ".Length).TrimEnd(';', '\n'));
            var meta = data["meta"]!;
            // Five elements (two ducts, the diffuser, two pipes) form three components (the supply
            // chain plus two separate pipes); of the two systems, DCW 1 is the one orphan because
            // its pipes form two islands.
            Assert.Equal(("Two systems", 5, 3, 2, 1), ((string)meta["docTitle"]!, (int)meta["elementCount"]!,
                (int)meta["componentCount"]!, (int)meta["systemCount"]!, (int)meta["orphanSystemCount"]!));
            // The lowest z is 9, from the pipes and the diffuser's placement.
            Assert.Equal(new[] { 0.0, 0, 9 }, meta["bbox"]!["min"]!.ToObject<double[]>());

            var systems = data["systems"]!;
            // DCW 1 comes first, flagged orphan with two component ids; the supply system is not
            // an orphan.
            Assert.Equal(("DCW 1", true, 2), ((string)systems[0]!["name"]!, (bool)systems[0]!["isTopologicalOrphan"]!, systems[0]!["componentIds"]!.Count()));
            Assert.Equal((sa.Id.ToString(), false), ((string)systems[1]!["id"]!, (bool)systems[1]!["isTopologicalOrphan"]!));

            var lines = data["lines"]!;
            var duct = lines.Single(l => (string)l["id"]! == d1.Id.ToString());
            Assert.Equal(new[] { 0.0, 0, 10 }, duct["a"]!.ToObject<double[]>());
            Assert.Equal(new[] { 10.0, 0, 10 }, duct["b"]!.ToObject<double[]>());
            Assert.Equal((sa.Id.ToString(), false), ((string)duct["sysId"]!, (bool)duct["orph"]!));
            var pipe = lines.Single(l => (string)l["id"]! == p1.Id.ToString());
            // The default 4-inch diameter gives the label Ø4.0", and the pipe is flagged orph
            // because its system is an orphan.
            Assert.Equal((true, "Ø4.0\""), ((bool)pipe["orph"]!, (string)pipe["size"]!));
            // The diffuser is the only point, placed at its connector (20, 0, 10) rather than its
            // insertion point (20, 0, 9).
            Assert.Equal(new[] { 20.0, 0, 10 }, data["points"]!.Single()["p"]!.ToObject<double[]>());
        }
    }
}
