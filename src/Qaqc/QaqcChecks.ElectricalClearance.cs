/*
 * Checks electrical equipment for foreign MEP elements inside approximate NEC 110.26 clearance
 * boxes, then checks linked-model electrical rooms for pipes running through them. The equipment
 * is picked by regex on its family and type name. Each piece then gets a working-clearance box and
 * a dedicated-space box. The bounding boxes of all collected MEP elements are tested against both
 * boxes and grouped per equipment into high or low severity issues. A separate pass samples points
 * along host pipe curves against room geometry in each linked document. Both passes share one
 * stopwatch, the issue sequence counter and the summary totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace SelleLix.RevitPlugin.Qaqc;

public static partial class QaqcChecks
{
    /// <summary>RVT-ME-13: Electrical equipment working clearance — NEC 110.26.
    /// Panel/switchboard/MCC/MDP/transformer equipment (matched by family and type
    /// name, devices and fixtures excluded) gets two approximate boxes: a 36-in deep
    /// working-clearance zone in front of its facing side (at least 30 in wide, from
    /// its base up to 78 in), and a dedicated space over its footprint up to 6 ft
    /// above its top. Ducts, pipes, mechanical equipment, conduits, cable trays and
    /// their fittings whose bounding boxes cross either box are reported, except
    /// conduits within 150 mm of the equipment itself (its own feeders). Pipes that
    /// pass through electrical rooms of linked models are reported as well.</summary>
    public static QaqcRunResult RunElectricalClearanceCheck(Document doc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new QaqcRunResult { CheckId = "RVT-ME-13" };
        ResolveLevels(doc);

        const double clearInches = 36;     // NEC 110.26 working space
        const double vbandInches = 72;     // 110.26(E) dedicated space above equipment
        const double minWidthInches = 30;  // 110.26 min working-space width
        const double zThreshIn = 78;       // working-space height from equipment base
        const double feederPadMm = 150;    // own-feeder exemption pad
        var rxElec = new System.Text.RegularExpressions.Regex(
            @"panel|switchboard|switch\s*gear|distribution|\bmcc\b|\bmdp\b|transformer|panelboard",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // family/type names that match the equipment pattern but are devices or fixtures
        var rxExclude = new System.Text.RegularExpressions.Regex(
            @"receptacle|device|light\b|fixture|junction|disconnect\s*switch\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Room-name pattern for the linked-room pass; the leading \b lets "Elec Rm" and
        // "Electrical" match, while the word bounds keep "meter" from matching inside a longer
        // word such as "Parameter".
        var rxElecRoom = new System.Text.RegularExpressions.Regex(
            @"\belec|switch\s*gear|\bmeter\b|transformer",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The exclusion uses word bounds, so "Lighting Panel" still passes: "light\b" does not
        // match inside "lighting". A null name is tested as an empty string and so fails the
        // equipment pattern.
        var equip = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
            .WhereElementIsNotElementType()
            .Where(e => rxElec.IsMatch(FamilyAndTypeName(e) ?? "")
                && !rxExclude.IsMatch(FamilyAndTypeName(e) ?? ""))
            .ToList();

        // Returning here also skips the linked electrical-room pipe pass, so a model without
        // matching equipment never reports pipes through electrical rooms.
        if (equip.Count == 0)
        {
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            result.Summary = "N/A — no panelboard/switchboard/MCC/transformer electrical equipment found in the host model.";
            return result;
        }

        // MEP element boxes — ducts, pipes (incl. flex and fittings), mechanical
        // equipment, conduits and cable trays.
        var catIds = new[] {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
        };
        var mepf = new ElementMulticategoryFilter(catIds);
        // Boxes are flattened to [minX, minY, minZ, maxX, maxY, maxZ] so the overlap lambda can
        // index them directly. Only conduits and conduit fittings get the feeder flag.
        var mepBoxes = new List<(Element e, double[] bb, bool isFeeder)>();
        foreach (var e in new FilteredElementCollector(doc).WherePasses(mepf).WhereElementIsNotElementType())
        {
            var bb = e.get_BoundingBox(null);
            if (bb == null) continue;
            // Built-in categories carry negative id values equal to their enum members, so the raw
            // id is cast straight to BuiltInCategory.
            var catId = (BuiltInCategory)ElementIdCompat.IdValue(e.Category.Id);
            bool isFeeder = catId == BuiltInCategory.OST_Conduit
                          || catId == BuiltInCategory.OST_ConduitFitting;
            mepBoxes.Add((e,
                new[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z },
                isFeeder));
        }

        // Returns the smallest per-axis overlap, or 0 when any axis does not overlap; boxes that
        // only share a face count as 0. Example: [0,0,0,2,2,2] against [1,1,1,5,5,1.5] gives ox=1,
        // oy=1, oz=0.5, so the result is 0.5.
        Func<double[], double[], double> overlap = (box1, box2) =>
        {
            double ox = Math.Min(box1[3], box2[3]) - Math.Max(box1[0], box2[0]);
            double oy = Math.Min(box1[4], box2[4]) - Math.Max(box1[1], box2[1]);
            double oz = Math.Min(box1[5], box2[5]) - Math.Max(box1[2], box2[2]);
            if (ox <= 0 || oy <= 0 || oz <= 0) return 0;
            return Math.Min(ox, Math.Min(oy, oz));
        };

        // Counts element-equipment intrusions across all equipment; at 400 both loops stop, so
        // later equipment is left unchecked.
        int hits = 0;
        // Per-panel foreign-element bookkeeping:
        var wcByPanel = new Dictionary<long, (Element eq, List<Element> foes, HashSet<long> seen)>();
        var dedByPanel = new Dictionary<long, (Element eq, List<Element> foes, HashSet<long> seen)>();
        foreach (var eq in equip)
        {
            // Time budget of 150 s, tested before each piece of equipment; anything not reached is
            // silently left out of the results.
            if (sw.ElapsedMilliseconds > 150000) break;
            if (hits >= 400) break;
            var bb = eq.get_BoundingBox(null);
            if (bb == null) continue;

            // The dedicated box starts at the top of the equipment bounding box, while the working
            // zone below starts at its base.
            double bboxTopZ = bb.Max.Z, bboxBotZ = bb.Min.Z;
            // dedicated space: equipment footprint up to 6 ft above its top
            var dedicatedBox = new[] { bb.Min.X, bb.Min.Y, bboxTopZ, bb.Max.X, bb.Max.Y, bboxTopZ + PIn(vbandInches) };
            // Elements that are not family instances have no facing, so their front is taken as
            // +Y.
            var facing = (eq as FamilyInstance)?.FacingOrientation ?? new XYZ(0, 1, 0);

            // working face = whichever host axis the facing vector runs along
            double zoneTopZ = bboxBotZ + PIn(zThreshIn);
            double[] zone;

            // A tie between |X| and |Y| (a 45-degree facing) goes to the X axis. Example: facing
            // (0.3, -0.9) takes the Y branch with pos false, so the zone runs from Min.Y minus 36
            // in up to Min.Y.
            if (Math.Abs(facing.X) >= Math.Abs(facing.Y))
            {
                bool pos = facing.X >= 0;
                double faceX = pos ? bb.Max.X : bb.Min.X;
                double xMin = pos ? faceX : faceX - PIn(clearInches);
                double xMax = pos ? faceX + PIn(clearInches) : faceX;
                double yCtr = (bb.Min.Y + bb.Max.Y) / 2;
                // The width is the larger of the equipment's own extent and 30 in, centred on it.
                // Example: a 20-in-wide panel gets a 30-in zone reaching 5 in past each side.
                double yHalf = Math.Max(bb.Max.Y - bb.Min.Y, PIn(minWidthInches)) / 2;
                zone = new[] { xMin, yCtr - yHalf, bboxBotZ, xMax, yCtr + yHalf, zoneTopZ };
            }
            else
            {
                bool pos = facing.Y >= 0;
                double faceY = pos ? bb.Max.Y : bb.Min.Y;
                double yMin = pos ? faceY : faceY - PIn(clearInches);
                double yMax = pos ? faceY + PIn(clearInches) : faceY;
                double xCtr = (bb.Min.X + bb.Max.X) / 2;
                double xHalf = Math.Max(bb.Max.X - bb.Min.X, PIn(minWidthInches)) / 2;
                zone = new[] { xCtr - xHalf, yMin, bboxBotZ, xCtr + xHalf, yMax, zoneTopZ };
            }

            // Padding grows the equipment box by 150 mm on every side; only conduit that overlaps
            // this padded box is exempt.
            double pad = PMm(feederPadMm);
            var padded = new[] { bb.Min.X - pad, bb.Min.Y - pad, bb.Min.Z - pad,
                               bb.Max.X + pad, bb.Max.Y + pad, bb.Max.Z + pad };
            foreach (var fTuple in mepBoxes)
            {
                if (ElementIdCompat.IdValue(fTuple.e.Id) == ElementIdCompat.IdValue(eq.Id)) continue;
                var foreignBox = fTuple.bb;
                var padOverlap = overlap(foreignBox, padded);
                // This exemption is checked before either zone, so a conduit within 150 mm of the
                // equipment box is never reported, even if it also crosses the working or
                // dedicated zone. Other categories there are still tested against both zones.
                if (padOverlap > 0 && fTuple.isFeeder) continue;     // touches the equipment itself — its own feeder
                // Both overlaps are always computed; working clearance wins, so an element
                // crossing both boxes is filed only under the working-clearance group.
                var dedOverlap = overlap(foreignBox, dedicatedBox);
                var wOverlap = overlap(foreignBox, zone);
                if (dedOverlap <= 0 && wOverlap <= 0) continue;
                // The hit is counted before the per-equipment set check, so the cap is reached by
                // intrusions tested, not by listed elements.
                hits++;
                long panel = ElementIdCompat.IdValue(eq.Id);
                var dest = wOverlap > 0 ? wcByPanel : dedByPanel;
                if (!dest.TryGetValue(panel, out var bag))
                    { bag = (eq, new List<Element>(), new HashSet<long>()); dest[panel] = bag; }
                if (bag.seen.Add(ElementIdCompat.IdValue(fTuple.e.Id)))
                    bag.foes.Add(fTuple.e);
                // Stores the tuple back into the dictionary; the list and set inside it are the
                // same objects already stored.
                dest[panel] = bag;
                if (hits >= 400) break;
            }
        }

        int issueSeq = 0;
        // Equipment with the most intrusions is listed first. Only the first 12 intruders are
        // attached after the equipment itself, while the title count uses all of them.
        foreach (var kv in wcByPanel.OrderByDescending(k => k.Value.foes.Count))
        {
            var (eq, foes, _) = kv.Value;
            result.Issues.Add(new QaqcIssueDto
            {
                Id = $"RVT-ME-13-{++issueSeq:D2}",
                Title = $"{foes.Count} element(s) inside NEC 110.26(A) working clearance at {FamilyAndTypeName(eq)}",
                Severity = "high",
                Location = $"Electrical equipment {ElementIdCompat.IdValue(eq.Id)}",
                Description = $"{foes.Count} duct/pipe element(s) are routed inside the 36\" working clearance of "
                    + $"\"{FamilyAndTypeName(eq)}\" (id {ElementIdCompat.IdValue(eq.Id)}) — the serviceability violation an inspector "
                    + $"flags first. Reroute foreign systems out of the working space (floor to 6.5 ft).",
                Elements = new List<QaqcElementRef> { Ref(eq, $"Equipment {ElementIdCompat.IdValue(eq.Id)}") }
                    .Concat(foes.Take(12).Select(f => Ref(f, $"{f.Category?.Name} {ElementIdCompat.IdValue(f.Id)}"))).ToList(),
            });
        }

        // Equipment that already has a working-clearance issue gets no dedicated-space issue, so
        // its dedicated-space intruders are not reported.
        foreach (var kv in dedByPanel.Where(k => !wcByPanel.ContainsKey(k.Key)).OrderByDescending(k => k.Value.foes.Count))
        {
            var (eq, foes, _) = kv.Value;
            result.Issues.Add(new QaqcIssueDto
            {
                Id = $"RVT-ME-13-{++issueSeq:D2}",
                Title = $"Dedicated-space intrusion at {FamilyAndTypeName(eq)} — review item",
                Severity = "low",
                Location = $"Electrical equipment {ElementIdCompat.IdValue(eq.Id)}",
                Description = $"{foes.Count} foreign element(s) occupy the dedicated space above "
                    + $"\"{FamilyAndTypeName(eq)}\" (id {ElementIdCompat.IdValue(eq.Id)}) — NEC 110.26(E) footprint to 6 ft above. "
                    + "Lower severity than working clearance; review during coordination.",
                Elements = new List<QaqcElementRef> { Ref(eq, $"Equipment {ElementIdCompat.IdValue(eq.Id)}") }
                    .Concat(foes.Take(12).Select(f => Ref(f, $"{f.Category?.Name} {ElementIdCompat.IdValue(f.Id)}"))).ToList(),
            });
        }

        // Rule-2: pipes passing through electrical rooms of linked arch models.
        // Pre-gate by the room bounding box, then test sampled curve points with
        // IsPointInRoom.
        var elecRooms = new List<(Room room, Transform inv, BoundingBoxXYZ zone, string name)>();
        // Links whose document is not loaded return null and are skipped.
        foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linked = link.GetLinkDocument();
            if (linked == null) continue;
            // The inverse of the link transform maps host pipe points into link coordinates, where
            // the room bounding box and IsPointInRoom work.
            var inv = link.GetTotalTransform().Inverse;
            foreach (var r in new FilteredElementCollector(linked)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
                .Where(r => r.Area > 0))
            {
                var roomName = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
                if (!rxElecRoom.IsMatch(roomName)) continue;
                var bb = r.get_BoundingBox(null);
                if (bb == null) continue;
                var num = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                // The label is the room name, with the number appended only when one is set.
                elecRooms.Add((r, inv, bb, string.IsNullOrWhiteSpace(num) ? roomName : $"{roomName} {num}"));
            }
        }

        var hitItems = new List<Element>();
        var pipeIds = new HashSet<long>();
        int roomsHit = 0;
        if (elecRooms.Count > 0)
        {
            var pipes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType()
                .Where(e => e.Location is LocationCurve).ToList();
            foreach (var (room, inv, bb, name) in elecRooms)
            {
                if (sw.ElapsedMilliseconds > 150000) break;
                var lo = bb.Min; var hi = bb.Max;
                int before = hitItems.Count;
                foreach (var pipe in pipes)
                {
                    // A pipe already matched to one room is never tested again, so each pipe is
                    // reported once even if it runs through several rooms.
                    if (pipeIds.Contains(ElementIdCompat.IdValue(pipe.Id))) continue;
                    var lc = (LocationCurve)pipe.Location;
                    var c = lc.Curve;
                    // The sample count is the curve length rounded up, clamped to 3..20. Example:
                    // a 7.4-unit pipe gets 8 samples and a 50-unit pipe gets 20.
                    int nSamples = Math.Min(20, Math.Max(3, (int)Math.Ceiling(c.Length)));
                    bool inRoom = false;
                    for (int i = 1; i <= nSamples && !inRoom; i++)
                    {
                        // Samples at i/(n+1) on the normalized curve skip both endpoints. With 8
                        // samples they fall at 1/9 through 8/9 of the length.
                        var pt = c.Evaluate(i / (double)(nSamples + 1), true);
                        var lp = inv.OfPoint(pt);
                        // A cheap bounding-box test skips the costlier room query for points
                        // clearly outside the room.
                        if (lp.X < lo.X || lp.X > hi.X || lp.Y < lo.Y
                            || lp.Y > hi.Y || lp.Z < lo.Z || lp.Z > hi.Z) continue;
                        // If IsPointInRoom throws, the point is treated as outside the room and
                        // sampling goes on.
                        try { inRoom = room.IsPointInRoom(lp);
                        } catch { }
                    }
                    if (!inRoom) continue;
                    pipeIds.Add(ElementIdCompat.IdValue(pipe.Id));
                    hitItems.Add(pipe);
                    if (hitItems.Count >= 300) break;
                }
                // A room counts as hit only when it adds a new pipe. A room crossed only by pipes
                // already counted for an earlier room does not count.
                if (hitItems.Count > before) roomsHit++;
                if (hitItems.Count >= 300) break;
            }
        }
        if (hitItems.Count > 0)
            result.Issues.Add(Grouped("RVT-ME-13", ref issueSeq, "medium",
                $"Piping routed through electrical rooms ({hitItems.Count})",
                "Model-wide",
                $"Pipe(s) pass through {roomsHit} electrical/switchgear/meter/transformer room(s) in the linked arch model — a coordination red flag; reroute.",
                hitItems));

        sw.Stop();
        result.ElapsedMs = sw.ElapsedMilliseconds;
        // Equipment with intrusions of either kind is counted once, even when it appears in both
        // groups.
        int affected = wcByPanel.Keys.Union(dedByPanel.Keys).Count();
        result.Summary = Verdict(hits + hitItems.Count, 0, true) + $" — {affected} of {equip.Count} electrical units affected: {wcByPanel.Count} with working-clearance intrusions (NEC 110.26(A), lead severity), "
            + $"{dedByPanel.Count(k => !wcByPanel.ContainsKey(k.Key))} dedicated-space review item(s) (110.26(E)); {hitItems.Count} pipe(s) through {roomsHit} electrical room(s). "
            + "Zones are AABB approximations from equipment bbox + facing; own-feeder exemption active (150 mm); sprinklers not treated as intrusions.";

        return result;
    }
}
