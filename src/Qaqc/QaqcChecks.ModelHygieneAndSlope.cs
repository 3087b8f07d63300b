/*
 * Runs two advisory QAQC checks over a Revit document and returns each result as a QaqcRunResult
 * with issues, a summary and the elapsed time. The hygiene check makes six independent scans:
 * placeholder pipes, dummy family instances, link types placed more than once, CAD imports, model
 * warnings and views off sheets. Each scan adds at most one model-wide issue, and a shared counter
 * numbers the issues in the order they are found. The slope check measures each near-horizontal
 * gravity pipe's fall over its horizontal run and buckets the failures by system name. Grouped
 * then turns each bucket into one issue. Neither check modifies the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace SelleLix.RevitPlugin.Qaqc;

public static partial class QaqcChecks
{
    /// <summary>
    /// Increments the caller's counter through ref, so successive calls give ids such as
    /// RVT-PL-01-01 and then RVT-PL-01-02. The description lists at most 60 ids; with 75 affected
    /// elements it shows 60 ids followed by ", …+15 more".
    /// </summary>
    static QaqcIssueDto Grouped(string checkId, ref int n, string severity, string title, string location, string body, IReadOnlyList<Element> affected)
    {
        var issue = new QaqcIssueDto
        {
            Id = $"{checkId}-{++n:D2}",
            Title = title, Severity = severity,
            Location = location ?? "Model-wide",
            Description = body + $" Affected ({affected.Count}): " +
                          string.Join(", ", affected.Take(60).Select(e => ElementIdCompat.IdValue(e.Id))) +
                          (affected.Count > 60 ? $", …+{affected.Count - 60} more" : "") + "."
        };
        // Only the first 40 elements are attached as references, and entries that are null or have
        // no Document are skipped.
        foreach (var e in affected.Take(40))
            if (e?.Document != null) issue.Elements.Add(Ref(e, $"{e.Category?.Name ?? "Element"} {ElementIdCompat.IdValue(e.Id)}"));
        return issue;
    }

    // RVT-PL-00 — advisory model hygiene. Reports cleanup recommendations
    // (placeholders, dummy content, duplicate links, CAD, warnings, views off
    // sheets); shipped PARTIAL. The model is not changed.
    public static QaqcRunResult RunModelHygieneCheck(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var r = new QaqcRunResult { CheckId = "RVT-PL-00" };

        // Shared by every section below, and bumped only when an issue is actually added, so the
        // numbering has no gaps.
        int n = 0;
        ResolveLevels(doc);

        // Placeholder pipes / dummy content naming.
        var placeholders = new List<Element>();
        foreach (var e in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType())
        {
            var type = doc.GetElement(e.GetTypeId());
            // Joins the family/type name with the type element's own name; when the type is
            // missing, only a trailing space is added.
            var name = FamilyAndTypeName(e) + " " + (type?.Name ?? "");
            if (RxPlaceholder.IsMatch(name)) placeholders.Add(e);
        }
        if (placeholders.Count > 0)
        {
            var issue = new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{placeholders.Count} pipe placeholder(s) in the model",
                Severity = "low", Location = "Model-wide",
                Description = $"{placeholders.Count} placeholder pipe(s) remain. " +
                              $"Recommend converting to real pipe before the next issue." };
            // The title and description count every placeholder, but at most 15 are attached as
            // references.
            foreach (var e in placeholders.Take(15))
                issue.Elements.Add(Ref(e, $"Pipe {ElementIdCompat.IdValue(e.Id)}"));
            r.Issues.Add(issue);
        }

        var dummies = new List<Element>();
        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            if (RxDummy.IsMatch(FamilyAndTypeName(e) ?? "")) dummies.Add(e);
        if (dummies.Count > 0)
        {
            var issue = new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{dummies.Count} \"dummy\" family instance(s)",
                Severity = "low", Location = "Model-wide",
                Description = $"{dummies.Count} dummy/placeholder family instance(s) found. " +
                              "Recommend removing stray dummy content before the next issue." };
            foreach (var e in dummies.Take(15))
                issue.Elements.Add(Ref(e, $"{FamilyAndTypeName(e)} {ElementIdCompat.IdValue(e.Id)}"));
            r.Issues.Add(issue);
        }

        // Multiply-placed linked model types.
        var multiLinks = new List<string>();
        var multiLinkEls = new List<Element>();
        // Groups link instances by the numeric value of their type id. A group of one is a normal
        // single placement and is ignored.
        foreach (var grp in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>().GroupBy(li => ElementIdCompat.IdValue(li.GetTypeId())))
        {
            var lst = grp.ToList();
            if (lst.Count > 1)
            {
                var type = doc.GetElement(lst[0].GetTypeId());
                multiLinks.Add($"\"{type?.Name}\" ×{lst.Count}");
                // Only the first instance of each duplicated type is referenced; a type placed
                // three times gives "\"Name\" ×3" and one element.
                multiLinkEls.Add(lst[0]);
            }
        }
        if (multiLinks.Count > 0)
        {
            var issue = new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{multiLinks.Count} linked file type(s) placed more than once",
                Severity = "low", Location = "Model-wide",
                Description = $"Multiply-placed links: {string.Join("; ", multiLinks)}. " +
                              "Duplicate placements can double-count geometry — confirm intentional or remove extras." };
            foreach (var e in multiLinkEls.Take(10))
                issue.Elements.Add(Ref(e, $"Link {ElementIdCompat.IdValue(e.Id)}"));
            r.Issues.Add(issue);
        }

        // CAD imports/links, grouped by type name.
        var cadGroups = new FilteredElementCollector(doc)
            .OfClass(typeof(ImportInstance)).Cast<ImportInstance>()
            .GroupBy(imp => doc.GetElement(imp.GetTypeId())?.Name ?? imp.Category?.Name ?? "CAD")
            .OrderByDescending(gp => gp.Count()).ToList();
        // Total instance count across all CAD types. Each group key falls back from the type name
        // to the category name and then to "CAD".
        int cadCount = cadGroups.Sum(gp => gp.Count());
        if (cadCount > 0)
        {
            // Names only the four largest types; with six types, four are listed and "plus 2 more
            // type(s)" is appended.
            string detail = string.Join("; ", cadGroups.Take(4).Select(gp => $"\"{gp.Key}\" ×{gp.Count()}"));
            var issue = new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{cadCount} imported/linked CAD instance(s) across {cadGroups.Count} type(s)",
                Severity = "low", Location = "Model-wide",
                Description = $"CAD content in the host model: {detail}" +
                              $"{(cadGroups.Count > 4 ? $"; plus {cadGroups.Count - 4} more type(s)" : "")}. " +
                              $"Recommend purging CAD that shouldn't ship with the next issue." };
            // Attaches one representative instance per type, for at most 10 types.
            foreach (var cad in cadGroups.SelectMany(gp => gp.Take(1)).Take(10))
                issue.Elements.Add(Ref(cad, $"CAD {ElementIdCompat.IdValue(cad.Id)}"));
            r.Issues.Add(issue);
        }

        // Open warnings (Revit model warnings).
        int warnCount = 0;
        // Any exception from GetWarnings is swallowed, which leaves the count at 0 so no warnings
        // issue is raised.
        try { warnCount = doc.GetWarnings()?.Count ?? 0; } catch { }
        if (warnCount > 0)
        {
            r.Issues.Add(new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{warnCount:N0} open model warnings",
                Severity = "low", Location = "Model-wide",
                Description = $"The model carries {warnCount:N0} unresolved Revit warnings. " +
                              "Recommend a warning triage pass before the next issue — high counts hide real coordination problems." });
        }

        // Views not placed on sheets (raw, no report-scope logic).
        int offSheet = 0;
        try
        {
            // Ids of the views that have a viewport. A view counts as off-sheet when it is not a
            // template, not one of the excluded view types, and not in this set.
            var onSheets = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(Viewport))
                .Cast<Viewport>().Select(vp => ElementIdCompat.IdValue(vp.ViewId)));
            // If anything in the try throws, offSheet keeps 0 and no issue is added.
            offSheet = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Count(v => !v.IsTemplate && v.ViewType != ViewType.DrawingSheet &&
                            v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser &&
                            v.ViewType != ViewType.Schedule && !onSheets.Contains(ElementIdCompat.IdValue(v.Id)));
        }
        catch { }
        if (offSheet > 0)
        {
            r.Issues.Add(new QaqcIssueDto { Id = $"RVT-PL-00-{++n:D2}",
                Title = $"{offSheet} view(s) not placed on any sheet",
                Severity = "low", Location = "Model-wide",
                Description = $"{offSheet} non-template views are not on sheets. " +
                              "Recommend pruning working views before the next issue to keep the model lean." });
        }

        sw.Stop();
        r.ElapsedMs = sw.ElapsedMilliseconds;
        // Every count appears in the summary, including zeros, so a clean model still reports each
        // scan.
        r.Summary = $"PARTIAL — advisory: {placeholders.Count} placeholder pipe(s), {dummies.Count} dummy " +
                    $"instance(s), {multiLinks.Count} multiply-placed link type(s), {cadCount} CAD instance(s), " +
                    $"{warnCount:N0} open warnings, {offSheet} views off sheets. Cleanup recommendations before the " +
                    $"next issue — not defects.";
        return r;
    }

    // ---------- RVT-PL-01 — Gravity drainage slope, geometric proxy ----------
    //
    // Slope is computed as |Δz| / horizontal run on near-horizontal gravity
    // segments and compared with the minimum for the pipe size. Failing segments
    // are grouped per system. Flow direction is not determined, so nothing is
    // reported as backfall.
    public static QaqcRunResult RunGravitySlopeCheck(Document doc)
    {
        var sw = Stopwatch.StartNew();
        var r = new QaqcRunResult { CheckId = "RVT-PL-01" };
        ResolveLevels(doc);
        int n = 0;

        var pipes = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType()
            .Where(IsGravity).ToList();

        // With no gravity pipes, the check returns early with an N/A summary and no issues.
        if (pipes.Count == 0)
        {
            sw.Stop();
            r.ElapsedMs = sw.ElapsedMilliseconds;
            r.Summary = "N/A — no gravity-drainage pipes (systems S / CD / SD) found in the model.";
            return r;
        }

        // Threshold against which each segment's straight-line length is compared; the summary
        // describes it as 600 mm.
        double minSpanFt = PMm(600);
        // outliers per system: (element, slope, requiredMin)
        var failingBySystem = new Dictionary<string, List<(Element e, double slope, double reqMin)>>();
        int evaluated = 0, skipped = 0;

        foreach (var e in pipes)
        {
            // Once 150 s have passed, the loop stops, and the remaining pipes are counted as
            // neither evaluated nor skipped.
            if (sw.ElapsedMilliseconds > 150_000) break;   // cooperative time budget
            // Pipes without a curve location are passed over without adding to the skipped count.
            if (!(e.Location is LocationCurve lc && lc.Curve is Curve c)) continue;
            var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
            double horiz = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
            double dz = Math.Abs(p0.Z - p1.Z);
            double span = p0.DistanceTo(p1);

            // Big-vertical-offset filter: skip vertical risers / short pipes.
            if (dz >= horiz || span <= minSpanFt) { skipped++; continue; }

            // Only reached when the fall is smaller than the horizontal run (under 45°) and the
            // length exceeds minSpanFt. For example, a 10 ft run with a 0.1 ft fall gives a slope
            // of 0.01.
            evaluated++;
            double slope = dz / horiz;    // proxy ratio
            // Pipes whose diameter is at least SlopeBigDia need 0.01. Smaller pipes use
            // SlopeMinSmall.
            double reqMin = PipeDia(e) >= SlopeBigDia ? 0.01 : SlopeMinSmall;
            // The 1e-6 tolerance lets a slope that is equal within rounding pass; 0.0099995
            // against a 0.01 minimum is not reported.
            if (slope + 1e-6 >= reqMin) continue;

            // Pipes that are not MEP curves, or have no system, share the "(no system)" bucket.
            string sys = (e as MEPCurve)?.MEPSystem?.Name ?? "(no system)";
            if (!failingBySystem.TryGetValue(sys, out var bucket)) failingBySystem[sys] = bucket = new();
            bucket.Add((e, slope, reqMin));
        }

        // Systems with the most failing segments are reported first, each as one high-severity
        // issue.
        foreach (var kv in failingBySystem.OrderByDescending(k => k.Value.Count))
        {
            var sysOutliers = kv.Value;
            // The worst segment is the one with the smallest slope.
            var worst = sysOutliers.Min(x => x.slope);
            // The required minimum shown comes from the first failing segment only, even if the
            // bucket mixes pipe sizes with different minimums.
            var sysReqMin = sysOutliers[0].reqMin;
            r.Issues.Add(Grouped("RVT-PL-01", ref n, "high",
                $"Gravity slope below minimum on {kv.Key} ({sysOutliers.Count} segment(s))", kv.Key,
                $"{sysOutliers.Count} near-horizontal segment(s) on system {kv.Key} fall below the required minimum slope " +
                $"(worst {worst * 100:F2}%, required ≥ {sysReqMin * 100:F0}%). " +
                $"Classified below-minimum (direction unverified — " +
                $"connector/slope/topology did not resolve flow direction; NOT treated as backfall).",
                sysOutliers.Select(x => x.e).ToList()));
        }

        sw.Stop();
        r.ElapsedMs = sw.ElapsedMilliseconds;
        // Passes the number of failing systems to Verdict. The summary also reports the evaluated
        // and skipped counts, so segments left unchecked after the time budget appear in neither.
        r.Summary = $"{Verdict(failingBySystem.Count, 0, true)} — evaluated {evaluated} near-horizontal gravity segments (>600 mm, <45°) " +
                    $"across {failingBySystem.Count} system(s) with failures; {failingBySystem.Count} system(s) below minimum slope; " +
                    $"excluded {skipped} vertical/short (<600 mm) segment(s). Direction unverified where flow couldn't be resolved (never reported as backfall).";
        return r;
    }

}
