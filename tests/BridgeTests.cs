/*
 * Drives a WebViewBridge the way the web page does. Each test builds a small model, opens it in
 * the shared UI application and sends JSON messages through HandleMessage. It then raises idling
 * so the queued work runs, and checks both the model and the JSON the bridge posted back. Every
 * posted string is parsed and kept in order in a list owned by the test instance, so LastPayload
 * reads the newest payload of a given type.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using SelleLix.RevitPlugin.Bridge;
using Xunit;
using static SelleLix.RevitPlugin.Tests.Model;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Page messages through the bridge to their posted results.</summary>
    public class BridgeTests
    {
        private readonly List<JObject> _posts = new List<JObject>();
        private readonly WebViewBridge _bridge;

        /// <summary>
        /// The post callback parses each outgoing string as a JSON object, so a post that is not an
        /// object makes JObject.Parse throw inside the bridge call.
        /// </summary>
        public BridgeTests() { _bridge = new WebViewBridge(json => _posts.Add(JObject.Parse(json))); }

        private void Send(string type, JObject payload) =>
            _bridge.HandleMessage(new JObject { ["type"] = type, ["payload"] = payload }.ToString());

        /// <summary>
        /// Last throws when no post of that type exists, so a missing result fails the test instead
        /// of yielding null.
        /// </summary>
        private JToken LastPayload(string type) => _posts.Last(p => (string?)p["type"] == type)["payload"]!;

        [Fact]
        public void NavigateSelectsTheElementAfterTheIdles()
        {
            var doc = new Document("Nav");
            var plan = doc.Add(new View { Name = "Level 1" });
            var pipe = doc.Pipe(P(0, 0), P(10, 0));
            var uidoc = doc.Open(plan);

            // The unique id matches no element, so the pipe can only be found through source_id,
            // its element id number.
            Send("navigate", new JObject { ["issue_id"] = "I-1", ["unique_id"] = "gone", ["source_id"] = pipe.Id.Value });
            // Navigation is queued and only runs on idles; three are raised so the selection has
            // settled before it is checked.
            for (int i = 0; i < 3; i++) Revit.RaiseIdling();

            Assert.Equal(new[] { pipe.Id }, uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void AppliedFixesPostUndoPlansThatRestoreTheOldValues()
        {
            var doc = new Document("Fixes");
            var note = doc.Add(new TextNote { Text = "Teh note" });
            var sheet = doc.Add(new ViewSheet { Name = "Old name", SheetNumber = "A1" });
            doc.Open();

            // Three plans go in one message: a note found by unique id, a sheet parameter found by
            // its element id as a string, and one whose ids match nothing, which should come back
            // Skipped without stopping the other two.
            Send("applyFixes", new JObject
            {
                ["fixes"] = new JArray(
                    new JObject { ["issue_id"] = "T", ["plan"] = new JObject { ["op"] = "set_text_note", ["unique_id"] = note.UniqueId, ["text"] = "The note" } },
                    new JObject { ["issue_id"] = "S", ["plan"] = new JObject { ["op"] = "set_parameter_string", ["source_id"] = sheet.Id.Value.ToString(), ["parameter_name"] = "Sheet Name", ["value"] = "New name" } },
                    new JObject { ["issue_id"] = "M", ["plan"] = new JObject { ["op"] = "set_text_note", ["unique_id"] = "missing", ["source_id"] = "999999" } })
            });
            // One idle runs the whole batch, and the results keep the order of the request.
            Revit.RaiseIdling();

            var results = (JArray)LastPayload("fixResults");
            Assert.Equal(new[] { "Applied", "Applied", "Skipped" }, results.Select(r => (string?)r["status"]));
            Assert.Equal(("The note", "New name"), (note.Text, sheet.Name));

            // Only the two applied results are sent back, each with its undo_plan as the plan
            // under its own issue id, and the old text and sheet name must return.
            Send("applyFixes", new JObject
            {
                ["fixes"] = new JArray(results.Take(2).Select(r => new JObject { ["issue_id"] = r["issue_id"], ["plan"] = r["undo_plan"] }))
            });
            Revit.RaiseIdling();

            Assert.Equal(("Teh note", "Old name"), (note.Text, sheet.Name));
        }

        [Fact]
        public void ChecksAndExtractionArePostedFromTheModel()
        {
            var doc = new Document("Checks");
            doc.Sys<PipingSystem>("CW 1");
            var pipe = doc.Pipe(P(0, 0), P(10, 0));
            doc.Open();

            // RVT-XX-00 is not a known code; it still gets the second result, with a summary
            // starting "ERROR ArgumentException", so one bad code does not block the others.
            Send("runChecks", new JObject { ["codes"] = new JArray("RVT-PL-03", "RVT-XX-00") });
            Send("extract", new JObject());
            Revit.RaiseIdling();

            var checks = (JArray)LastPayload("checkResults");
            Assert.Equal("RVT-PL-03", (string?)checks[0]["check_id"]);
            // The pipe has no system and CW 1 has no elements, so each issue title counts 1.
            Assert.Equal(new[] { "Elements not assigned to any piping system (1)", "Empty piping systems (1)" },
                checks[0]["issues"]!.Select(i => (string?)i["title"]));
            Assert.StartsWith("ERROR ArgumentException", (string?)checks[1]["summary"]);
            var extracted = LastPayload("extraction")["elements"]!.Single();
            Assert.Equal(pipe.UniqueId, (string?)extracted["unique_id"]);
        }

        [Fact]
        public void MalformedOrUnknownMessagesChangeNothing()
        {
            var doc = new Document("Malformed");
            var note = doc.Add(new TextNote { Text = "kept" });
            doc.Open();

            // Four kinds of bad input follow: text that is not JSON, JSON that is a string rather
            // than an object, an unknown message type, and a fixes field that is not an array;
            // none may post anything or change the note.
            _bridge.HandleMessage("{ not json");
            _bridge.HandleMessage("\"applyFixes\"");
            Send("selfDestruct", new JObject());
            Send("applyFixes", new JObject { ["fixes"] = "not a list" });
            Revit.RaiseIdling();

            Assert.Equal("kept", note.Text);
            Assert.Empty(_posts);
        }
    }
}
