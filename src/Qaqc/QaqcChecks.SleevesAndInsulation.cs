/*
 * Runs two plumbing QA/QC checks against a Revit model and defines helpers, graph containers,
 * name-matching patterns and a level lookup for the wider QaqcChecks class. The sleeve check
 * collects host sleeves and below-grade pipes. For each loaded link, it maps the pipes into link
 * coordinates, intersects them with linked wall solids, and looks for a host sleeve near each
 * crossing. The insulation check takes the largest insulation thickness per host pipe and compares
 * domestic-water runs against a required thickness chosen by system and diameter. Both checks stop
 * scanning after 150 s and report grouped issues plus a one-line verdict in a QaqcRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Qaqc
{
    public static partial class QaqcChecks
    {
        /// <summary>
        /// Produces a FAIL, PARTIAL, PASS or N/A result for RVT-PL-11 by testing every below-grade
        /// host pipe against the walls of every loaded link, never copying link geometry into the
        /// host model.
        /// </summary>
        public static QaqcRunResult RunBelowGradeSleeveCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-11" };

            // ---------- 1. Vertical reference ------------------------------------
            var lv = ResolveLevels(doc);

            // Issue sequence counter, passed by ref into each Grouped call in this method.
            int seq = 0;

            // ---------- 2. Host-model sleeve inventory ----------------------------
            var sleeveCatFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_GenericModel
            });
            // Only host-document elements are collected, so sleeves modeled inside linked files
            // are never found.
            var hostAll = new FilteredElementCollector(doc).WherePasses(sleeveCatFilter).WhereElementIsNotElementType();
            // A sleeve is any instance whose family and type name matches RxSleeve; the tuple also
            // records whether that name matches RxWatertight. Instances without a location point
            // are dropped, so pt is never null in the distance lookup below.
            var sleeveHost = hostAll.Where(e => RxSleeve.IsMatch(FamilyAndTypeName(e) ?? ""))
                                    .Select(e => (e: e, pt: ElemXyz(e), wt: RxWatertight.IsMatch(FamilyAndTypeName(e) ?? "")))
                                    .Where(x => x.pt != null).ToList();

            // ---------- 3. Host-model below-grade pipes ---------------------------
            var pipes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType().Where(p => p.Location is LocationCurve).ToList();
            // A pipe counts as below grade when its curve midpoint (normalized parameter 0.5) lies
            // more than 0.01 ft under BelowGradeZ; with BelowGradeZ = 0, a midpoint at -0.005 is
            // excluded and one at -0.02 is included.
            var bgPipes = pipes.Where(p => ((LocationCurve)p.Location).Curve.Evaluate(0.5, true).Z < lv.BelowGradeZ - 0.01).ToList();
            // Without below-grade pipes there is nothing to test, so the check returns N/A before
            // scanning any links.
            if (bgPipes.Count == 0)
            {
                sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = $"N/A — no below-grade pipes exist (nothing below \"1ST FLOOR\" {lv.BelowGradeZ:F1} ft).";
                return result;
            }
            // bgCurves is index-aligned with bgPipes, so an index from the grid selects both the
            // curve and its element.
            var bgCurves = bgPipes.Select(p => ((LocationCurve)p.Location).Curve).ToList();

            int hits = 0, watertight = 0, linkedWalls = 0, wallsWithCandidates = 0;
            // The HashSets keep a pipe from being listed twice when it crosses several walls or
            // links; hits and watertight still count every crossing.
            var unsleevedEls = new List<Element>();  var unsleevedSeen = new HashSet<long>();
            var unknownEls = new List<Element>();    var unknownSeen = new HashSet<long>();
            var samples = new List<string>();       // up to 12 unsleeved locations for the issue text

            // ---------- 4. Per-link wall test (link geometry NEVER placed) --------
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // Time budget of 150 000 ms; breaking here leaves the counts and lists partial but
                // still reported.
                if (sw.ElapsedMilliseconds > 150000) break;
                Document ld = li.GetLinkDocument();
                // A link whose document is not loaded returns null and is skipped without counting
                // any walls.
                if (ld == null) continue;
                Transform t = li.GetTotalTransform();
                // inv maps host coordinates into the link; t maps link points back into the host.
                Transform inv = t.Inverse;

                // The grid is rebuilt per link because each link has its own transform.
                var grid = new CurveGrid(bgCurves, inv);

                foreach (Element wall in new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType())
                {
                    if (sw.ElapsedMilliseconds > 150000) break;
                    linkedWalls++;
                    // A null view gives the wall's model extents in link coordinates, the same
                    // space the grid was built in.
                    BoundingBoxXYZ bb = wall.get_BoundingBox(null);
                    if (bb == null) continue;
                    List<int> idxs = grid.Query(bb.Min, bb.Max);
                    if (idxs.Count == 0) continue;
                    wallsWithCandidates++;

                    // Wall solids are extracted once per wall, and only after the grid reports at
                    // least one candidate pipe.
                    List<Solid> wallSolids = null;   // lazy
                    foreach (int i in idxs)
                    {
                        Element p = bgPipes[i];
                        Curve gc;
                        // A curve that cannot be transformed is skipped rather than aborting the
                        // wall.
                        try { gc = bgCurves[i].CreateTransformed(inv); } catch { continue; }
                        if (wallSolids == null) wallSolids = GetSolids(wall);
                        // With no solids, no remaining candidate can intersect this wall, so the
                        // rest are skipped.
                        if (wallSolids.Count == 0) break;   // wall has no usable solids
                        // First intersection point, mapped back to host coords.
                        XYZ hit = null;
                        foreach (Solid s in wallSolids)
                        {
                            SolidCurveIntersection si;
                            try { si = s.IntersectWithCurve(gc, new SolidCurveIntersectionOptions()); } catch { continue; }
                            // The midpoint of the first intersection segment, mapped through t,
                            // becomes the crossing point in host coordinates.
                            if (si != null && si.SegmentCount > 0) { hit = t.OfPoint(si.GetCurveSegment(0).Evaluate(0.5, true)); break; }
                        }
                        if (hit == null) continue;   // grab may overlap a neighbouring wall — not a crossing here
                        hits++;

                        // Conservative capture around the HOST-mapped hit.
                        var near = sleeveHost.Where(s => s.pt.DistanceTo(hit) <= SleeveCaptureFt).OrderBy(s => s.pt.DistanceTo(hit)).FirstOrDefault();
                        // FirstOrDefault on a value tuple returns the default tuple, so a null
                        // element means no sleeve lies within SleeveCaptureFt of the crossing.
                        if (near.e == null)
                        {
                            if (unsleevedSeen.Add(ElementIdCompat.IdValue(p.Id))) unsleevedEls.Add(p);
                            // Only the first 12 unsleeved crossings are kept as sample text for
                            // the issue description.
                            if (samples.Count < 12) samples.Add($"wall \"{ld.Title}\" @ {Xyz(hit)}");
                            continue;
                        }
                        // The nearest sleeve decides the class: one without a watertight name
                        // marks the pipe unclassified, otherwise the crossing counts as
                        // watertight.
                        if (!near.wt) { if (unknownSeen.Add(ElementIdCompat.IdValue(p.Id))) unknownEls.Add(p); }
                        else watertight++;
                    }
                }
            }

            PluginLog.Info("Qaqc", $"RVT-PL-11 scan: bgPipes={bgPipes.Count}/{pipes.Count} linkedWalls={linkedWalls} " +
                                     $"wallsWithCandidates={wallsWithCandidates} crossings={hits} in {sw.ElapsedMilliseconds}ms");

            // ---------- 5. Final gate ---------------------------------------------
            if (linkedWalls == 0)
            {
                // linkedWalls counts every linked wall visited, so this branch means no link had
                // loaded walls, or none were reached in time.
                sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = $"PARTIAL — {bgPipes.Count} below-grade pipe(s) present but no linked architectural walls are loaded to test crossings against.";
                return result;
            }

            // The none flag switches the wording to report that no sleeve families exist at all,
            // rather than listing individual misses.
            if (unsleevedEls.Count > 0)
            {
                bool none = sleeveHost.Count == 0;
                result.Issues.Add(Grouped("RVT-PL-11", ref seq, "high",
                    none ? $"Sleeves not modeled ({unsleevedEls.Count} unsleeved below-grade crossings)"
                         : $"Unsleeved below-grade wall penetrations ({unsleevedEls.Count})",
                    "Model-wide",
                    (none ? $"Zero sleeve families exist in the model. {unsleevedEls.Count} below-grade pipe/linked-wall crossing(s) are unsleeved"
                          : $"{unsleevedEls.Count} below-grade crossing(s) have no sleeve within {300.0:F0} mm")
                    + $" (below \"1ST FLOOR\" {lv.BelowGradeZ:F1} ft). Every below-grade penetration needs a watertight sleeve. Sample locations: {string.Join("; ", samples)}.",
                    unsleevedEls));
            }
            if (unknownEls.Count > 0)
            {
                // Sleeves found at a crossing but lacking a watertight name are reported at medium
                // severity, below the high severity used for missing sleeves.
                result.Issues.Add(Grouped("RVT-PL-11", ref seq, "medium", $"Below-grade sleeves not identified watertight ({unknownEls.Count})", "Model-wide",
                    "A sleeve is present at these crossings but carries no watertight/link-seal designation — confirm and label.", unknownEls));
            }

            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // Unsleeved crossings outrank unclassified ones; for example, 0 unsleeved and 2
            // unclassified gives PARTIAL.
            string verdict = unsleevedEls.Count > 0 ? "FAIL" : unknownEls.Count > 0 ? "PARTIAL" : "PASS";
            result.Summary = $"{verdict} — {hits} below-grade crossing(s) from {bgPipes.Count} below-grade pipe(s): {watertight} watertight, {unknownEls.Count} unclassified, {unsleevedEls.Count} unsleeved; {sleeveHost.Count} sleeve instance(s) modeled. Tested against linked architectural walls.";
            return result;
        }
        /// <summary>
        /// Produces RVT-PL-12 by comparing the insulation on domestic-water pipes, matched by the
        /// DomesticWater pattern on family and type name, with a required thickness.
        /// </summary>
        public static QaqcRunResult RunInsulationCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-PL-12" };
            var lv = ResolveLevels(doc);
            int seq = 0;
            // Maps a host element id to the thickest insulation element hosted on it.
            var thick = new Dictionary<long, double>();
            foreach (PipeInsulation ins in new FilteredElementCollector(doc).OfClass(typeof(PipeInsulation)).Cast<PipeInsulation>())
            {
                long hid = ElementIdCompat.IdValue(ins.HostElementId);
                double th = 0.0;
                // A thickness that cannot be read is treated as 0, which later makes the pipe
                // count as uninsulated unless another insulation on it is thicker.
                try { th = ins.Thickness; } catch { }
                // Keeps the maximum per host; insulations of 0.0833 and 0.125 on one pipe store
                // 0.125.
                if (!thick.TryGetValue(hid, out double h) || th > h) thick[hid] = th;
            }
            var dw = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType()
                .Where(p => DomesticWater.IsMatch(FamilyAndTypeName(p) ?? "")).ToList();
            // Returns N/A before any thickness test when no domestic-water pipes match.
            if (dw.Count == 0) { sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds; result.Summary = "N/A — no domestic-water pipes (CW/HW/HWR) found."; return result; }
            // With no insulation elements anywhere in the model, a single high finding lists every
            // domestic-water run instead of per-run issues.
            if (thick.Count == 0)
            {
                // A model with no insulation at all gets ONE systemic finding, not one per run.
                result.Issues.Add(Grouped("RVT-PL-12", ref seq, "high",
                    $"Pipe insulation not modeled — required by General Note 1 ({dw.Count} CW/HW/HWR runs)", "Model-wide",
                    $"Zero Pipe Insulation elements exist model-wide; {dw.Count} domestic-water run(s) (CW/HW/HWR) require insulation per General Note 1 (2020 NYCECC).", dw));
                sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = $"FAIL — pipe insulation not modeled; {dw.Count} domestic-water run(s) require it per General Note 1 (one systemic finding).";
                return result;
            }
            var unins = new List<Element>(); var below = new List<Element>();
            foreach (Element p in dw)
            {
                // The same 150 000 ms budget applies; runs not reached are left out of both lists.
                if (sw.ElapsedMilliseconds > 150000) break;
                string sys = (p as MEPCurve)?.MEPSystem?.Name ?? "";
                // Hot water is decided by the MEPSystem name through StartsWithSys; a pipe without
                // a system gets an empty name and is treated as cold.
                double dia = PipeDia(p); bool hw = StartsWithSys(sys, "HW") || StartsWithSys(sys, "HWR");
                // HW/HWR needs PIn(1.0) up to PIn(1.5) diameter and PIn(1.5) above; cold water
                // always needs PIn(0.5). A 2-inch HW pipe therefore needs PIn(1.5).
                double req = hw ? (dia <= PIn(1.5) ? PIn(1.0) : PIn(1.5)) : PIn(0.5);   // HW/HWR / CW per code column
                // A pipe missing from the map or with zero thickness is uninsulated; otherwise a
                // 1e-6 tolerance keeps exact matches from failing as too thin.
                if (!thick.TryGetValue(ElementIdCompat.IdValue(p.Id), out double th) || th <= 0) unins.Add(p);
                else if (th + 1e-6 < req) below.Add(p);
            }
            if (unins.Count > 0) result.Issues.Add(Grouped("RVT-PL-12", ref seq, "high", $"Domestic-water runs not insulated ({unins.Count})", "Model-wide", "These CW/HW/HWR runs carry no insulation — add per the code table (General Note 1).", unins));
            if (below.Count > 0) result.Issues.Add(Grouped("RVT-PL-12", ref seq, "medium", $"Domestic-water insulation below required thickness ({below.Count})", "Model-wide", "Insulation present but thinner than the code table (HW/HWR 1\" ≤1.5\" pipe / 1.5\" larger, CW 0.5\").", below));
            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // Verdict receives flags (0 or 1) for whether each kind of finding occurred, not the
            // counts.
            result.Summary = $"{Verdict(unins.Count > 0 ? 1 : 0, below.Count > 0 ? 1 : 0, true)} — {dw.Count} domestic-water run(s); {unins.Count} uninsulated, {below.Count} below required thickness. " +
                             $"Required thickness: HW/HWR 1\" (≤1.5\" pipe) / 1.5\" (larger), CW 0.5\" (configurable).";
            return result;
        }

        /// <summary>
        /// Walks geometry recursively into nested instances and keeps only solids with volume above
        /// 1e-6, dropping empty solids.
        /// </summary>
        static void CollectSolids(GeometryElement g, ref SolidAccumulator a)
        {
            foreach (GeometryObject o in g)
                if (o is Solid s && s.Volume > 1e-6) a.solids.Add(s);
                else if (o is GeometryInstance gi) CollectSolids(gi.GetInstanceGeometry(), ref a);
        }

        /// <summary>
        /// Boxes are arrays of min x, y, z followed by max x, y, z. The result is the smallest axis
        /// overlap, or 0 when any axis only touches or is apart. For [0,0,0,2,2,2] and
        /// [1,1.5,0,3,3,1], dx=1, dy=0.5, dz=1 gives 0.5.
        /// </summary>
        internal static double OverlapDepth(double[] a, double[] b)
        {
            double dx = Math.Min(a[3], b[3]) - Math.Max(a[0], b[0]);
            double dy = Math.Min(a[4], b[4]) - Math.Max(a[1], b[1]);
            double dz = Math.Min(a[5], b[5]) - Math.Max(a[2], b[2]);
            if (dx <= 0 || dy <= 0 || dz <= 0) return 0.0;
            return Math.Min(dx, Math.Min(dy, dz));
        }
        /// <summary>
        /// Returns the element's Mark, or an empty string when the parameter is missing or unset.
        /// </summary>
        internal static string MarkOf(Element e) { return e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""; }
        /// <summary>
        /// Returns "?" for non-MEP-curve elements or those without a reference level.
        /// </summary>
        internal static string RefLevelName(Element e) { return (e as MEPCurve)?.ReferenceLevel?.Name ?? "?"; }

        /// <summary>
        /// Diameters above 0 and up to CleanoutSmallDia use the small-pipe span; a zero or unknown
        /// diameter falls back to CleanoutSpanFt.
        /// </summary>
        internal static double CleanoutSpanFor(Element p) { return (PipeDia(p) > 0 && PipeDia(p) <= CleanoutSmallDia) ? CleanoutSpanSmallFt : CleanoutSpanFt; }

        // ---------------- graph containers ------------------------------------
        class MechGraph
        {
            /// <summary>
            /// Node, Elem and Adj below are keyed by element id value.
            /// </summary>
            public MepNetworkData Data;
            public Dictionary<long, MepNode> Node = new Dictionary<long, MepNode>();
            public Dictionary<long, Element> Elem = new Dictionary<long, Element>();
            public Dictionary<long, List<long>> Adj = new Dictionary<long, List<long>>();
            /// <summary>
            /// Filters Data.Nodes directly, so it does not depend on the Node dictionary being
            /// filled.
            /// </summary>
            public IEnumerable<MepNode> Ducts { get { return Data.Nodes.Where(n => n.Kind == "duct" || n.Kind == "flex-duct"); } }
            /// <summary>
            /// An id without an adjacency entry yields a fresh empty list; adding to it does not
            /// change Adj.
            /// </summary>
            public List<long> Neighbors(long id) { List<long> l; return Adj.TryGetValue(id, out l) ? l : new List<long>(); }
        }

        /// <summary>
        /// Plumbing counterpart of MechGraph, adding a system-name lookup by node id.
        /// </summary>
        class PlumbGraph
        {
            public MepNetworkData Data;
            public Dictionary<long, MepNode> Node = new Dictionary<long, MepNode>();
            public Dictionary<long, Element> Elem = new Dictionary<long, Element>();
            public Dictionary<long, List<long>> Adj = new Dictionary<long, List<long>>();
            public IEnumerable<MepNode> Pipes { get { return Data.Nodes.Where(n => n.Kind == "pipe" || n.Kind == "flex-pipe"); } }
            public List<long> Neighbors(long id) { List<long> l; return Adj.TryGetValue(id, out l) ? l : new List<long>(); }
            /// <summary>
            /// Returns an empty string for ids that have no node.
            /// </summary>
            public string Sys(long id) { MepNode n; return Node.TryGetValue(id, out n) ? n.SystemName : ""; }
        }

        /// <summary>
        /// Case-insensitive name patterns; \b anchors keep short codes from matching inside longer
        /// words.
        /// </summary>
        static readonly Regex RxFireSmokeDmp = new Regex(@"fire\s*damper|smoke\s*damper|\bfsd\b|\bfsm(\.\d+)?\b|combination\s*fire", RegexOptions.IgnoreCase);
        static readonly Regex RxExhaustType = new Regex(@"kitchen\s*exhaust|dryer\s*exhaust|toilet\s*exhaust|\bpfsp\b|smoke\s*purge", RegexOptions.IgnoreCase);
        static readonly Regex RxKitchenExh = new Regex(@"kitchen\s*exhaust|\bkxf\b|grease", RegexOptions.IgnoreCase);
        static readonly Regex RxWshp = new Regex(@"\bsch\b|\bsch[\s\-]|water[\s\-]?source|\bwshp\b|heat\s*pump", RegexOptions.IgnoreCase);
        static readonly Regex RxFanAhu = new Regex(@"\bfan\b|air\s*handling|\bahu\b|\bahru?\b|\beru\b|\bkxf\b|pfspf|zoofans|inline\s*fan|unit\s*heater", RegexOptions.IgnoreCase);
        static readonly Regex RxAirSep = new Regex(@"air\s*separator|\brl-?f-?4\b", RegexOptions.IgnoreCase);
        static readonly Regex RxBoiler = new Regex(@"boiler", RegexOptions.IgnoreCase);
        static readonly Regex RxCoolingTower = new Regex(@"cooling\s*tower|evapco|\bct\b", RegexOptions.IgnoreCase);
        static readonly Regex RxIsolationV = new Regex(@"ball\s*valve|gate\s*valve|\bgate\b|isolation|shut[\s\-]?off|hose\s*connection", RegexOptions.IgnoreCase);
        static readonly Regex RxBalanceV = new Regex(@"balanc|flow\s*control|\bpic\b|circuit\s*setter", RegexOptions.IgnoreCase);
        static readonly Regex RxDefaultDuctSys = new Regex(@"^mechanical\s+(supply|return|exhaust)\s+air\b|^mechanical\s+system\b|^default\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// System-name prefixes; HW and HWR both appear, so a prefix test for HW alone also accepts
        /// HWR names.
        /// </summary>
        static readonly string[] ConventionPrefixes = { "CW", "HW", "HWR", "S", "CD", "SD", "V", "G", "FP" };
        static readonly Regex RxDummy = new Regex(@"dummy", RegexOptions.IgnoreCase);
        static readonly Regex RxPlaceholder = new Regex(@"placeholder", RegexOptions.IgnoreCase);
        static readonly Regex RxWha = new Regex(@"water\s*hammer|\bwha\b|arrestor|arrester|\bshock\b", RegexOptions.IgnoreCase);
        static readonly Regex RxFastClose = new Regex(@"flush\s*o?meter|flushometer|washing\s*machine|\bwasher\b|dish\s*washer|solenoid", RegexOptions.IgnoreCase);
        static readonly Regex RxDrainFixture = new Regex(@"floor\s*drain|roof\s*drain|scupper|area\s*drain|\bdrain\b", RegexOptions.IgnoreCase);
        static readonly Regex RxBalance = new Regex(@"balanc", RegexOptions.IgnoreCase);
        static readonly Regex RxWaterHeater = new Regex(@"water\s*heater|ez\s*plate|storage|instantaneous|\bwh\b", RegexOptions.IgnoreCase);
        static readonly Regex RxExpTank = new Regex(@"expansion\s*tank|\bwx-?451|amtrol", RegexOptions.IgnoreCase);
        static readonly Regex RxCleanout = new Regex(@"clean\s*out|\bc\.?o\.?\b|co\s*plug", RegexOptions.IgnoreCase);
        static readonly Regex RxPrv = new Regex(@"pressure\s*regulat|\bprv\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// RxSleeve and RxWatertight both match "link seal", so a link-seal sleeve is always
        /// classed as watertight in the sleeve check.
        /// </summary>
        static readonly Regex RxSleeve = new Regex(@"sleeve|link\s*seal|wall\s*pipe", RegexOptions.IgnoreCase);
        static readonly Regex RxWatertight = new Regex(@"water\s*tight|watertight|link\s*seal", RegexOptions.IgnoreCase);
        static readonly Regex RxSump = new Regex(@"sump|ejector|sewage|stancor", RegexOptions.IgnoreCase);
        static readonly Regex RxGateValve = new Regex(@"gate\s*valve|\bgate\b|isolation|ball\s*valve", RegexOptions.IgnoreCase);
        static readonly Regex RxCheckValve = new Regex(@"check\s*valve|swing[_\s]*check|\bcheck\b", RegexOptions.IgnoreCase);
        static readonly Regex RxHouseTrap = new Regex(@"house\s*trap|running\s*trap", RegexOptions.IgnoreCase);
        static readonly Regex RxDefaultSys = new Regex(@"^(piping\s*system|mechanical\s*system|default)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Case-sensitive: requires letters, whitespace, then digits at the start of the name.
        /// </summary>
        static readonly Regex RxNamePattern = new Regex(@"^[A-Za-z]+\s+\d+", RegexOptions.None);

        /// <summary>
        /// Holds level elevations in feet, with All as a list of name and elevation pairs.
        /// </summary>
        class PlumbLevels { public double BelowGradeZ, RoofZ, BulkheadRoofZ; public List<(string n, double z)> All = new List<(string n, double z)>();
            /// <summary>
            /// Picks the highest level at or below z + 0.01; with levels A at 0 and B at 10, z =
            /// 9.995 gives B. A z below every level gives the lowest level's name, and an empty
            /// list gives an elevation string.
            /// </summary>
            public string NameAt(double z) { if (All.Count == 0) return $"el. {z:F1} ft"; string winner = All[0].n; double win = double.NegativeInfinity; foreach ((string n, double f) l in All) if (l.f <= z + 0.01 && l.f > win) { win = l.f; winner = l.n; } if (double.IsNegativeInfinity(win)) winner = All.OrderBy(l => l.z).First().n; return winner; } }
    }
}
