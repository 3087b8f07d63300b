/*
 * Runs three model-wide QA/QC checks over a Revit document. The gravity drainage check builds a
 * plumbing graph and labels each connected gravity subnetwork with a breadth-first search. It
 * picks each subnetwork's lowest gravity pipe as the outfall and numbers every node by its hop
 * depth from that pipe. It then compares the diameters of adjacent gravity pipes, treating the
 * pipe with the greater depth as upstream. The piping and duct hygiene checks sort systems into
 * empty, default-named or non-convention groups, and both use Unassigned to collect scoped
 * elements that have no valid system; every check times itself and returns a QaqcRunResult with
 * grouped issues and a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Qaqc
{
    public static partial class QaqcChecks
    {
        // ─────────────────────────────────────────────────────────────────────
        // RVT-PL-02: downstream diameter reductions in GRAVITY drainage.
        // Each gravity subnetwork is traced from its lowest connector (3D min-Z,
        // outfall proxy); pipe diameters are compared across connected pairs and
        // the topological depth from the outfall decides the flow direction.
        // ─────────────────────────────────────────────────────────────────────

        public static QaqcRunResult RunDownstreamSizeCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-02" };
            ResolveLevels(doc);

            var g = BuildPlumbGraph(doc);
            int idx = 0;
            int pairsChecked = 0;

            // Gravity scope: pipes whose system name classifies as gravity drainage.
            // Non-pipe nodes (fittings, accessories) are traversed as part of a subnetwork.
            var gravIds = g.Pipes.Where(p => IsGravitySys(p.SystemName)).Select(p => p.Id).ToHashSet();
            // A node belongs to a subnetwork if it is a gravity pipe or any non-pipe node, so the
            // traversal passes through fittings of any system but stops at pipes and flex pipes
            // outside gravity scope.
            bool InSub(long id) => gravIds.Contains(id) || (g.Node.TryGetValue(id, out var pn) && pn.Kind != "pipe" && pn.Kind != "flex-pipe");
            int subnetworks = 0;
            // Gives the lowest point of a node: for a pipe with ends at Z 10.0 and 9.5 this is
            // 9.5, and for a point element it is the origin Z.
            double NodeMinZ(MepNode ss) => ss.IsLinear ? Math.Min(ss.EndA.Z, ss.EndB.Z) : ss.Origin.Z;
            // With no gravity pipes the check returns at once with an N/A summary and no issues,
            // before any graph traversal.
            if (gravIds.Count == 0)
            {
                sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = "N/A — no gravity-drainage pipes (S/CD/SD) found.";
                return result;
            }
            // parent maps each reached node id to its 1-based subnetwork label, and rootOf maps
            // each label to the id of its outfall pipe.
            var parent = new Dictionary<long, int>();
            var rootOf = new Dictionary<int, long>();
            foreach (var seedId in gravIds)
            {
                // Seeds already labelled by an earlier search are skipped, so each connected
                // component gets exactly one label and one root.
                if (parent.ContainsKey(seedId) || !g.Node.ContainsKey(seedId)) continue;
                int label = ++subnetworks;
                var q = new Queue<long>();
                q.Enqueue(seedId); parent[seedId] = label;
                // The root starts as the seed, and only gravity pipes can replace it, so a fitting
                // never becomes the outfall even if it sits lower.
                long root = seedId; double rootMin = NodeMinZ(g.Node[seedId]);
                while (q.Count > 0)
                {
                    long cur = q.Dequeue();
                    foreach (long n in g.Neighbors(cur))
                    {
                        if (parent.ContainsKey(n) || !InSub(n) || !g.Node.ContainsKey(n)) continue;
                        parent[n] = label; q.Enqueue(n);
                        // The strict less-than keeps the first pipe found when two share the same
                        // lowest Z.
                        if (gravIds.Contains(n) && NodeMinZ(g.Node[n]) < rootMin) { rootMin = NodeMinZ(g.Node[n]); root = n; }
                    }
                }
                rootOf[label] = root;
            }
            // Depth is counted in hops from the root, so the outfall pipe is 0, a fitting touching
            // it is 1 and the pipe beyond that fitting is 2.
            var depthOf = new Dictionary<long, int>();
            foreach (var kv in rootOf)
            {
                var q = new Queue<long>();
                q.Enqueue(kv.Value); depthOf[kv.Value] = 0;
                while (q.Count > 0)
                {
                    long cur = q.Dequeue();
                    foreach (long n in g.Neighbors(cur))
                    {
                        if (depthOf.ContainsKey(n) || !InSub(n)) continue;
                        depthOf[n] = depthOf[cur] + 1; q.Enqueue(n);
                    }
                }
            }
            // Pair comparisons run on connected gravity pipe pairs only (directly or
            // through one intermediate fitting node).
            var seen = new HashSet<(long, long)>();
            // down is the element nearer the outfall, up is the one farther away, bigDia is the
            // upstream diameter and smallDia is the smaller downstream diameter.
            var reductions = new List<(Element down, Element up, double bigDia, double smallDia)>();
            var indeterminatePairs = new List<(Element big, Element small)>();
            foreach (var seed in gravIds)
            {
                // After 150 seconds the pair scan stops, and only the pairs found so far are
                // reported.
                if (sw.ElapsedMilliseconds > 150000) break;
                if (!g.Elem.TryGetValue(seed, out var eS)) continue;
                double dS = PipeDia(eS);
                if (dS <= 0) continue;
                foreach (long n0 in g.Neighbors(seed))
                {
                    // A pipe neighbour is compared directly, while a non-pipe neighbour is looked
                    // through one hop to the pipes on its far side, so pairs are pipe–pipe or
                    // pipe–fitting–pipe; the seed itself shows up among those far-side neighbours
                    // and is skipped below.
                    foreach (long n in (g.Node.ContainsKey(n0) && (g.Node[n0].Kind == "pipe" || g.Node[n0].Kind == "flex-pipe") ? new[] { n0 } : g.Neighbors(n0).ToArray()))
                    {
                        if (n == seed || !gravIds.Contains(n)) continue;
                        // The pair key puts the smaller id first, so ids 42 and 17 both give (17,
                        // 42) and each pair is examined once whichever pipe was the seed.
                        var key = seed < n ? (seed, n) : (n, seed);
                        if (!seen.Add(key)) continue;
                        if (!g.Elem.TryGetValue(n, out var eN)) continue;
                        double dN = PipeDia(eN);
                        if (dN <= 0) continue;
                        // Every pair where both diameters are positive is counted here, including
                        // pairs of equal size.
                        pairsChecked++;
                        // Pairs whose diameters match within 1e-6 need no direction, so they are
                        // dropped before any depth lookup.
                        if (Math.Abs(dS - dN) <= 1e-6) continue;
                        int sS = depthOf.TryGetValue(seed, out var ss) ? ss : int.MaxValue;
                        int sN = depthOf.TryGetValue(n, out var sn) ? sn : int.MaxValue;
                        // Equal depths, such as two branches both three hops from the outfall at a
                        // tee, or a pipe the depth search never reached, leave the flow direction
                        // unknown.
                        if (sS == sN || sS == int.MaxValue || sN == int.MaxValue)
                        { indeterminatePairs.Add((eS, eN)); continue; }
                        // The greater depth is upstream. For example, a seed at depth 5 with
                        // diameter 0.5 next to a pipe at depth 3 with diameter 0.333 makes the
                        // seed upstream, and since 0.333 is below 0.5 it is a reduction.
                        Element big = sS > sN ? eS : eN, small = sS > sN ? eN : eS;
                        double bigD = sS > sN ? dS : dN, smallD = sS > sN ? dN : dS;
                        if (smallD + 1e-6 >= bigD) continue;   // same/larger downstream — benign, not a fail
                        reductions.Add((small, big, bigD, smallD));
                    }
                }
            }
            if (reductions.Count > 0)
            {
                // Reductions are sorted by size drop, largest first, so the worst transitions lead
                // the description and the element list.
                var sorted = reductions.OrderByDescending(r => r.bigDia - r.smallDia).ToList();
                // Diameters are multiplied by 12 for the inch display, treating them as feet, so
                // 0.5 shows as Ø6". Only the first 20 transitions are written into the text.
                var bits = string.Join("; ", sorted.Take(20).Select(r => $"Ø{r.bigDia*12:F0}\"→Ø{r.smallDia*12:F0}\" at {ElementIdCompat.IdValue(r.down.Id)} ({RefLevelName(r.down)})"));
                var issue = new QaqcIssueDto { Id = $"RVT-PL-02-{++idx:D2}", Title = $"{reductions.Count} gravity drainage transitions reduce diameter downstream",
                    Severity = "high", Location = "Gravity drainage (S/CD/SD)",
                    Description = $"{reductions.Count} gravity drainage transitions reduce diameter downstream — plumbing-code defect and clog risk. Transitions: {bits}{(sorted.Count > 20 ? $"; plus {sorted.Count - 20} more" : "")}. A few at trap arms may be legitimate — engineer to verify." };
                // Unlike the description, the element list carries every reduction, each
                // referencing its downstream pipe.
                foreach (var r in sorted) issue.Elements.Add(Ref(r.down, $"Ø{r.bigDia*12:F0}\"→Ø{r.smallDia*12:F0}\" {ElementIdCompat.IdValue(r.down.Id)}"));
                result.Issues.Add(issue);
            }
            if (indeterminatePairs.Count > 0)
            {
                var issue = new QaqcIssueDto { Id = $"RVT-PL-02-{++idx:D2}", Title = $"{indeterminatePairs.Count} size transitions with indeterminate flow direction — informational",
                    Severity = "low", Location = "Gravity drainage (S/CD/SD)",
                    Description = $"{indeterminatePairs.Count} connected gravity pairs change size where the outfall trace cannot " +
                                  "resolve a unique flow direction (parallel merges / detached runs). Informational — not counted as failures." };
                // Only the first 15 indeterminate pairs are linked, each through the seed-side
                // pipe of the pair.
                foreach (var pr in indeterminatePairs.Take(15)) issue.Elements.Add(Ref(pr.big, $"Pipe {ElementIdCompat.IdValue(pr.big.Id)}"));
                result.Issues.Add(issue);
            }
            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // Only the reduction count feeds the verdict; indeterminate transitions are reported
            // but never affect it.
            result.Summary = $"{Verdict(reductions.Count, 0, true)} — traced {subnetworks} gravity subnetwork(s) to their outfalls " +
                $"(lowest connector); compared {pairsChecked} connected pipe pairs; {reductions.Count} downstream reduction(s), " +
                $"{indeterminatePairs.Count} indeterminate transition(s) reported separately as informational. " +
                $"Flow direction from the topological outfall trace, not drawing citations.";
            return result;
        }


        // Mid-height of a node: average end Z for linear elements, origin Z otherwise.
        private static double MidZ(MepNode node) => node.IsLinear ? (node.EndA.Z + node.EndB.Z) / 2.0 : node.Origin.Z;

        // ─────────────────────────────────────────────────────────────────────
        // RVT-PL-03: system-name / system-assignment hygiene model-wide
        // Orphaned elements (no system), default-named systems (System 1/2/3),
        // names that don't match the project prefix convention, and systems
        // with zero member elements.
        // ─────────────────────────────────────────────────────────────────────

        public static QaqcRunResult RunSystemHygieneCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-03" };
            ResolveLevels(doc);
            int idx = 0;
            // Approved system-name prefixes followed by a space and a number.
            var rxConvention = new Regex(@"^(FP-D|FP-O|CDWS|CDWR|CWS|CWR|HHS|HHR|HWR|CHR|SD|HW|CW|CD|FP|S|V|G)\s+\d+\s*$",
                RegexOptions.IgnoreCase);
            // Every piping system in the document is examined, whatever its classification.
            var piSystems = new FilteredElementCollector(doc).OfClass(typeof(PipingSystem)).Cast<PipingSystem>().ToList();
            var empty = new List<Element>(); var defaults = new List<Element>(); var nonConv = new List<Element>();
            foreach (var ps in piSystems)
            {
                // A null name becomes an empty string so the regex tests below always receive
                // text.
                string nm = ps.Name ?? ""; int cnt = 0;
                // If reading the member set throws, the system is treated as having zero members
                // and lands in the empty bucket.
                try { cnt = ps.Elements?.Size ?? 0; } catch { cnt = 0; }
                // Buckets are tried in order empty, default-named, then non-convention, so each
                // system lands in at most one. The convention needs an approved prefix, whitespace
                // and digits, ignoring case: "CW 181" passes, while "CW-181" or a descriptive name
                // fails.
                if (cnt == 0) empty.Add(ps);
                else if (RxDefaultSys.IsMatch(nm)) defaults.Add(ps);
                else if (!rxConvention.IsMatch(nm.Trim())) nonConv.Add(ps);
            }
            // Orphaned elements: pipes/flex pipes/fittings/accessories/fixtures without
            // a valid piping system on the curve itself or on any of its connectors.
            var classScope = new ElementMulticategoryFilter(new List<BuiltInCategory>{
                    BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves,
                    BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
                    BuiltInCategory.OST_PlumbingFixtures });
            // The element scan shares the stopwatch, so its 150-second cap counts the time already
            // spent on the systems.
            var orphans = Unassigned(doc, sw, classScope);
            if (orphans.Count > 0)
                result.Issues.Add(Grouped("RVT-PL-03", ref idx, "high", $"Elements not assigned to any piping system ({orphans.Count})",
                    "Model-wide", "Pipes/fittings/accessories/fixtures carry no piping system — assign each to the correct convention-named system.", orphans));
            if (defaults.Count > 0)
                result.Issues.Add(Grouped("RVT-PL-03", ref idx, "medium", $"Systems with default auto-generated names ({defaults.Count})",
                    "Model-wide", "Rename these auto-named systems to the project convention (PREFIX n).", defaults));
            if (nonConv.Count > 0)
                result.Issues.Add(Grouped("RVT-PL-03", ref idx, "medium", $"Non-convention system names ({nonConv.Count})",
                    "Model-wide", "Names must match an approved prefix + space + number (CW/HW/HWR/S/CD/SD/V/G/FP/FP-D/FP-O/CWS/CWR/CDWS/CDWR/CHR/HHS/HHR).", nonConv));
            if (empty.Count > 0)
                result.Issues.Add(Grouped("RVT-PL-03", ref idx, "low", $"Empty piping systems ({empty.Count})",
                    "Model-wide", "Systems with zero member elements — delete the unused systems.", empty));
            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // Each failing sub-check adds one to the failure count however many elements it holds,
            // while empty systems are passed to the verdict separately.
            int subs = (orphans.Count > 0 ? 1 : 0) + (defaults.Count > 0 ? 1 : 0) + (nonConv.Count > 0 ? 1 : 0);
            result.Summary = $"{Verdict(subs, empty.Count > 0 ? 1 : 0, true)} — {piSystems.Count} piping systems: " +
                $"{orphans.Count} unassigned element(s), {defaults.Count} default-named, {nonConv.Count} non-convention names, {empty.Count} empty. " +
                $"Numbering gaps within a prefix (e.g. CW 181 → CW 183) are informational notes only, never failures.";
            return result;
        }

        // ─────────────────────────────────────────────────────────────────────
        // RVT-ME-01: duct-system hygiene model-wide (the duct twin of RVT-PL-03)
        // Ducts/fittings/accessories/terminals on no system, default-named
        // duct systems (Mechanical Supply Air 1, …) and empty duct systems.
        // ─────────────────────────────────────────────────────────────────────

        public static QaqcRunResult RunDuctSystemHygieneCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-ME-01" };
            int idx = 0;
            // Mechanical systems are bucketed only as empty or default-named; duct names get no
            // prefix convention test.
            var meSystems = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).Cast<MechanicalSystem>().ToList();
            var empty = new List<Element>(); var defaults = new List<Element>();
            foreach (var ms in meSystems)
            {
                int cnt = 0;
                try { cnt = ms.Elements?.Size ?? 0; } catch { cnt = 0; }
                // Empty beats default-named, so each system lands in one bucket at most.
                if (cnt == 0) empty.Add(ms);
                else if (RxDefaultDuctSys.IsMatch((ms.Name ?? "").Trim())) defaults.Add(ms);
            }
            // Orphaned elements: no valid duct system on the curve itself or on any connector.
            var classScope = new ElementMulticategoryFilter(new List<BuiltInCategory>{
                    BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
                    BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
                    BuiltInCategory.OST_DuctTerminal });
            var orphans = Unassigned(doc, sw, classScope);
            if (orphans.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-01", ref idx, "high", $"Elements not assigned to any duct system ({orphans.Count})",
                    "Model-wide", "Ducts/fittings/accessories/terminals carry no duct system — connect each to its supply/return/exhaust system.", orphans));
            if (defaults.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-01", ref idx, "medium", $"Duct systems with default auto-generated names ({defaults.Count})",
                    "Model-wide", "Rename these auto-named duct systems to the project naming convention.", defaults));
            if (empty.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-01", ref idx, "low", $"Empty duct systems ({empty.Count})",
                    "Model-wide", "Duct systems with zero member elements — delete the unused systems.", empty));
            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // Only orphans and default names count as failures here; empty duct systems are passed
            // to the verdict separately, as in the piping check.
            int subs = (orphans.Count > 0 ? 1 : 0) + (defaults.Count > 0 ? 1 : 0);
            result.Summary = $"{Verdict(subs, empty.Count > 0 ? 1 : 0, true)} — {meSystems.Count} duct systems: " +
                $"{orphans.Count} unassigned element(s), {defaults.Count} default-named, {empty.Count} empty.";
            return result;
        }

        // Elements of the scope with no valid system on the curve itself or on any of its
        // connectors (RVT-PL-03, RVT-ME-01).
        private static List<Element> Unassigned(Document doc, System.Diagnostics.Stopwatch sw, ElementMulticategoryFilter classScope)
        {
            var orphans = new List<Element>();
            // Element types are excluded, so only placed instances in the five given categories
            // are scanned.
            foreach (var e in new FilteredElementCollector(doc).WherePasses(classScope).WhereElementIsNotElementType())
            {
                // Once the stopwatch passes 150 seconds the scan stops and returns the orphans
                // found so far.
                if (sw.ElapsedMilliseconds > 150000) break;
                bool hasSys = false;
                // A pipe or duct curve counts as assigned when its own system is non-null and
                // still valid, and then its connectors are not inspected.
                if (e is MEPCurve mc && mc.MEPSystem != null && mc.MEPSystem.IsValidObject) hasSys = true;
                if (!hasSys)
                {
                    // Any connector with a valid system is enough to stop the search. A connector
                    // that throws is treated as having no system, and the search moves to the next
                    // connector.
                    foreach (Connector cn in ConnectorsOf(e)) { try { if (cn.MEPSystem != null && cn.MEPSystem.IsValidObject) { hasSys = true; break; } } catch { } }
                }
                // A family instance without an MEP model is not counted as an orphan.
                if (!hasSys && !(e is FamilyInstance fi && fi.MEPModel == null)) orphans.Add(e);
            }
            return orphans;
        }
    }
}
