/*
 * Checks, read-only, whether each air terminal on a downstream supply-air duct system has a volume
 * damper somewhere on its runout, and reports the result to the plugin log and a dialog. Execute
 * clears the log and calls VolumeDamperRunoutChecker.Run, which does all model reading. Run builds
 * the duct graph from MepNetworkBuilder and sorts supply systems into trunk, skipped or downstream
 * by reading the connectors of VAV-like equipment. It collects allowlisted damper ids and then
 * walks outward from every terminal of each downstream system. Each walk stops at junctions, VAV
 * outlet partners, other terminals or a node cap. The result objects carry counts and sorted
 * per-system lists back to Execute's logging helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Sizing;
using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Sizing
{
    /// <summary>
    /// VolumeDamperRunoutCheckCommand — diagnostic verb. For each downstream
    /// supply branch, BFS from every terminal looking for a Volume Damper on
    /// the runout. Reports TERMINALS that are missing a VD.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class VolumeDamperRunoutCheckCommand : IExternalCommand
    {
        /// <summary>
        /// Limits how many terminal ids are printed per row, with the rest folded into a count; for
        /// example, 9 missing terminals print 6 ids followed by ", …+3 more".
        /// </summary>
        private const int MaxSampleIdsPerSystem = 6;
        /// <summary>
        /// Only this many systems with missing findings get a detail row. Run sorts Systems by
        /// missing count in descending order, so the rows shown are the worst systems.
        /// </summary>
        private const int MaxSystemsInDetailReport = 30;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // The log is cleared first so that debug.log holds only this run's diagnostics.
            PluginLog.Clear();
            PluginLog.Info("VD-Check", "VolumeDamperRunoutCheck — doc=" + doc.Title);

            // Run performs every model query; the steps after this only format the returned
            // result, which fits the ReadOnly transaction mode.
            var result = VolumeDamperRunoutChecker.Run(doc);

            LogTopLine(result);
            LogVdLocations(result);      // load-bearing diagnostic, logged first
            LogSummary(result);
            LogPerSystemDetail(result);
            LogCoveredTerminals(result);

            // Each analysed terminal is counted in exactly one of covered, missing or capped, so
            // those three figures add up to the analysed total.
            TaskDialog.Show("Volume Damper Runout Check",
                $"Volume-damper runout check complete.\n\n" +
                $"Branches analysed:     {result.DownstreamBranches}\n" +
                $"Terminals analysed:    {result.TerminalsAnalysed}\n" +
                $"Missing VD on runout:  {result.TerminalsMissing}\n" +
                $"Covered by a VD:       {result.TerminalsCovered}\n" +
                $"BFS capped:            {result.TerminalsBfsCapped}\n\n" +
                $"Per-system detail in %APPDATA%\\SelleLix\\debug.log.");

            // Succeeded is returned even when terminals are missing a damper, because findings are
            // reported and not treated as a command failure.
            return Result.Succeeded;
        }

        /// <summary>
        /// Every supply-air system falls into exactly one of trunk, downstream or skipped, so those
        /// three lines add up to the SupplyAirSystems count.
        /// </summary>
        private static void LogTopLine(RunoutCheckResult r)
        {
            PluginLog.Info("VD-Check", "");
            PluginLog.Info("VD-Check", $"SupplyAir systems: {r.SupplyAirSystems}");
            PluginLog.Info("VD-Check", $"  trunk (VAV-in≥3):           {r.TrunkSystems}");
            PluginLog.Info("VD-Check", $"  downstream branches:        {r.DownstreamBranches}");
            PluginLog.Info("VD-Check", $"  skipped (no VAV outlets):   {r.SkippedEmptySystems}");
            PluginLog.Info("VD-Check", $"Volume dampers matched (curated allowlist): {r.VdAllowlistMatches}");
        }

        private static void LogVdLocations(RunoutCheckResult r)
        {
            PluginLog.Info("VD-Check", "");
            PluginLog.Info("VD-Check", "═══ VD location sanity check ═══");

            // With no allowlisted dampers in the model there is nothing to list, so the section
            // ends after this one line.
            if (r.VdLocations.Count == 0)
            {
                PluginLog.Info("VD-Check", "(no VDs matched the allowlist — nothing to locate)");
                return;
            }

            foreach (var rec in r.VdLocations)
            {
                PluginLog.Info("VD-Check", $"  VD id={rec.Id}  family/type=\"{rec.FamilyName} / {rec.TypeName}\"");
                // Each system label has the form "name [role]", built in BuildVdLocationReport;
                // "(none)" means no connector of the damper was on a valid system.
                PluginLog.Info("VD-Check", "    systems: " + (rec.Systems.Count == 0 ? "(none)" : string.Join("; ", rec.Systems)));
            }
        }

        private static void LogSummary(RunoutCheckResult r)
        {
            // Guards against dividing by zero when no terminals were analysed; for example, 4
            // missing out of 25 gives 16.0%.
            double missingPct = r.TerminalsAnalysed == 0 ? 0 : (100.0 * r.TerminalsMissing / r.TerminalsAnalysed);

            PluginLog.Info("VD-Check", "");
            PluginLog.Info("VD-Check", "═══ Summary ═══");
            PluginLog.Info("VD-Check", $"Terminals analysed:    {r.TerminalsAnalysed}");
            PluginLog.Info("VD-Check", $"  covered by a VD:     {r.TerminalsCovered}");
            PluginLog.Info("VD-Check", $"  missing VD:          {r.TerminalsMissing}  ({missingPct:F1}%)");
            PluginLog.Info("VD-Check", $"  BFS capped:          {r.TerminalsBfsCapped}");
            PluginLog.Info("VD-Check", $"Systems with at least one missing-VD finding: {r.Systems.Count(s => s.Missing.Count > 0)}");
            // A system counts as fully covered only with zero missing and at least one covered
            // terminal, so a system whose terminals were all BFS-capped appears in neither line.
            PluginLog.Info("VD-Check", $"Systems fully covered:                          {r.Systems.Count(s => s.Missing.Count == 0 && s.Covered.Count > 0)}");
        }

        private static void LogPerSystemDetail(RunoutCheckResult r)
        {
            PluginLog.Info("VD-Check", "");
            PluginLog.Info("VD-Check", "═══ Per-system detail (worst offenders first) ═══");
            PluginLog.Info("VD-Check", "");
            // The column widths 22, 7, 7 and 5 match the row format below so that the columns line
            // up.
            PluginLog.Info("VD-Check", $"{"system",-22} {"missing",7} {"covered",7} {"total",5}   sample terminal ids");
            PluginLog.Info("VD-Check", "──────────────────────────────────────────────────────────────────");

            // This relies on the ordering applied at the end of Run, so Take returns the systems
            // with the most missing terminals.
            var shown = r.Systems.Where(s => s.Missing.Count > 0).Take(MaxSystemsInDetailReport).ToList();
            foreach (var s in shown)
            {
                string sample = string.Join(", ", s.Missing.Take(MaxSampleIdsPerSystem).Select(t => "id=" + t.Id));
                if (s.Missing.Count > MaxSampleIdsPerSystem) sample += $", …+{s.Missing.Count - MaxSampleIdsPerSystem} more";

                PluginLog.Info("VD-Check", $"{Truncate(s.SystemName, 22),-22} {s.Missing.Count,7} {s.Covered.Count,7} {s.TotalTerminals,5}   {sample}");
            }

            // Counts the systems that had missing terminals but were cut off by
            // MaxSystemsInDetailReport.
            int hidden = r.Systems.Count(s => s.Missing.Count > 0) - shown.Count;
            if (hidden > 0)
            {
                PluginLog.Info("VD-Check", $"   …and {hidden} more systems (suppressed)");
            }
        }

        private static void LogCoveredTerminals(RunoutCheckResult r)
        {
            // Lists up to 10 systems that have covered terminals, in Run's sort order. Systems
            // beyond 10 are dropped without a "more" line.
            var withCovered = r.Systems.Where(s => s.Covered.Count > 0).ToList();
            PluginLog.Info("VD-Check", "");
            PluginLog.Info("VD-Check", "═══ Covered terminals (sanity check) ═══");
            PluginLog.Info("VD-Check", $"Systems with covered terminals: {withCovered.Count}");

            foreach (var s in withCovered.Take(10))
            {
                string sample = string.Join(", ", s.Covered.Take(MaxSampleIdsPerSystem).Select(t => "id=" + t.Id));
                if (s.Covered.Count > MaxSampleIdsPerSystem) sample += $", …+{s.Covered.Count - MaxSampleIdsPerSystem} more";

                PluginLog.Info("VD-Check", $"  {Truncate(s.SystemName, 22),-22} covered={s.Covered.Count,-4}  {sample}");
            }
        }

        /// <summary>
        /// Null or empty names print as "(unnamed)". Longer names are cut to n-1 characters plus an
        /// ellipsis so the width stays n: a 26-character name with n=22 becomes its first 21
        /// characters plus "…".
        /// </summary>
        private static string Truncate(string? s, int n) =>
            string.IsNullOrEmpty(s) ? "(unnamed)" : (s.Length <= n ? s : s.Substring(0, n - 1) + "…");
    }

    // ════════════════════════════════════════════════════════════════════════
    // CHECKER ENGINE
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// VD runout coverage checker. For every downstream SupplyAir
    /// system, performs a graph BFS from each terminal and checks whether any
    /// node encountered is a Volume Damper (per <see cref="VdMatches"/>).
    /// </summary>
    internal static class VolumeDamperRunoutChecker
    {
        /// <summary>
        /// Curated VD family/type matches.
        /// </summary>
        private static readonly HashSet<(string Family, string Type)> VdMatches = new HashSet<(string, string)>
        {
            ("SHG-M-Damper-Rectangular", "Volume Damper"),
            ("SHG-M-Damper-Round",       "Volume Damper"),
        };

        /// <summary>
        /// VAV/FPB regex. Matched against family + type. Covers TU-, FPB,
        /// terminal-unit and fan-powered variants.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex VavHeuristic =
            new System.Text.RegularExpressions.Regex(
                @"(?ix)
                  \b VAV \b |
                  \b terminal \s* unit \b |
                  \b terminal \s* air \s* unit \b |
                  \b TU - |
                  \b FPB \b |
                  \b fan \s* powered \s* (?: box | terminal | unit ) \b |
                  \b VAV [-\s]? box \b",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// BFS safety cap on runout size. 500 nodes is already pathological for
        /// typical supply branches; treat as degenerate and stop to avoid
        /// runaway walking on mis-wired networks.
        /// </summary>
        private const int MaxBfsNodes = 500;

        /// <summary>
        /// Builds the graph and classifies the supply systems from VAV connectors. It then locates
        /// allowlisted dampers, runs BfsRunout for each terminal of each downstream system, and
        /// finally sorts the system findings for reporting.
        /// </summary>
        public static RunoutCheckResult Run(Document doc)
        {
            var result = new RunoutCheckResult();

            var net = MepNetworkBuilder.Build(doc);
            // ToDictionary throws on duplicate keys, so node ids from the network builder must be
            // unique.
            var byId = net.Nodes.ToDictionary(n => n.Id);
            var adj = BuildAdjacency(net);

            // ── Supply-air systems ────────────────────────────────────────
            var supplySystems = new FilteredElementCollector(doc)
                .OfClass(typeof(MechanicalSystem))
                .Cast<MechanicalSystem>()
                .Where(s => s.SystemType == DuctSystemType.SupplyAir)
                .ToList();
            // Keyed by numeric id so that connector records, which store system ids as longs, can
            // be matched against supply systems.
            var supplyById = supplySystems.ToDictionary(s => s.Id.IdValue());
            result.SupplyAirSystems = supplySystems.Count;

            // ── VAV connector records ─────────────────────────────────────
            var vavs = CollectVavs(doc);
            var vavConnectors = CollectVavConnectorRecords(vavs);

            // Counts VAV inlet connectors per system, which means connectors and not distinct
            // VAVs.
            var vavInBySys = new Dictionary<long, int>();
            // Partner ids are kept in a set, so two VAV outlets that meet the same element count
            // once.
            var vavOutPartnersBySys = new Dictionary<long, HashSet<long>>();

            foreach (var c in vavConnectors)
            {
                // Drops connectors that are not HVAC, have no system, or belong to a system that
                // is not supply air.
                if (!c.IsHvac || !c.SystemId.HasValue) continue;
                if (!supplyById.ContainsKey(c.SystemId.Value)) continue;

                var dir = c.Direction;

                // Only In and Out directions are used; Bidirectional or unreadable connectors, and
                // outlets with no partner, add to neither tally.
                if (dir == FlowDirectionType.In)
                {
                    vavInBySys.TryGetValue(c.SystemId.Value, out int countIn);
                    vavInBySys[c.SystemId.Value] = countIn + 1;
                }
                else if (dir == FlowDirectionType.Out && c.PartnerId.HasValue)
                {
                    if (!vavOutPartnersBySys.TryGetValue(c.SystemId.Value, out var set))
                    {
                        set = new HashSet<long>();
                        vavOutPartnersBySys[c.SystemId.Value] = set;
                    }
                    set.Add(c.PartnerId.Value);
                }
            }

            var downstreamSystems = new List<MechanicalSystem>();
            foreach (var s in supplySystems)
            {
                vavInBySys.TryGetValue(s.Id.IdValue(), out int vavInCount);
                int vavOutCount = vavOutPartnersBySys.TryGetValue(s.Id.IdValue(), out var set) ? set.Count : 0;

                // The inlet test comes first, so 3 or more VAV inlets marks a trunk whatever its
                // outlets. For example, a system with 2 VAV inlets and 1 outlet partner is
                // downstream, while one with 3 inlets and 5 outlets is a trunk.
                if (vavInCount >= 3)
                    result.TrunkSystems++;
                else if (vavOutCount == 0)
                    result.SkippedEmptySystems++;
                else
                    downstreamSystems.Add(s);
            }
            result.DownstreamBranches = downstreamSystems.Count;

            // ── VD location sanity check ──────────────────────────────────
            var vdElementIds = CollectVdElementIds(doc);
            result.VdAllowlistMatches = vdElementIds.Count;
            // Labels each damper's systems using the same classification as above, so the two
            // passes must stay in agreement.
            result.VdLocations = BuildVdLocationReport(doc, vdElementIds, supplyById, vavInBySys, vavOutPartnersBySys);

            // ── Per-system: terminals + BFS ────────────────────────────────
            var nodesBySys = net.Nodes
                .Where(n => n.SystemIdRaw.HasValue)
                .GroupBy(n => n.SystemIdRaw!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var sys in downstreamSystems)
            {
                // A downstream system with no graph nodes or no terminals is skipped without a
                // finding, although it is still counted in DownstreamBranches.
                if (!nodesBySys.TryGetValue(sys.Id.IdValue(), out var sysNodes)) continue;

                var terminals = sysNodes.Where(n => n.IsTerminal).ToList();
                if (terminals.Count == 0) continue;

                vavOutPartnersBySys.TryGetValue(sys.Id.IdValue(), out var vavOutletPartners);
                vavOutletPartners ??= new HashSet<long>();

                var systemFinding = new SystemFinding
                {
                    SystemId           = sys.Id.IdValue().ToString(),
                    SystemName         = sys.Name ?? "(unnamed)",
                    TotalTerminals     = terminals.Count,
                    VavOutletPartnerCount = vavOutletPartners.Count
                };

                foreach (var term in terminals)
                {
                    result.TerminalsAnalysed++;

                    // Each terminal gets an independent walk over the shared read-only graph; the
                    // visited state is local to each call.
                    var bfsResult = BfsRunout(term, adj, byId, vavOutletPartners, vdElementIds);

                    var terminalFinding = new TerminalFinding
                    {
                        Id             = term.Id.ToString(),
                        TypeName       = term.TypeName,
                        FamilyName     = LookupFamilyName(doc, term.Id),
                        RunoutNodeCount = bfsResult.RunoutSize,
                        HitJunction    = bfsResult.HitJunction,
                        HitVavOutlet   = bfsResult.HitVavOutlet
                    };

                    // BfsRunout returns as soon as it finds a damper or hits the cap, so at most
                    // one of these flags is true. A terminal with neither flag is counted as
                    // missing.
                    if (bfsResult.BfsCapped)
                    {
                        result.TerminalsBfsCapped++;
                        systemFinding.BfsCapped.Add(terminalFinding);
                    }
                    else if (bfsResult.FoundVd)
                    {
                        result.TerminalsCovered++;
                        systemFinding.Covered.Add(terminalFinding);
                    }
                    else
                    {
                        result.TerminalsMissing++;
                        systemFinding.Missing.Add(terminalFinding);
                    }
                }

                result.Systems.Add(systemFinding);
            }

            // Systems are ordered by most missing terminals, then by larger systems, then
            // alphabetically by name. The logging helpers rely on this order.
            result.Systems = result.Systems
                .OrderByDescending(s => s.Missing.Count)
                .ThenByDescending(s => s.TotalTerminals)
                .ThenBy(s => s.SystemName)
                .ToList();

            return result;
        }

        // ─── Helpers ────────────────────────────────────────────────────────

        private static Dictionary<long, List<long>> BuildAdjacency(MepNetworkData net)
        {
            // Builds an undirected adjacency list. Edges with an endpoint that is not a known node
            // are dropped, and repeated edges leave duplicate neighbours that the BFS visited set
            // filters out.
            var adj = new Dictionary<long, List<long>>(net.Nodes.Count);
            foreach (var n in net.Nodes) adj[n.Id] = new List<long>();
            foreach (var e in net.Edges)
            {
                if (adj.ContainsKey(e.A) && adj.ContainsKey(e.B))
                {
                    adj[e.A].Add(e.B);
                    adj[e.B].Add(e.A);
                }
            }
            return adj;
        }

        private static List<FamilyInstance> CollectVavs(Document doc)
        {
            // Looks only at mechanical-equipment family instances. The family name and type name
            // are joined with a space and tested against VavHeuristic, with missing names treated
            // as empty.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi =>
                {
                    string famName = fi.Symbol?.Family?.Name ?? "";
                    string typeName = fi.Symbol?.Name ?? "";
                    return VavHeuristic.IsMatch(famName + " " + typeName);
                })
                .ToList();
        }

        /// <summary>
        /// One record is kept per connector of a VAV candidate, holding the fields Run needs for
        /// classification.
        /// </summary>
        private class VavConnectorRecord
        {
            public long VavId;
            public bool IsHvac;
            public FlowDirectionType Direction;
            public long? SystemId;
            public long? PartnerId;
        }

        private static List<VavConnectorRecord> CollectVavConnectorRecords(List<FamilyInstance> vavs)
        {
            var records = new List<VavConnectorRecord>();

            foreach (var vav in vavs)
            {
                var cm = vav.MEPModel?.ConnectorManager;
                // Elements with no MEP model or connector manager contribute no records.
                if (cm == null) continue;

                foreach (Connector conn in cm.Connectors)
                {
                    var rec = new VavConnectorRecord { VavId = vav.Id.IdValue() };

                    // If reading a connector property throws, it falls back to non-HVAC or
                    // Bidirectional direction, neither inlet nor outlet. The later filter then drops
                    // that connector instead of aborting the run.
                    try { rec.IsHvac = conn.Domain == Domain.DomainHvac; } catch { rec.IsHvac = false; }

                    try { rec.Direction = conn.Direction; } catch { rec.Direction = FlowDirectionType.Bidirectional; }

                    // SystemId stays null when the connector has no valid system or when reading
                    // it throws; Run then discards the record.
                    try
                    {
                        if (conn.MEPSystem != null && conn.MEPSystem.IsValidObject)
                            rec.SystemId = conn.MEPSystem.Id.IdValue();
                    }
                    catch { }

                    try
                    {
                        // PartnerId is the first connected element other than the VAV itself.
                        // Later refs are ignored, and refs back to the VAV are skipped.
                        if (conn.IsConnected)
                        {
                            foreach (Connector refC in conn.AllRefs)
                            {
                                Element? owner = null;
                                try { owner = refC.Owner; } catch { }
                                if (owner != null && owner.Id.IdValue() != vav.Id.IdValue())
                                {
                                    rec.PartnerId = owner.Id.IdValue();
                                    break;
                                }
                            }
                        }
                    }
                    catch { }

                    records.Add(rec);
                }
            }

            return records;
        }

        /// <summary>
        /// Takes only duct-accessory instances whose exact (family, type) pair is in VdMatches.
        /// Tuple equality compares the strings ordinally, so case and spacing must match.
        /// </summary>
        private static HashSet<long> CollectVdElementIds(Document doc)
        {
            var ids = new HashSet<long>();
            var allFis = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctAccessory)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>();

            foreach (var fi in allFis)
            {
                string famName = fi.Symbol?.Family?.Name ?? "";
                string typeName = fi.Symbol?.Name ?? "";
                if (VdMatches.Contains((famName, typeName)))
                    ids.Add(fi.Id.IdValue());
            }
            return ids;
        }

        /// <summary>
        /// For each damper id, builds one label per distinct system its connectors sit on. The role
        /// is worked out with the same thresholds that Run uses for classification.
        /// </summary>
        private static List<VdLocation> BuildVdLocationReport(
            Document doc,
            HashSet<long> vdElementIds,
            Dictionary<long, MechanicalSystem> supplyById,
            Dictionary<long, int> vavInBySys,
            Dictionary<long, HashSet<long>> vavOutPartnersBySys)
        {
            var results = new List<VdLocation>();

            foreach (var vdId in vdElementIds)
            {
                // Ids that no longer resolve to a FamilyInstance are left out of the report.
                if (!(doc.GetElement(ElementIdCompat.ToElementId(vdId)) is FamilyInstance fi)) continue;

                var cm = fi.MEPModel?.ConnectorManager;
                var systemLabels = new List<string>();
                var seenSysIds = new HashSet<long>();

                if (cm != null)
                {
                    foreach (Connector conn in cm.Connectors)
                    {
                        try
                        {
                            if (conn.MEPSystem == null || !conn.MEPSystem.IsValidObject) continue;

                            long sysId = conn.MEPSystem.Id.IdValue();
                            // HashSet.Add returns false for a system already seen, so a damper
                            // with two connectors on one system lists that system once.
                            if (!seenSysIds.Add(sysId)) continue;

                            string sysName = conn.MEPSystem.Name ?? "(unnamed)";

                            string role = "non-supply";
                            if (supplyById.ContainsKey(sysId))
                            {
                                vavInBySys.TryGetValue(sysId, out int vavIn);
                                int vavOut = vavOutPartnersBySys.TryGetValue(sysId, out var p) ? p.Count : 0;

                                if (vavIn >= 3) role = "trunk (skipped)";
                                else if (vavOut == 0) role = "empty (skipped)";
                                else role = "downstream (analysed)";
                            }

                            systemLabels.Add($"{sysName} [{role}]");
                        }
                        catch { }
                    }
                }

                results.Add(new VdLocation
                {
                    Id         = vdId.ToString(),
                    FamilyName = fi.Symbol?.Family?.Name ?? "?",
                    TypeName   = fi.Symbol?.Name ?? "?",
                    Systems    = systemLabels
                });
            }

            return results;
        }

        /// <summary>
        /// The outcome of one terminal walk. RunoutSize is the number of nodes discovered when the
        /// walk stopped.
        /// </summary>
        private struct BfsResult
        {
            public bool FoundVd;
            public bool HitJunction;
            public bool HitVavOutlet;
            public bool BfsCapped;
            public int RunoutSize;
        }

        /// <summary>
        /// Walks breadth-first from the terminal. The damper test runs before the boundary tests,
        /// so a damper that is itself a junction or a VAV outlet partner still counts. Other nodes
        /// that are VAV outlet partners, junctions of 3 or more connectors, or other terminals are
        /// recorded but not expanded. The start terminal is always expanded.
        /// </summary>
        private static BfsResult BfsRunout(
            MepNode terminal,
            Dictionary<long, List<long>> adj,
            Dictionary<long, MepNode> byId,
            HashSet<long> vavOutletPartners,
            HashSet<long> vdElementIds)
        {
            // Nodes are marked visited when they are queued, not when they are dequeued, so
            // RunoutSize includes boundary nodes that were never expanded.
            var visited = new HashSet<long> { terminal.Id };
            var queue = new Queue<long>();
            queue.Enqueue(terminal.Id);

            var r = new BfsResult();

            while (queue.Count > 0)
            {
                long current = queue.Dequeue();

                if (vdElementIds.Contains(current))
                {
                    r.FoundVd = true;
                    r.RunoutSize = visited.Count;
                    return r;
                }

                if (current != terminal.Id)
                {
                    bool isVavOutletPartner = vavOutletPartners.Contains(current);
                    bool isJunction = byId.TryGetValue(current, out var node) && node.ConnectedConnectors >= 3;
                    bool isTerminal = byId.TryGetValue(current, out var node2) && node2.IsTerminal;

                    if (isVavOutletPartner) { r.HitVavOutlet = true; continue; }
                    if (isJunction) { r.HitJunction = true; continue; }
                    if (isTerminal) continue;
                }

                // The cap is tested before each expansion once 500 nodes have been discovered. The
                // walk then returns capped even if a damper is still waiting further back in the
                // queue.
                if (visited.Count >= MaxBfsNodes)
                {
                    r.BfsCapped = true;
                    r.RunoutSize = visited.Count;
                    return r;
                }

                if (adj.TryGetValue(current, out var neighbours))
                {
                    foreach (long n in neighbours)
                    {
                        // visited.Add returns false for nodes already seen, so each node is queued
                        // at most once.
                        if (visited.Add(n)) queue.Enqueue(n);
                    }
                }
            }

            // Reached when the runout is exhausted without finding a damper and without hitting
            // the cap; FoundVd stays false and Run counts the terminal as missing.
            r.RunoutSize = visited.Count;
            return r;
        }

        private static string LookupFamilyName(Document doc, long id)
        {
            // Returns "?" when the id does not resolve to a family instance or has no symbol or
            // family.
            return (doc.GetElement(ElementIdCompat.ToElementId(id)) as FamilyInstance)?.Symbol?.Family?.Name ?? "?";
        }
    }

    /// <summary>
    /// Aggregate counts and lists filled in by Run and read by the logging helpers in Execute.
    /// </summary>
    internal class RunoutCheckResult
    {
        public int SupplyAirSystems;
        public int TrunkSystems;
        public int DownstreamBranches;
        public int SkippedEmptySystems;

        public int VdAllowlistMatches;

        public int TerminalsAnalysed;
        public int TerminalsCovered;
        public int TerminalsMissing;
        public int TerminalsBfsCapped;

        /// <summary>
        /// Holds only downstream systems that have at least one terminal node. Run replaces this
        /// list with a sorted copy before returning.
        /// </summary>
        public List<SystemFinding> Systems = new List<SystemFinding>();
        public List<VdLocation> VdLocations = new List<VdLocation>();
    }

    /// <summary>
    /// Per-system outcome. Every terminal of the system appears in exactly one of Missing, Covered
    /// or BfsCapped, so their counts add up to TotalTerminals.
    /// </summary>
    internal class SystemFinding
    {
        public string SystemId = "";
        public string SystemName = "";
        public int TotalTerminals;
        public int VavOutletPartnerCount;

        public List<TerminalFinding> Missing = new List<TerminalFinding>();
        public List<TerminalFinding> Covered = new List<TerminalFinding>();
        public List<TerminalFinding> BfsCapped = new List<TerminalFinding>();
    }

    /// <summary>
    /// One terminal's outcome. RunoutNodeCount is BfsResult.RunoutSize, and the two Hit flags
    /// record which boundary kinds the walk reached.
    /// </summary>
    internal class TerminalFinding
    {
        public string Id = "";
        public string FamilyName = "";
        public string TypeName = "";
        public int RunoutNodeCount;
        public bool HitJunction;
        public bool HitVavOutlet;
    }

    /// <summary>
    /// One allowlisted damper. Systems holds its "name [role]" labels, one per distinct system.
    /// </summary>
    internal class VdLocation
    {
        public string Id = "";
        public string FamilyName = "";
        public string TypeName = "";
        public List<string> Systems = new List<string>();
    }
}
