/*
 * Builds one supply-air branch in memory, runs the two volume-damper commands on it through
 * IExternalCommand.Execute as Revit would, and reads their findings from the plugin log with
 * regular expressions. Joined creates each fitting and terminal with one HVAC connector per
 * connector it joins. The branch is therefore a connected graph that runs from the VAV box through
 * a tee to two diffusers.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Sizing;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>The two volume-damper commands, run as Revit runs them, read through debug.log.</summary>
    public class VolumeDamperTests
    {
        /// <summary>A family instance whose connectors, on the system, join the given ones.</summary>
        private static FamilyInstance Joined(Document doc, MEPSystem sys, BuiltInCategory cat, string family, string type, FlowDirectionType dir, params Connector[] to)
        {
            // The instance is placed at its first target's origin, so at least one target is
            // required.
            var fi = doc.Instance(cat, family, type, to[0].Origin);
            foreach (var other in to)
            {
                var c = fi.AddConnector(other.Origin, Domain.DomainHvac);
                c.MEPSystem = sys;
                c.Direction = dir;
                // Each new connector takes the system and flow direction, so the VAV box reads as
                // a source, the diffusers as sinks and the fittings as pass-through.
                c.ConnectTo(other);
            }
            return fi;
        }

        /// <summary>A VAV box feeds a tee; one runout has a volume damper before its diffuser,
        /// the other goes straight to its diffuser.</summary>
        private static (Document doc, Element covered, Element missing) Branch()
        {
            var doc = new Document("vd");
            var sys = doc.Sys<MechanicalSystem>("SA-Branch");
            sys.SystemType = DuctSystemType.SupplyAir;
            var d0 = doc.Duct(P(0, 0), P(5, 0), sys);
            var d1 = doc.Duct(P(5, 0), P(10, 0), sys);
            var d2 = doc.Duct(P(10, 0), P(15, 0), sys);
            var d3 = doc.Duct(P(5, 0), P(5, 10), sys);
            var bid = FlowDirectionType.Bidirectional;
            Joined(doc, sys, BuiltInCategory.OST_MechanicalEquipment, "VAV Box", "VAV-1", FlowDirectionType.Out, d0.End(0));
            // The tee at x 5 joins the VAV duct d0 to d1, which continues in x, and d3, which
            // turns off in y.
            Joined(doc, sys, BuiltInCategory.OST_DuctFitting, "Tee", "Standard", bid, d0.End(1), d1.End(0), d3.End(0));
            // The damper sits between d1 and d2, so only the x runout to the diffuser at x 15
            // passes through it; the y runout ending at y 10 has none.
            Joined(doc, sys, BuiltInCategory.OST_DuctAccessory, "SHG-M-Damper-Round", "Volume Damper", bid, d1.End(1), d2.End(0));
            var covered = Joined(doc, sys, BuiltInCategory.OST_DuctTerminal, "Diffuser", "600x600", FlowDirectionType.In, d2.End(1));
            var missing = Joined(doc, sys, BuiltInCategory.OST_DuctTerminal, "Diffuser", "600x600", FlowDirectionType.In, d3.End(1));
            return (doc, covered, missing);
        }

        private static string Run(IExternalCommand command, Document doc)
        {
            var app = new UIApplication();
            app.OpenAndActivateDocument(doc, null);
            string message = "";
            Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
            // Returns the whole log as it stands after the command ran.
            return File.ReadAllText(PluginLog.LogPath);
        }

        [Fact]
        public void RunoutCheckFindsTheTerminalWithADamperOnItsRunoutCoveredAndTheOtherMissing()
        {
            var (doc, covered, missing) = Branch();
            var log = Run(new VolumeDamperRunoutCheckCommand(), doc);

            // The missing terminal's id ends a line for SA-Branch; \r?$ under Multiline allows
            // Windows line endings.
            var m = Regex.Match(log, @"SA-Branch\s+1\s+1\s+2\s+id=(\d+)\r?$", RegexOptions.Multiline);
            Assert.Equal(missing.Id.ToString(), m.Groups[1].Value);
            m = Regex.Match(log, @"SA-Branch\s+covered=1\s+id=(\d+)\r?$", RegexOptions.Multiline);
            Assert.Equal(covered.Id.ToString(), m.Groups[1].Value);
        }

        [Fact]
        public void DiscoveryWritesItsFourSectionsToTheLog()
        {
            // A line written before the command must be gone afterward, so discovery starts the
            // log afresh.
            PluginLog.Write("left from an earlier run");
            var log = Run(new VolumeDamperDiscoveryCommand(), Branch().doc);

            Assert.DoesNotContain("earlier run", log);
            var at = new[] { "1. OST_DuctAccessory inventory", "2. Supply-air systems", "3. VAV box candidates", "4. Sample terminal" }
                .Select(h => log.IndexOf("═══ " + h)).ToList();
            // Every heading must be present and appear after the one before it.
            Assert.True(at[0] >= 0 && at.Zip(at.Skip(1)).All(p => p.First < p.Second));
            // The inventory lists the one damper by family and type. In the system line after it,
            // the 9 nodes are the 4 ducts plus the VAV box, tee, damper and 2 diffusers.
            Assert.Matches(@"\[VD\]\s+1\s+SHG-M-Damper-Round\s+/\s+Volume Damper", log);
            // nodes, terminals, accessories, branch tees, damper candidates
            Assert.Matches(@"SA-Branch\s+9\s+2\s+1\s+1\s+1\r?\n", log);
            Assert.Matches(@"1\s+Mechanical Equipment\s+VAV Box\s+/\s+VAV-1", log);
            Assert.Equal(2, Regex.Matches(log, @"\[VD\] Volume Damper\s+\(acc id=").Count);
        }
    }
}
