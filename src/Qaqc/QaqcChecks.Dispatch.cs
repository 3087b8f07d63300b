using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using SelleLix.RevitPlugin.Topology;

namespace SelleLix.RevitPlugin.Qaqc{public static partial class QaqcChecks{

        // ---------------------------------------------------------------
        // Dispatch: each code runs the check that reports under it.
        // ---------------------------------------------------------------
        public static QaqcRunResult Run(Document doc, string checkId)
        {
            switch (checkId)
            {
                case "RVT-ME-01": return RunDuctSystemHygieneCheck(doc);
                case "RVT-ME-02": return RunDuctConnectivityCheck(doc);
                case "RVT-ME-03": return RunDuctDamperCheck(doc);
                case "RVT-ME-04": return RunHydronicLoopCheck(doc);
                case "RVT-ME-05": return RunCondensateDrainageCheck(doc);
                case "RVT-ME-06": return RunExpansionTankCheck(doc);
                case "RVT-ME-07": return RunBranchValvingCheck(doc);
                case "RVT-ME-08": return RunEquipmentClearanceCheck(doc);
                case "RVT-ME-09": return RunDuctVelocityCheck(doc);
                case "RVT-ME-10": return RunKitchenExhaustCheck(doc);
                case "RVT-ME-11": return RunScopeSystemsCheck(doc);
                case "RVT-ME-12": return RunDuctInsulationCheck(doc);
                case "RVT-ME-13": return RunElectricalClearanceCheck(doc);
                case "RVT-ME-14": return RunEquipmentIdentityCheck(doc);
                case "RVT-PL-00": return RunModelHygieneCheck(doc);
                case "RVT-PL-01": return RunGravitySlopeCheck(doc);
                case "RVT-PL-02": return RunDownstreamSizeCheck(doc);
                case "RVT-PL-03": return RunSystemHygieneCheck(doc);
                case "RVT-PL-04": return RunConnectivityCheck(doc);
                case "RVT-PL-05": return RunVentTerminationCheck(doc);
                case "RVT-PL-06": return RunPressureZoningCheck(doc);
                case "RVT-PL-07": return RunWaterHammerCheck(doc);
                case "RVT-PL-08": return RunHwcBalancingCheck(doc);
                case "RVT-PL-09": return RunCleanoutCheck(doc);
                case "RVT-PL-10": return RunSumpEjectorCheck(doc);
                case "RVT-PL-11": return RunBelowGradeSleeveCheck(doc);
                case "RVT-PL-12": return RunInsulationCheck(doc);
                default: throw new ArgumentException("Unknown check code: " + checkId, nameof(checkId));
            }
        }

        // ---------------------------------------------------------------
        // Thresholds (internal units: feet, unless the name says otherwise)
        // ---------------------------------------------------------------
        // Cleanout spans: 100 ft on large drains, 50 ft up to 4".
        private const double CleanoutSpanFt = 100.0;
        private const double CleanoutSpanSmallFt = 50.0;
        private const double CleanoutSmallDia = 4.0 / 12.0;
        // Duct insulation: 1.5" on supply, 2" on outside air.
        private const double SupplyInsulFt = 1.5 / 12.0;
        private const double OaInsulFt = 2.0 / 12.0;
        private const double DamperSearchFt = 600.0 / 304.8;
        private const double SleeveCaptureFt = 300.0 / 304.8;
        // Duct velocity limits: mains (larger side ≥ 14") and branches.
        private const double VelMainFpm = 1500.0;
        private const double VelBranchFpm = 1000.0;
        // Drain slope: 1% from 3" up, 1/4" per foot below.
        private const double SlopeBigDia = 3.0 / 12.0;
        private const double SlopeMinSmall = 0.25 / 12.0;
        private const double WhaReachFt = 20.0;
        // 30–80 psi at 0.433 psi/ft of static head.
        private const double PressureSpanMaxFt = (80.0 - 30.0) / 0.433;
        // Storey constants used when the named levels are missing.
        private const double FallbackBelowGradeZ = 0.0;
        private const double FallbackRoofZ = 108.0;
        private const double FallbackBulkheadRoofZ = 120.0;

        static readonly Regex DomesticWater = new Regex(@"\b(d?cw|d?hw|hwr)\b|domestic\s*(cold|hot)?\s*water", RegexOptions.IgnoreCase);

        // ---------------------------------------------------------------
        // Element helpers
        // ---------------------------------------------------------------

        // "Family: Type" for family instances; the type's name for system families (pipes, ducts).
        private static string? FamilyAndTypeName(Element e)
        {
            if (e is FamilyInstance fi && fi.Symbol != null)
                return (fi.Symbol.Family?.Name ?? "") + ": " + fi.Symbol.Name;
            return e.Document?.GetElement(e.GetTypeId())?.Name ?? e.Name;
        }

        private static XYZ? BboxCenter(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) / 2;
        }

        private static bool IsGravity(Element e) { return IsGravitySys((e as MEPCurve)?.MEPSystem?.Name); }

        // The duct system's classification by DuctSystemType name ("SupplyAir", …).
        private static string DuctClassName(Element e)
        {
            return (((e as MEPCurve)?.MEPSystem as MechanicalSystem)?.SystemType ?? DuctSystemType.UndefinedSystemType).ToString();
        }

        private static double DuctFlowCfs(Element e) { return e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0; }

        // Round ducts by diameter, rectangular ones width × height; 0 when no size is known.
        private static double DuctAreaSqFt(Element e)
        {
            double dia = e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble() ?? 0;
            if (dia > 0) return Math.PI * dia * dia / 4.0;
            return (e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0)
                 * (e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0);
        }

        // The plumbing graph's network, nodes and adjacency, with the duct side added to the
        // element map so duct nodes map back to their elements too.
        private static MechGraph BuildMechGraph(Document doc)
        {
            var p = BuildPlumbGraph(doc);
            var g = new MechGraph { Data = p.Data, Node = p.Node, Elem = p.Elem, Adj = p.Adj };
            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_FlexDuctCurves,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_DuctTerminal
            });
            foreach (var e in new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType())
                g.Elem[ElementIdCompat.IdValue(e.Id)] = e;
            return g;
        }

        // Solids of an element in its own document's coordinates; empty when it has no geometry.
        private static List<Solid> GetSolids(Element e)
        {
            var a = new SolidAccumulator { solids = new List<Solid>() };
            var g = e.get_Geometry(new Options());
            if (g != null) CollectSolids(g, ref a);
            return a.solids;
        }

        struct SolidAccumulator { public List<Solid> solids; }

        /// <summary>
        /// Coarse plan-grid index of curves, built once in another frame (a link's): each curve's
        /// box is filed under every 10 ft cell it covers. Query returns the indices of the curves
        /// whose box meets the query box; they may still miss the element the box came from.
        /// </summary>
        class CurveGrid
        {
            const double Cell = 10.0;
            readonly List<(XYZ min, XYZ max)> _boxes = new List<(XYZ, XYZ)>();
            readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>>();

            public CurveGrid(List<Curve> curves, Transform toGridFrame)
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    XYZ a = toGridFrame.OfPoint(curves[i].GetEndPoint(0)), b = toGridFrame.OfPoint(curves[i].GetEndPoint(1));
                    var min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
                    var max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
                    _boxes.Add((min, max));
                    foreach (var key in Cells(min, max))
                    {
                        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>();
                        list.Add(i);
                    }
                }
            }

            public List<int> Query(XYZ min, XYZ max)
            {
                var hits = new SortedSet<int>();
                foreach (var key in Cells(min, max))
                    if (_cells.TryGetValue(key, out var list))
                        foreach (int i in list)
                        {
                            var (bmin, bmax) = _boxes[i];
                            if (bmin.X <= max.X && bmax.X >= min.X && bmin.Y <= max.Y && bmax.Y >= min.Y && bmin.Z <= max.Z && bmax.Z >= min.Z)
                                hits.Add(i);
                        }
                return hits.ToList();
            }

            static IEnumerable<(long, long)> Cells(XYZ min, XYZ max)
            {
                for (long x = (long)Math.Floor(min.X / Cell); x <= (long)Math.Floor(max.X / Cell); x++)
                    for (long y = (long)Math.Floor(min.Y / Cell); y <= (long)Math.Floor(max.Y / Cell); y++)
                        yield return (x, y);
            }
        }
}}
