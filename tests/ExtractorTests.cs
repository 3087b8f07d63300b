/*
 * Builds one mixed model and runs LocalElementExtractor.ExtractAll over it. The test checks the
 * returned dictionary: elements grouped by category, connector details, connection edges with
 * their system type, and the family types in use. It also checks per-element errors, units and
 * schedules. One wall throws when its name is read; the extractor must record that and go on with
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    public class ExtractorTests
    {
        /// <summary>A wall whose name cannot be read, as a broken element in a real model.</summary>
        private sealed class UnreadableWall : Wall
        {
            /// <summary>
            /// Reading Name throws; setting it is ignored.
            /// </summary>
            public override string Name { get => throw new InvalidOperationException("no name"); set { } }
        }

        [Fact]
        public void ExtractAllGroupsElementsByCategoryWithConnectionsAndUsedTypesAndRecordsAFailingElement()
        {
            // Millimetre project units should come back as the string "millimeters".
            var doc = new Document("extract") { Units = new Units(UnitTypeId.Millimeters) };
            var sys = doc.Sys<MechanicalSystem>("SA-1");
            sys.SystemType = DuctSystemType.SupplyAir;
            var broken = doc.Add(new UnreadableWall());
            var wall = doc.Add(new Wall { Name = "Basic Wall" });
            var diffuser = doc.Instance(BuiltInCategory.OST_DuctTerminal, "Diffuser", "600x600", P(10, 0));
            var inlet = diffuser.AddConnector(P(10, 0), Domain.DomainHvac);
            inlet.Direction = FlowDirectionType.In;
            var duct = doc.Duct(P(0, 0), P(10, 0), sys);
            duct.End(1).ConnectTo(inlet);
            // This symbol has no instance, and the types list should hold only the two placed
            // types.
            doc.Add(new FamilySymbol { Name = "Unused", Category = Category.Get(BuiltInCategory.OST_DuctTerminal) });
            doc.Add(new Level { Name = "L1" });
            // The panel's electrical connector joins nothing: it still appears in the element's
            // connectors but forms no edge.
            doc.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panelboard", "225A", P(0, 5)).AddConnector(P(0, 5), Domain.DomainElectrical);
            // The Mark field is hidden; row values are keyed by field name, so "600x600" is read
            // under "Type".
            doc.Add(new ViewSchedule { Name = "Air Terminals", Definition = new ScheduleDefinition { Fields = { new ScheduleField("Mark") { IsHidden = true }, new ScheduleField("Type") } }, Rows = { new[] { "600x600" } } });

            var all = new LocalElementExtractor(doc).ExtractAll();

            var elements = (List<Dictionary<string, object>>)all["elements"];
            // The categories come back in name order, and the broken wall is left out, so the good
            // wall sits at index 4.
            Assert.Equal(new[] { "DuctCurves", "DuctTerminal", "ElectricalEquipment", "Levels", "Walls" }, elements.Select(e => (string)e["category"]));
            Assert.Equal(wall.Id.Value, elements[4]["id"]);
            var terminal = (List<Dictionary<string, object>>)elements[1]["connectors"];
            Assert.Equal(("In", duct.Id.Value), (terminal[0]["flow_direction"], terminal[0]["connected_element_id"]));
            var power = Assert.Single((List<Dictionary<string, object>>)elements[2]["connectors"]);
            Assert.Equal("DomainElectrical", power["domain"]);

            var edge = Assert.Single((List<Dictionary<string, object>>)all["connections"]);
            // The single edge runs from the duct to the diffuser, whose connector flows In, and
            // carries the duct system's SupplyAir type.
            Assert.Equal((duct.Id.ToString(), diffuser.Id.ToString(), "SupplyAir"), (edge["from_element_id"], edge["to_element_id"], edge["system_type"]));

            var types = (List<Dictionary<string, object>>)all["types"];
            Assert.Equal(new[] { "600x600 Diffuser", "225A Panelboard" }, types.Select(t => $"{t["name"]} {t["family"]}"));

            var error = Assert.Single((List<Dictionary<string, object>>)all["extraction_errors"]);
            // The error's stage is "element:" plus the category, and it carries the failing
            // element's id.
            Assert.Equal(("element:OST_Walls", broken.Id.Value), (error["stage"], error["element_id"]));

            Assert.Equal("millimeters", all["units"]);
            var schedule = Assert.Single((List<Dictionary<string, object>>)all["schedules"]);
            Assert.Equal("600x600", ((List<Dictionary<string, string>>)schedule["rows"])[0]["Type"]);
        }
    }
}
