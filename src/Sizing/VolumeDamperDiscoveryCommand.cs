using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Sizing;

/// <summary>
/// Diagnostic discovery command for the volume damper sizing feature.
///
/// Surveys the active Revit model and writes a set of plain sections to the
/// shared debug log, answering the three things the volume-damper code
/// needs to know before it is written:
///
///   1. Which OST_DuctAccessory types in this model look like volume dampers
///      (by family / type name) — so we can tell whether the model uses a
///      generic "Air Balancing Damper" carrier or instance-level FSD params.
///   2. Which supply-air systems in this model have branch takeoffs (tees
///      with three or more connectors) — i.e. the standard VD-placement
///      pattern — and how many such tees there are.
///   3. Whether this model has VAV boxes / fan-powered terminals that
///      would refuse a FLOW write — i.e. whether the sizing command needs
///      a TYPE prompt.
///
/// Plus a walk from each of the first few supply-air terminals to the
/// nearest accessory in its graph component.
///
/// Run once on a test model, review the log, then write the real
/// volume-damper sizing code against what was seen.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class VolumeDamperDiscoveryCommand : IExternalCommand
{
    // How many supply-air terminals to print sampled walks for. Keeping this
    // small keeps the log readable; terminals are taken in graph node order.
    private const int SampleTerminalCount = 20;

    // Maximum number of VD-ish family/type rows printed per group.
    private const int MaxFamilyRowsPerSection = 80;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The command only reads the model and opens no transaction, despite the Manual
        // transaction mode.
        var doc = commandData.Application.ActiveUIDocument.Document;

        // Clears the shared log first, so the file holds only this run's survey.
        PluginLog.Clear();
        PluginLog.Info("VD-Discovery", $"VolumeDamperDiscovery — doc={doc.Title}");

        // Build the same graph/network the real sizing commands use, so the
        // numbers reported are the ones the sizing code will see.
        MepNetworkData net = MepNetworkBuilder.Build(doc);
        PluginLog.Info("VD-Discovery",
            $"Graph: {net.Nodes.Count} nodes, {net.Edges.Count} edges, " +
            $"{net.Systems.Count} systems, {net.ComponentCount} components");

        // Both id sets are collected once and shared by sections 2 and 4, so membership checks are
        // hash lookups rather than repeated collector queries.
        var accessoryIds = CollectIds(doc, BuiltInCategory.OST_DuctAccessory);
        var fittingIds   = CollectIds(doc, BuiltInCategory.OST_DuctFitting);

        // ---------------------------------------------------------------
        // 1. DuctAccessory catalogue — family + type names, flagging the
        //    obvious VD-looking ones.
        // ---------------------------------------------------------------
        ReportAccessoryInventory(doc);

        // ---------------------------------------------------------------
        // 2. For each supply-air system, node / terminal / accessory /
        //    branch-tee / VD-candidate counts.
        // ---------------------------------------------------------------
        var supplySystemIds = ReportSupplySystems(doc, net, accessoryIds, fittingIds);

        // ---------------------------------------------------------------
        // 3. VAV boxes (heuristic by family/type name) — lets us decide
        //    whether a TYPE prompt is worth building in the sizing command.
        // ---------------------------------------------------------------
        ReportVavCandidates(doc);

        // ---------------------------------------------------------------
        // 4. Sample upstream walks: first N supply-air terminals and the
        //    nearest accessory reachable from each.
        // ---------------------------------------------------------------
        ReportTerminalSampleWalks(net, supplySystemIds, accessoryIds);

        TaskDialog.Show(
            "Volume Damper Discovery",
            "Discovery survey written to %APPDATA%\\SelleLix\\debug.log.\n\n" +
            "The log has four sections — review each to confirm:\n" +
            "  1. Candidate VD families / types (look for [VD] flags)\n" +
            "  2. Supply systems and their branch-tee counts\n" +
            "  3. VAV box detection\n" +
            "  4. Sample terminal -> upstream accessory walks");

        return Result.Succeeded;
    }

    // -------------------------------------------------------------------
    // Section 1
    // -------------------------------------------------------------------

    private static readonly Regex VdHeuristic = new(
        @"(?ix)
              \b volume \s* damper \b |
              \b balanc(?:e|ing) \s* damper \b |
              \b manual \s* damper \b |
              \b MBD \b | \b VBD \b | \b BDD \b |
              \b VD-? \d |
              \b (?: volume | balancing ) \s* control \s* damper \b
            ",
        RegexOptions.Compiled);

    private void ReportAccessoryInventory(Document doc)
    {
        var accessories = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_DuctAccessory)
            .WhereElementIsNotElementType()
            .ToList();

        var rows = accessories
            .Select(e => new
            {
                Family = (e as FamilyInstance)?.Symbol?.Family?.Name ?? "(non-family)",
                Type = doc.GetElement(e.GetTypeId())?.Name ?? "?",
                Element = e,
            })
            .GroupBy(x => (x.Family, x.Type))
            .Select(g => new
            {
                g.Key.Family,
                g.Key.Type,
                Count = g.Count(),
                IsVdHeuristic = VdHeuristic.IsMatch(g.Key.Family + " " + g.Key.Type),
                SampleId = ElementIdCompat.IdValue(g.First().Element.Id),
            })
            .OrderByDescending(r => r.IsVdHeuristic)
            .ThenByDescending(r => r.Count)
            .ToList();

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"═══ 1. OST_DuctAccessory inventory ═══");
        PluginLog.Info("VD-Discovery",
            $"Total accessory instances: {accessories.Count}");
        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"{"vd?",-5} {"count",6}  family  /  type   (sample id)");
        PluginLog.Info("VD-Discovery",
            "──────────────────────────────────────────────────────────────");

        foreach (var r in rows.Take(MaxFamilyRowsPerSection))
        {
            var mark = r.IsVdHeuristic ? "[VD]" : "    ";
            PluginLog.Info("VD-Discovery",
                $"{mark,-5} {r.Count,6}  {Truncate(r.Family, 32)}  /  {Truncate(r.Type, 28)}  (id={r.SampleId})");
        }

        // Reports how many combos the Take above hid, so a truncated table is visible in the log.
        if (rows.Count > MaxFamilyRowsPerSection)
        {
            PluginLog.Info("VD-Discovery",
                $"   …and {rows.Count - MaxFamilyRowsPerSection} more family/type combos (suppressed)");
        }

        var vdRows = rows.Where(r => r.IsVdHeuristic).ToList();
        // Sums every VD-matched row, including any hidden by the row limit above. Because VD rows
        // sort first, they are the last to be cut off.
        var vdCount = vdRows.Sum(r => r.Count);
        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"Heuristic VD matches: {vdRows.Count} family/type combos, {vdCount} instances");
    }

    // -------------------------------------------------------------------
    // Section 2
    // -------------------------------------------------------------------

    /// <summary>
    /// Returns the set of supply-air system ElementIds this model has, so
    /// the sampled terminal walks can be limited to supply-air terminals
    /// (the thing the volume-damper sizing command will size against).
    /// </summary>
    private HashSet<long> ReportSupplySystems(
        Document doc, MepNetworkData net,
        HashSet<long> accessoryIds, HashSet<long> fittingIds)
    {
        var systems = new FilteredElementCollector(doc)
            .OfClass(typeof(MechanicalSystem))
            .Cast<MechanicalSystem>()
            .Where(s => s.SystemType == DuctSystemType.SupplyAir)
            .ToList();

        // Nodes without a system id are left out here, so they never count toward any system's
        // row.
        var nodesBySystemId = net.Nodes
            .Where(n => n.SystemIdRaw.HasValue)
            .GroupBy(n => n.SystemIdRaw!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Returns all supply system ids, including ones with no graph nodes. Section 4 filters
        // terminals by this set.
        var supplySystemIds = new HashSet<long>(
            systems.Select(s => ElementIdCompat.IdValue(s.Id)));

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"═══ 2. Supply-air systems ═══");
        PluginLog.Info("VD-Discovery",
            $"Total supply systems: {systems.Count}");
        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"{"system",-32} {"nodes",6} {"term",5} {"acc",5} {"tees",5} {"vds?",5}");
        PluginLog.Info("VD-Discovery",
            "─────────────────────────────────────────────────────────────");

        foreach (var sys in systems.OrderBy(s => s.Name))
        {
            // A supply system can exist in the model with no nodes attributed to it in the graph.
            // It is still listed, so its absence from the graph shows in the log.
            if (!nodesBySystemId.TryGetValue(ElementIdCompat.IdValue(sys.Id), out var nodes))
            {
                PluginLog.Info("VD-Discovery",
                    $"{Truncate(sys.Name, 32),-32} (no graph nodes attributed)");
                continue;
            }

            var terminals = nodes.Count(n => n.IsTerminal);
            var accessories = nodes.Count(n => accessoryIds.Contains(n.Id));

            // A branch tee is a DuctFitting with at least 3 connectors in
            // this system. In the standard VD pattern the VD is placed
            // immediately downstream of that tee.
            var tees = nodes.Count(n =>
                fittingIds.Contains(n.Id) && n.TotalConnectors >= 3);

            // Accessories in this system whose type name the VD heuristic
            // recognises.
            var vdCandidates = nodes.Count(n =>
                accessoryIds.Contains(n.Id) && VdHeuristic.IsMatch(n.TypeName));

            PluginLog.Info("VD-Discovery",
                $"{Truncate(sys.Name, 32),-32} {nodes.Count,6} {terminals,5} {accessories,5} {tees,5} {vdCandidates,5}");
        }

        return supplySystemIds;
    }

    // -------------------------------------------------------------------
    // Section 3
    // -------------------------------------------------------------------

    private static readonly Regex VavHeuristic = new(
        @"(?ix)
              \b VAV \b |
              \b terminal \s* unit \b |
              \b TU - |
              \b FPB \b |
              \b fan \s* powered \s* (?: box | terminal | unit ) \b |
              \b VAV [-\s]? box \b
            ",
        RegexOptions.Compiled);

    private void ReportVavCandidates(Document doc)
    {
        // VAV boxes may be modelled as Mechanical Equipment rather than Duct
        // Terminals. Scan several categories so the inventory works on either
        // model shape.
        var categories = new[]
        {
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctFitting,
        };

        var allInCategories = new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(categories))
            .WhereElementIsNotElementType()
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .ToList();

        // Apply the VAV heuristic on top — OST_MechanicalEquipment is broad
        // (contains every wall-mounted air handler, hydronic equipment, etc.).
        var rows = allInCategories
            .Where(fi => VavHeuristic.IsMatch(
                (fi.Symbol?.Family?.Name ?? string.Empty) + " " +
                (fi.Symbol?.Name ?? string.Empty)))
            .Select(fi => new
            {
                Family = fi.Symbol?.Family?.Name ?? "?",
                Type = fi.Symbol?.Name ?? "?",
                Category = fi.Category?.Name ?? "?",
                Element = fi,
            })
            .GroupBy(x => (x.Family, x.Type, x.Category))
            .Select(g => new
            {
                g.Key.Family,
                g.Key.Type,
                g.Key.Category,
                Count = g.Count(),
                SampleId = ElementIdCompat.IdValue(g.First().Element.Id),
            })
            .OrderByDescending(r => r.Count)
            .ToList();

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery", $"═══ 3. VAV box candidates ═══");
        PluginLog.Info("VD-Discovery",
            $"Heuristic matches: {rows.Sum(r => r.Count)} instances across {rows.Count} family/type combos");

        // Returns after the summary line, so a model without VAVs still shows a clear "none"
        // result in section 3.
        if (rows.Count == 0)
        {
            PluginLog.Info("VD-Discovery",
                "(none found — confirm whether this model uses VAVs, or refine the heuristic)");
            return;
        }

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery", $"{"count",6}  {"category",-22}  family  /  type   (sample id)");
        PluginLog.Info("VD-Discovery", "──────────────────────────────────────────────────────────────");

        foreach (var r in rows.Take(MaxFamilyRowsPerSection))
        {
            PluginLog.Info("VD-Discovery",
                $"{r.Count,6}  {Truncate(r.Category, 22),-22}  {Truncate(r.Family, 28)}  /  {Truncate(r.Type, 28)}  (id={r.SampleId})");
        }
    }

    // -------------------------------------------------------------------
    // Section 4
    // -------------------------------------------------------------------

    private void ReportTerminalSampleWalks(
        MepNetworkData net,
        HashSet<long> supplySystemIds,
        HashSet<long> accessoryIds)
    {
        // Build an adjacency over the SAME graph the sizing walk uses, so
        // the sample exercises the exact code path the command will.
        var adj = new Dictionary<long, List<long>>(net.Nodes.Count);
        // Every node gets an entry first, so each node id is a key even with no edges, and
        // NearestAccessory's adjacency lookup only misses ids that have no node.
        foreach (var n in net.Nodes) adj[n.Id] = new List<long>();
        foreach (var e in net.Edges)
        {
            // Edges whose ends are not both known nodes are dropped rather than adding keys that
            // byId cannot resolve. Each edge is stored in both directions, because the walk has to
            // go either way from a terminal.
            if (adj.ContainsKey(e.A) && adj.ContainsKey(e.B))
            {
                adj[e.A].Add(e.B);
                adj[e.B].Add(e.A);
            }
        }
        // ToDictionary throws if two nodes share an Id, so node ids must be unique in the network.
        var byId = net.Nodes.ToDictionary(n => n.Id, n => n);

        // First N supply-air terminals (supply-air terminal = terminal whose
        // system is a supply-air system).
        var candidates = net.Nodes
            .Where(n => n.IsTerminal && n.SystemIdRaw.HasValue
                        && supplySystemIds.Contains(n.SystemIdRaw!.Value))
            .Take(SampleTerminalCount)
            .ToList();

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery", $"═══ 4. Sample terminal → upstream accessory walks ═══");
        PluginLog.Info("VD-Discovery",
            $"Sampling first {candidates.Count} supply-air terminals");

        if (candidates.Count == 0)
        {
            PluginLog.Info("VD-Discovery",
                "(no supply-air terminals found in the graph — check that systems are classified)");
            return;
        }

        PluginLog.Info("VD-Discovery", "");
        PluginLog.Info("VD-Discovery",
            $"{"term id",-10} {"hops",4} {"path-ft",8}   nearest accessory   (acc id, system)");
        PluginLog.Info("VD-Discovery",
            "────────────────────────────────────────────────────────────────────");

        foreach (var term in candidates)
        {
            var nearest = NearestAccessory(term, adj, byId, accessoryIds);

            if (nearest is null)
            {
                PluginLog.Info("VD-Discovery",
                    $"{term.Id,-10} {"-",4} {"-",8}   (no accessory reachable in this component)  sys=\"{term.SystemName}\"");
                continue;
            }

            var (acc, hops, pathFt) = nearest.Value;
            var mark = VdHeuristic.IsMatch(acc.TypeName) ? "[VD] " : "     ";

            PluginLog.Info("VD-Discovery",
                $"{term.Id,-10} {hops,4} {pathFt,8:F2}   {mark}{Truncate(acc.TypeName, 36)}  (acc id={acc.Id}, sys=\"{term.SystemName}\")");
        }
    }

    private static (MepNode Accessory, int Hops, double PathFt)? NearestAccessory(
        MepNode start,
        Dictionary<long, List<long>> adj,
        Dictionary<long, MepNode> byId,
        HashSet<long> accessoryIds)
    {
        // Breadth-first search, so the accessory returned is the one with the fewest hops, not the
        // shortest duct length; a nearer accessory by feet can lose to one with fewer nodes in
        // between. The start node is marked visited up front, so it is never enqueued twice.
        var visited = new HashSet<long> { start.Id };
        var parent = new Dictionary<long, long>();
        var queue = new Queue<long>();
        queue.Enqueue(start.Id);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // The start node is never reported, even when it is itself an accessory. An accessory
            // id that has no node in byId is walked through but cannot be returned.
            if (current != start.Id
                && accessoryIds.Contains(current)
                && byId.TryGetValue(current, out var found))
            {
                // reconstruct hop + path length by walking parent chain
                int hops = 0;
                double pathFt = 0;
                long cur = current;
                // Walks back from the found accessory until it reaches the start, which has no
                // parent entry. Hops therefore counts edges: a terminal joined directly to its
                // accessory gives hops = 1.
                while (parent.TryGetValue(cur, out var p))
                {
                    hops++;
                    // add the length of 'cur' when it is a linear segment
                    if (byId.TryGetValue(cur, out var to) && to.IsLinear)
                        pathFt += (to.EndB - to.EndA).GetLength();
                    cur = p;
                }
                return (found, hops, pathFt);
            }

            if (!adj.TryGetValue(current, out var neighbors)) continue;
            foreach (var n in neighbors)
            {
                if (!visited.Add(n)) continue;
                parent[n] = current;
                queue.Enqueue(n);
            }
        }

        // The whole connected component was searched without finding an accessory, so the caller
        // prints a dash row instead.
        return null;
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------

    private static HashSet<long> CollectIds(Document doc, BuiltInCategory cat)
    {
        return new HashSet<long>(
            new FilteredElementCollector(doc)
                .OfCategory(cat)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .Select(id => ElementIdCompat.IdValue(id)));
    }

    /// <summary>
    /// Used for every name column so the fixed-width log rows stay aligned.
    /// </summary>
    private static string Truncate(string? s, int n)
    {
        // Null and empty names both print as "(unnamed)", so a blank type name cannot leave an
        // empty column.
        if (string.IsNullOrEmpty(s)) return "(unnamed)";
        // Keeps the result at exactly n characters including the ellipsis, e.g. "SupplyDuct" with
        // n = 6 becomes "Suppl…". n must be at least 1, or Substring throws.
        return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
    }
}
