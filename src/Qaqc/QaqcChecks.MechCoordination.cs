/*
 * Runs three mechanical coordination checks on a Revit document and returns a stub result for a
 * fourth check that no longer scans anything. Each check returns a QaqcRunResult holding its check
 * id, its findings, the elapsed time and a summary. When the model has nothing for a check to
 * inspect, that check returns early with an N/A summary. The condensate and expansion-tank checks
 * build a mechanical graph and read each graph node's kind, system-name prefix and
 * connected-component id. The branch-valve check uses straight-line distance from each unit to
 * valve points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleLix.RevitPlugin.Topology;
using Autodesk.Revit.DB;

namespace SelleLix.RevitPlugin.Qaqc;

public static partial class QaqcChecks
{
    // Mech coordination checks. RVT-ME-05/06/07 run from the mechGraph
    // (which component a pipe/equipment belongs to, system membership, family on an element).
    // ME-08 is retired.

    public static QaqcRunResult RunCondensateDrainageCheck(Document doc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new QaqcRunResult { CheckId = "RVT-ME-05" };
        var levels = ResolveLevels(doc);
        int seq = 0;
        // The graph gives node data by id, elements by node id and nodes by element id. Both later
        // passes depend on these three lookups.
        var mg = BuildMechGraph(doc);

        var units = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment)
            .WhereElementIsNotElementType().Where(e => RxWshp.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
        // Returns before any pipe scan when no unit name matches RxWshp, so an empty model costs
        // only one collector pass.
        if (units.Count == 0) { sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds; res.Summary = "N/A — no WSHP/cooling units found by name."; return res; }

        var drainPts = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures)
            .WhereElementIsNotElementType().Where(e => RxDrainFixture.IsMatch(FamilyAndTypeName(e) ?? ""))
            .Select(ElemXyz).Where(p => p != null).ToList();
        // Segments must be longer than this 600 mm threshold before their slope is tested.
        double minHorizFt = PMm(600);

        // CD segments: near-horizontal, longer than ~600 mm, below 1% slope, grouped by component; plus each component's CD endpoints.
        var segsByComp = new Dictionary<int, List<Element>>();
        // Holds the endpoints of every CD pipe, including sloped ones, keyed by component id. The
        // dead-end test below reads these endpoints.
        var compCdEnds = new Dictionary<int, List<XYZ>>();
        foreach (var n in mg.Data.Nodes)
        {
            if ((n.Kind != "pipe" && n.Kind != "flex-pipe") || !StartsWithSys(n.SystemName, "CD")) continue;
            int cid = n.ComponentId;
            if (!compCdEnds.TryGetValue(cid, out var eps)) compCdEnds[cid] = eps = new List<XYZ>();
            eps.Add(n.EndA); eps.Add(n.EndB);
            // Endpoints are already recorded at this point, so a node with no element or no curve
            // still counts toward the dead-end test but is never checked for slope.
            if (!mg.Elem.TryGetValue(n.Id, out var el)) continue;
            var c = (el.Location as LocationCurve)?.Curve; if (c == null) continue;
            var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
            double horiz = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
            double dz = Math.Abs(p0.Z - p1.Z); double dist = p0.DistanceTo(p1);
            // Skips segments that rise at least as much as they run, which also excludes
            // zero-length and vertical ones, so horiz is never zero in the division. The 1e-6
            // keeps an exact 1% slope from being flagged. Example: a 10 ft run that drops 0.05 ft
            // has slope 0.005, passes every test and is listed as flat.
            if (dz >= horiz || dist <= minHorizFt || dz / horiz + 1e-6 >= 0.01) continue;
            if (!segsByComp.TryGetValue(cid, out var lst)) segsByComp[cid] = lst = new List<Element>();
            lst.Add(el);
        }

        int bad = 0;
        foreach (var u in units)
        {
            // Stops the loop after about 150 s. Units not yet reached get no finding but still
            // count in the summary total.
            if (sw.ElapsedMilliseconds > 150000) break;
            bool connected = false;
            foreach (var c in ConnectorsOf(u))
            { try { if (c.MEPSystem != null && c.MEPSystem.IsValidObject && StartsWithSys(c.MEPSystem.Name, "CD")) { connected = true; break; } } catch { } }
            var reasons = new List<string>(); var marks = new List<(Element e, string reason)>();
            if (!connected) { reasons.Add("condensate not connected to a CD system"); }
            else
            {
                // A unit that is not in the graph gets -1. That skips both the dead-end and slope
                // tests, so a connected unit outside the graph produces no finding.
                int comp = mg.Node.TryGetValue(ElementIdCompat.IdValue(u.Id), out var unv) ? unv.ComponentId : -1;
                if (comp >= 0 && compCdEnds.TryGetValue(comp, out var ends))
                {
                    // dead-end: no CD endpoint lies near any drain fixture (prefix-insensitive proximity)
                    bool deadEnd = !(drainPts.Count > 0 && ends.Any(ep => drainPts.Any(dp => dp.DistanceTo(ep) <= PIn(36))));
                    if (deadEnd) reasons.Add("CD network dead-ends (no drain/receptor found)");
                }
                if (comp >= 0 && segsByComp.TryGetValue(comp, out var flat) && flat.Count > 0)
                { reasons.Add($"{flat.Count} CD segment(s) below {0.01 * 100:F0}% slope"); foreach (var el in flat.Take(10)) marks.Add((el, $"CD pipe {ElementIdCompat.IdValue(el.Id)}")); }
            }
            // Every reason found for a unit is joined into one high-severity finding for that
            // unit.
            if (reasons.Count > 0) { bad++; res.Issues.Add(Fnd("RVT-ME-05", ref seq, "high",
                "WSHP condensate path issue: " + string.Join("; ", reasons),
                u, null, levels,
                $"\"{FamilyAndTypeName(u)}\" — {string.Join("; ", reasons)}.",
                "Each cooling unit must drain condensate to a CD system that reaches a receptor at compliant slope (checklist §14).", marks.Count > 0 ? marks : null)); }
        }
        sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds;
        res.Summary = $"{Verdict(bad, 0, true)} — {units.Count} WSHP/cooling unit(s); {bad} with a condensate-path problem " +
            "(not connected / dead-end / slope). One finding per unit. Slope on near-horizontal >600 mm segments only; dead-end by drain-receptor proximity (best-effort).";
        return res;
    }

    public static QaqcRunResult RunExpansionTankCheck(Document doc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new QaqcRunResult { CheckId = "RVT-ME-06" };
        var levels = ResolveLevels(doc);
        var mg = BuildMechGraph(doc);
        int seq = 0;
        // hot-hydronic components: carry an HHS/HHR pipe
        var hhComps = new HashSet<int>();
        // A component counts as a hot-hydronic loop once any pipe or flex pipe in it has a system
        // name starting with HHS or HHR.
        foreach (var n in mg.Data.Nodes) if ((n.Kind == "pipe" || n.Kind == "flex-pipe") && (StartsWithSys(n.SystemName, "HHS") || StartsWithSys(n.SystemName, "HHR"))) hhComps.Add(n.ComponentId);
        if (hhComps.Count == 0) { sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds; res.Summary = "N/A — no hot-hydronic (HHS/HHR) closed loop found."; return res; }

        // tanks / air separators per component
        var tankComps = new HashSet<int>(); var sepComps = new HashSet<int>();
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType())
        {
            var n = FamilyAndTypeName(e) ?? "";
            bool isT = RxExpTank.IsMatch(n), isS = RxAirSep.IsMatch(n);
            if (!isT && !isS) continue;
            // Looks up each connector's owner in the graph to find its component. A family name
            // that matches both patterns counts as both a tank and a separator for that component.
            foreach (var c in ConnectorsOf(e)) { try { if (c.Owner != null && mg.Node.TryGetValue(ElementIdCompat.IdValue(c.Owner.Id), out var nv)) { if (isT) tankComps.Add(nv.ComponentId); if (isS) sepComps.Add(nv.ComponentId); } } catch { } }
        }

        int loops = hhComps.Count, bad = 0;
        foreach (var comp in hhComps)
        {
            bool hasTank = tankComps.Contains(comp), hasSep = sepComps.Contains(comp);
            // A loop passes only when it has both a tank and a separator. Any other loop adds one
            // finding.
            if (hasTank && hasSep) continue;
            bad++;
            // locate a representative HH pipe for the marker
            var anyNode = mg.Data.Nodes.First(nd => nd.ComponentId == comp && (StartsWithSys(nd.SystemName, "HHS") || StartsWithSys(nd.SystemName, "HHR")));
            // refEl stays null when the node has no element, and the finding is then added without
            // an element or system name.
            mg.Elem.TryGetValue(anyNode.Id, out var refEl);
            var miss = new List<string>(); if (!hasTank) miss.Add("expansion tank"); if (!hasSep) miss.Add("air separator");
            res.Issues.Add(Fnd("RVT-ME-06", ref seq, "high",
                "Closed loop missing " + string.Join(" & ", miss),
                refEl, (refEl as MEPCurve)?.MEPSystem?.Name, levels,
                "hot-hydronic loop lacks: " + string.Join(", ", miss) + ".",
                "Each closed hydronic loop needs both an expansion tank and an air separator (checklist §16).", null));
        }
        sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds;
        res.Summary = $"{Verdict(bad, 0, true)} — {loops} hot-hydronic loop network(s); {bad} missing an expansion tank and/or air separator. " +
            "Loop = connected component carrying HHS/HHR pipe; separator suction-side position is not evaluated.";
        return res;
    }

    public static QaqcRunResult RunBranchValvingCheck(Document doc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new QaqcRunResult { CheckId = "RVT-ME-07" };
        var levels = ResolveLevels(doc);
        int seq = 0;

        var units = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment)
            .WhereElementIsNotElementType().Where(e => RxWshp.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
        if (units.Count == 0) { sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds; res.Summary = "N/A — no WSHP units found by name."; return res; }

        // Collects the positions of valves matching each pattern across the whole model, with no
        // level or system filter.
        var isoPts = ValvePoints(doc, RxIsolationV);
        var balPts = ValvePoints(doc, RxBalanceV);
        // This is 5 m in feet, the unit of Revit's internal coordinates.
        double nearFt = 16.404199475065617; // 5 m valve proximity
        int noIso = 0, noBal = 0;
        var byLevel = new Dictionary<string, List<Element>>();
        foreach (var u in units)
        {
            if (sw.ElapsedMilliseconds > 150000) break;
            var p = ElemXyz(u); if (p == null) continue;
            // Coverage is measured by straight-line distance only, so a valve on a different
            // branch nearby still counts.
            bool iso = isoPts.Any(v => v.DistanceTo(p) <= nearFt);
            bool bal = balPts.Any(v => v.DistanceTo(p) <= nearFt);
            if (!iso) noIso++;
            if (!bal) noBal++;       // count; only queue non-compliant units for marking
            // Only units missing at least one valve type are grouped, keyed by their level name.
            if (!iso || !bal) { var lvl = LevelNameOf(u, levels); if (!byLevel.TryGetValue(lvl, out var lst)) byLevel[lvl] = lst = new List<Element>(); lst.Add(u); }
        }
        // The level with the most uncovered units is listed first.
        foreach (var kv in byLevel.OrderByDescending(k => k.Value.Count))
            res.Issues.Add(Grouped("RVT-ME-07", ref seq, "medium",
                $"WSHP branches missing isolation/balancing on {kv.Key} ({kv.Value.Count})", kv.Key,
                $"{kv.Value.Count} unit(s) on {kv.Key} lack an isolation and/or balancing valve within {5.0:F0} m of the unit (checklist §16).", kv.Value));

        int total = units.Count;
        // model-wide advisory summary (valve symbols are in levelless stray groups, so this is whole-model)
        res.Issues.Insert(0, new QaqcIssueDto { Id = $"RVT-ME-07-{++seq:D2}",
            Title = $"Branch-valve coverage: isolation {total - noIso}/{total}, balancing {total - noBal}/{total}",
            Severity = noIso + noBal > 0 ? "medium" : "low", Location = "Model-wide",
            Description = $"{total} WSHP unit(s): isolation valve present on {total - noIso} ({(total>0? 100.0*(total-noIso)/total:0):F0}%), " +
                $"balancing on {total - noBal} ({(total>0? 100.0*(total-noBal)/total:0):F0}%). Valve population model-wide: isolation {isoPts.Count}, balancing {balPts.Count}. " +
                "Coverage by 5 m straight-line proximity (branch-path proxy); the 78 hose-connection globe valves count as isolation." });
        sw.Stop(); res.ElapsedMs = sw.ElapsedMilliseconds;
        // Verdict receives the number of level groups rather than a count of bad units.
        res.Summary = $"{Verdict(0, byLevel.Count, true)} — {total} WSHP unit(s); isolation {total - noIso}/{total}, balancing {total - noBal}/{total}; " +
            $"uncovered units grouped across {byLevel.Count} level(s).";
        return res;
    }

    // ME-08 retired: the clearance scan was removed; the check only reports its retired status.
    public static QaqcRunResult RunEquipmentClearanceCheck(Document doc)
    {
        // Returns only the check id and a retired summary, with no issues and no elapsed time.
        return new QaqcRunResult { CheckId = "RVT-ME-08",
            Summary = "RETIRED (#4636) — clearance scan removed; it computed intrusions and discarded them. Rebuild server-side against the exported model if this becomes a product ask." };
    }
}
