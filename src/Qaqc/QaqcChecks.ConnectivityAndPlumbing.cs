/*
 * Runs five model checks over a Revit document: unterminated pipes, unconnected ducts, vent
 * termination, domestic-water pressure zoning and water-hammer arrestor coverage. Each check
 * returns a QaqcRunResult holding issues and a one-line summary built with Verdict. The pipe and
 * duct open-end checks scan element collectors directly and bucket open end connectors by system
 * name. The vent, pressure and duct-island checks read graphs from BuildPlumbGraph or
 * BuildMechGraph, grouping by ComponentId or by a breadth-first walk. Each method times itself
 * with a Stopwatch, stops its main scan after 150 s, and writes ElapsedMs before every return,
 * including the early N/A returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using SelleLix.RevitPlugin.Topology;
using System.Diagnostics;
using System.Text.RegularExpressions;

using Autodesk.Revit.DB.Electrical;

namespace SelleLix.RevitPlugin.Qaqc;

/// <summary>
/// Plumbing QA/QC checks: RVT-PL-04 (pipe not terminated), RVT-PL-05 (vent termination),
/// RVT-PL-06 (pressure zoning) and RVT-PL-07 (water hammer arrestors); and RVT-ME-02, the duct
/// twin of RVT-PL-04.
/// </summary>
public static partial class QaqcChecks
{
    // ================= RVT-PL-04 — pipe not terminated (floating pipe ends) =================
    public static QaqcRunResult RunConnectivityCheck(Document doc)
    {
        var w = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-PL-04" };
        ResolveLevels(doc);
        // Running issue number for this check, passed by ref to Grouped so each finding added
        // advances it.
        int ord = 0;
        int drainFixtures = 0;
        // 0) Fixture stubs to LINKED-model fixtures: open pipe-end connectors within STUB of any
        //    plumbing-fixture location in loaded linked models are expected stubs, classified INFORMATIONAL, not flagged.
        var fixturePts = new List<XYZ>();
        // Only loaded links yield a link document; unloaded links return null and add no fixture
        // points.
        foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var ld = link.GetLinkDocument(); if (ld == null) continue;
            // The link's total transform maps linked coordinates into host coordinates, so the
            // stub distances below compare like with like.
            var xf = link.GetTotalTransform();
            foreach (var b in new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())
            {
                // Fixtures for which ElemXyz gives no point are skipped and can never justify a
                // stub.
                var p = ElemXyz(b); if (p != null) fixturePts.Add(xf.OfPoint(p));
            }
        }
        // STUB is in Revit internal feet, as the ×304.8 in the stub description shows, so 500 mm
        // is about 1.64 ft.
        double STUB = PMm(500);   // 500 mm stub reach
        // 1) Drains (model) not connected to a gravity system (connector not connected).
        var ungravDrain = new List<Element>();
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())
        {
            // The gravity test only runs on fixtures whose family/type name matches the drain
            // pattern, and drainFixtures counts only those.
            var fn = FamilyAndTypeName(e) ?? ""; if (!RxDrainFixture.IsMatch(fn)) continue; drainFixtures++;
            bool ok = false;
            foreach (var c in ConnectorsOf(e))
                try { if (c.MEPSystem != null && c.MEPSystem.IsValidObject && IsGravitySys(c.MEPSystem.Name)) { ok = true; break; } } catch { }
            if (!ok) ungravDrain.Add(e);
        }
        // All off-gravity drains go into one high-severity grouped issue, which becomes the single
        // fail in the verdict.
        if (ungravDrain.Count > 0) result.Issues.Add(Grouped("RVT-PL-04", ref ord, "high",
            $"Drains not connected to a gravity system ({ungravDrain.Count})", "Model-wide",
            "Every drain must tie into a sanitary/condensate/storm (S/CD/SD) gravity system.", ungravDrain));

        // 2) Equipment with an unconnected piping connector.
        var eqOpen = new List<Element>();
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType())
        {
            bool open = false;
            foreach (var c in ConnectorsOf(e))
                try { if (SafeConnKind(c) == nameof(Domain.DomainPiping) && !c.IsConnected) { open = true; break; } } catch { }
            if (open) eqOpen.Add(e);
        }
        if (eqOpen.Count > 0) result.Issues.Add(Grouped("RVT-PL-04", ref ord, "medium",
            $"Plumbing equipment with unused connector(s) ({eqOpen.Count})", "Model-wide", "Connect or justify each open equipment connector.", eqOpen));

        // 3) Pipe/fitting ends with NO connection at all (floating): split open-stub findings into fixture stubs (informational) vs real ones (grouped per system).
        var uncBySys = new Dictionary<string, (int Pipes, List<Element> Members, HashSet<long> Ids)>();
        int stubFix = 0, realOpen = 0;
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting });
        foreach (var e in new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType())
        {
            // After 150 s the scan stops, and the counts and issues reflect only the elements
            // examined so far.
            if (w.ElapsedMilliseconds > 150_000) break;
            foreach (var c in ConnectorsOf(e))
                try
                {
                    if (c.IsConnected) continue;
                    if (c.ConnectorType != ConnectorType.End) continue; // only end connectors count as open ends
                    // If the origin cannot be read, the stub test is skipped and the end counts as
                    // a real open end.
                    XYZ org = null; try { org = c.Origin; } catch { }
                    // Every open end is checked against every linked fixture point, so the cost
                    // grows with open ends times fixtures.
                    if (org != null && fixturePts.Any(fp => fp.DistanceTo(org) <= STUB)) { stubFix++; continue; }
                    realOpen++;
                    // Pipe fittings are not MEPCurve, so their open ends always land in the "(no
                    // system)" bucket.
                    var sysName = (e as MEPCurve)?.MEPSystem?.Name ?? "(no system)";
                    if (!uncBySys.TryGetValue(sysName, out var b)) uncBySys[sysName] = b = (0, new List<Element>(), new HashSet<long>());
                    b.Pipes++;
                    if (b.Ids.Add(ElementIdCompat.IdValue(e.Id))) b.Members.Add(e);
                    // The tuple is a value type, so b is a copy and must be written back to keep
                    // the incremented Pipes; the list and set are shared references and are
                    // already updated.
                    uncBySys[sysName] = b;
                }
                catch { }
        }
        // Buckets with the most open ends come first, one medium issue per system.
        foreach (var kv in uncBySys.OrderByDescending(k => k.Value.Pipes))
            result.Issues.Add(Grouped("RVT-PL-04", ref ord, "medium",
                $"Open pipe/fitting connectors on {kv.Key} ({kv.Value.Pipes})",
                kv.Key, $"{kv.Value.Pipes} open end connector(s) on system {kv.Key} that are NOT stubs to a linked-model fixture — connect or justify.",
                kv.Value.Members));
        if (stubFix > 0)
        {
            // The stub finding is built directly with no member elements, taking the next ordinal
            // formatted as two digits.
            result.Issues.Add(new QaqcIssueDto { Id = $"RVT-PL-04-{++ord:D2}", Title = $"Stub-to-linked-fixture open connectors — expected ({stubFix})",
                Severity = "low", Location = "Model-wide",
                Description = $"{stubFix} open pipe end(s) within {STUB * 304.8:F0} mm of a plumbing fixture in a loaded linked model — classified as expected stubs (informational, not failures)." });
        }
        w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
        // Off-gravity drains give at most one fail; open equipment gives at most one warning, plus
        // one per open-end system bucket; expected stubs never affect the verdict.
        int fail = (ungravDrain.Count > 0 ? 1 : 0), warn = (eqOpen.Count > 0 ? 1 : 0) + uncBySys.Count;
        result.Summary = $"{Verdict(fail, warn, true)} — {drainFixtures} drain fixtures ({ungravDrain.Count} off-gravity), " +
            $"{eqOpen.Count} equipment with open connectors; {realOpen} real open pipe/fitting connector(s) across {uncBySys.Count} system(s), " +
            $"{stubFix} expected stub(s) to linked-model fixtures (informational).";
        return result;
    }
    /// <summary>
    /// The Domain getter can throw for some connectors, and the fallback label is never a Domain
    /// name, so domain comparisons against it always fail.
    /// </summary>
    private static string SafeConnKind(Connector c) { try { return c.Domain.ToString(); } catch { return "connector"; } }

    // ================= RVT-ME-02 — duct connectivity (open ends, open equipment, islands with no fan/AHU) =================
    public static QaqcRunResult RunDuctConnectivityCheck(Document doc)
    {
        var w = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-ME-02" };
        // The graph supplies Ducts, Node kinds by id, Elem (id to element) and Neighbors, all used
        // by the island walk below.
        var g = BuildMechGraph(doc);
        int ord = 0;
        // With no ducts in the graph the check reports N/A before scanning equipment or duct ends.
        if (!g.Ducts.Any()) { w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds; result.Summary = "N/A — no ducts in model."; return result; }

        // 1) Equipment with an unconnected duct connector (open pipe connectors are RVT-PL-04's).
        var eqOpen = new List<Element>();
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType())
            if (ConnectorsOf(e).Any(c => SafeConnKind(c) == nameof(Domain.DomainHvac) && !c.IsConnected)) eqOpen.Add(e);
        if (eqOpen.Count > 0) result.Issues.Add(Grouped("RVT-ME-02", ref ord, "medium",
            $"Mechanical equipment with open duct connector(s) ({eqOpen.Count})", "Model-wide", "Connect or justify each open equipment duct connector.", eqOpen));

        // 2) Duct/fitting end connectors with no connection at all, grouped per system.
        var uncBySys = new Dictionary<string, (int Ends, List<Element> Members)>();
        int realOpen = 0;
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting });
        foreach (var e in new FilteredElementCollector(doc).WherePasses(cats).WhereElementIsNotElementType())
        {
            if (w.ElapsedMilliseconds > 150_000) break;
            // Counts only unconnected End connectors on this element; a duct open at both ends
            // contributes 2.
            int open = ConnectorsOf(e).Count(c => !c.IsConnected && c.ConnectorType == ConnectorType.End);
            if (open == 0) continue;
            realOpen += open;
            var sysName = (e as MEPCurve)?.MEPSystem?.Name ?? "(no system)";
            // A new bucket is stored only by the rebuild two lines down, where Ends is recomputed
            // because the tuple is copied.
            if (!uncBySys.TryGetValue(sysName, out var b)) b = (0, new List<Element>());
            b.Members.Add(e);
            uncBySys[sysName] = (b.Ends + open, b.Members);
        }
        foreach (var kv in uncBySys.OrderByDescending(k => k.Value.Ends))
            result.Issues.Add(Grouped("RVT-ME-02", ref ord, "medium",
                $"Open duct/fitting connectors on {kv.Key} ({kv.Value.Ends})",
                kv.Key, $"{kv.Value.Ends} open end connector(s) on system {kv.Key} — cap, connect or justify.", kv.Value.Members));

        // 3) Duct islands: walk the graph from each duct over duct-side nodes (pipes stop the walk);
        //    an island with no fan/AHU among its equipment is reported, specialty exhaust as high.
        var seen = new HashSet<long>();
        var noFanBySys = new Dictionary<string, (bool Exhaust, int Islands, List<Element> Ducts)>();
        int islands = 0;
        // Each duct starts a breadth-first walk unless an earlier walk reached it, so islands
        // counts connected groups containing at least one duct.
        foreach (var d in g.Ducts)
        {
            // seen is shared by all walks, so no node is visited twice across the whole loop.
            if (!seen.Add(d.Id)) continue;
            islands++;
            bool fan = false; var members = new List<Element>(); var q = new Queue<long>(); q.Enqueue(d.Id);
            while (q.Count > 0)
            {
                long cur = q.Dequeue();
                // Only ids with an element in Elem are inspected for fans or collected as member
                // ducts; other nodes are still walked through.
                if (g.Elem.TryGetValue(cur, out var el))
                {
                    // An equipment node whose family/type name matches RxFanAhu marks the whole
                    // island as served.
                    if (g.Node[cur].Kind == "equipment" && RxFanAhu.IsMatch(FamilyAndTypeName(el) ?? "")) fan = true;
                    if (g.Node[cur].Kind == "duct" || g.Node[cur].Kind == "flex-duct") members.Add(el);
                }
                foreach (long n in g.Neighbors(cur))
                    if (g.Node.TryGetValue(n, out var nn) && nn.Kind != "pipe" && nn.Kind != "flex-pipe" && seen.Add(n)) q.Enqueue(n);
            }
            if (fan) continue;
            // The island's system comes from its starting duct alone, even if other ducts in the
            // island belong to other systems.
            var sys = (g.Elem.TryGetValue(d.Id, out var de) ? de as MEPCurve : null)?.MEPSystem;
            string key = sys?.Name ?? "(no system)";
            // The exhaust pattern is tested against the system type name and system name joined by
            // a space.
            bool exhaust = sys != null && RxExhaustType.IsMatch((doc.GetElement(sys.GetTypeId())?.Name ?? "") + " " + sys.Name);
            if (!noFanBySys.TryGetValue(key, out var s)) s = (exhaust, 0, new List<Element>());
            s.Ducts.AddRange(members);
            // Once any island under a key is exhaust, the key stays exhaust; Islands counts the
            // fan-less islands under that key.
            noFanBySys[key] = (s.Exhaust || exhaust, s.Islands + 1, s.Ducts);
        }
        // Systems with the most fan-less ducts come first; exhaust systems are high severity,
        // others medium.
        foreach (var kv in noFanBySys.OrderByDescending(k => k.Value.Ducts.Count))
            result.Issues.Add(Grouped("RVT-ME-02", ref ord, kv.Value.Exhaust ? "high" : "medium",
                $"Duct islands reaching no fan/AHU on {kv.Key} ({kv.Value.Islands})", kv.Key,
                $"{kv.Value.Islands} connected duct network(s) on {kv.Key} reach no fan or air-handling unit — flow cannot propagate (see RVT-ME-09 coverage); connect them to their fan.",
                kv.Value.Ducts));
        w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
        // Islands with no fan fail; open equipment and each system with open ends add one warning apiece.
        int fail = noFanBySys.Count, warn = (eqOpen.Count > 0 ? 1 : 0) + uncBySys.Count;
        // The summary compares the total island count with the sum of fan-less islands over all
        // system keys.
        result.Summary = $"{Verdict(fail, warn, true)} — {islands} duct island(s), {noFanBySys.Values.Sum(v => v.Islands)} reaching no fan/AHU; " +
            $"{eqOpen.Count} equipment with open duct connectors; {realOpen} open duct/fitting connector(s) across {uncBySys.Count} system(s).";
        return result;
    }

    // ================= RVT-PL-05 — vent network reaches the roof =================
    public static QaqcRunResult RunVentTerminationCheck(Document doc)
    {
        var w = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-PL-05" };
        // levels supplies RoofZ and BulkheadRoofZ in feet for the roof datum test.
        var levels = ResolveLevels(doc);
        var g = BuildPlumbGraph(doc);
        int ro = 0;

        // Vent pipes are chosen by system name through IsVentSys; the set keeps each id once.
        var ventPipes = new HashSet<long>(g.Pipes.Where(p => IsVentSys(p.SystemName)).Select(p => p.Id));
        if (ventPipes.Count == 0) { w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds; result.Summary = "N/A — no vent systems (V n) found."; return result; }

        // Group vent pipes into networks by connected component
        var comp = new Dictionary<int, List<long>>();
        // Vent pipes are grouped by the graph's ComponentId, so each group is one connected vent
        // network.
        foreach (var id in ventPipes)
        {
            var c = g.Node[id].ComponentId;
            if (!comp.TryGetValue(c, out var l)) comp[c] = l = new List<long>();
            l.Add(id);
        }

        int nets = comp.Count, reachIssues = 0;
        foreach (var (_, idsIn) in comp)
        {
            if (w.ElapsedMilliseconds > 150_000) break;
            // The network top is the higher end Z of any of its pipes, and highId records which
            // pipe reached it.
            double highest = double.NegativeInfinity; long highId = -1;
            foreach (var id in idsIn)
            {
                var p = g.Node[id]; double z = Math.Max(p.EndA.Z, p.EndB.Z);
                if (z > highest) { highest = z; highId = id; }
            }
            // Example: with RoofZ 100 and BulkheadRoofZ 115, a network topping at 114 is within 2
            // ft of the bulkhead and is judged against 115; one topping at 90 is judged against
            // 100.
            double reqRoof = highest >= levels.BulkheadRoofZ - 2 ? levels.BulkheadRoofZ : levels.RoofZ; // judge against the roof these vents actually rise through (main vs bulkhead)
            // A 0.5 ft tolerance applies: a top at 99.6 ft passes against a 100 ft roof, while
            // 99.4 ft fails.
            if (highest + 0.5 >= reqRoof) continue;
            reachIssues++;
            // If the top pipe has no element entry, el stays null and the finding is raised
            // without an element.
            g.Elem.TryGetValue(highId, out var el);
            result.Issues.Add(Fnd("RVT-PL-05", ref ro, "high", "Vent network does not reach the roof",
                el, (el as MEPCurve)?.MEPSystem?.Name, levels,
                $"highest vent point el. {highest:F1} ft — {reqRoof - highest:F1} ft below the roof datum ({reqRoof:F1} ft).",
                "Extend the vent through the roof or reconnect it to a stack that terminates above roof."));
        }

        w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
        result.Summary = $"{Verdict(reachIssues, 0, true)} — {nets} vent network(s); {reachIssues} not reaching the roof datum " +
                         $"(MAIN ROOF RCP {levels.RoofZ:F1} ft / bulkhead {levels.BulkheadRoofZ:F1} ft). " +
                         "Termination is judged by the network's highest modeled point per connected component.";
        return result;
    }

    // ================= RVT-PL-06 — pressure zoning compatibility (30–80 psi) =================

    // A domestic-water zone spans its lowest to highest pipe elevation. At 0.433 psi/ft, more than
    // 115 ft of span cannot hold 30–80 psi in a single zone → a missing PRV/booster is the modeled cause.
    public static QaqcRunResult RunPressureZoningCheck(Document doc)
    {
        var w = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-PL-06" };
        var levels = ResolveLevels(doc);
        var g = BuildPlumbGraph(doc);
        int zo = 0;

        // Domestic-water pipes are chosen by system name through IsDomesticWaterSys.
        var dwPipes = new List<long>(g.Pipes.Where(p => IsDomesticWaterSys(p.SystemName)).Select(p => p.Id));
        if (dwPipes.Count == 0) { w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds; result.Summary = "N/A — no domestic-water pipes (CW/HW/HWR) found."; return result; }

        var fp = new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                { BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting }))
            .WhereElementIsNotElementType();
        // The PRV count only appears in the summary; it does not change which zones fail.
        int prvCount = fp.Count(e => RxPrv.IsMatch(FamilyAndTypeName(e) ?? ""));

        var comp = new Dictionary<int, List<long>>();
        // As with vents, pipes sharing a ComponentId form one zone.
        foreach (var id in dwPipes)
        {
            var c = g.Node[id].ComponentId;
            if (!comp.TryGetValue(c, out var l)) comp[c] = l = new List<long>();
            l.Add(id);
        }

        int zones = comp.Count, overSpanZones = 0;
        foreach (var (_, idsIn) in comp)
        {
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            long loId = -1, hiId = -1;
            foreach (var id in idsIn)
            {
                var p = g.Node[id];
                // Each pipe adds its lower end to the low tracking and its upper end to the high
                // tracking, remembering which pipe set each extreme.
                double a = Math.Min(p.EndA.Z, p.EndB.Z), b = Math.Max(p.EndA.Z, p.EndB.Z);
                if (a < lo) { lo = a; loId = id; }
                if (b > hi) { hi = b; hiId = id; }
            }
            double span = hi - lo;
            // Only a span strictly above PressureSpanMaxFt fails; for example, low 10 ft and high
            // 140 ft give a 130 ft span, flagged whenever the limit is below 130.
            if (span <= PressureSpanMaxFt) continue;
            overSpanZones++;
            g.Elem.TryGetValue(hiId, out var el);
            g.Elem.TryGetValue(loId, out var lowEl);
            // The finding is anchored on the highest pipe, with the lowest pipe attached as a
            // second reference.
            result.Issues.Add(Fnd("RVT-PL-06", ref zo, "high", "Domestic-water zone span exceeds 30–80 psi envelope",
                el, (el as MEPCurve)?.MEPSystem?.Name, levels,
                $"served elevation span {span:F0} ft ({lo:F0}→{hi:F0} ft) > {PressureSpanMaxFt:F0} ft feasible at 0.433 psi/ft.",
                $"Split the zone with a PRV/booster — no single setpoint holds 30–80 psi across {span:F0} ft.",
                new[] { (lowEl, $"Lowest pipe {loId}") }));
        }

        w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
        result.Summary = $"{Verdict(overSpanZones, 0, true)} — {zones} domestic-water zone(s) (by connected network), {prvCount} PRV instance(s); " +
                         $"{overSpanZones} zone(s) exceed the {PressureSpanMaxFt:F0} ft static-head feasibility span. " +
                         "Zones approximated by connected component; per-floor psi requires populated PRV/booster setpoints (report the zone ranges against the drawing set).";
        return result;
    }

    // ================= RVT-PL-07 — fast-closing valves need water-hammer arrestors =================
    public static QaqcRunResult RunWaterHammerCheck(Document doc)
    {
        var w = Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-PL-07" };
        ResolveLevels(doc);
        int wh = 0;
        var accessoriesAndFittings = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
            { BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting })).WhereElementIsNotElementType().ToList();
        // Arrestors are recognised only by family/type name matching RxWha among accessories and
        // fittings.
        var arrestors = accessoriesAndFittings.Where(e => RxWha.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
        var fastClosingPoints = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().ToList()
                          .Where(e => RxFastClose.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
        // With no fast-closing fixtures the check is N/A, whatever the arrestor count.
        if (fastClosingPoints.Count == 0)
        { w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds; result.Summary = $"N/A — no fast-closing demand points (flushometer/washer/dishwasher/solenoid) found. {arrestors.Count} arrestor(s) modeled."; return result; }
        // When no arrestors exist at all, every demand point goes into one systemic FAIL finding
        // and the proximity test is skipped.
        if (arrestors.Count == 0)
        {
            result.Issues.Add(Grouped("RVT-PL-07", ref wh, "high", $"Water hammer arrestors not modeled ({fastClosingPoints.Count} fast-closing demand points)", "Model-wide",
                "Required by General Note 2 — zero arrestors exist in the model; add them at the fast-closing valve locations listed.", fastClosingPoints));
            w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
            result.Summary = $"FAIL — General Note 2 requires arrestors but NONE are modeled; {fastClosingPoints.Count} fast-closing demand point(s) uncovered (one systemic finding).";
            return result;
        }
        // Arrestors without a location are dropped, so they cannot cover any demand point.
        var arLocs = arrestors.Select(w2 => ( w2, ElemXyz(w2))).Where(x => x.Item2 != null).ToList();
        var uncovered = new List<Element>();
        foreach (var e in fastClosingPoints)
        {
            if (w.ElapsedMilliseconds > 150_000) break;
            // Demand points without a location are skipped, counting as neither covered nor
            // uncovered.
            var p = ElemXyz(e); if (p == null) continue;
            // Coverage is straight-line distance in feet up to WhaReachFt, with no regard to pipe
            // routing or branch.
            bool covered = arLocs.Any(x => x.Item2.DistanceTo(p) <= WhaReachFt);
            if (!covered) uncovered.Add(e);
        }
        if (uncovered.Count > 0)
            result.Issues.Add(Grouped("RVT-PL-07", ref wh, "high", $"Fast-closing demand points without an arrestor ({uncovered.Count})", "Model-wide",
                $"No arrestor within {WhaReachFt * 0.3048:F1} m of these fast-closing demand points — add one on each connected branch.", uncovered));
        w.Stop(); result.ElapsedMs = w.ElapsedMilliseconds;
        // Any uncovered point gives a single fail in the verdict, however many are uncovered.
        result.Summary = $"{Verdict(uncovered.Count > 0 ? 1 : 0, 0, true)} — {arrestors.Count} arrestor(s), {fastClosingPoints.Count} fast-closing demand point(s); " +
            $"{uncovered.Count} uncovered (straight-line proximity {WhaReachFt*0.3048:F0} m as a branch-path proxy).";
        return result;
    }
}
