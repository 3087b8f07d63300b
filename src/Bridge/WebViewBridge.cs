using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelleLix.RevitPlugin.Auth;
using SelleLix.RevitPlugin.Models;
using SelleLix.RevitPlugin.Navigation;
using SelleLix.RevitPlugin.Qaqc;

namespace SelleLix.RevitPlugin.Bridge
{
    /// <summary>
    /// Message bridge between the panel's page and the add-in. Page messages are
    /// {"type": …, "payload": {…}} and are dispatched on their type; posts go back in the same
    /// shape. Work that needs a document is queued on PluginState.BridgeHandler and runs when
    /// PluginState.BridgeEvent fires. Free of WPF: the pane hands in the sender and the windows.
    /// </summary>
    public class WebViewBridge
    {
        private readonly Action<string> _send;

        public WebViewBridge(Action<string> send)
        {
            _send = send;
        }

        /// <summary>Set by the pane: shows the sign-in progress window and returns the token its
        /// Cancel button cancels, with a call that closes the window.</summary>
        public Func<(CancellationToken token, Action close)>? ShowSignInProgress { get; set; }

        /// <summary>Set by the pane: opens the account window as a dialog.</summary>
        public Action? ShowAccount { get; set; }

        /// <summary>Set by the pane: reloads the panel after a sign-in.</summary>
        public Action? Reload { get; set; }

        public void Post(string type, object? payload)
        {
            _send(JsonConvert.SerializeObject(new Dictionary<string, object?> { ["type"] = type, ["payload"] = payload }));
        }

        public static object? BuildActiveViewPayload(View? view)
        {
            if (view == null) return null;
            return new Dictionary<string, object?>
            {
                ["id"] = view.Id.IdValue(),
                ["name"] = view.Name,
                ["view_type"] = view.ViewType.ToString()
            };
        }

        /// <summary>
        /// Entry point for every page message. Unknown or malformed messages are logged and
        /// dropped; a failing handler is logged and never reaches the host.
        /// </summary>
        public void HandleMessage(string json)
        {
            string? type = null;
            try
            {
                var msg = JObject.Parse(json);
                type = (string?)msg["type"];
                var payload = msg["payload"] as JObject ?? new JObject();
                switch (type)
                {
                    case "navigate":
                        RevitNavigator.ScheduleNavigation(new RevitNavigator.NavRequest
                        {
                            IssueId = (string?)payload["issue_id"] ?? "",
                            UniqueId = (string?)payload["unique_id"] ?? "",
                            FallbackElementSourceId = (string?)payload["source_id"],
                            SurfaceMissingElementWarning = true
                        });
                        break;
                    case "applyFixes":
                        var fixes = ((JArray?)payload["fixes"] ?? new JArray())
                            .Select(f => ((string?)f["issue_id"] ?? "", f["plan"]?.ToObject<FixPlan>())).ToList();
                        Queue(app => Post("fixResults", ApplyFixes(app.ActiveUIDocument.Document, fixes)));
                        break;
                    case "runChecks":
                        var codes = ((JArray?)payload["codes"] ?? new JArray()).Select(c => (string?)c ?? "").ToList();
                        Queue(app => Post("checkResults", RunChecks(app.ActiveUIDocument.Document, codes)));
                        break;
                    case "extract":
                        Queue(app => Post("extraction", new LocalElementExtractor(app.ActiveUIDocument.Document).ExtractAll()));
                        break;
                    case "signIn":
                        _ = SignInAsync();
                        break;
                    case "openAccount":
                        ShowAccount?.Invoke();
                        break;
                    default:
                        PluginLog.Write($"[Bridge] dropped message of unknown type {type ?? "(none)"}");
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Bridge] dropped message type={type ?? "(none)"}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void Queue(Action<UIApplication> work)
        {
            if (PluginState.BridgeHandler == null || PluginState.BridgeEvent == null)
            {
                PluginLog.Write("[Bridge] no bridge event yet; request dropped");
                return;
            }
            PluginState.BridgeHandler.Enqueue(work);
            PluginState.BridgeEvent.Raise();
        }

        // Each fix in its own transaction: kept when Applied, rolled back otherwise, so a failed
        // op leaves no partial change.
        private static List<FixApplyResult> ApplyFixes(Document doc, List<(string issueId, FixPlan? plan)> fixes)
        {
            var executor = new FixExecutor(doc);
            var results = new List<FixApplyResult>();
            foreach (var (issueId, plan) in fixes)
            {
                using var t = new Transaction(doc, "SelleLix fix " + issueId);
                t.Start();
                var result = executor.Apply(issueId, plan!);
                if (result.Status == FixApplyStatus.Applied) t.Commit(); else t.RollBack();
                results.Add(result);
            }
            return results;
        }

        private static List<QaqcRunResult> RunChecks(Document doc, List<string> codes)
        {
            var results = new List<QaqcRunResult>();
            foreach (var code in codes)
            {
                try { results.Add(QaqcChecks.Run(doc, code)); }
                catch (Exception ex)
                {
                    results.Add(new QaqcRunResult { CheckId = code, Summary = $"ERROR {ex.GetType().Name}: {ex.Message}" });
                }
            }
            return results;
        }

        // Waits for the browser sign-in, stores the key for the current backend and reloads the
        // panel; a failure posts its error instead.
        private async Task SignInAsync()
        {
            var (token, close) = ShowSignInProgress?.Invoke() ?? (CancellationToken.None, () => { });
            try
            {
                var baseUrl = AuthStore.DefaultBaseUrl;
                var result = await BrowserLoginFlow.RunAsync(AuthStore.FrontendUrlFor(baseUrl), token);
                if (!result.Success)
                {
                    Post("auth", new Dictionary<string, object?> { ["signed_in"] = false, ["error"] = result.Error });
                    return;
                }
                AuthStore.Save(new AuthCredentials
                {
                    Email = result.Email,
                    ApiKey = result.ApiKey,
                    TenantId = result.TenantId,
                    TenantName = result.TenantName,
                    BaseUrl = baseUrl
                });
                Post("auth", new Dictionary<string, object?> { ["signed_in"] = true, ["email"] = result.Email, ["tenant_name"] = result.TenantName });
                Reload?.Invoke();
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Bridge] sign-in failed: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                close();
            }
        }
    }
}
