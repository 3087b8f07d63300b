/*
 * Checks duct insulation on supply-classified and OA-system ducts. It maps each insulated host to
 * its thickest insulation, then collects regular and flex ducts, keeps those classified as supply
 * air or on an OA-prefixed system, and removes duplicates by element id. One timed pass over those
 * ducts sorts them into uninsulated supply, uninsulated outside-air, or present but thinner than
 * required. Up to three grouped issues and a summary with coverage percentages are then built from
 * those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;

namespace SelleLix.RevitPlugin.Qaqc
{
    /// <summary>
    /// RVT-ME-12 — duct-insulation coverage against the M-001 insulation schedule:
    /// supply-air ducts ≥ 1.5 in. (0.125 ft), outside-air ducts ≥ 2 in. (0.16667 ft).
    /// Scope is supply + outside-air; return/exhaust are exempt.
    /// </summary>
    public static partial class QaqcChecks
    {
        /// <summary>RVT-ME-12 — supply + outside-air duct coverage vs the schedule's required thickness.</summary>
        public static QaqcRunResult RunDuctInsulationCheck(Document doc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new QaqcRunResult { CheckId = "RVT-ME-12" };
            ResolveLevels(doc);
            int issueNum = 0;

            // Build host-element-id → insulation-thickness map from all DuctInsulation elements in the model.
            var insulByHostId = new Dictionary<long, double>();
            foreach (var it in new FilteredElementCollector(doc).OfClass(typeof(DuctInsulation)).Cast<DuctInsulation>())
            {
                // Host ids are stored as long values so the duct lookup below, which converts duct
                // ids the same way, can match them.
                long hostId = ElementIdCompat.IdValue(it.HostElementId);
                double t = 0;
                // A thickness that cannot be read stays 0, so that host later counts as
                // uninsulated rather than thin.
                try { t = it.Thickness; } catch { }
                // When several insulation elements share a host, the thickest wins: 0.1 ft then
                // 0.125 ft leaves 0.125 ft.
                if (!insulByHostId.TryGetValue(hostId, out double cur) || t > cur) insulByHostId[hostId] = t;
            }

            // Collect all duct elements (regular + flex, non-type).
            List<Element> allDucts = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves }))
                .WhereElementIsNotElementType().ToList();
            // "SupplyAir" classification only.
            List<Element> supplyDucts = allDucts.Where(d => DuctClassName(d).Equals("SupplyAir", StringComparison.OrdinalIgnoreCase)).ToList();
            // A duct can land in both lists, which is why the concatenation below is grouped by id
            // and only the first of each group kept.
            List<Element> oaDucts = allDucts.Where(d => StartsWithSys((d as MEPCurve)?.MEPSystem?.Name, "OA")).ToList();
            // Only supply / outside-air runs are checked; return / exhaust / other are skipped.
            List<Element> requiredDucts = supplyDucts.Concat(oaDucts)
                .GroupBy(d => ElementIdCompat.IdValue(d.Id)).Select(gp => gp.First()).ToList();

            // With nothing to check, the result carries timing and a summary but no issues.
            if (requiredDucts.Count == 0)
            {
                sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Summary = $"N/A — no supply/outside-air ducts to require insulation. {insulByHostId.Count} duct-insulation element(s) modeled.";
                return result;
            }

            // Walk each required duct once: record uninsulated (per system classification) and thin ones.
            var unsupply = new List<Element>();
            int totalSupply = 0;
            var unoa = new List<Element>();
            int totalOa = 0;
            var thin = new List<Element>();
            foreach (var d in requiredDucts)
            {
                // After 150,000 ms the loop stops, so any remaining ducts are neither counted nor
                // reported and the percentages cover only the ducts walked.
                if (sw.ElapsedMilliseconds > 150_000) break;
                // A duct counts as outside-air when its system name starts with "OA".
                bool oa = StartsWithSys((d as MEPCurve)?.MEPSystem?.Name, "OA");
                // A supply-classified duct on an OA-prefixed system is judged against the
                // outside-air thickness and counted as outside-air.
                double required = oa ? OaInsulFt : SupplyInsulFt;
                if (oa) totalOa++; else totalSupply++;
                // The 1e-6 ft tolerance keeps insulation equal to the requirement from being
                // flagged: 0.125 ft against 0.125 ft passes.
                if (!insulByHostId.TryGetValue(ElementIdCompat.IdValue(d.Id), out double actual) || actual <= 0)
                    (oa ? unoa : unsupply).Add(d);
                else if (actual + 1e-6 < required)
                    thin.Add(d);
            }

            // Thin ducts count as covered here; with 40 supply ducts and 6 uninsulated, 100 × 34 /
            // 40 gives 85%. No ducts of a kind yields 100%.
            double supplyPct = totalSupply > 0 ? 100.0 * (totalSupply - unsupply.Count) / totalSupply : 100.0;
            double oaPct = totalOa > 0 ? 100.0 * (totalOa - unoa.Count) / totalOa : 100.0;
            // Thicknesses are held in feet and multiplied by 12 for display in inches.
            if (unsupply.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-12", ref issueNum, "medium",
                    $"Supply-air duct insulation — {supplyPct:F0}% covered, {unsupply.Count} uninsulated",
                    "Supply air", $"Supply ducts insulated {totalSupply - unsupply.Count}/{totalSupply} ({supplyPct:F0}%); each listed run needs ≥ {SupplyInsulFt * 12:F1}\" per the M-001 schedule / energy code.", unsupply));
            if (unoa.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-12", ref issueNum, "medium",
                    $"Outside-air duct insulation — {oaPct:F0}% covered, {unoa.Count} uninsulated",
                    "Outside air", $"Outside-air ducts insulated {totalOa - unoa.Count}/{totalOa} ({oaPct:F0}%); each listed run needs ≥ {OaInsulFt * 12:F1}\".", unoa));
            if (thin.Count > 0)
                result.Issues.Add(Grouped("RVT-ME-12", ref issueNum, "low",
                    $"Duct insulation below required thickness ({thin.Count})", "Model-wide",
                    "Insulation present but thinner than the M-001 schedule (supply 1.5\", OA 2\").", thin));

            sw.Stop(); result.ElapsedMs = sw.ElapsedMilliseconds;
            // The second argument to Verdict is the number of issue groups added above, from 0 to
            // 3.
            result.Summary = $"{Verdict(0, (unsupply.Count > 0 ? 1 : 0) + (unoa.Count > 0 ? 1 : 0) + (thin.Count > 0 ? 1 : 0), true)} — {insulByHostId.Count} duct-insulation element(s); supply {supplyPct:F0}% ({unsupply.Count} uninsulated), outside-air {oaPct:F0}% ({unoa.Count} uninsulated), {thin.Count} below thickness. Return/exhaust exempt — confirm scope against the M-001 insulation schedule.";
            return result;
        }
    }
}
