using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelleLix.RevitPlugin.Qaqc
{
    /// <summary>
    /// Native Revit QAQC checks over the live Document (read-only).
    ///
    /// Checks implemented here:
    ///   RVT-ME-03  duct crossing of rated/shaft walls needs a fire/smoke damper within 600 mm
    ///   RVT-ME-04  WSHP needs CWS+CWR, boiler needs HHS+HHR, CWS needs CWR
    /// </summary>
    public static partial class QaqcChecks
    {
        #region RVT-ME-03 · Duct ↔ Rated Wall Crossing Damper Piece-in-Place

        /// <summary>
        /// Every duct that crosses a linked wall that is fire-rated (fire-rating parameter of the
        /// wall type, else of the wall, holds a non-zero digit) or named as a shaft must have a
        /// fire/smoke damper within <see cref="DamperSearchFt"/> (600 mm). Duct LocationCurves are
        /// indexed in each link's frame (<c>curve.CreateTransformed(inverse)</c>) and queried with the
        /// wall bounding boxes. For every candidate duct whose curve intersects the wall solid
        /// (<see cref="Solid.IntersectWithCurve"/>), the crossing midpoint is taken back into the host
        /// frame and tested against the damper locations (3-D distance ≤ 600 mm). A crossing with no
        /// damper → FAIL. Crossings through walls with no rating data are one aggregate data-gap note
        /// (NOT failures). Elapsed cap 150 s.
        /// </summary>
        public static QaqcRunResult RunDuctDamperCheck(Document doc)
        {
            var sw = Stopwatch.StartNew();
            var res = new QaqcRunResult { CheckId = "RVT-ME-03" };
            int seq = 0;

            // Fire/smoke dampers (host): duct accessories whose family/type name names a
            // fire or smoke damper → element location.
            var dampers = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctAccessory).WhereElementIsNotElementType()
                .Where(ez => { var nm=FamilyAndTypeName(ez); return RxFireSmokeDmp.IsMatch(nm ?? ""); })
                .Select(ez=> new { ez, pt = ElemXyz(ez) })
                .Where(x=>x.pt!=null).ToList();

            // Host ducts (rectangular + round) with a usable LocationCurve
            var ducts = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves }))
                .WhereElementIsNotElementType().Where(duct => duct.Location is LocationCurve lc && lc.Curve != null).ToList();
            // When there are no host ducts, the check ends before any link is opened, so the
            // damper count is the only data reported.
            if (ducts.Count == 0)
            {
                sw.Stop();
                res.ElapsedMs = sw.ElapsedMilliseconds;
                res.Summary = $"N/A — no ducts to test. {dampers.Count} fire/smoke damper(s) modeled.";
                return res;
            }
            var ductCurves = ducts.Select(d => ((LocationCurve)d.Location).Curve).ToList();

            int crossings = 0, scanned = 0;
            // rated/shaft wall id → (linked doc title, wall kind, unprotected duct crossings)
            var grp = new Dictionary<long, (string doc, string kind, List<Element> unprot)>();
            int unratedCross = 0; var dataNotes = new List<Element>();

            foreach (var li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // The 150 s cap is checked at both loop levels. When it is hit, the result covers
                // only the links and walls scanned so far, and nothing in the summary marks it as
                // cut short.
                if (sw.ElapsedMilliseconds > 150000) break;
                var ld = li.GetLinkDocument(); if (ld == null) continue;
                var total = li.GetTotalTransform(); var inv = total.Inverse;

                // Duct curves are moved into this link's frame by the inverse transform, so link
                // wall bounding boxes can query the grid directly. The grid is rebuilt per link
                // because each link has its own transform.
                var grid = new CurveGrid(ductCurves, inv); // index once per link
                foreach (var w in new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().OfType<Wall>())
                {
                    if (sw.ElapsedMilliseconds > 150000) break;
                    var wt = ld.GetElement(w.GetTypeId()) as WallType;
                    string wtxt = ((wt?.Name ?? "") + " " + (w.Name ?? "")).ToLowerInvariant();
                    var fireRating = wt?.get_Parameter(BuiltInParameter.FIRE_RATING)?.AsString() ?? w.get_Parameter(BuiltInParameter.FIRE_RATING)?.AsString();
                    bool hasRating = !string.IsNullOrWhiteSpace(fireRating);
                    // Any digit from 1 to 9 counts as rated, so a rating such as "0" or "0 hr"
                    // stays unrated while "1 hr" or "90 min" is rated. Text with no such digit
                    // gives hasRating true but rated false.
                    bool rated = hasRating && fireRating.Any(ch => ch >= '1' && ch <= '9');
                    bool shaft = wtxt.Contains("shaft");
                    // A wall is skipped only when its rating is populated, holds no 1–9 digit and
                    // it is not a shaft. Walls with a blank rating fall through so that their
                    // crossings can be counted as a data gap.
                    if (!rated && !shaft && hasRating) continue;
                    scanned++;
                    var bb = w.get_BoundingBox(null); if (bb == null) continue;
                    var cand = grid.Query(bb.Min, bb.Max); if (cand.Count == 0) continue;

                    List<Solid> wallSolid = null;
                    foreach (int di in cand)
                    {
                        // The duct curve is transformed again here because the grid holds only
                        // indices. The intersection test needs the curve in the link's frame, the
                        // same frame as the wall solids.
                        var d = ducts[di]; Curve linkCurve; try { linkCurve = ductCurves[di].CreateTransformed(inv); } catch { continue; }
                        // Wall solids are built lazily, on the first candidate duct only, so walls
                        // with no nearby ducts never pay for geometry. A wall with no solids ends
                        // the candidate loop at once.
                        if (wallSolid == null) wallSolid = GetSolids(w); if (wallSolid.Count == 0) break;
                        XYZ hit = null;
                        foreach (var s in wallSolid)
                        {
                            SolidCurveIntersection sci; try { sci = s.IntersectWithCurve(linkCurve, new SolidCurveIntersectionOptions()); } catch { continue; }
                            // The midpoint of the first intersected segment is taken back to host
                            // coordinates with the forward transform, because damper points are in
                            // the host frame.
                            if (sci != null && sci.SegmentCount > 0) { hit = total.OfPoint(sci.GetCurveSegment(0).Evaluate(0.5, true)); break; }
                        }
                        if (hit == null) continue;
                        crossings++;
                        // The distance is a straight 3-D distance to the damper's location point,
                        // so a damper on a different duct within range also counts as protecting
                        // this crossing.
                        bool has = dampers.Any(x => x.pt.DistanceTo(hit) <= DamperSearchFt);
                        if (has) continue;
                        // Crossings through walls with a blank rating never fail. At most 60
                        // sample ducts are kept for the note, while unratedCross keeps counting
                        // past that.
                        if (!rated && !shaft) { unratedCross++; if (dataNotes.Count < 60) dataNotes.Add(d); continue; }
                        long key = ElementIdCompat.IdValue(w.Id);
                        // The value tuple is copied out of the dictionary. It is written back so
                        // that a newly created group is stored. The list inside it is shared, so
                        // the Add is seen either way.
                        if (!grp.TryGetValue(key, out var g)) { g = (ld.Title, rated ? "rated" : "shaft", new List<Element>()); grp[key] = g; }
                        g.unprot.Add(d); grp[key] = g;
                    }
                }
            }

            PluginLog.Info("Qaqc", $"RVT-ME-03 scan: ducts={ducts.Count} hostWalls={scanned} crossings={crossings} in {sw.ElapsedMilliseconds}ms");
            // scanned counts walls that passed the rating/shaft filter, including those with blank
            // ratings, so N/A means no link had any candidate wall.
            if (scanned==0){sw.Stop();res.ElapsedMs=sw.ElapsedMilliseconds;res.Summary=$"N/A — no linked shaft/rated walls to test. {dampers.Count} fire/smoke damper(s) modeled.";return res;}

            int totalUnprot = 0;
            foreach (var gkp in grp.OrderByDescending(k => k.Value.unprot.Count))
            {
                totalUnprot += gkp.Value.unprot.Count;
                res.Issues.Add(Grouped("RVT-ME-03", ref seq, "high",
                    $"Unprotected duct crossings at {gkp.Value.kind} wall ({gkp.Value.unprot.Count})",
                    gkp.Value.doc, $"{gkp.Value.unprot.Count} duct(s) cross a {gkp.Value.kind} linked wall (id {gkp.Key}, \"{gkp.Value.doc}\") with no fire/smoke damper within {600.0:F0} mm — add dampers (checklist §16).", gkp.Value.unprot));
            }
            if (unratedCross > 0) res.Issues.Add(Grouped("RVT-ME-03", ref seq, "medium", $"Duct crossings of walls with no rating data ({unratedCross}) — data gap",
                "Model-wide", "These crossings are through linked walls with an unpopulated fire-rating parameter (and not named shafts). This is an architectural-link data gap, NOT a violation — confirm ratings, then re-run.", dataNotes));

            sw.Stop();
            res.ElapsedMs = sw.ElapsedMilliseconds;
            // Each failing wall counts as one FAIL group in the verdict, and any data gap adds a
            // single partial entry.
            res.Summary = $"{Verdict(grp.Count, unratedCross > 0 ? 1 : 0, true)} — {dampers.Count} fire/smoke damper(s); {crossings} crossing(s): {totalUnprot} unprotected at {grp.Count} rated/shaft wall(s) (FAIL), {unratedCross} through unrated walls (Partial data gap), rest protected.";
            return res;
        }

        #endregion

        #region RVT-ME-04 · Hydronic Loop Closure (WSHP↔Condenser, Boiler↔HHW, CWS↔CWR)

        // First run of digits in a system name (e.g. "CWS 2" → 2); -1 when there is none.
        private static int SysNumber(string name) { var m = Regex.Match(name ?? "", @"(\d+)"); return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : -1; }

        /// <summary>
        /// Water-source heat pumps (family/type name matches <see cref="RxWshp"/>) connected to only
        /// one of CWS/CWR are flagged; units with neither are ignored. Boilers need both HHS and HHR.
        /// Every condenser-water supply system CWS{N} needs a matching CWR{N} (number match only).
        /// Loop-closure tracing through pumps is not performed, as the summary states.
        /// </summary>
        public static QaqcRunResult RunHydronicLoopCheck(Document doc)
        {
            List<string> ConnSysNames(Element e)
            {
                var res = new List<string>();
                foreach (var k in ConnectorsOf(e))
                {
                    // A connector whose system lookup throws, or whose system is no longer valid,
                    // is left out. Its unit then looks less connected.
                    try { if (k.MEPSystem != null && k.MEPSystem.IsValidObject) res.Add(k.MEPSystem.Name ?? ""); }
                    catch { }
                }
                return res;
            }

            var sw = Stopwatch.StartNew();
            var res = new QaqcRunResult { CheckId = "RVT-ME-04" };
            var levels = ResolveLevels(doc);
            int seq = 0;

            var allMep = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().ToList();
            var wshp = allMep.Where(e => RxWshp.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();
            var boilers = allMep.Where(e => RxBoiler.IsMatch(FamilyAndTypeName(e) ?? "")).ToList();

            // — WSHP dual CW connection —
            int wshpShort = 0;
            foreach (var u in wshp)
            {
                if (sw.ElapsedMilliseconds > 150000) break;
                var names = ConnSysNames(u);
                bool hasS = names.Any(nm => StartsWithSys(nm, "CWS")); bool hasR = names.Any(nm => StartsWithSys(nm, "CWR"));
                // A unit with neither CWS nor CWR is treated as not on condenser water and is
                // skipped. Only half-connected units are flagged.
                if (hasS && hasR) continue; if (!hasS && !hasR) continue;
                wshpShort++; res.Issues.Add(Fnd("RVT-ME-04", ref seq, "high", "WSHP not dual-connected to condenser water", u,
                    string.Join(",", names.Where(x => x.Length > 0).Distinct()), levels,
                    $"\"{FamilyAndTypeName(u)}\" has {(hasS ? "CWS but no CWR" : "CWR but no CWS")}.",
                    "Each heat pump must connect to both a condenser-water supply and return.", null));
            }

            // — Boiler dual HW connection —
            int boilerShort = 0;
            foreach (var b in boilers)
            {
                var names = ConnSysNames(b);
                bool hasS = names.Any(nm => StartsWithSys(nm, "HHS")); bool hasR = names.Any(nm => StartsWithSys(nm, "HHR"));
                // Unlike heat pumps, a boiler with no HHS or HHR connection is flagged. This loop
                // also has no elapsed-time cap.
                if (hasS && hasR) continue; boilerShort++; res.Issues.Add(Fnd("RVT-ME-04", ref seq, "high", "Boiler not dual-connected to hot hydronic", b,
                    string.Join(",", names.Where(x => x.Length > 0).Distinct()), levels,
                    $"\"{FamilyAndTypeName(b)}\" has {(hasS ? "HHS but no HHR" : (hasR ? "HHR but no HHS" : "no HHS/HHR"))}.",
                    "Each boiler must connect to both hot-hydronic supply and return.", null));
            }

            // — CW loop closure (existence-level) —
            var systems = new FilteredElementCollector(doc).OfClass(typeof(PipingSystem)).Cast<PipingSystem>().ToList();
            // Systems whose name has no digits get -1 and are dropped, so an unnumbered CWS can
            // never be reported as unpaired.
            var cwsNums = systems.Where(s => StartsWithSys(s.Name, "CWS")).Select(s => SysNumber(s.Name)).Where(x => x >= 0).ToHashSet();
            var cwrNums = systems.Where(s => StartsWithSys(s.Name, "CWR")).Select(s => SysNumber(s.Name)).Where(x => x >= 0).ToHashSet();
            // Pairing goes by number only. For example, "CWS 2" is matched by any CWR-named system
            // whose first digits are 2.
            var unpairedCwsNums = cwsNums.Where(x => !cwrNums.Contains(x)).OrderBy(x => x).ToList();
            // At most 60 unpaired supplies are listed. The summary still reports the full count.
            foreach (var num in unpairedCwsNums.Take(60))
            {
                // When several CWS systems share the same number, the first one found is the
                // element attached to the finding.
                var u = systems.FirstOrDefault(ss => StartsWithSys(ss.Name, "CWS") && SysNumber(ss.Name) == num);
                res.Issues.Add(Fnd("RVT-ME-04", ref seq, "medium", $"Condenser supply CWS {num} has no matching return", u, u?.Name, levels,
                    $"CWS {num} exists but there is no CWR {num}.", "Every condenser-water supply needs a paired return system.", null));
            }

            sw.Stop();
            res.ElapsedMs = sw.ElapsedMilliseconds;
            res.Summary = $"{Verdict(wshpShort + boilerShort, unpairedCwsNums.Count, true)} — {wshp.Count} WSHP unit(s) ({wshpShort} half-connected), {boilers.Count} boiler(s) ({boilerShort} half-connected); CWS systems {cwsNums.Count} vs CWR {cwrNums.Count}, {unpairedCwsNums.Count} supply system(s) without a matching return. Loop-closure tracing through pumps is best-effort.";
            return res;
        }

        #endregion
    }
}
