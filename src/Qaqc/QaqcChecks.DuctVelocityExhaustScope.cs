/*
 * Grades three mechanical QA/QC checks against a Revit model, and each returns a QaqcRunResult
 * with its issues, elapsed time and a one-line summary. The duct velocity check computes
 * feet-per-minute velocity from each rigid duct's flow and area, then reports flow coverage, the
 * ten worst velocities and exceedances grouped by system. The kitchen exhaust check finds
 * mechanical systems whose type name mentions kitchen exhaust and flags fire/smoke dampers
 * connected to them. The scope check matches mechanical equipment against a fixed list of name
 * patterns and treats an item as connected when one of its connectors belongs to a graph component
 * larger than five nodes. Each check numbers its issues through a local counter n.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace SelleLix.RevitPlugin.Qaqc;

public static partial class QaqcChecks
{
    // ==========================================================================
    // RVT-ME-09 — Duct velocity & segment sizing (coverage)
    //
    // This read can only grade what has been computed: ducts with Flow populated get a velocity
    // check; zero-flow ducts are reported as the coverage gap, not as "clean".
    // ==========================================================================
    public static QaqcRunResult RunDuctVelocityCheck(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-ME-09" };
        ResolveLevels(doc);
        int n = 0;
        var ducts = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_DuctCurves)
            .WhereElementIsNotElementType().Where(d => d is Duct).ToList();
        // With no rigid ducts the check returns early with an N/A summary and no issues, so every
        // later step can assume ducts.Count is at least 1.
        if (ducts.Count == 0) { sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds; result.Summary = "N/A — no rigid ducts in model."; return result; }

        double minLenFt = PMm(600.0);
        int calced = 0, exceed = 0, evaluated = 0;
        // Each system class name maps to a count of exceeding segments, the ducts to attach to its
        // issue, and the ids already attached, so a duct is listed at most once per system.
        var perSys = new Dictionary<string, (int BadSegs, List<Element> Worst, HashSet<long> Seen)>();
        var scored = new List<(Element E, double Vfpm, double LimitFpm, string System)>();
        foreach (var duct in ducts)
        {
            // A 150-second budget ends the scan early on very large models; ducts not yet visited
            // are still counted in ducts.Count.
            if (sw.ElapsedMilliseconds > 150000) break;
            double flowCfs = DuctFlowCfs(duct); if (flowCfs <= 0) continue;   // zero-flow: coverage gap, not a pass
            calced++;
            // Segments shorter than the 600 mm threshold still count toward flow coverage but are
            // not graded.
            if (((LocationCurve)duct.Location).Curve.Length < minLenFt) continue;
            double area = DuctAreaSqFt(duct); if (area <= 0) continue;
            evaluated++;
            // Flow in cubic feet per second divided by area in square feet gives feet per second,
            // and times 60 gives fpm; for example, 2 cfs through 0.5 sq ft is 4 ft/s, or 240 fpm.
            double velFpm = (flowCfs / area) * 60.0;
            var wd = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0;
            var hd = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0;
            var dd = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble() ?? 0;
            // A missing width, height or diameter reads as 0, so a round duct is sized by its
            // diameter and a rectangular one by its larger side; 14 in or more is a main.
            double limit = Math.Max(dd, Math.Max(wd, hd)) >= PIn(14.0) ? VelMainFpm : VelBranchFpm;  // main vs branch by size proxy
            // Only ducts above their limit reach the per-system tally and the scored list.
            if (velFpm <= limit) continue;
            exceed++;
            string sys = DuctClassName(duct);
            // A new system starts with zero bad segments and empty collections.
            if (!perSys.TryGetValue(sys, out var g)) { g = (0, new List<Element>(), new HashSet<long>()); perSys[sys] = g; }
            g.BadSegs++;
            if (g.Seen.Add(ElementIdCompat.IdValue(duct.Id))) g.Worst.Add(duct);
            // The tuple is a value type, so g is a copy; writing it back keeps the incremented
            // BadSegs in the dictionary.
            perSys[sys] = g;
            scored.Add((duct, velFpm, limit, sys));
        }

        // For example, 40 of 100 ducts with flow gives 40%, which is under 50 and makes the
        // coverage issue high severity.
        double calcPct = ducts.Count > 0 ? 100.0 * calced / ducts.Count : 0;

        // Coverage finding first — the real story when flow is unpopulated.
        result.Issues.Add(new QaqcIssueDto
        {
            Id = $"RVT-ME-09-{++n:D2}",
            Title = $"Only {calcPct:F0}% of rigid ducts carry computable flow ({calced}/{ducts.Count})",
            Severity = calcPct < 50 ? "high" : "medium",
            Location = "Model-wide",
            Description = $"Velocity is computable only on the {calced} ducts with nonzero Flow; the other {ducts.Count - calced} zero-flow ducts mean flow isn't propagating (broken connectivity or terminals without flow values). Cross-reference RVT-ME-02 — fix connectivity before trusting velocity coverage."
        });

        if (scored.Count > 0)
        {
            // Ranks exceedances across all systems by velocity and keeps at most ten for one
            // grouped high-severity issue.
            var worst = scored.OrderByDescending(x => x.Vfpm).Take(10).ToList();
            result.Issues.Add(Grouped("RVT-ME-09", ref n, "high", $"Top {worst.Count} worst duct velocities", "Model-wide",
                "Highest computed velocities: " + string.Join("; ", worst.Select(x => $"{x.Vfpm:F0} fpm vs {x.LimitFpm:F0} ({x.System})")) + ".", worst.Select(x => x.E).ToList()));
        }

        // One medium issue per system, with the systems that have the most exceeding segments
        // listed first.
        foreach (var kvp in perSys.OrderByDescending(k => k.Value.BadSegs))
            result.Issues.Add(Grouped("RVT-ME-09", ref n, "medium",
                $"Duct velocity exceedances — {kvp.Key} ({kvp.Value.BadSegs})", kvp.Key,
                $"{kvp.Value.BadSegs} segment(s) on {kvp.Key} exceed the velocity limit (main ≤{VelMainFpm:F0}, branch ≤{VelBranchFpm:F0} fpm) — upsize or reduce flow.", kvp.Value.Worst));

        sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
        // The first Verdict argument is 1 only when coverage is under 50%, and the second is the
        // number of systems with exceedances.
        result.Summary = $"{Verdict(calcPct < 50 ? 1 : 0, perSys.Count, true)} — {calced}/{ducts.Count} rigid ducts carry flow ({calcPct:F0}%); {exceed} exceedance(s) across {perSys.Count} system(s) (evaluated {evaluated}). Flow-coverage gap is the primary finding; flex ducts + <600 mm segments excluded; main/branch split by size proxy (≥14\").";
        return result;
    }

    // ==========================================================================
    // RVT-ME-10 — NFPA 96 kitchen exhaust
    //
    // Grease ducts are protected by construction + enclosure, NOT dampers — so a fire/smoke damper
    // sitting on a Kitchen Exhaust (grease) system is a violation. Detection is by SYSTEM TYPE
    // ("Kitchen Exhaust") rather than a names regex, so a renamed system is still matched.
    // ==========================================================================
    public static QaqcRunResult RunKitchenExhaustCheck(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-ME-10" };
        int n = 0;

        // Resolve the Kitchen Exhaust systems from the model: a case-insensitive substring match
        // on the name of each mechanical system's type.
        var keSystemIds = new HashSet<long>();

        // Collects the ids of systems whose type name contains "kitchen exhaust" in any letter
        // case; a system with no resolvable type name is matched against an empty string and
        // skipped.
        foreach (var ms in new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).Cast<MechanicalSystem>())
        {
            var typeName = doc.GetElement(ms.GetTypeId())?.Name ?? "";
            if (typeName.IndexOf("kitchen exhaust", StringComparison.OrdinalIgnoreCase) >= 0)
                keSystemIds.Add(ElementIdCompat.IdValue(ms.Id));
        }

        // With no Kitchen Exhaust system type in the model the check reports N/A rather than a
        // pass.
        if (keSystemIds.Count == 0)
        {
            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            result.Summary = "N/A — no ducts assigned to a \"Kitchen Exhaust\" system type in the model.";
            return result;
        }

        // Fire/smoke dampers whose connectors belong to a Kitchen Exhaust system — never allowed on
        // grease ducts (NFPA 96).
        var dampers = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_DuctAccessory).WhereElementIsNotElementType().ToList()
            .Where(e => RxFireSmokeDmp.IsMatch(FamilyAndTypeName(e) ?? ""))
            .Where(damper =>
            {
                // A damper qualifies if any of its connectors reports a system in keSystemIds; the
                // first match returns true.
                foreach (var conn in ConnectorsOf(damper))
                {
                    // A connector that throws while its system is read, or whose system is null or
                    // no longer valid, is skipped without failing the whole check.
                    try { var ms = conn.MEPSystem; if (ms is not null && ms.IsValidObject && keSystemIds.Contains(ElementIdCompat.IdValue(ms.Id))) return true; }
                    catch { }
                }
                return false;
            })
            .ToList();

        PluginLog.Info("Qaqc", $"RVT-ME-10 scan: keSystems={keSystemIds.Count} fireSmokeDampersOnKE={dampers.Count}");

        // All offending dampers go into one high-severity issue, and each is referenced by its
        // element id.
        if (dampers.Count > 0)
        {
            var issue = new QaqcIssueDto
            {
                Id = $"RVT-ME-10-{++n:D2}",
                Title = $"{dampers.Count} fire dampers placed on grease-duct systems — prohibited",
                Severity = "high",
                Location = $"{keSystemIds.Count} Kitchen Exhaust systems",
                Description =
                    $"{dampers.Count} fire/smoke dampers are placed on Kitchen Exhaust (grease duct) systems — " +
                    "prohibited by NFPA 96 and NYC MC 506/607. Grease ducts are protected by welded construction " +
                    "and a rated enclosure, never by dampers. Remove the dampers and re-detail the penetrations " +
                    "as rated grease-duct enclosure."
            };
            foreach (var d in dampers) issue.Elements.Add(Ref(d, $"Damper {ElementIdCompat.IdValue(d.Id)}"));
            result.Issues.Add(issue);
        }

        sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
        // The damper count is passed to Verdict as its first argument, with 0 as its second.
        result.Summary = $"{Verdict(dampers.Count, 0, true)} — {keSystemIds.Count} Kitchen Exhaust-type system(s) scanned; " +
            $"{dampers.Count} prohibited fire/smoke damper(s) placed on grease ducts (NFPA 96 / NYC MC 506). " +
            $"Selection is by system type (\"Kitchen Exhaust\"), not system name.";
        return result;
    }

    // ==========================================================================
    // RVT-ME-11 — M-001 scope items
    //
    // Presence/absence of every scope item M-001 lists, plus connectivity coverage, approximated
    // via equipment having ≥1 connector whose owner sits in a mechanical-graph component of more
    // than 5 nodes. Full per-item terminal lists aren't verified.
    // ==========================================================================
    public static QaqcRunResult RunScopeSystemsCheck(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-ME-11" };
        var levels = ResolveLevels(doc);
        var mg = BuildMechGraph(doc);
        int n = 0;

        // Each scope item is a label plus a case-insensitive pattern tested against the
        // equipment's family and type name; word boundaries let "eru" match "ERU-1" but not a
        // longer word that contains those letters.
        var scopeItems = new (string Label, Regex Re)[]
        {
            ("Cooling tower (Evapco AT)", RxCoolingTower),
            ("Boiler plant", RxBoiler),
            ("Energy recovery (ERU-1)", new Regex(@"\beru\b", RegexOptions.IgnoreCase)),
            ("Kitchen exhaust (KXF)", new Regex(@"\bkxf\b|kitchen\s*exhaust", RegexOptions.IgnoreCase)),
            ("Post-fire smoke purge (PFSPF)", new Regex(@"pfspf|smoke\s*purge|\bpfsp\b", RegexOptions.IgnoreCase)),
            ("WSHP units", RxWshp),
            ("Expansion tanks", RxExpTank),
            ("Air separators", RxAirSep),
            ("Inline / toilet exhaust fans", new Regex(@"inline\s*fan|toilet\s*exhaust|zoofans", RegexOptions.IgnoreCase)),
            ("Cabinet/unit heaters", new Regex(@"unit\s*heater|cabinet\s*unit", RegexOptions.IgnoreCase)),
        };

        var mech = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment)
            .WhereElementIsNotElementType().ToList();
        int absent = 0, stub = 0;
        foreach (var (label, re) in scopeItems)
        {
            var matches = mech.Where(e => re.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            // An item with no matching equipment adds a high-severity issue and skips the
            // connectivity test.
            if (matches.Count == 0) { absent++; result.Issues.Add(new QaqcIssueDto { Id = $"RVT-ME-11-{++n:D2}", Title = "Scope item absent: " + label, Severity = "high", Location = "Model-wide", Description = label + " — no equipment instance found in the model (M-001 scope promises it)." }); continue; }
            // connectivity: at least one instance has a connector whose owner's graph component is > 5 nodes.
            bool connected = false;
            foreach (var inst in matches)
            {
                // For each connector, the owner's id is looked up in the mechanical graph, and the
                // nodes sharing its component are counted; more than five ends both loops.
                foreach (var c in ConnectorsOf(inst))
                {
                    try
                    {
                        // A connector that throws during this lookup is ignored, and the search
                        // moves to the next connector.
                        if (c.Owner is not null && mg.Node.TryGetValue(ElementIdCompat.IdValue(c.Owner.Id), out var node)
                            && mg.Data.Nodes.Count(x => x.ComponentId == node.ComponentId) > 5) { connected = true; break; }
                    }
                    catch { }
                }
                if (connected) break;
            }
            // A stubbed item is reported once, at its first matching instance, with medium
            // severity.
            if (!connected) { stub++; result.Issues.Add(Fnd("RVT-ME-11", ref n, "medium", "Scope item present but stubbed: " + label, matches[0], null, levels, $"{matches.Count} instance(s) but no connected distribution network (> 5 elements).", "Equipment exists but isn't connected to a real duct/pipe network.", null)); }
        }

        sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
        // Stubbed items count as present, so 10 items with 2 absent and 1 stub give 8/10 present.
        int present = scopeItems.Length - absent;
        result.Summary = $"{Verdict(absent, stub, true)} — {present}/{scopeItems.Length} scope items present; {absent} absent, {stub} present-but-stub. Connectivity = the equipment's network has >5 members; per-item terminal/outlet verification is coarse.";
        return result;
    }
}
