// Stand-in for the Revit API (RevitAPI.dll): MEP curves, connectors joined in pairs, and systems.
// Not Autodesk's code; it holds only what the add-in calls. A connector reports what it is
// joined to; a system's members are the elements that name it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainPiping, DomainElectrical, DomainCableTrayConduit }
    public enum ConnectorType { Invalid, End, Curve, Physical }
    public enum FlowDirectionType { Bidirectional, In, Out }
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }

    public class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();
        private MEPSystem _system;
        private DuctSystemType _ductSystemType;
        private PipeSystemType _pipeSystemType;
        private FlowDirectionType _direction = FlowDirectionType.Bidirectional;

        public Connector(Element owner, XYZ origin, Domain domain) { Owner = owner; Origin = origin; Domain = domain; }
        public Element Owner { get; }
        public XYZ Origin { get; set; }
        public Domain Domain { get; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        /// <summary>Only a duct or pipe connector has a flow direction; asking another one throws.</summary>
        public FlowDirectionType Direction
        {
            get => Domain == Domain.DomainHvac || Domain == Domain.DomainPiping ? _direction
                : throw new InvalidOperationException("Not a duct or pipe connector.");
            set => _direction = value;
        }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        /// <summary>
        /// Radius, Width and Height read back whatever was stored for any shape; Revit throws when
        /// Radius is read on a connector that is not round, or Width and Height on a round one.
        /// </summary>
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>A curve's connectors belong to the curve's system unless given their own.</summary>
        public MEPSystem MEPSystem
        {
            get => _system ?? (Owner as MEPCurve)?.MEPSystem;
            set => _system = value;
        }

        /// <summary>Only a duct connector has a duct system type; asking another one throws.</summary>
        public DuctSystemType DuctSystemType
        {
            get
            {
                if (Domain != Domain.DomainHvac) throw new InvalidOperationException("Not a duct connector.");
                return (MEPSystem as MechanicalSystem)?.SystemType ?? _ductSystemType;
            }
            set => _ductSystemType = value;
        }

        public PipeSystemType PipeSystemType
        {
            get
            {
                if (Domain != Domain.DomainPiping) throw new InvalidOperationException("Not a pipe connector.");
                return (MEPSystem as PipingSystem)?.SystemType ?? _pipeSystemType;
            }
            set => _pipeSystemType = value;
        }

        public bool IsConnected => _refs.Count > 0;
        /// <summary>
        /// Only connectors joined by ConnectTo are listed; Revit's AllRefs also lists logical
        /// links, such as one to the owning system's connector.
        /// </summary>
        public ConnectorSet AllRefs => new ConnectorSet(_refs);

        /// <summary>Joins two connectors; each then reports the other.</summary>
        public void ConnectTo(Connector other)
        {
            if (other == this || _refs.Contains(other)) return;
            _refs.Add(other);
            other._refs.Add(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(List<Connector> items) { _items = items; }
        public int Size => _items.Count;
        internal void Add(Connector c) => _items.Add(c);
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class ConnectorManager
    {
        internal ConnectorManager() { Connectors = new ConnectorSet(new List<Connector>()); }
        public ConnectorSet Connectors { get; }
    }

    public class MEPModel
    {
        internal MEPModel(Element owner) { ConnectorManager = new ConnectorManager(); }
        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A straight run between two end connectors.</summary>
    public class MEPCurve : Element
    {
        protected MEPCurve(BuiltInCategory category, Domain domain, XYZ start, XYZ end)
        {
            Category = Category.Get(category);
            Location = new LocationCurve(Line.CreateBound(start, end));
            ConnectorManager = new ConnectorManager();
            ConnectorManager.Connectors.Add(new Connector(this, start, domain));
            ConnectorManager.Connectors.Add(new Connector(this, end, domain));
        }
        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
        public Level ReferenceLevel => Document?.GetElement(LevelId) as Level;
        /// <summary>The connector at the start (0) or the end (1).</summary>
        public Connector End(int index) => ConnectorManager.Connectors.Cast<Connector>().ElementAt(index);
    }

    /// <summary>A system's members are the curves and connectors that name it.</summary>
    public class MEPSystem : Element
    {
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Document?.Elements ?? Enumerable.Empty<Element>())
                {
                    var conns = (e as FamilyInstance)?.MEPModel?.ConnectorManager.Connectors.Cast<Connector>()
                        ?? Enumerable.Empty<Connector>();
                    if ((e as MEPCurve)?.MEPSystem == this || conns.Any(c => c.MEPSystem == this)) set.Insert(e);
                }
                return set;
            }
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir, OtherAir }

    public class MechanicalSystem : MEPSystem
    {
        public DuctSystemType SystemType { get; set; }
    }

    public class Duct : MEPCurve
    {
        public Duct(XYZ start, XYZ end) : base(BuiltInCategory.OST_DuctCurves, Domain.DomainHvac, start, end) { }
    }

    public class FlexDuct : MEPCurve
    {
        public FlexDuct(XYZ start, XYZ end) : base(BuiltInCategory.OST_FlexDuctCurves, Domain.DomainHvac, start, end) { }
    }

    public class DuctInsulation : InsulationLiningBase { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, Sanitary, Vent, DomesticHotWater, DomesticColdWater, OtherPipe }

    public class PipingSystem : MEPSystem
    {
        public PipeSystemType SystemType { get; set; }
    }

    public class Pipe : MEPCurve
    {
        public Pipe(XYZ start, XYZ end) : base(BuiltInCategory.OST_PipeCurves, Domain.DomainPiping, start, end) { }
    }

    public class FlexPipe : MEPCurve
    {
        public FlexPipe(XYZ start, XYZ end) : base(BuiltInCategory.OST_FlexPipeCurves, Domain.DomainPiping, start, end) { }
    }

    public class PipeInsulation : InsulationLiningBase { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        public Conduit(XYZ start, XYZ end) : base(BuiltInCategory.OST_Conduit, Domain.DomainCableTrayConduit, start, end) { }
    }
}
