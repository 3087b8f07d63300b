/*
 * Tests RevitNavigator through the shared UI application. ScheduleNavigation queues a request, and
 * the navigator's Idling handler works it off over several idles: first the view is shown and
 * zoomed, then the element is selected. The cases cover lookup by unique id, by fallback element
 * id and on sheets, and the optional missing-element warning. They also cover dialog handling,
 * zoom retries, and the direct FocusElement and FocusLinkedElement calls.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Navigation;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Navigation as the panel asks for it: queued, then run on the host's idles.</summary>
    public class NavigatorTests
    {
        // The navigator subscribes to Idling once per process, from the first ViewActivated it
        // sees; so every test opens its document in the one application, wired as App.OnStartup.
        private static UIApplication Host => Revit;

        /// <summary>A floor plan with a duct, and a sheet with its title block.</summary>
        private static (Document doc, View plan, ViewSheet sheet, Element tb, Element duct) Build()
        {
            var doc = new Document("nav");
            var plan = doc.Add(new View { Name = "Level 1" });
            // The sheet outline and the title block's box put the title block inside the sheet, so
            // a request for the sheet should show it and select the title block.
            var sheet = doc.Add(new ViewSheet { Name = "Plan", SheetNumber = "M-101", Outline = new BoundingBoxUV(0, 0, 3, 2) });
            var tb = doc.Instance(BuiltInCategory.OST_TitleBlocks, "Titleblock", "E1", P(0.5, 0.5));
            tb.OwnerViewId = sheet.Id;
            tb.BoundingBox = new BoundingBoxXYZ(P(0.5, 0.5), P(1.5, 1));
            return (doc, plan, sheet, tb, doc.Duct(P(0, 0), P(10, 0)));
        }

        private static void Idle(int times)
        {
            for (int i = 0; i < times; i++) Host.RaiseIdling();
        }

        [Theory]
        [InlineData("unique_id")]
        [InlineData("fallback_source_id")]
        [InlineData("sheet")]
        public void RequestShowsTheTargetsViewZoomsThenSelectsOnTheSecondIdle(string by)
        {
            var (doc, plan, sheet, tb, duct) = Build();
            // For the sheet case the plan starts active and the sheet must be opened; otherwise
            // the sheet starts active and the plan must be.
            var uidoc = Host.OpenAndActivateDocument(doc, by == "sheet" ? plan : sheet);
            // In the fallback case the unique id matches no element, so only
            // FallbackElementSourceId can find the duct.
            RevitNavigator.ScheduleNavigation(new RevitNavigator.NavRequest
            {
                IssueId = "i1",
                UniqueId = by switch { "unique_id" => duct.UniqueId, "sheet" => sheet.UniqueId, _ => "00000000-0000-0000-0000-000000000000-000003e8" },
                FallbackElementSourceId = duct.Id.Value.ToString(),
            });

            // After one idle nothing is selected yet; selection follows on the second.
            Idle(1);
            Assert.Empty(uidoc.Selection.GetElementIds());
            Idle(1);

            var (view, target) = by == "sheet" ? ((View)sheet, tb) : (plan, duct);
            Assert.Same(view, uidoc.ActiveView);
            Assert.Equal(new[] { target.Id }, uidoc.Selection.GetElementIds());
            var zoom = uidoc.GetOpenUIViews().Single(v => v.ViewId == view.Id).GetZoomCorners();
            var bb = target.get_BoundingBox(null);
            // The zoom rectangle must strictly contain the target's bounding box in X and Y.
            Assert.True(zoom[0].X < bb.Min.X && zoom[0].Y < bb.Min.Y && zoom[1].X > bb.Max.X && zoom[1].Y > bb.Max.Y);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingElementWarnsOnlyWhenAsked(bool surface)
        {
            var (doc, plan, _, _, _) = Build();
            var uidoc = Host.OpenAndActivateDocument(doc, plan);
            // "gone" matches nothing and no fallback id is given, so the request cannot resolve.
            RevitNavigator.ScheduleNavigation(new RevitNavigator.NavRequest { UniqueId = "gone", SurfaceMissingElementWarning = surface });

            // The warning box is WPF, which cannot load here; the idle still ends cleanly.
            PluginLog.Clear();
            Idle(1);
            // The log holds "warning_shown" exactly when the request asked for the warning.
            Assert.Equal(surface, File.ReadAllText(PluginLog.LogPath).Contains("warning_shown"));
            Assert.Empty(uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void NoOpenViewDialogFromShowElementsIsAnsweredForTheUser()
        {
            var doc = new Document("sheets only");
            // The only view is a sheet, so there is no open view that shows the duct; the host
            // prints TaskDialog lines to the console, which is captured here.
            var sheet = doc.Add(new ViewSheet { SheetNumber = "M-101", Outline = new BoundingBoxUV(0, 0, 3, 2) });
            var duct = doc.Duct(P(0, 0), P(10, 0));
            var uidoc = Host.OpenAndActivateDocument(doc, sheet);
            var shown = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(shown);
            try
            {
                RevitNavigator.ScheduleNavigation(new RevitNavigator.NavRequest { UniqueId = duct.UniqueId });
                Idle(2);
            }
            finally { System.Console.SetOut(console); }
            // No dialog may reach the console, and the duct must still end up selected.
            Assert.DoesNotContain("[TaskDialog]", shown.ToString());
            Assert.Equal(new[] { duct.Id }, uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void ZoomThatNeverMovesTheViewGivesUpAfterItsRetriesAndStillSelects()
        {
            var (doc, plan, _, _, duct) = Build();
            var uidoc = Host.OpenAndActivateDocument(doc, plan);
            var req = new RevitNavigator.NavRequest { UniqueId = duct.UniqueId };
            RevitNavigator.ScheduleNavigation(req);
            // The first run zooms and selects over two idles; the selection is then cleared so the
            // second run's selection can be seen.
            Idle(2);
            uidoc.Selection.SetElementIds(new ElementId[0]);

            // The view already shows exactly that rectangle, so the second zoom moves nothing.
            RevitNavigator.ScheduleNavigation(req);
            // Six idles pass with no selection while the zoom is retried; on the seventh the
            // navigator gives up on the zoom and selects anyway.
            Idle(6);
            Assert.Empty(uidoc.Selection.GetElementIds());
            Idle(1);
            Assert.Equal(new[] { duct.Id }, uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void FocusSelectsAnElementOrALinkedOneThroughItsLink()
        {
            var (doc, plan, sheet, _, duct) = Build();
            var uidoc = Host.OpenAndActivateDocument(doc, sheet);
            // FocusElement acts at once: one call switches from the sheet to the plan and selects
            // the duct.
            Assert.True(RevitNavigator.FocusElement(uidoc, duct.Id));
            Assert.Same(plan, uidoc.ActiveView);
            Assert.Equal(new[] { duct.Id }, uidoc.Selection.GetElementIds());

            var linked = new Document("linked");
            var far = linked.Duct(P(0, 0), P(10, 0));
            var link = doc.Add(new RevitLinkInstance { LinkDocument = linked, Transform = Transform.CreateTranslation(P(100, 0)) });
            // The linked duct is named by the link instance id and its element id number in the
            // linked document; the selection holds one reference carrying both.
            Assert.True(RevitNavigator.FocusLinkedElement(uidoc, link.Id, far.Id.Value));
            var r = uidoc.Selection.GetReferences().Single();
            Assert.Equal((link.Id, far.Id), (r.ElementId, r.LinkedElementId));

            Idle(1);
            var zoom = uidoc.GetOpenUIViews().Single(v => v.ViewId == plan.Id).GetZoomCorners();
            // The duct spans 0 to 10 in the linked file, and the link moves it by 100 to span 100
            // to 110; the corners at 98.2 and 111.8 leave 1.8 feet beyond each end, checked to 6
            // decimals.
            Assert.Equal(98.2, zoom[0].X, 6);
            Assert.Equal(111.8, zoom[1].X, 6);
        }
    }
}
