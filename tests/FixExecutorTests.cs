/*
 * Runs FixExecutor.Apply inside a committed Transaction for set_text_note and set_parameter_string
 * plans. Each applied plan must return an undo plan that, applied the same way, restores the old
 * value. A second theory feeds plans that cannot apply. It expects Skipped or Failed, a matching
 * message and no undo plan, with the wall's parameters left as they were.
 */
using System;
using Autodesk.Revit.DB;
using SelleLix.RevitPlugin.Models;
using Xunit;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Fix plans applied in a transaction, as the bridge runs them, and their undo plans.</summary>
    public class FixExecutorTests
    {
        /// <summary>
        /// Apply runs between Start and Commit, matching how the bridge applies plans inside a
        /// transaction; the using disposes it after the commit.
        /// </summary>
        private static FixApplyResult Apply(Document doc, FixPlan plan)
        {
            using var t = new Transaction(doc, "fix");
            t.Start();
            var result = new FixExecutor(doc).Apply("issue-1", plan);
            t.Commit();
            return result;
        }

        [Theory]
        [InlineData("Text")]
        [InlineData("Comments")]
        [InlineData("Sheet Name")]
        [InlineData("Sheet Number")]
        public void EachOpAppliesAndItsUndoPlanPutsTheOldValueBack(string field)
        {
            var doc = new Document("fix");
            var note = doc.Add(new TextNote { Text = "Old" });
            var wall = doc.Add(new Wall());
            wall.SetParameter("Comments", "Old");
            var sheet = doc.Add(new ViewSheet { Name = "Old", SheetNumber = "Old" });
            // Reads back whichever value the case targets, so one set of assertions covers all
            // four cases.
            Func<string> read = field switch
            {
                "Text" => () => note.Text,
                "Comments" => () => wall.LookupParameter("Comments").AsString(),
                "Sheet Name" => () => sheet.Name,
                _ => () => sheet.SheetNumber,
            };
            // The note is found by unique id; parameter plans find the wall or sheet by element id
            // given as a decimal string.
            var plan = field == "Text"
                ? new FixPlan { Op = "set_text_note", ElementUniqueId = note.UniqueId, Text = "New", MisspelledWord = "Odl", Replacement = "New" }
                : new FixPlan { Op = "set_parameter_string", ElementSourceId = (field == "Comments" ? (Element)wall : sheet).Id.Value.ToString(), ParameterName = field, Value = "New" };

            var done = Apply(doc, plan);
            Assert.Equal(FixApplyStatus.Applied, done.Status);
            Assert.Equal("New", read());
            // The undo plan's MisspelledWord must equal the plan's Replacement ("New" for the
            // note); parameter plans set no Replacement, and the undo value must match that.
            Assert.Equal(plan.Replacement, done.UndoPlan!.MisspelledWord);

            var undone = Apply(doc, done.UndoPlan);
            Assert.Equal(FixApplyStatus.Applied, undone.Status);
            Assert.Equal("Old", read());
        }

        [Theory]
        [InlineData("no element", FixApplyStatus.Skipped, "Element not found")]
        [InlineData("note op on a wall", FixApplyStatus.Skipped, "Element is Wall, not TextNote")]
        [InlineData("Absent", FixApplyStatus.Skipped, "not found on element")]
        [InlineData("Fire Rating", FixApplyStatus.Skipped, "is read-only")]
        [InlineData("Width", FixApplyStatus.Skipped, "is Double, not String")]
        [InlineData("Comments", FixApplyStatus.Skipped, "already matches")]
        [InlineData("", FixApplyStatus.Failed, "Missing parameter_name")]
        [InlineData("unknown op", FixApplyStatus.Failed, "Unknown op: rename")]
        public void PlansThatCannotApplyAreSkippedOrFailedAndChangeNothing(string what, FixApplyStatus status, string message)
        {
            var doc = new Document("fix");
            var wall = doc.Add(new Wall());
            wall.SetParameter("Comments", "Same");
            wall.SetParameter("Fire Rating", "1 hr").IsReadOnly = true;
            wall.SetParameter("Width", 0.5);
            // The value "Same" equals the current Comments value, which gives the "already
            // matches" skip when the parameter is Comments.
            var plan = new FixPlan { Op = "set_parameter_string", ElementUniqueId = wall.UniqueId, ParameterName = what, Value = "Same" };
            // Each variant changes one field of an otherwise identical plan.
            if (what == "no element") plan.ElementUniqueId = "gone";
            if (what == "note op on a wall") plan.Op = "set_text_note";
            if (what == "unknown op") plan.Op = "rename";

            // A missing element, an op that does not fit the element, and an absent, read-only or
            // non-string parameter are all Skipped, as is an unchanged value. An empty parameter
            // name or an unknown op is Failed.
            var result = Apply(doc, plan);
            Assert.Equal(status, result.Status);
            Assert.Contains(message, result.Message);
            Assert.Null(result.UndoPlan);
            // No case, skipped or failed, may change any of the three parameters.
            Assert.Equal(("Same", "1 hr", 0.5), (wall.LookupParameter("Comments").AsString(), wall.LookupParameter("Fire Rating").AsString(), wall.LookupParameter("Width").AsDouble()));
        }
    }
}
