/*
 * Three plumbing checks each scan the Revit document with element collectors, match families by
 * their family-and-type name against shared regexes, and return a QaqcRunResult holding issues,
 * elapsed time and a summary line. The hot-water check groups HWR pipes into connected components
 * of the plumbing graph from BuildPlumbGraph and tests each component for a balancing valve, then
 * pairs water heaters with expansion tanks by straight-line distance. The cleanout check picks
 * long horizontal S/CD/SD pipes through HasHoriz and HorizLen and looks for a cleanout within each
 * pipe's CleanoutSpanFor distance. The sump check tests each pump for a connected connector and
 * nearby gate and check valves from ValvePoints, then looks for a non-placeholder ejector. Each
 * check numbers its findings through one counter passed by reference to Fnd or Grouped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Qaqc
{
    /// <summary>Plumbing checks for hot-water recirculation, gravity-drainage cleanouts and sump/ejector provisioning.
    /// Reuses the shared plumbing helpers (ResolveLevels, Fnd, Grouped, Verdict, BuildPlumbGraph/PlumbGraph/PlumbLevels).</summary>
    public static partial class QaqcChecks
    {
        /// <summary>P-098 hot-water return/recirculation network: every connected HWR network must carry a
        /// balancing valve. Network = the plumbing-graph connected component of pipes whose system name
        /// starts with "HWR". Each water heater must also have an expansion tank nearby.</summary>
        public static QaqcRunResult RunHwcBalancingCheck(Document doc)
        {
            var sw = Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-08" };
            var levels = ResolveLevels(doc);
            // The graph is built once here and read by both the component grouping and the valve
            // lookup below, so both use the same component ids.
            var g = BuildPlumbGraph(doc);

            // Passed by reference to every Fnd call in both the balancing and the heater parts, so
            // all findings of this run share one numbering sequence.
            int counter = 0;

            // Hot-water recirc pipes grouped by plumbing-graph connected component.
            var hwrPipes = g.Pipes.Where(p => StartsWithSys(p.SystemName, "HWR")).Select(p => p.Id).ToList();
            // A balancing valve is "on this HWR network" if an element connected to it shares a
            // component with an HWR pipe.
            var allValves = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory
                }))
                .WhereElementIsNotElementType().ToList();
            // Only fittings and accessories whose family-and-type name matches RxBalance count as
            // balancing valves; a null name is tested as an empty string.
            var balValves = allValves.Where(e => RxBalance.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();

            int networks = 0;
            int withBalancing = 0;
            // With no HWR pipes, networks and withBalancing both stay 0 and no balancing issue is
            // raised; the heater part below still runs.
            if (hwrPipes.Count > 0)
            {
                // Component ids of networks that carry at least one balancing valve (via adjacency of
                // the valve's connected element to an HWR pipe component).
                var coveredComponents = new HashSet<int>();
                foreach (var bv in balValves)
                {
                    foreach (var c in ConnectorsOf(bv))
                    {
                        try
                        {
                            if (c.Owner == null) continue;
                            // Each connector's Owner is looked up in the graph's node map by its
                            // id value, and a hit marks that node's component as covered; owners
                            // not in the graph add nothing, and any exception from a connector is
                            // ignored.
                            if (g.Node.TryGetValue(ElementIdCompat.IdValue(c.Owner.Id), out var node))
                                coveredComponents.Add(node.ComponentId);
                        }
                        catch { }
                    }
                }

                // Distinct collapses many pipes of one network to a single component id, so a loop
                // of 40 HWR pipes in one component counts as one network and gets at most one
                // finding.
                var networkComponents = hwrPipes.Select(id => g.Node[id].ComponentId).Distinct().ToList();
                networks = networkComponents.Count;
                foreach (var comp in networkComponents)
                {
                    if (coveredComponents.Contains(comp)) withBalancing++;
                    else
                    {
                        // Report at the first HWR pipe of this component.
                        var firstPipeId = hwrPipes.First(id => g.Node[id].ComponentId == comp);
                        // If the id has no element entry, pipeEl stays null, so the finding gets
                        // no element and the system name passed to Fnd is null as well.
                        g.Elem.TryGetValue(firstPipeId, out var pipeEl);
                        result.Issues.Add(Fnd("RVT-PL-08", ref counter, "medium",
                            "HWR loop without a balancing valve",
                            pipeEl, (pipeEl as MEPCurve)?.MEPSystem?.Name, levels,
                            "no balancing-valve instance found on this hot-water recirc network.",
                            "Each HWR return branch must be balanceable — add a balancing valve."));
                    }
                }
            }

            // Heater <-> tank pairing (RVT-PL-08) -------------------------------------------------
            var heaters = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType()
                .Where(e => RxWaterHeater.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            var tanks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType()
                .Where(e => RxExpTank.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            // Tanks without a location point are dropped here, so they can never pair with a
            // heater.
            var tankPts = tanks
                .Select(t => ElemXyz(t)).Where(p => p != null).ToList();
            double plantRoomFt = 30.0;               // plant-room pairing extent (best-effort)
            int unpaired = 0;
            foreach (var h in heaters)
            {
                var hp = ElemXyz(h);
                // A heater with no location point is skipped: it is neither reported nor counted
                // as unpaired.
                if (hp == null) continue;
                // Distance is 3D straight-line in Revit's internal feet, and one tank may satisfy
                // any number of heaters; a tank 25 ft away pairs, one 31 ft away does not.
                bool has = tankPts.Any(tp => tp.DistanceTo(hp) <= plantRoomFt);
                if (!has)
                {
                    unpaired++;
                    result.Issues.Add(Fnd("RVT-PL-08", ref counter, "high",
                        "Water heater without an expansion tank", h, null, levels,
                        $"\"{FamilyAndTypeName(h)}\" — no expansion tank within {plantRoomFt:F0} ft plant-room extent.",
                        "Each water-heater plant requires a connected expansion tank."));
                }
            }

            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            // Passed to Verdict as the third argument, so a model with neither HWR pipes nor
            // heaters is handed false there.
            bool anyHwrWater = hwrPipes.Count > 0 || heaters.Count > 0;
            // Issues with severity "high" (unpaired heaters) go as the first count and all others
            // (unbalanced networks) as the second.
            result.Summary = $"{Verdict(result.Issues.Count(i => i.Severity == "high"), result.Issues.Count(i => i.Severity != "high"), anyHwrWater)} — " +
                $"HWR networks {withBalancing}/{networks} with a balancing valve; " +
                $"heaters {heaters.Count} vs tanks {tanks.Count}, {unpaired} heater(s) unpaired. " +
                "Balancing coverage is per connected HWR network; heater-tank pairing uses a plant-room proximity proxy.";
            return result;
        }

        /// <summary>P-098 cleanout provisioning for gravity drainage: every horizontal drainage run longer
        /// than its cleanout spacing interval must have a cleanout within that interval. RVT-PL-09.</summary>
        public static QaqcRunResult RunCleanoutCheck(Document doc)
        {
            var sw = Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-09" };
            // The resolved levels are discarded in this check, since the findings here are built
            // with Grouped, which takes no levels argument.
            ResolveLevels(doc);
            int counter = 0;

            var cleanouts = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory
                }))
                .WhereElementIsNotElementType()
                .Where(e => RxCleanout.IsMatch(FamilyAndTypeName(e) ?? ""))
                .ToList();
            var gravityPipes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .Where(e => { var s = e.LookupParameter("System Name")?.AsString() ?? ""; return s == "S" || s == "CD" || s == "SD"; })
                .ToList();
            // Without gravity pipes the run returns with no issues and an N/A summary.
            if (gravityPipes.Count == 0)
            {
                sw.Stop();
                result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = "N/A — no gravity drainage (S/CD/SD) to require cleanouts.";
                return result;
            }

            // horizontal runs long enough to require a cleanout
            var needing = gravityPipes.Where(p => HasHoriz(p) && HorizLen(p) >= CleanoutSpanFor(p)).ToList();

            // This branch fires on element count alone. Cleanouts that exist but have no location
            // point avoid it, yet they are dropped from cleanoutPts later, so every needing run can still
            // be reported missing.
            if (cleanouts.Count == 0)
            {
                // Model-wide systemic: count-only finding (single finding, not per-run spam).
                result.Issues.Add(Grouped("RVT-PL-09", ref counter, "high",
                    $"Cleanouts not modeled ({needing.Count} code-required positions)", "Model-wide",
                    $"Zero cleanout elements exist model-wide against {gravityPipes.Count} gravity pipes. " +
                    $"{needing.Count} horizontal run(s) exceed the cleanout spacing interval and require a cleanout (plus each stack base and >135° aggregate turn). Add cleanouts at these locations.",
                    needing));
                // The whole model is reported by this single grouped finding that carries every
                // needing run, and the normal per-run search below is skipped.
                sw.Stop();
                result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = $"FAIL — cleanouts not modeled; {gravityPipes.Count} gravity pipes, {needing.Count} code-required cleanout position(s) (one systemic finding).";
                return result;
            }

            // Cleanouts without a location point are dropped, so they count in the summary total
            // but cannot cover any run.
            var cleanoutPts = cleanouts.Select(c => ElemXyz(c)).Where(p => p != null).ToList();
            var missing = new List<Element>();
            foreach (var p in needing)
            {
                // After 150 seconds of total elapsed time the loop stops, and runs not yet
                // examined are not reported as missing.
                if (sw.ElapsedMilliseconds > 150000) break;
                var mid = ElemXyz(p);
                // The pipe's point from ElemXyz is compared by 3D straight-line distance with each
                // cleanout point against that pipe's spacing; a pipe without a point is always
                // counted as missing.
                if (mid == null || !cleanoutPts.Any(cp => cp.DistanceTo(mid) <= CleanoutSpanFor(p))) missing.Add(p);
            }
            // All missing runs go into one grouped medium finding rather than one finding per run.
            if (missing.Count > 0)
                result.Issues.Add(Grouped("RVT-PL-09", ref counter, "medium",
                    $"Horizontal drainage runs without a nearby cleanout ({missing.Count})", "Model-wide",
                    "These long horizontal runs have no cleanout within the spacing interval — add one on each.",
                    missing));
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            // Verdict gets 0 high and at most 1 other issue, matching the single grouped finding
            // regardless of how many runs are missing.
            result.Summary = $"{Verdict(0, missing.Count > 0 ? 1 : 0, true)} — {cleanouts.Count} cleanout(s); {needing.Count} long horizontal run(s), {missing.Count} lacking a nearby cleanout. Stack-base and >135°-turn placement are best-effort (spacing by straight-line proximity).";
            return result;
        }

        // horizontal extent helpers
        private static bool HasHoriz(Element p)
        {
            // Pipes whose location is not a curve are never treated as horizontal, so they drop
            // out of the cleanout check.
            var lc = p.Location as LocationCurve;
            if (lc?.Curve == null) return false;
            var a = lc.Curve.GetEndPoint(0); var b = lc.Curve.GetEndPoint(1);
            // Only the two end points are used, so h is the plan chord length; for ends (0,0,0)
            // and (3,4,2), h = 5 and v = 2, so the pipe is horizontal.
            double h = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            double v = Math.Abs(a.Z - b.Z);
            // Strict comparison: a pipe sloped at exactly 45 degrees (h equal to v) counts as not
            // horizontal.
            return h > v;
        }
        private static double HorizLen(Element p)
        {
            var lc = p.Location as LocationCurve;
            // Returns 0 when there is no curve, which stays below any positive spacing.
            if (lc?.Curve == null) return 0;
            var a = lc.Curve.GetEndPoint(0); var b = lc.Curve.GetEndPoint(1);
            // Z is ignored, so the plan length of a sloped pipe is shorter than its true length; a
            // curved pipe is measured by its end-to-end chord.
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>P-098 sump/ejector pump discharge provisioning: each pump needs a connected discharge,
        /// an isolation valve and a check valve nearby; the sewage ejector must be real equipment rather
        /// than a placeholder. RVT-PL-10.</summary>
        public static QaqcRunResult RunSumpEjectorCheck(Document doc)
        {
            var sw = Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-10" };
            var levels = ResolveLevels(doc);
            var g = BuildPlumbGraph(doc);
            int counter = 0;

            var pumps = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType()
                .Where(e => RxSump.IsMatch(FamilyAndTypeName(e) ?? ""))
                .ToList();
            // With no pipe matching RxSump the run returns N/A with no issues, so the ejector test
            // below is also skipped.
            if (pumps.Count == 0)
            {
                sw.Stop();
                result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = "N/A — no sump/ejector pumps found by name (sump/ejector/sewage/Stancor).";
                return result;
            }

            // Model-wide actual counts (reported in the summary regardless of verdict).
            var gateValvePts = ValvePoints(doc, RxGateValve);
            // The gate and check valve point lists are collected once and shared by every pump in
            // the loop.
            var checkValvePts = ValvePoints(doc, RxCheckValve);

            // real sewage ejectors, excluding placeholders/dummies
            var rxEjector = new Regex("ejector|sewage",
                RegexOptions.IgnoreCase);
            var realEjectors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType()
                .Where(e => { var s = FamilyAndTypeName(e) ?? ""; return rxEjector.IsMatch(s) && !RxDummy.IsMatch(s) && !RxPlaceholder.IsMatch(s); })
                .ToList();

            bool hasEjector = realEjectors.Count > 0;

            int issueCount = 0;
            foreach (var pump in pumps)
            {
                var p = ElemXyz(pump);
                // Pumps with no location point are skipped entirely, including the connection
                // test.
                if (p == null) continue;

                // A pump counts as connected if any connector reports IsConnected; a connector
                // that throws counts as unconnected, and a pump with no connectors is unconnected.
                bool connected = ConnectorsOf(pump).Any(c => { try { return c.IsConnected; } catch { return false; } });
                // Revit stores lengths in feet, so 5 m is 5 / 0.3048 = 16.40 ft of 3D
                // straight-line distance from the pump point.
                bool hasGate = gateValvePts.Any(v => v.DistanceTo(p) <= 5.0 / 0.3048);
                bool hasCheck = checkValvePts.Any(v => v.DistanceTo(p) <= 5.0 / 0.3048);

                var missing = new List<string>();
                if (!connected) missing.Add("no connected discharge");
                if (!hasGate) missing.Add("no gate/isolation valve within 5 m");
                if (!hasCheck) missing.Add("no check valve within 5 m");

                // One finding per pump lists every missing item joined by "; ", and issueCount
                // counts pumps rather than missing items; a pump lacking both valves gives one
                // finding with two items.
                if (missing.Count > 0)
                {
                    issueCount++;
                    result.Issues.Add(Fnd("RVT-PL-10", ref counter, "high", "Sump/ejector pump not fully provisioned", pump, null, levels,
                        $"\"{FamilyAndTypeName(pump)}\" — {string.Join("; ", missing)}.",
                        "Each pump discharge needs an isolation valve and a check valve, routed upward to a gravity tie-in."));
                }
            }

            // Sewage-ejector family vs placeholder (CRITICAL) — placeholders claiming coverage do NOT satisfy it.
            int ejErrors = 0;
            if (!hasEjector)
            {
                ejErrors = 1;
                // The finding attaches to the first placeholder or dummy element whose name also
                // mentions box, plumb, ejector or sump; if there is none, phElement is null and
                // the finding has no element.
                var phElement = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType()
                    .Where(e => { var s = FamilyAndTypeName(e) ?? ""; return (RxDummy.IsMatch(s) || RxPlaceholder.IsMatch(s)) && Regex.IsMatch(s, @"box|plumb|ejector|sump", RegexOptions.IgnoreCase); })
                    .FirstOrDefault();
                result.Issues.Add(Fnd("RVT-PL-10", ref counter, "high", "Sewage ejector not modeled as real equipment",
                    phElement, null, levels,
                    "no real sewage-ejector family at the sub-cellar (placeholder/dummy elements are not counted as equipment).",
                    "sewage ejector shown on drawings (P-098) is represented only by placeholder/dummy elements or absent entirely."));
            }
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;

            // Model-wide actual counts in every run, plus a note when no real sewage ejector is modeled.
            string controlNote = hasEjector ? "" : " Sewage ejector (drawings P-098) is placeholder/dummy-only or absent — placeholder families are not counted as real equipment.";
            // Pump findings and the missing-ejector finding are all passed as high counts, and 0
            // as the other count.
            result.Summary = $"{Verdict(issueCount + ejErrors, 0, true)} — {pumps.Count} sump/ejector pump(s); " +
                             $"gate valves {gateValvePts.Count}, check valves {checkValvePts.Count} model-wide; {issueCount} pump(s) missing valve/discharge provisioning; " +
                             $"real sewage ejector(s): {realEjectors.Count}." + controlNote +
                             " Discharge upward-routing and gravity tie-in are best-effort (valve proximity 5 m straight-line); house-trap position not evaluated here.";
            return result;
        }

        // placement points for components of one valve family
        private static List<XYZ> ValvePoints(Document doc, Regex rx)
        {
            // Matches pipe fittings and accessories by family-and-type name against the given
            // regex.
            var all = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory
                }))
                .WhereElementIsNotElementType()
                .Where(e => rx.IsMatch(FamilyAndTypeName(e) ?? ""));
            // Only points are returned and elements without one are dropped, so the valve counts
            // in the summary are located valves, not every matching element.
            return all.Select(e => ElemXyz(e)).Where(p => p != null).ToList();
        }
    }
}
