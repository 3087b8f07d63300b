/*
 * Finds the element a fix plan points at in a Revit document and changes either a text note's text
 * or a string-valued parameter. It returns a result with a status, a message and, when something
 * changed, an inverse plan plus before/after state. Apply is the entry point: it resolves the
 * element by UniqueId first and then by numeric id, dispatches on the plan's op string, and turns
 * handler exceptions into Failed results. Sheet name and number go through typed properties
 * instead of the generic parameter path. Each successful change builds an undo plan using the same
 * ops, so passing it back to Apply restores the prior value.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using SelleLix.RevitPlugin.Models;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Applies a fix plan to Revit. Each fix runs inside a transaction.
    /// Returns a result for the event log + review panel.
    /// </summary>
    public class FixExecutor
    {
        /// <summary>
        /// Every lookup and edit goes through this document; it is set once in the constructor.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// A null document throws here, so no later method has to check it.
        /// </summary>
        public FixExecutor(Document doc) { _doc = doc ?? throw new ArgumentNullException(nameof(doc)); }

        /// <summary>Apply one fix plan. Assumes caller already opened a transaction.</summary>
        public FixApplyResult Apply(string issueId, FixPlan plan)
        {
            // A null plan is Failed rather than Skipped, and like every non-applied result it
            // carries no undo plan or state.
            if (plan == null)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Failed, "Null fix plan",
                    null, null, null);
            }

            var elem = ResolveElement(plan);
            // An element that cannot be found is Skipped, and the message names both identifiers
            // so the log shows what was tried.
            if (elem == null)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    $"Element not found (unique_id={plan.ElementUniqueId}, source_id={plan.ElementSourceId})",
                    null, null, null);
            }

            // Only the op handlers are inside this try, so a Revit error raised by a setter comes
            // back as a Failed result and not as an exception.
            try
            {
                // Ops match exactly and case-sensitively; any other string, such as
                // "Set_Text_Note", reaches the default branch.
                switch (plan.Op)
                {
                    case "set_text_note":
                        return ApplyTextNote(issueId, elem, plan);
                    case "set_parameter_string":
                        return ApplyParameterString(issueId, elem, plan);
                    default:
                        return new FixApplyResult(issueId, FixApplyStatus.Failed,
                            "Unknown op: " + plan.Op,
                            null, null, null);
                }
            }
            catch (Exception ex)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Failed,
                    ex.GetType().Name + ": " + ex.Message,
                    null, null, null);
            }
        }

        /// <summary>
        /// Returns null when neither identifier resolves to an element.
        /// </summary>
        private Element ResolveElement(FixPlan plan)
        {
            // Prefer stable UniqueId
            if (!string.IsNullOrWhiteSpace(plan.ElementUniqueId))
            {
                // The string overload of GetElement looks up by UniqueId; if nothing matches, the
                // numeric id is still tried instead of returning null at once.
                var byUid = _doc.GetElement(plan.ElementUniqueId);
                if (byUid != null) return byUid;
            }

            // Fall back to numeric ElementId
            if (!string.IsNullOrWhiteSpace(plan.ElementSourceId)
                && long.TryParse(plan.ElementSourceId, out var id))
            {
                // A source id such as "123456" parses to the long 123456 and is converted through
                // ElementIdCompat. Text that is not numeric, such as "abc", skips this branch, and
                // any exception from conversion or lookup is swallowed so the method returns null.
                try
                {
                    return _doc.GetElement(ElementIdCompat.ToElementId(id));
                }
                catch { }
            }
            return null;
        }

        private FixApplyResult ApplyTextNote(string issueId, Element elem, FixPlan plan)
        {
            // Only TextNote elements are edited; any other element is Skipped, and the message
            // gives its actual type name.
            var tn = elem as TextNote;
            if (tn == null)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Element is " + elem.GetType().Name + ", not TextNote",
                    null, null, null);
            }

            // A null target and a null current text both become empty, so clearing an
            // already-empty note is Skipped as already matching.
            var newText = plan.Text ?? "";
            var oldText = tn.Text ?? "";
            if (oldText == newText)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "TextNote already matches target text",
                    null, null, null);
            }

            // The assignment depends on the transaction the caller has already opened.
            tn.Text = newText;

            // The undo plan writes the old text back and swaps MisspelledWord with Replacement,
            // reversing both the edit and its metadata. Its identifiers are copied from the
            // incoming plan, not read from the element.
            var undoPlan = new FixPlan
            {
                Op = "set_text_note",
                ElementUniqueId = plan.ElementUniqueId,
                ElementSourceId = plan.ElementSourceId,
                Text = oldText,
                MisspelledWord = plan.Replacement,
                Replacement = plan.MisspelledWord,
            };
            // Text notes record their state under the key "Text", while parameter ops use
            // "parameter_name" and "value".
            var oldState = new Dictionary<string, object> { ["Text"] = oldText };
            var newState = new Dictionary<string, object> { ["Text"] = newText };

            return new FixApplyResult(issueId, FixApplyStatus.Applied,
                "Text: " + Truncate(oldText) + " → " + Truncate(newText),
                undoPlan, oldState, newState);
        }

        private FixApplyResult ApplyParameterString(string issueId, Element elem, FixPlan plan)
        {
            // A plan without a parameter name is Failed rather than Skipped because the plan
            // itself is incomplete.
            if (string.IsNullOrWhiteSpace(plan.ParameterName))
            {
                return new FixApplyResult(issueId, FixApplyStatus.Failed,
                    "Missing parameter_name", null, null, null);
            }

            // A null target value means writing an empty string.
            var newValue = plan.Value ?? "";

            // ── Sheet-specific: Revit's built-in Name and ViewSheetNumber ──
            // Sheets expose these as read-only parameters (the .Set() call
            // is silently ignored), so we have to use the typed properties.
            if (elem is ViewSheet vs)
            {
                // Only the exact names "Sheet Name" and "Sheet Number" are redirected; any other
                // name on a sheet falls through to the generic lookup.
                if (plan.ParameterName == "Sheet Name")
                {
                    return ApplySheetName(issueId, vs, plan, newValue);
                }
                if (plan.ParameterName == "Sheet Number")
                {
                    return ApplySheetNumber(issueId, vs, plan, newValue);
                }
            }

            // ── Generic: normal LookupParameter path ──
            var p = elem.LookupParameter(plan.ParameterName);
            // The checks run in a fixed order: missing, then read-only, then wrong storage type.
            // Each one Skips with its own reason.
            if (p == null)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Parameter \"" + plan.ParameterName + "\" not found on element",
                    null, null, null);
            }
            if (p.IsReadOnly)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Parameter \"" + plan.ParameterName + "\" is read-only",
                    null, null, null);
            }
            // A parameter stored as Double, for example, is reported as "is Double, not String".
            if (p.StorageType != StorageType.String)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    $"Parameter \"{plan.ParameterName}\" is {p.StorageType}, not String",
                    null, null, null);
            }

            // A null AsString result counts as empty, so setting an unset parameter to "" is
            // Skipped as already matching.
            var oldValue = p.AsString() ?? "";
            if (oldValue == newValue)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Parameter \"" + plan.ParameterName + "\" already matches target value",
                    null, null, null);
            }

            // The log lines bracket the Set call, so a first line with no following "OK" in the
            // log means Set threw.
            PluginLog.Write($"[FixExecutor] param.Set ({plan.ParameterName}) on {elem.GetType().Name} ({elem.Id})");
            p.Set(newValue);
            PluginLog.Write("[FixExecutor] param.Set OK");

            // The undo plan reuses the same op with the old value and swaps the word pair, so
            // applying it takes this same path back.
            var undoPlan = new FixPlan
            {
                Op = "set_parameter_string",
                ElementUniqueId = plan.ElementUniqueId,
                ElementSourceId = plan.ElementSourceId,
                ParameterName = plan.ParameterName,
                Value = oldValue,
                MisspelledWord = plan.Replacement,
                Replacement = plan.MisspelledWord,
            };
            var oldState = new Dictionary<string, object>
            {
                ["parameter_name"] = plan.ParameterName,
                ["value"] = oldValue,
            };
            var newState = new Dictionary<string, object>
            {
                ["parameter_name"] = plan.ParameterName,
                ["value"] = newValue,
            };

            return new FixApplyResult(issueId, FixApplyStatus.Applied,
                $"{plan.ParameterName}: {Truncate(oldValue)} → {Truncate(newValue)}",
                undoPlan, oldState, newState);
        }

        /// <summary>Update the sheet's Name via its typed .Name property.</summary>
        private FixApplyResult ApplySheetName(string issueId, ViewSheet sheet, FixPlan plan, string newValue)
        {
            // A null sheet name counts as empty, as in the generic parameter path.
            var oldValue = sheet.Name ?? "";
            if (oldValue == newValue)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Sheet Name already matches target value",
                    null, null, null);
            }

            PluginLog.Write($"[FixExecutor] sheet.Name = '{newValue}' on sheet {sheet.SheetNumber} ({sheet.Id})");
            sheet.Name = newValue;
            PluginLog.Write("[FixExecutor] sheet.Name OK");

            // The undo plan still uses set_parameter_string with "Sheet Name", so applying it
            // routes back through this method instead of the generic lookup.
            var undoPlan = new FixPlan
            {
                Op = "set_parameter_string",
                ElementUniqueId = plan.ElementUniqueId,
                ElementSourceId = plan.ElementSourceId,
                ParameterName = "Sheet Name",
                Value = oldValue,
                MisspelledWord = plan.Replacement,
                Replacement = plan.MisspelledWord,
            };
            var oldState = new Dictionary<string, object>
            {
                ["parameter_name"] = "Sheet Name",
                ["value"] = oldValue,
            };
            var newState = new Dictionary<string, object>
            {
                ["parameter_name"] = "Sheet Name",
                ["value"] = newValue,
            };
            return new FixApplyResult(issueId, FixApplyStatus.Applied,
                "Sheet Name: " + Truncate(oldValue) + " → " + Truncate(newValue),
                undoPlan, oldState, newState);
        }

        /// <summary>Update the sheet's number via its typed .SheetNumber property.</summary>
        private FixApplyResult ApplySheetNumber(string issueId, ViewSheet sheet, FixPlan plan, string newValue)
        {
            // This mirrors ApplySheetName but works on the SheetNumber property, and its log line
            // identifies the sheet by name instead.
            var oldValue = sheet.SheetNumber ?? "";
            if (oldValue == newValue)
            {
                return new FixApplyResult(issueId, FixApplyStatus.Skipped,
                    "Sheet Number already matches target value",
                    null, null, null);
            }

            PluginLog.Write($"[FixExecutor] sheet.SheetNumber = '{newValue}' on sheet {sheet.Name} ({sheet.Id})");
            sheet.SheetNumber = newValue;
            PluginLog.Write("[FixExecutor] sheet.SheetNumber OK");

            // Like the name case, "Sheet Number" in the undo plan routes the reversal back through
            // this typed setter.
            var undoPlan = new FixPlan
            {
                Op = "set_parameter_string",
                ElementUniqueId = plan.ElementUniqueId,
                ElementSourceId = plan.ElementSourceId,
                ParameterName = "Sheet Number",
                Value = oldValue,
                MisspelledWord = plan.Replacement,
                Replacement = plan.MisspelledWord,
            };
            var oldState = new Dictionary<string, object>
            {
                ["parameter_name"] = "Sheet Number",
                ["value"] = oldValue,
            };
            var newState = new Dictionary<string, object>
            {
                ["parameter_name"] = "Sheet Number",
                ["value"] = newValue,
            };
            return new FixApplyResult(issueId, FixApplyStatus.Applied,
                "Sheet Number: " + Truncate(oldValue) + " → " + Truncate(newValue),
                undoPlan, oldState, newState);
        }

        /// <summary>
        /// Formats values for result messages: the value is wrapped in quotes, and null or empty
        /// becomes "&lt;empty&gt;". A string of max characters or fewer is shown whole. Longer
        /// strings keep max-1 characters plus an ellipsis; with the default 40, a 50-character
        /// value shows its first 39 characters and "…".
        /// </summary>
        private static string Truncate(string s, int max = 40)
        {
            if (string.IsNullOrEmpty(s)) return "<empty>";
            return s.Length <= max ? "\"" + s + "\"" : "\"" + s.Substring(0, max - 1) + "…\"";
        }
    }
}
