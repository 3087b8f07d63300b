/*
 * Builds small Revit models in memory through the Model test helpers and runs the QAQC checks on
 * them. It runs one code at a time through QaqcChecks.Run, or all codes at once through
 * RunQaqcChecksCommand. Each test lays out pipes, ducts, equipment and often a linked model whose
 * rated wall sits at host x = 10. It then asserts on a check's verdict (PASS, PARTIAL or FAIL),
 * issue titles, severities and element ids. The command test also reads the task dialog text
 * written to the console and the plugin log file, so it swaps Console.Out around the call.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Qaqc;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>The QAQC command over a small model, and the rules its checks rest on.</summary>
    public class QaqcTests
    {
        private const BuiltInCategory Mech = BuiltInCategory.OST_MechanicalEquipment;

        /// <summary>
        /// Calls only the check named by the code, without going through RunQaqcChecksCommand or
        /// its dialog.
        /// </summary>
        private static QaqcRunResult Run(Document doc, string code) => QaqcChecks.Run(doc, code);

        /// <summary>A family instance with one connector on each system given.</summary>
        private static FamilyInstance Equip(Document doc, BuiltInCategory cat, string family, string type, XYZ at, params MEPSystem[] systems)
        {
            var fi = doc.Instance(cat, family, type, at);
            // Each system gets its own connector at the instance's location. A MechanicalSystem
            // gets an HVAC-domain connector and any other system gets a piping one, so a call with
            // no systems leaves the instance without connectors, as the boiler and panels are
            // here.
            foreach (var s in systems) fi.AddConnector(at, s is MechanicalSystem ? Domain.DomainHvac : Domain.DomainPiping).MEPSystem = s;
            return fi;
        }

        /// <summary>
        /// Takes the first connector, which is the only one when Equip was given a single system;
        /// on an instance with no connectors First throws.
        /// </summary>
        private static Connector Conn(FamilyInstance fi) => fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();

        /// <summary>A linked model placed 100 ft along +X, holding a rated wall across host x = 10.</summary>
        private static Document LinkWithWall(Document host, string rating)
        {
            var ld = new Document("Arch");
            // The link's transform moves every linked coordinate +100 ft in X, so linked x = -90
            // lands at host x = 10.
            host.Add(new RevitLinkInstance { LinkDocument = ld, Transform = Transform.CreateTranslation(P(100, 0, 0)) });
            var wall = new Wall();
            wall.SetParameter("Fire Rating", rating);
            // The solid spans linked x -90.25 to -89.75, which is host x 9.75 to 10.25. That makes
            // a wall 0.5 ft thick, 40 ft long in Y and running from z -10 to 12, so both the
            // below-grade drain near z -3 and ducts at z 10 cross it.
            wall.Geometry.Add(new Solid(P(-90.25, -20, -10), P(-89.75, 20, 12)));
            ld.Add(wall);
            return ld;
        }

        [Fact]
        public void CommandListsEveryCodeWithFindingsFromTheModel()
        {
            var doc = new Document("Tower");
            doc.Add(new Level { Name = "1ST FLOOR", Elevation = 0 });
            doc.Warnings.Add(new FailureMessage());
            var ld = LinkWithWall(doc, "2 hr");
            // The room's box, linked x -80 to -70 and y 20 to 30, maps to host x 20 to 30, which
            // is where the CW 1 pipe at y 25 runs.
            var room = ld.Add(new Room { Area = 100, BoundingBox = new BoundingBoxXYZ(P(-80, 20, 0), P(-70, 30, 10)) });
            room.SetParameter("Name", "ELEC 101");

            // Plumbing: a flat below-grade drain through the wall, reducing downstream; a short vent;
            // domestic water through the electrical room and a tall riser; an empty system.
            var s1 = doc.Sys<PipingSystem>("S 1");
            // Falls 0.02 ft over 20 ft, a 0.1 % slope, below grade and through the rated wall at x
            // = 10.
            var drain = doc.Pipe(P(0, 0, -3), P(20, 0, -3.02), s1);
            // Joining this pipe's start to the first pipe's end makes the two one connected run,
            // with this downstream piece given the size argument 3.
            doc.Pipe(P(20, 0, -3.02), P(30, 0, -3.03), s1, 3).End(0).ConnectTo(drain.End(1));
            doc.Pipe(P(0, 60, -1), P(60, 60, -1.5), doc.Sys<PipingSystem>("S")).SetParameter("System Name", "S");
            doc.Pipe(P(0, 5, 0), P(0, 5, 20), doc.Sys<PipingSystem>("V 1"));
            doc.Pipe(P(20, 25, 5), P(30, 25, 5), doc.Sys<PipingSystem>("CW 1"), 1, "DCW Copper");
            doc.Pipe(P(35, 25, 0), P(35, 25, 130), doc.Sys<PipingSystem>("CW 2"));
            doc.Pipe(P(40, 25, 5), P(50, 25, 5), doc.Sys<PipingSystem>("HWR 1"));
            doc.Pipe(P(40, 30, 5), P(50, 30, 5), doc.Sys<PipingSystem>("HHS 1"));
            // Created with no members, and its name has the same form as the default name the
            // PL-03 test flags.
            doc.Sys<PipingSystem>("Piping System 2");
            Equip(doc, Mech, "Water Source Heat Pump", "WSHP-1", P(60, 0, 0), doc.Sys<PipingSystem>("CWS 1"));
            Equip(doc, Mech, "Boiler", "B-1", P(70, 0, 0));
            Equip(doc, Mech, "Water Heater", "WH-1", P(80, 0, 0));
            Equip(doc, Mech, "Sump Pump", "SP-1", P(90, 0, 0));
            Equip(doc, BuiltInCategory.OST_PlumbingFixtures, "Water Closet", "Flushometer", P(5, 40, 0));

            // Mechanical: a fast supply duct through the rated wall, a loose duct in a panel's
            // working space, and a fire damper on a kitchen exhaust system.
            var sa = doc.Sys<MechanicalSystem>("Mechanical Supply Air 1");
            sa.SystemType = DuctSystemType.SupplyAir;
            // 20 cfs in a supply duct at z 10 crossing the rated wall with no fire damper near it,
            // which is what makes RVT-ME-03 fail in the log.
            doc.Duct(P(0, 0, 10), P(20, 0, 10), sa, flowCfs: 20);
            var panel = Equip(doc, BuiltInCategory.OST_ElectricalEquipment, "Panelboard", "225A", P(50, 49.5, 0));
            // The panel's box spans x 49 to 51 and y 49 to 50, so its face is at y = 50.
            panel.BoundingBox = new BoundingBoxXYZ(P(49, 49, 0), P(51, 50, 6));
            // This duct belongs to no system, and its box starts at y 51, 1 ft (about 305 mm) off
            // the panel face, which is beyond the 150 mm allowed for a feeder.
            doc.Duct(P(45, 51.5, 5), P(55, 51.5, 5)).BoundingBox = new BoundingBoxXYZ(P(45, 51, 4.5), P(55, 52, 5.5));
            var ke = doc.Sys<MechanicalSystem>("KE 1");
            ke.TypeId = doc.Add(new ElementType { Name = "Kitchen Exhaust" }).Id;
            Equip(doc, BuiltInCategory.OST_DuctAccessory, "Fire Damper", "FD-1", P(0, 80, 10), ke);

            var app = new UIApplication();
            app.OpenAndActivateDocument(doc, null);
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            string message = "";
            try { Assert.Equal(Result.Succeeded, new RunQaqcChecksCommand().Execute(new ExternalCommandData(app), ref message, new ElementSet())); }
            finally { Console.SetOut(stdout); }

            // Splitting on '\n' leaves any '\r' on each line, which the Trim calls below remove.
            var lines = console.ToString().Split('\n');
            Assert.Equal("[TaskDialog] QAQC checks", lines[0].Trim());
            // The expected list has no ME-08, so the output must carry exactly these 25 codes in
            // this order, one per line after the dialog title.
            var codes = new[] { "ME-01", "ME-02", "ME-03", "ME-04", "ME-05", "ME-06", "ME-07", "ME-09", "ME-10", "ME-11", "ME-12", "ME-13",
                "PL-00", "PL-01", "PL-02", "PL-03", "PL-04", "PL-05", "PL-06", "PL-07", "PL-08", "PL-09", "PL-10", "PL-11", "PL-12" };
            Assert.Equal(codes.Select(c => $"RVT-{c}"), lines.Skip(1).Take(25).Select(l => l.Split(':')[0]));
            // Every code ran and found something in this model; each finding is in the log.
            Assert.All(lines.Skip(1).Take(25), l => Assert.Matches(@"^RVT-\w\w-\d\d: [1-9]\d* issues in \d+ms$", l.Trim()));
            // The log is read after the command returns. The two lines checked are the ME-03
            // verdict and the PL-11 sleeve finding for the drain crossing the wall below grade.
            var log = File.ReadAllText(PluginLog.LogPath);
            Assert.Contains("RVT-ME-03: FAIL", log);
            Assert.Contains("RVT-PL-11-01 Sleeves not modeled (1 unsleeved below-grade crossings)", log);
        }

        [Theory]
        [InlineData(1.5, "PASS", 0)]
        [InlineData(2.5, "FAIL", 1)]
        public void DuctThroughRatedLinkedWallNeedsADamperWithin600mm(double damperFt, string verdict, int issues)
        {
            var doc = new Document("H");
            // With one duct from x 0 to 20 at z 10, there is exactly one crossing, at host x = 10.
            LinkWithWall(doc, "2 hr");
            doc.Duct(P(0, 0, 10), P(20, 0, 10));
            // The damper sits damperFt past the wall: 1.5 ft is about 457 mm, inside 600 mm, while
            // 2.5 ft is about 762 mm, outside it.
            doc.Instance(BuiltInCategory.OST_DuctAccessory, "Fire Damper", "FD-1", P(10 + damperFt, 0, 10));
            var r = Run(doc, "RVT-ME-03");
            Assert.StartsWith(verdict, r.Summary);
            Assert.Contains("1 crossing(s)", r.Summary);
            Assert.Equal(issues, r.Issues.Count);
        }

        [Theory]
        [InlineData(4, 0.05, "FAIL")]   // 0.5 %, under the 1 % of a 3" and larger drain
        [InlineData(4, 0.15, "PASS")]   // 1.5 %
        [InlineData(2, 0.15, "FAIL")]   // 1.5 %, under 1/4" per foot for a small drain
        public void GravityPipeSlopeIsHeldToTheMinimumForItsSize(double diaIn, double dropFt, string verdict)
        {
            var doc = new Document("H");
            // A 10 ft pipe falling dropFt has a slope of dropFt / 10, so 0.05 ft is 0.5 % and 0.15
            // ft is 1.5 %. A quarter inch per foot is about 2.08 %, so the 2 inch pipe fails at
            // 1.5 % where the 4 inch one passes.
            doc.Pipe(P(0, 0, 0), P(10, 0, -dropFt), doc.Sys<PipingSystem>("S 1"), diaIn);
            Assert.StartsWith(verdict, Run(doc, "RVT-PL-01").Summary);
        }

        [Fact]
        public void PipingSystemsMustBeConventionNamedAndHaveMembers()
        {
            var doc = new Document("H");
            doc.Pipe(P(0, 0), P(10, 0), doc.Sys<PipingSystem>("CW 1"));
            // A conventionally named system with a pipe on it passes.
            Assert.StartsWith("PASS", Run(doc, "RVT-PL-03").Summary);

            doc.Pipe(P(0, 5), P(10, 5), doc.Sys<PipingSystem>("Piping System 2"));
            // CW 3 has no members, and Piping System 2 has a default-style name even though it
            // carries a pipe, giving one issue of each kind in that order.
            doc.Sys<PipingSystem>("CW 3");
            var r = Run(doc, "RVT-PL-03");
            Assert.StartsWith("FAIL", r.Summary);
            Assert.Equal(new[] { "Systems with default auto-generated names (1)", "Empty piping systems (1)" }, r.Issues.Select(i => i.Title));
        }

        [Fact]
        public void OpenPipeEndAtALinkedFixtureIsAStubAndTheOtherEndIsOpen()
        {
            var doc = new Document("H");
            var ld = LinkWithWall(doc, "");
            // The fixture at linked x -90 sits at host x = 10, 0.5 ft past the pipe's far end at x
            // 9.5, so that end counts as a stub while the end at x 0 stays open.
            ld.Instance(BuiltInCategory.OST_PlumbingFixtures, "Lavatory", "L-1", P(-90, 0, 0));
            doc.Pipe(P(0, 0, 0), P(9.5, 0, 0), doc.Sys<PipingSystem>("CW 1"));
            Equip(doc, Mech, "AHU", "AHU-1", P(50, 50), doc.Sys<MechanicalSystem>("SA 1"));   // an open duct connector is not plumbing's
            var r = Run(doc, "RVT-PL-04");
            // One open end plus one expected stub grades PARTIAL.
            Assert.StartsWith("PARTIAL", r.Summary);
            Assert.Equal(new[] { "Open pipe/fitting connectors on CW 1 (1)", "Stub-to-linked-fixture open connectors — expected (1)" },
                r.Issues.Select(i => i.Title));
        }

        [Fact]
        public void DuctVelocityIsGradedOnlyWhereFlowIsKnown()
        {
            var doc = new Document("H");
            var sa = doc.Sys<MechanicalSystem>("SA 1");
            sa.SystemType = DuctSystemType.SupplyAir;
            // A 12 x 12 inch duct is 1 sq ft, so 20 cfs is 20 × 60 = 1200 fpm. A 16 x 12 inch duct
            // is 1.333 sq ft, so 30 cfs is 1800 / 1.333 = 1350 fpm.
            var fast = doc.Duct(P(0, 0), P(10, 0), sa, 12, 12, 20);   // 1200 fpm on a branch (limit 1000)
            doc.Duct(P(0, 5), P(10, 5), sa, 16, 12, 30);              // 1350 fpm on a main (limit 1500)
            doc.Duct(P(0, 10), P(10, 10), sa);                        // no flow
            var r = Run(doc, "RVT-ME-09");
            // Flow is known on 2 of 3 ducts (67 %), which grades PARTIAL, and only the 1200 fpm
            // duct exceeds its limit.
            Assert.StartsWith("PARTIAL — 2/3 rigid ducts carry flow (67%); 1 exceedance(s)", r.Summary);
            Assert.Equal("medium", r.Issues[0].Severity);
            Assert.Equal(fast.Id.ToString(), r.Issues[1].Elements.Single().ElementId);
            Assert.Equal("Duct velocity exceedances — SupplyAir (1)", r.Issues[2].Title);

            doc.Duct(P(0, 15), P(10, 15), sa);
            doc.Duct(P(0, 20), P(10, 20), sa);
            r = Run(doc, "RVT-ME-09");
            // Two more ducts without flow bring coverage to 2 of 5 (40 %), which grades FAIL and
            // raises the coverage issue from medium to high.
            Assert.StartsWith("FAIL — 2/5", r.Summary);
            Assert.Equal("high", r.Issues[0].Severity);

            // A 16" round main at 1074 fpm is under the main limit.
            var round = new Duct(P(0, 25), P(10, 25)) { MEPSystem = sa };
            // 16 inches is 1.333 ft, so the area is π × 0.667² ≈ 1.396 sq ft, and 25 cfs × 60 =
            // 1500 cfm gives 1500 / 1.396 ≈ 1074 fpm.
            round.SetParameter("Diameter", 16.0 / 12);
            round.SetParameter("Flow", 25.0);
            doc.Add(round);
            // The count stays at one, so the round duct adds no exceedance.
            Assert.Contains("; 1 exceedance(s)", Run(doc, "RVT-ME-09").Summary);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void OnlyAConduitBesideAPanelIsExemptAsItsOwnFeeder(bool conduit, int issues)
        {
            var doc = new Document("H");
            var panel = Equip(doc, BuiltInCategory.OST_ElectricalEquipment, "Panelboard", "225A", P(50, 49.5, 0));
            panel.BoundingBox = new BoundingBoxXYZ(P(49, 49, 0), P(51, 50, 6));
            // Within 150 mm of the panel's face and inside its working clearance.
            MEPCurve run = conduit ? doc.Add(new Conduit(P(45, 50.25, 5), P(55, 50.25, 5))) : doc.Duct(P(45, 50.25, 5), P(55, 50.25, 5));
            // The box from y 50.1 to 50.4 puts the run 0.1 ft (about 30 mm) off the panel face at
            // y = 50.
            run.BoundingBox = new BoundingBoxXYZ(P(45, 50.1, 4.5), P(55, 50.4, 5.5));
            // A duct in that spot is one working-space issue; a conduit there counts as the
            // panel's own feeder and raises none.
            Assert.Equal(issues, Run(doc, "RVT-ME-13").Issues.Count);
        }

        [Fact]
        public void DuctSystemHygieneFindsLooseDuctsDefaultNamesAndEmptySystems()
        {
            var doc = new Document("H");
            var sa = doc.Sys<MechanicalSystem>("SA 1");
            doc.Duct(P(0, 0), P(10, 0), sa);
            Equip(doc, BuiltInCategory.OST_DuctTerminal, "Diffuser", "D-1", P(10, 0), sa);
            // A duct and a diffuser both on SA 1 pass.
            Assert.StartsWith("PASS", Run(doc, "RVT-ME-01").Summary);

            // No system argument, so this duct is loose.
            var loose = doc.Duct(P(0, 5), P(10, 5));
            doc.Duct(P(0, 10), P(10, 10), doc.Sys<MechanicalSystem>("Mechanical Supply Air 2"));
            doc.Sys<MechanicalSystem>("EA 1");
            var r = Run(doc, "RVT-ME-01");
            Assert.StartsWith("FAIL", r.Summary);
            // Three issues come back ordered high, medium, low, and the high one names the loose
            // duct alone.
            Assert.Equal(new[] { "high", "medium", "low" }, r.Issues.Select(i => i.Severity));
            Assert.Equal(loose.Id.ToString(), r.Issues[0].Elements.Single().ElementId);
        }

        [Fact]
        public void DuctConnectivityFindsOpenEndsAndFanlessIslandsUntilJoined()
        {
            var doc = new Document("H");
            var sa = doc.Sys<MechanicalSystem>("SA 1");
            var ea = doc.Sys<MechanicalSystem>("EA 1");
            // EA 1 typed as toilet exhaust with no fan is graded high below. The SA 1 island,
            // whose AHU sits at its end but is not joined, is graded medium.
            ea.TypeId = doc.Add(new ElementType { Name = "Toilet Exhaust" }).Id;
            var supply = doc.Duct(P(0, 0, 10), P(10, 0, 10), sa);
            var exhaust = doc.Duct(P(0, 5, 10), P(10, 5, 10), ea);
            var ahu = Equip(doc, Mech, "AHU", "AHU-1", P(0, 0, 10), sa);
            var r = Run(doc, "RVT-ME-02");
            Assert.StartsWith("FAIL — 2 duct island(s), 2 reaching no fan/AHU; 1 equipment", r.Summary);
            Assert.Equal("high", r.Issues.Single(i => i.Title == "Duct islands reaching no fan/AHU on EA 1 (1)").Severity);
            Assert.Equal("medium", r.Issues.Single(i => i.Title == "Duct islands reaching no fan/AHU on SA 1 (1)").Severity);

            // Joining the AHU, a fan and a terminal to the duct ends closes every open end and
            // gives each island a fan, so both counts drop to zero.
            Conn(ahu).ConnectTo(supply.End(0));
            Conn(Equip(doc, Mech, "Inline Fan", "EF-1", P(0, 5, 10), ea)).ConnectTo(exhaust.End(0));
            Conn(Equip(doc, BuiltInCategory.OST_DuctTerminal, "Diffuser", "D-1", P(10, 0, 10), sa)).ConnectTo(supply.End(1));
            Conn(Equip(doc, BuiltInCategory.OST_DuctTerminal, "Grille", "G-1", P(10, 5, 10), ea)).ConnectTo(exhaust.End(1));
            r = Run(doc, "RVT-ME-02");
            Assert.StartsWith("PASS — 2 duct island(s), 0 reaching no fan/AHU; 0 equipment", r.Summary);
            Assert.Empty(r.Issues);
        }
    }
}
