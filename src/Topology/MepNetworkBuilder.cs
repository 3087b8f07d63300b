/*
 * Gathers ducts, pipes, fittings, accessories, terminals, fixtures, equipment and sprinklers from
 * a Revit document and models them as a graph, with one node per element and one edge per pair of
 * joined elements. Build runs the steps in a fixed order: it collects elements, makes nodes,
 * matches connector references into edges, then groups the nodes into connected components with a
 * union-find. It then groups nodes by MEP system, adds terminal flow to each system, and takes a
 * bounding box from node points. The node objects are shared across these steps, and later steps
 * read fields that earlier steps fill, such as ComponentId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace SelleLix.RevitPlugin.Topology
{
    // Builds the MEP network model.
    //
    // Method: walk every MEP element's connectors and union elements that share a connector
    // joint into connected components. The same components give the topology metrics and
    // identify disconnected islands.
    internal static class MepNetworkBuilder
    {
        /// <summary>
        /// The order matters. BuildEdges keeps only ids that already have nodes, ComputeSystems
        /// reads the ComponentId that AssignComponents sets, and ComputeFlow adds onto the systems
        /// that ComputeSystems creates.
        /// </summary>
        public static MepNetworkData Build(Document doc)
        {
            // 1. Collect the network elements.
            var elements = CollectElements(doc);

            // 2. Build a node per element (connectors + bbox + system + sizes).
            var nodes = BuildNodes(doc, elements);

            // 3. Build edges by matching connector joints across all elements.
            var edges = BuildEdges(elements, nodes);

            // 4. Union connected elements into components.
            int componentCount = AssignComponents(nodes, edges);

            // 5. Per-system aggregation.
            var systems = ComputeSystems(nodes);

            // 5.4. Design flow per system: sum of |terminal flow| in cfs → cfm.
            ComputeFlow(elements, systems, nodes);

            // 6. Bbox = min/max over linear endpoints and family origins (internal units).
            var (bboxMin, bboxMax) = ComputeBbox(nodes);

            return new MepNetworkData
            {
                Nodes = nodes,
                Edges = edges,
                Systems = systems,
                ComponentCount = componentCount,
                BboxMin = bboxMin,
                BboxMax = bboxMax,
            };
        }

        // ----- Collect --------------------------------------------------------------

        private static List<Element> CollectElements(Document doc)
        {
            // An element outside these categories never becomes a node, so a connection to it
            // never appears as an edge.
            var cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_FlexDuctCurves,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_DuctTerminal,
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_Sprinklers,
            };
            var filter = new ElementMulticategoryFilter(cats);
            // Only instances are returned, because element types are filtered out.
            return new FilteredElementCollector(doc)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToList();
        }

        // ----- Nodes ----------------------------------------------------------------

        private static List<MepNode> BuildNodes(Document doc, List<Element> elements)
        {
            var nodes = new List<MepNode>(elements.Count);
            foreach (var e in elements)
            {
                // Only MEP curves and family instances that have an MEP model have a connector
                // manager. Any other element gets no node here and is skipped again in BuildEdges.
                var cm = GetConnectorManager(e);
                if (cm is null) continue;

                // "?" stands in when the element has no category or its type cannot be found.
                var node = new MepNode
                {
                    Id = ElementIdCompat.IdValue(e.Id),
                    Category = e.Category?.Name ?? "?",
                    TypeName = doc.GetElement(e.GetTypeId())?.Name ?? "?",
                };

                var originPts = new List<XYZ>();
                int totalConn = 0;
                int connectedConn = 0;
                long? sysId = null;
                string sysName = "";
                string sysKind = "";

                foreach (Connector c in cm.Connectors)
                {
                    // The connector is read inside the try. If a property read throws, the rest of
                    // that connector's updates are skipped and the loop moves on to the next
                    // connector.
                    try
                    {
                        originPts.Add(c.Origin);
                        totalConn++;
                        if (c.IsConnected) connectedConn++;
                        // The first connector with a valid system sets the node's system. Any
                        // system that is not a MechanicalSystem is labelled "pipe".
                        if (!sysId.HasValue && c.MEPSystem is not null && c.MEPSystem.IsValidObject)
                        {
                            sysId = ElementIdCompat.IdValue(c.MEPSystem.Id);
                            sysName = c.MEPSystem.Name ?? "";
                            sysKind = c.MEPSystem is MechanicalSystem ? "duct" : "pipe";
                        }
                    }
                    catch { /* ignore stale connectors */ }
                }
                node.TotalConnectors = totalConn;
                node.ConnectedConnectors = connectedConn;

                if (e is MEPCurve mc)
                {
                    node.Kind = e switch
                    {
                        Duct => "duct",
                        FlexDuct => "flex-duct",
                        Pipe => "pipe",
                        FlexPipe => "flex-pipe",
                        _ => "mep-curve",
                    };
                    node.IsLinear = true;

                    // The endpoints come from the location curve. If there is no curve they come
                    // from the first two connector origins, and if neither exists both stay at
                    // XYZ.Zero.
                    if (e.Location is LocationCurve lc && lc.Curve is not null)
                    {
                        node.EndA = lc.Curve.GetEndPoint(0);
                        node.EndB = lc.Curve.GetEndPoint(1);
                    }
                    else if (originPts.Count >= 2)
                    {
                        node.EndA = originPts[0];
                        node.EndB = originPts[1];
                    }
                    // For example, endpoints (0,0,0) and (10,0,4) give an origin of (5,0,2).
                    node.Origin = MidPoint(node.EndA, node.EndB);
                    node.Size = DescribeMepCurveSize(mc);

                    // MEP-curve system is the canonical one (connectors may report a different
                    // system for branch taps).
                    if (mc.MEPSystem is not null && mc.MEPSystem.IsValidObject)
                    {
                        sysId = ElementIdCompat.IdValue(mc.MEPSystem.Id);
                        sysName = mc.MEPSystem.Name ?? "";
                        sysKind = mc.MEPSystem is MechanicalSystem ? "duct" : "pipe";
                    }
                }
                else if (e is FamilyInstance fi)
                {
                    node.Kind = KindFromCategory(e.Category);
                    node.IsLinear = false;
                    // The location point, or else the transform origin, is only a fallback. When
                    // the instance has any connector origins, their average replaces it:
                    // connectors at (0,0,0) and (2,0,0) give (1,0,0).
                    node.Origin = (fi.Location as LocationPoint)?.Point
                                  ?? fi.GetTransform().Origin;
                    if (originPts.Count > 0) node.Origin = Average(originPts);
                }

                node.SystemIdRaw = sysId;
                node.SystemName = sysName;
                node.SystemKind = sysKind;
                // Only the duct terminal category counts as a terminal, so sprinklers and plumbing
                // fixtures never add flow.
                bool isTerminal = e.Category is not null && ElementIdCompat.IdValue(e.Category.Id) == (long)BuiltInCategory.OST_DuctTerminal;
                node.IsTerminal = isTerminal;
                if (isTerminal)
                {
                    // The raw internal value of the flow parameter is stored. A missing parameter
                    // gives 0, so that terminal adds nothing to its system's flow.
                    node.TerminalFlowCfs = e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0.0;
                }

                nodes.Add(node);
            }
            return nodes;
        }

        // ----- Edges ----------------------------------------------------------------

        private static List<MepEdge> BuildEdges(List<Element> elements, List<MepNode> nodes)
        {
            // Set of node element ids for a quick membership predicate.
            var nodeIds = new HashSet<long>(nodes.Select(n => n.Id));
            var edges = new List<MepEdge>();
            // The key is the ordered id pair, so two elements joined at several connectors still
            // produce a single edge. Its Joint is the origin of the first connector that reaches
            // the pair.
            var seen = new HashSet<(long, long)>();

            foreach (var e in elements)
            {
                var cm = GetConnectorManager(e);
                if (cm is null) continue;
                long sourceId = ElementIdCompat.IdValue(e.Id);
                if (!nodeIds.Contains(sourceId)) continue;

                foreach (Connector c in cm.Connectors)
                {
                    // An unconnected connector cannot give an edge, and a connector that throws on
                    // Origin or AllRefs is skipped.
                    if (!c.IsConnected) continue;
                    XYZ origin;
                    try { origin = c.Origin; } catch { continue; }
                    ConnectorSet allRefs;
                    try { allRefs = c.AllRefs; } catch { continue; }
                    if (allRefs is null) continue;

                    foreach (Connector other in allRefs)
                    {
                        Element otherElem;
                        try { otherElem = other.Owner; } catch { continue; }
                        if (otherElem is null) continue;

                        long otherId = ElementIdCompat.IdValue(otherElem.Id);
                        // The references can include the element's own connectors, and this check
                        // drops them.
                        if (otherId == sourceId) continue;
                        // A reference whose owner has no node is dropped. This also keeps every
                        // edge id known to UnionFind, whose Find has no entry for other ids.
                        if (!nodeIds.Contains(otherId)) continue;

                        // For example, source 42 and other 17 give the key (17,42), so the pair is
                        // found whichever side is visited first.
                        var key = sourceId < otherId ? (sourceId, otherId) : (otherId, sourceId);
                        if (!seen.Add(key)) continue;

                        edges.Add(new MepEdge { A = key.Item1, B = key.Item2, Joint = origin });
                    }
                }
            }
            return edges;
        }

        // ----- Components (union-find) ----------------------------------------------

        private static int AssignComponents(List<MepNode> nodes, List<MepEdge> edges)
        {
            var uf = new UnionFind();
            // Every node is added before any union, so a node with no edges stays a component on
            // its own.
            foreach (var n in nodes) uf.Add(n.Id);
            foreach (var e in edges) uf.Union(e.A, e.B);

            var rootToIdx = new Dictionary<long, int>();
            foreach (var n in nodes)
            {
                long root = uf.Find(n.Id);
                if (!rootToIdx.TryGetValue(root, out int idx))
                {
                    // Component ids are handed out densely, in the order nodes are first met. If
                    // the nodes' roots are r1, r2, r1, the ids are 0, 1, 0 and the count is 2.
                    idx = rootToIdx.Count;
                    rootToIdx[root] = idx;
                }
                n.ComponentId = idx;
            }
            return rootToIdx.Count;
        }

        // ----- Systems --------------------------------------------------------------

        private static List<MepSystem> ComputeSystems(List<MepNode> nodes)
        {
            var bySys = new Dictionary<long, MepSystem>();
            foreach (var n in nodes)
            {
                // A node with no system is left out of every system count.
                if (!n.SystemIdRaw.HasValue) continue;
                long sid = n.SystemIdRaw.Value;
                if (!bySys.TryGetValue(sid, out var sys))
                {
                    // The name and kind come from the first node seen for this system id.
                    sys = new MepSystem { Id = sid, Name = n.SystemName, Kind = n.SystemKind };
                    bySys[sid] = sys;
                }
                sys.NodeCount++;
                sys.ComponentIds.Add(n.ComponentId);
            }
            foreach (var sys in bySys.Values)
                sys.IsTopologicalOrphan = sys.ComponentIds.Count > 1;
            return bySys.Values.ToList();
        }

        // ----- Flow (terminal flow in cfs → cfm) ------------------------------------

        // Sums |terminal flow| for terminals, joins onto MepSystems by SystemIdRaw.
        // Ducts/pipes don't carry their own flow (they're the carrier). Design cfm = Σ |cfs| · 60.
        private static void ComputeFlow(List<Element> elements, List<MepSystem> systems, List<MepNode> nodes)
        {
            // ToDictionary cannot meet duplicate ids here, because each system came from a
            // distinct dictionary key.
            var bySys = systems.ToDictionary(s => s.Id);
            foreach (var n in nodes)
            {
                if (!n.IsTerminal) continue;
                if (!n.SystemIdRaw.HasValue) continue;
                if (!bySys.TryGetValue(n.SystemIdRaw.Value, out var sys)) continue;
                // The absolute value stops flows with opposite signs from cancelling. For example,
                // terminals at 0.5 and -0.25 add 0.75 × 60 = 45 cfm.
                double cfs = Math.Abs(n.TerminalFlowCfs);
                sys.DesignCfm += cfs * 60.0;
            }
        }

        // ----- Bbox -----------------------------------------------------------------

        // Revit internal units (feet). Computed from the extracted nodes (family origins +
        // linear endpoints).
        private static (XYZ, XYZ) ComputeBbox(List<MepNode> nodes)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            // Eat widens the running min and max that it captures. A null point is ignored.
            void Eat(XYZ? p)
            {
                if (p is null) return;
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
            }
            foreach (var n in nodes)
            {
                // A linear element counts through its two endpoints and any other element through
                // its origin. Linear nodes without a curve or two connectors therefore add (0,0,0)
                // to the box.
                if (n.IsLinear) { Eat(n.EndA); Eat(n.EndB); }
                else Eat(n.Origin);
            }
            // If no point was taken in, for example because the node list is empty, min stays
            // infinite and the box collapses to two zero points.
            if (double.IsInfinity(minX)) return (XYZ.Zero, XYZ.Zero);
            return (new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }

        // ----- Helpers --------------------------------------------------------------

        private static ConnectorManager? GetConnectorManager(Element e) => e switch
        {
            MEPCurve mc => mc.ConnectorManager,
            FamilyInstance fi => fi.MEPModel?.ConnectorManager,
            _ => null,
        };

        /// <summary>
        /// Duct and pipe curves map to "other" here, but BuildNodes calls this only for family
        /// instances. Curves get their kind from the type switch instead.
        /// </summary>
        private static string KindFromCategory(Category? cat)
        {
            if (cat is null) return "other";
            var catId = (BuiltInCategory)ElementIdCompat.IdValue(cat.Id);
            return catId switch
            {
                BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_PipeFitting => "fitting",
                BuiltInCategory.OST_DuctAccessory or BuiltInCategory.OST_PipeAccessory => "accessory",
                BuiltInCategory.OST_DuctTerminal => "terminal",
                BuiltInCategory.OST_MechanicalEquipment => "equipment",
                BuiltInCategory.OST_PlumbingFixtures => "fixture",
                BuiltInCategory.OST_Sprinklers => "sprinkler",
                _ => "other",
            };
        }

        /// <summary>
        /// Lengths are in feet, and × 12 gives inches. A round duct with a diameter of 0.5 gives
        /// Ø6.0". A rectangular duct 1 ft wide and 0.5 ft high gives 12.0"x6.0", with width first.
        /// With no positive size the result is "".
        /// </summary>
        private static string DescribeMepCurveSize(MEPCurve mc)
        {
            // A duct's diameter, else a pipe's.
            double dia = (mc.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                ?? mc.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM))?.AsDouble() ?? 0.0;
            if (dia > 0) return $"Ø{(dia * 12.0):F1}\"";
            double h = mc.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0.0;
            double w = mc.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0.0;
            if (h > 0 || w > 0) return $"{(w * 12.0):F1}\"x{(h * 12.0):F1}\"";
            return "";
        }

        private static XYZ MidPoint(XYZ a, XYZ b) => new(
            (a.X + b.X) / 2.0,
            (a.Y + b.Y) / 2.0,
            (a.Z + b.Z) / 2.0
        );

        /// <summary>
        /// Callers pass a non-empty list. With zero points, n would be 0 in the divisions.
        /// </summary>
        private static XYZ Average(List<XYZ> pts)
        {
            double sx = 0, sy = 0, sz = 0;
            foreach (var p in pts) { sx += p.X; sy += p.Y; sz += p.Z; }
            int n = pts.Count;
            return new XYZ(sx / n, sy / n, sz / n);
        }

        // ----- Union-find ------------------------------------------------------------

        private class UnionFind
        {
            /// <summary>
            /// Each id maps to its parent, and a root maps to itself.
            /// </summary>
            private readonly Dictionary<long, long> _parent = new();
            public void Add(long x) { if (!_parent.ContainsKey(x)) _parent[x] = x; }
            /// <summary>
            /// Path halving points each visited entry at its grandparent, which shortens later
            /// lookups. The id must already have been added with Add, or the dictionary lookup
            /// fails.
            /// </summary>
            public long Find(long x)
            {
                while (_parent[x] != x)
                {
                    _parent[x] = _parent[_parent[x]]; // path halving
                    x = _parent[x];
                }
                return x;
            }
            public void Union(long a, long b)
            {
                long ra = Find(a), rb = Find(b);
                // The root of a is hung under the root of b. No rank or size is kept.
                if (ra != rb) _parent[ra] = rb;
            }
        }
    }

    // ----- Outputs ---------------------------------------------------------------

    internal class MepNetworkData
    {
        /// <summary>
        /// Build fills all of these, and the defaults apply only when the object is created
        /// elsewhere.
        /// </summary>
        public List<MepNode> Nodes { get; set; } = new();
        public List<MepEdge> Edges { get; set; } = new();
        public List<MepSystem> Systems { get; set; } = new();
        public int ComponentCount { get; set; }
        public XYZ BboxMin { get; set; } = XYZ.Zero;
        public XYZ BboxMax { get; set; } = XYZ.Zero;
    }

    /// <summary>
    /// Id is the element id value and also the key in edges and the union-find. ComponentId stays
    /// -1 until AssignComponents runs. EndA and EndB are set only for linear nodes. SystemIdRaw is
    /// null when no system was found.
    /// </summary>
    internal class MepNode
    {
        public long Id;
        public string Kind = "";
        public string Category = "";
        public string TypeName = "";
        public bool IsLinear;
        public XYZ Origin = XYZ.Zero;
        public XYZ EndA = XYZ.Zero;
        public XYZ EndB = XYZ.Zero;
        public long? SystemIdRaw;
        public string SystemName = "";
        public string SystemKind = "";
        public string Size = "";
        public int TotalConnectors;
        public int ConnectedConnectors;
        public bool IsTerminal;
        public double TerminalFlowCfs;
        public int ComponentId = -1;
    }

    /// <summary>
    /// A is always the smaller element id, because BuildEdges orders the key before storing it.
    /// </summary>
    internal class MepEdge
    {
        public long A;
        public long B;
        public XYZ Joint = XYZ.Zero;
    }

    /// <summary>
    /// NodeCount counts the nodes that report this system, and ComponentIds holds the distinct
    /// components those nodes fall in.
    /// </summary>
    internal class MepSystem
    {
        public long Id;
        public string Name = "";
        public string Kind = "";
        public int NodeCount;
        public bool IsTopologicalOrphan;
        public HashSet<int> ComponentIds = new();
        public double DesignCfm; // Σ |terminal flow| over terminals, in cfm (cfs·60)
    }
}
