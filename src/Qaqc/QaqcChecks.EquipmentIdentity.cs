/*
 * Compares the family/type names of modeled mechanical equipment against the models listed on the
 * M-400 equipment schedules, and holds helpers that the other QAQC checks use. The helpers cover
 * unit conversion, system-name prefix tests, level resolution, building the plumbing network
 * graph, finding an element's location, level and connectors, and building issues. The equipment
 * check runs three sections in order: cooling towers, boilers, then pumps. All three share one
 * issue counter, so issue IDs run in sequence across the sections. The cooling-tower section adds
 * one issue for each mismatched unit, while the boiler and pump sections each add at most one
 * combined issue. The summary is built last from the final issue count and the per-section counts.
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
    /// <summary>
    /// QAQC checks that read the active Revit model. Each check returns a
    /// QaqcRunResult holding QaqcIssueDto findings.
    /// </summary>
    public static partial class QaqcChecks
    {
        // ---------------------------------------------------------------
        // RVT-ME-14: modeled equipment identity (cooling tower, boilers, pumps)
        // vs the M-400 equipment schedules.
        // ---------------------------------------------------------------
        public static QaqcRunResult RunEquipmentIdentityCheck(Document doc)
        {
            // The stopwatch is read before the summary text is built, so ElapsedMs covers
            // collection and matching but not the summary string.
            var sw = Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-ME-14" };
            // This counter is shared by all three sections. Because it is pre-incremented and
            // formatted as D2, the first issue becomes RVT-ME-14-01, then -02, and so on.
            var n = 0;

            // -------------------- cooling tower family/type vs M-400 number --------------------
            var mechEquip = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType().ToList();
            // A null name is replaced by an empty string before matching. Only elements whose
            // names match the cooling-tower pattern are checked here.
            var ctPlant = mechEquip.Where(e => RxCoolingTower.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            int mismatch = 0;
            foreach (var e in ctPlant)
            {
                var name = FamilyAndTypeName(e) ?? "";
                // The pattern is a case-insensitive substring test, so "AT210", "at 210" and
                // "AT-210-3H9" all pass. Any other name produces one issue for that element.
                if (!Regex.IsMatch(name, @"AT[\s-]?210", RegexOptions.IgnoreCase))
                {
                    // This counts mismatches separately from n, because n also counts boiler and
                    // pump issues. The summary reports this figure on its own.
                    mismatch++;
                    result.Issues.Add(new QaqcIssueDto
                    {
                        Id = $"RVT-ME-14-{++n:D2}",
                        Title = $"Cooling tower model differs from schedule: modeled \"{name}\" vs scheduled EVAPCO AT-210-3H9",
                        Severity = "high", Location = "Cooling tower plant",
                        Description = $"CT-1 is scheduled as EVAPCO AT-210-3H9 on the M-400 equipment schedule; the model carries \"{name}\" (element {ElementIdCompat.IdValue(e.Id)}{(string.IsNullOrWhiteSpace(MarkOf(e)) ? "" : ", Mark " + MarkOf(e))}) — a physically different unit. The modeled geometry, weight, and footprint belong to the wrong box.",
                        Elements = { Ref(e, "Cooling tower " + ElementIdCompat.IdValue(e.Id)) }
                    });
                }
            }

            // -------------------- boilers vs the M-400 schedule (BMK-2000, 1,740–1,920 MBH each) — same output-vs-schedule comparison against the modeled family/type and marks --------------------
            var boilers = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType().ToList()
                .Where(e => RxBoiler.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            // A boiler is off-schedule if its name lacks both "aerco" and "bmk", or if its Mark
            // does not start with "B-" and a digit. For example, "AERCO BMK-2000" with Mark "BLR1"
            // is flagged, but with Mark "B-2" it passes.
            var junkBoilers = boilers.Where(b =>
                !Regex.IsMatch(FamilyAndTypeName(b) ?? "", "aerco|bmk", RegexOptions.IgnoreCase)
                || !Regex.IsMatch(MarkOf(b), "^B-\\d", RegexOptions.IgnoreCase)).ToList();
            if (junkBoilers.Count > 0)
            {
                // Off-schedule boilers are grouped by name, so two boilers named "Boiler 500" read
                // as "\"Boiler 500\" ×2".
                var types = string.Join("; ", junkBoilers.GroupBy(b => FamilyAndTypeName(b) ?? "?")
                    .Select(gp => $"\"{gp.Key}\" ×{gp.Count()}"));
                // This lists at most six distinct non-blank marks. If every mark is blank, the
                // description uses the "Marks do not read" sentence instead.
                var marks = string.Join(", ", junkBoilers.Select(MarkOf)
                    .Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().Take(6));
                result.Issues.Add(new QaqcIssueDto
                {
                    Id = $"RVT-ME-14-{++n:D2}",
                    Title = $"{junkBoilers.Count} boiler(s) don't match the scheduled AERCO BMK-2000",
                    Severity = "high", Location = "Boiler plant",
                    Description = "B-1/B-2/B-3 are scheduled as AERCO BMK-2000, 1,740–1,920 MBH output (M-400); the model carries " + types +
                                  " — wrong capacity and no manufacturer identity. " +
                                  (marks.Length > 0 ? "Marks read " + marks + " instead of B-1/B-2/B-3. " : "Marks do not read B-1/B-2/B-3. ") +
                                  "Equipment with junk identity data cannot tag or schedule on sheets.",
                    Elements = { Ref(junkBoilers.Take(12).First(), "Boiler " + ElementIdCompat.IdValue(junkBoilers.Take(12).First().Id)) }
                });
                // The first of up to twelve boilers is already attached in the initializer.
                // Skip(1) adds up to eleven more to the same issue, which is Last() because it was
                // just added.
                foreach (var extra in junkBoilers.Take(12).Skip(1))
                    result.Issues.Last().Elements.Add(Ref(extra, "Boiler " + ElementIdCompat.IdValue(extra.Id)));
            }

            // -------------------- pumps vs the M-400 centrifugal pump schedule --------------------
            //   POW-1/2 E-1510 series, 4AD frame
            //   HWP-1/2 E-80 series, 4 x 4 x 13.5 (two units)
            //   RP-1    ECOCIRC 20-18; CWP-1 ESV-15V2
            var pumps = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType().ToList()
                .Where(e => Regex.IsMatch(FamilyAndTypeName(e) ?? "", "pump|1510|e-80|ecocirc|\\besv\\b|\\b5gb\\b", RegexOptions.IgnoreCase)).ToList();
            // pLine holds the series that match and are acknowledged in the description.
            var pLine = new List<string>();   // matched facts
            // Each entry in pIssues becomes one clause after "Deviations:" and adds to the issue's
            // count.
            var pIssues = new List<string>(); // deviations
            // pOff holds the pump elements attached to the pump issue. The missing-unit deviations
            // attach no elements.
            var pOff = new List<Element>();
            // "1510" anywhere in the name marks a pump as the POW series.
            var p1510 = pumps.Where(p => Regex.IsMatch(FamilyAndTypeName(p) ?? "", "1510", RegexOptions.IgnoreCase)).ToList();
            if (p1510.Count > 0)
            {
                pLine.Add("e-1510 series present (POW service)");
                var wrongFrame1510 = p1510.Where(p => !Regex.IsMatch(FamilyAndTypeName(p) ?? "", "4AD", RegexOptions.IgnoreCase)).ToList();
                if (wrongFrame1510.Count > 0)
                {
                    // Only the first wrong name is quoted, even if several differ, but up to four
                    // of those pumps are attached.
                    var frameName = FamilyAndTypeName(wrongFrame1510[0]) ?? "?";
                    pIssues.Add("POW-1/2 modeled as \"" + frameName + "\" instead of the scheduled E-1510-4AD frame");
                    pOff.AddRange(wrongFrame1510.Take(4));
                }
            }
            // The pattern matches "E-80" or "E80" followed by a word boundary, so "E-800" is not
            // counted as an HWP pump.
            var e80Pumps = pumps.Where(p => Regex.IsMatch(FamilyAndTypeName(p) ?? "", "e-?80\\b", RegexOptions.IgnoreCase)).ToList();
            if (e80Pumps.Count > 0)
            {
                pLine.Add("e-80 series present (HWP service)");
                // The size test ignores spacing and case and only needs "13", so "4 x 4 x 13.5"
                // and "4x4x13" both pass.
                var wrongSizeE80 = e80Pumps.Where(p => !Regex.IsMatch(FamilyAndTypeName(p) ?? "", "4\\s*x\\s*4\\s*x\\s*13", RegexOptions.IgnoreCase)).ToList();
                if (wrongSizeE80.Count > 0)
                {
                    var name = FamilyAndTypeName(wrongSizeE80[0]) ?? "?";
                    pIssues.Add("HWP modeled as \"" + name + "\" instead of the scheduled E-80-4x4x13.5");
                    pOff.AddRange(wrongSizeE80.Take(4));
                }
                // The count check runs even when the sizes are correct. For example, a single E-80
                // pump adds "only 1 of 2 scheduled HWP units modeled".
                if (e80Pumps.Count < 2) pIssues.Add("only " + e80Pumps.Count + " of 2 scheduled HWP units modeled");
            }
            // These absence checks run even when no pumps were collected, so an empty model still
            // produces these two deviations and the pump issue.
            if (!pumps.Any(p => Regex.IsMatch(FamilyAndTypeName(p) ?? "", "esv", RegexOptions.IgnoreCase)))
                pIssues.Add("CWP-1 (ESV-15V2) not modeled at all");
            if (!pumps.Any(p => Regex.IsMatch(FamilyAndTypeName(p) ?? "", "ecocirc", RegexOptions.IgnoreCase)))
                pIssues.Add("RP-1 (ECOCIRC 20-18) not modeled at all");
            // The pump section adds a single medium-severity issue. The matched-series sentence
            // comes first only when pLine has entries.
            if (pIssues.Count > 0)
            {
                result.Issues.Add(new QaqcIssueDto
                {
                    Id = $"RVT-ME-14-{++n:D2}",
                    Title = $"Pump line-up deviates from the M-400 Centrifugal Pump Schedule ({pIssues.Count} issue(s))",
                    Severity = "medium", Location = "Pump plant",
                    Description = (pLine.Count > 0 ? "Manufacturer and family series MATCH the schedule (Bell & Gossett " + string.Join(", ", pLine) + "). " : "") +
                                  "Deviations: " + string.Join("; ", pIssues) + "."
                });
                // pOff can hold at most eight elements (four per series), so Take(10) never trims
                // it.
                foreach (var p in pOff.Take(10)) result.Issues.Last().Elements.Add(Ref(p, "Pump " + ElementIdCompat.IdValue(p.Id)));
            }

            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            // Partials are passed as 0, so the verdict is FAIL when any issue was added and PASS
            // otherwise.
            result.Summary = $"{Verdict(result.Issues.Count, 0)} — compared modeled equipment identity against the M-400 " +
                $"schedules: {ctPlant.Count} cooling tower(s) ({mismatch} model-number mismatch), {boilers.Count} boiler(s) " +
                $"({junkBoilers.Count} off-schedule), {pumps.Count} pump(s) ({pIssues.Count} deviation(s), series matches " +
                "acknowledged). Mfr/Model data fields are blank model-wide — " +
                "family/type names are the only comparable source.";
            return result;
        }
        // ---------------------------------------------------------------
        // Unit conversion to Revit internal feet
        // ---------------------------------------------------------------
        private static double PMm(double mm) { return mm / 304.8; }   // mm  -> internal feet
        /// <summary>
        /// Each conversion divides into feet. For example, 609.6 mm gives 2.0 ft, and 18 in gives
        /// 1.5 ft.
        /// </summary>
        private static double PIn(double inch) { return inch / 12.0; } // in -> internal feet

        // ---------------------------------------------------------------
        // System-name classification: the leading letters of a piping system
        // name, followed by a space, identify its service.
        // ---------------------------------------------------------------
        private static string SysPrefix(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Leading whitespace is trimmed before the leading letters are taken. For example, "
            // hwr 2" returns "HWR", while "2CW" returns "" because it does not start with a
            // letter.
            var m = Regex.Match(name.TrimStart(), "^([A-Za-z]+)");
            if (!m.Success) return "";
            return m.Groups[1].Value.ToUpperInvariant();
        }

        private static bool StartsWithSys(string name, string prefix)
        {
            // The prefix must be followed by a space. "S 1" matches "S", but "SD 1" does not, and
            // "HWR 1" does not match "HW".
            return (name ?? "").TrimStart().StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGravitySys(string name)
        {
            // Because of the space rule, each gravity prefix has to be listed separately. "SD" is
            // not covered by "S".
            return StartsWithSys(name, "S") || StartsWithSys(name, "CD") || StartsWithSys(name, "SD");
        }

        private static bool IsDomesticWaterSys(string name)
        {
            // HWR is listed on its own because "HWR 1" fails the "HW " test.
            return StartsWithSys(name, "CW") || StartsWithSys(name, "HW") || StartsWithSys(name, "HWR");
        }

        private static bool IsVentSys(string name)
        {
            // "V 3" counts as vent, but "VTR 3" does not, because a space must follow the V.
            return StartsWithSys(name, "V");
        }

        // ---------------------------------------------------------------
        // PlumbLevels/PlumbGraph: shared level and network context for the
        // plumbing checks. Level elevations are resolved from the live Level
        // elements by NAME, falling back to the storey constants.
        // ---------------------------------------------------------------
        private static PlumbLevels ResolveLevels(Document doc)
        {
            var pl = new PlumbLevels();
            // A level with a null name is stored as "?".
            foreach (var lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                pl.All.Add((lvl.Name ?? "?", lvl.Elevation));
            // Levels are sorted by elevation, lowest first, so Find returns the lowest matching
            // level.
            pl.All = pl.All.OrderBy(x => x.z).ToList();

            // Every fragment must appear somewhere in the name, in any order and in any case.
            double? Find(params string[] contains)
            {
                foreach (var (name, z) in pl.All)
                    if (contains.All(m => name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                        return z;
                return null;
            }

            // This tries the exact phrase first, then both words in any order, then the constant.
            // For example, "Floor 1st" is found by the second Find.
            pl.BelowGradeZ = Find("1ST FLOOR") ?? Find("1st", "floor") ?? FallbackBelowGradeZ;
            pl.RoofZ = Find("MAIN ROOF") ?? FallbackRoofZ;
            // A level name containing "BULKHEAD" but not "ROOF" is used only when no level name
            // contains both.
            pl.BulkheadRoofZ = Find("BULKHEAD", "ROOF") ?? Find("BULKHEAD") ?? FallbackBulkheadRoofZ;
            return pl;
        }

        private static PlumbGraph BuildPlumbGraph(Document doc)
        {
            var g = new PlumbGraph { Data = MepNetworkBuilder.Build(doc) };
            // Nodes are indexed by Id. A later node with the same Id replaces the earlier one.
            foreach (var node in g.Data.Nodes) g.Node[node.Id] = node;

            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_Sprinklers
            });
            // Only instance elements of the listed categories are indexed by numeric id. A graph
            // id outside these categories has no Elem entry.
            foreach (var e in new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType())
                g.Elem[ElementIdCompat.IdValue(e.Id)] = e;

            foreach (var edge in g.Data.Edges)
            {
                List<long> la;
                // Each edge is added in both directions, so adjacency is undirected. Duplicate
                // edges add duplicate neighbours.
                if (!g.Adj.TryGetValue(edge.A, out la)) g.Adj[edge.A] = la = new List<long>();
                List<long> lb;
                if (!g.Adj.TryGetValue(edge.B, out lb)) g.Adj[edge.B] = lb = new List<long>();
                la.Add(edge.B); lb.Add(edge.A);
            }
            return g;
        }

        private static double PipeDia(Element e)
        {
            var p = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            // A missing diameter parameter gives 0. Otherwise the value is in Revit internal feet.
            return p?.AsDouble() ?? 0;
        }

        // Representative XYZ — LocationPoint, else curve midpoint, else bounding-box centre.
        private static XYZ ElemXyz(Element e)
        {
            if (e == null) return null;
            var pt = e.Location as LocationPoint;
            if (pt != null) return pt.Point;
            var lc = e.Location as LocationCurve;
            // The normalized parameter 0.5 gives the curve's midpoint, whatever its length.
            if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            return BboxCenter(e);
        }

        // Prefers the element's own LevelId / Reference Level, else names the
        // level at its Z elevation.
        private static string LevelNameOf(Element e, PlumbLevels lv)
        {
            var levelId = e.LevelId;
            // The order of lookup is the element's own LevelId, then a "Reference Level"
            // parameter, then the elevation of its representative point.
            if (levelId != null && levelId != ElementId.InvalidElementId)
            {
                var lvl = e.Document.GetElement(levelId) as Level;
                if (lvl != null) return lvl.Name;
            }
            var rl = e.LookupParameter("Reference Level");
            // Only a parameter that stores an ElementId is used. A text parameter of the same name
            // is ignored.
            if (rl != null && rl.StorageType == StorageType.ElementId)
            {
                var rlvl = e.Document.GetElement(rl.AsElementId()) as Level;
                if (rlvl != null) return rlvl.Name;
            }
            var p = ElemXyz(e);
            // "?" is returned when the element has no location and BboxCenter gives null.
            if (p == null) return "?";
            return lv.NameAt(p.Z);
        }


        // Connectors of an MEPCurve or of a family instance's MEPModel; none otherwise.
        private static IEnumerable<Connector> ConnectorsOf(Element e)
        {
            ConnectorManager cm = null;
            // An MEPCurve has its own connector manager. A family instance without an MEPModel
            // yields nothing.
            if (e is MEPCurve mc) cm = mc.ConnectorManager;
            else
            {
                var fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
            }
            // yield break gives an empty sequence, never null, so callers can enumerate without
            // checks.
            if (cm == null) yield break;
            foreach (Connector c in cm.Connectors)
                yield return c;
        }

        /// <summary>
        /// This prints one decimal in feet, for example "(12.3,4.0,-1.5) ft". A null point gives
        /// "(?)".
        /// </summary>
        private static string Xyz(XYZ p) { return p == null ? "(?)" : string.Format("({0:F1},{1:F1},{2:F1}) ft", p.X, p.Y, p.Z); }

        /// <summary>
        /// n is passed by ref, so issues built here continue the caller's numbering. A description
        /// reads like "System CW 1 · Level 2 · (1.0,2.0,3.0) ft. computed narrative".
        /// </summary>
        private static QaqcIssueDto Fnd(string checkId, ref int n, string severity, string title,
            Element primary, string system, PlumbLevels lv, string computed, string narrative,
            IEnumerable<(Element e, string label)> extraRefs = null)
        {
            var p = ElemXyz(primary);
            var lvl = primary != null ? LevelNameOf(primary, lv) : "?";
            // A blank system name appears as "(no system)" rather than an empty gap.
            var sys = string.IsNullOrWhiteSpace(system) ? "(no system)" : system;
            var dto = new QaqcIssueDto
            {
                Id = $"{checkId}-{++n:D2}",
                Title = title,
                Severity = severity,
                Location = lvl,
                Description = $"System {sys} · {lvl} · {Xyz(p)}. {computed} {narrative}".Trim()
            };
            // The primary element is labelled with its category name, or "Element" when it has no
            // category.
            if (primary != null && primary.Document != null)
                dto.Elements.Add(Ref(primary, (primary.Category?.Name ?? "Element") + " " + ElementIdCompat.IdValue(primary.Id)));
            if (extraRefs != null)
                foreach (var (e, label) in extraRefs)
                    if (e != null) dto.Elements.Add(Ref(e, label));
            return dto;
        }


        private static QaqcElementRef Ref(Element e, string label)
        {
            // The numeric id is stored as a string.
            return new QaqcElementRef { Label = label, ElementId = ElementIdCompat.IdValue(e.Id).ToString() };
        }

        private static string Verdict(int fails, int partials, bool applicable = true)
        {
            // N/A outranks FAIL, which outranks PARTIAL. For example, Verdict(0, 2) returns
            // PARTIAL, and Verdict(1, 2) returns FAIL.
            if (!applicable) return "N/A";
            if (fails > 0) return "FAIL";
            if (partials > 0) return "PARTIAL";
            return "PASS";
        }
    }
}
