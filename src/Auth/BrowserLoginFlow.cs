/*
 * Runs a loopback browser sign-in. RunAsync binds an HttpListener on a port picked by GetFreePort,
 * then opens the frontend sign-in page in the browser, passing a callback URL, a random state and
 * the machine name. It waits for a request to /callback. Each request is parsed with ParseQuery:
 * if its path, state or payload doesn't match, it gets a 404 page and waiting goes on. A matching
 * request gets a result page built by MakeHtml and sent through RespondAsync, which ends the flow.
 * Waiting stops at Timeout or on caller cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelleLix.RevitPlugin.Auth
{
    /// <summary>
    /// On success this carries the key and identity fields from the callback query; on failure it
    /// carries only Error.
    /// </summary>
    public class BrowserLoginResult
    {
        public bool Success { get; init; }
        /// <summary>
        /// Filled from the "token" query parameter; Email, TenantId and TenantName are copied
        /// unchecked and may be null when absent.
        /// </summary>
        public string? ApiKey { get; init; }
        public string? Email { get; init; }
        public string? TenantId { get; init; }
        public string? TenantName { get; init; }
        public string? Error { get; init; }
    }

    public static class BrowserLoginFlow
    {
        /// <summary>Maximum wait for the user to finish in-browser sign-in + email + tenant selection.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Spin up a 127.0.0.1 HttpListener on a random free port, open the frontend
        /// /auth/revit URL in the user's default browser, and block until the
        /// frontend redirects back with an API key (or the 5-minute timeout fires).
        /// </summary>
        public static async Task<BrowserLoginResult> RunAsync(string frontendUrl, CancellationToken cancellationToken = default)
        {
            var listener = new HttpListener();
            // The port number comes from a short-lived TcpListener and is bound again here, by the
            // HttpListener.
            int port = GetFreePort();
            string prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);

            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                // Failing here returns before the browser is opened, so the user never sees the
                // sign-in page.
                return new BrowserLoginResult { Success = false, Error = $"Could not bind loopback port: {ex.Message}" };
            }

            // 32 hex digits with no dashes; the callback must echo it exactly, as the later
            // comparison is ordinal and case-sensitive.
            string state = Guid.NewGuid().ToString("N");
            string callbackUrl = $"{prefix}callback";
            var device = "";
            // Any failure reading the machine name leaves device empty, and the device parameter
            // is then left out of the URL.
            try { device = Environment.MachineName ?? ""; } catch { }
            // Trailing slashes are trimmed so the path isn't doubled; the callback URL is escaped
            // so its colon and slashes travel as one parameter value.
            string loginUrl = frontendUrl.TrimEnd('/') + "/auth/revit?callback=" + Uri.EscapeDataString(callbackUrl) + "&state=" + Uri.EscapeDataString(state) +
                              (string.IsNullOrEmpty(device) ? "" : "&device=" + Uri.EscapeDataString(device));

            PluginLog.Write($"[Auth] Listening on {prefix}callback, device={device}, opening {loginUrl}");

            try
            {
                // UseShellExecute lets the operating system open the URL in the default browser.
                Process.Start(new ProcessStartInfo { FileName = loginUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Stopped by hand here because the finally block below only guards the wait loop.
                listener.Stop();
                return new BrowserLoginResult { Success = false, Error = $"Could not open browser: {ex.Message}" };
            }

            // The linked source ends the wait on caller cancellation or when Timeout elapses,
            // whichever comes first; Timeout is read once, so changing it later doesn't affect a
            // flow already running.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);

            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    // GetContextAsync doesn't take a token — race it against a cancellation delay.
                    var acceptTask = listener.GetContextAsync();
                    // Completes only when the token is cancelled; Task.WhenAny returns it without
                    // throwing.
                    var cancelTask = Task.Delay(System.Threading.Timeout.Infinite, cts.Token);
                    var winner = await Task.WhenAny(acceptTask, cancelTask);
                    if (winner != acceptTask)
                    {
                        return new BrowserLoginResult { Success = false, Error = "Login cancelled or timed out." };
                    }

                    HttpListenerContext ctx;
                    // Any listener failure ends the whole flow instead of waiting for another
                    // request.
                    try { ctx = await acceptTask; }
                    catch (OperationCanceledException) { return new BrowserLoginResult { Success = false, Error = "Login cancelled." }; }
                    catch (Exception ex) { return new BrowserLoginResult { Success = false, Error = $"Listener error: {ex.Message}" }; }

                    // Keys are matched case-insensitively, so "State" or "TOKEN" are also found.
                    var q = ParseQuery(ctx.Request.Url?.Query ?? "");
                    q.TryGetValue("state", out var recvState);
                    q.TryGetValue("token", out var apiKey);
                    q.TryGetValue("email", out var email);
                    q.TryGetValue("tenant_id", out var tenantId);
                    q.TryGetValue("tenant_name", out var tenantName);
                    q.TryGetValue("error", out var loginError);

                    // Logs only whether the state matched and whether a token is present, not
                    // their values.
                    PluginLog.Write($"[Auth] listener got {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} " +
                        $"state_match={recvState == state} has_token={!string.IsNullOrEmpty(apiKey)} " +
                        $"error={loginError ?? "-"}");

                    // Ignore stray requests (favicon, prefetch) that don't match our callback path or carry matching state.
                    if (ctx.Request.Url?.AbsolutePath != "/callback" || recvState != state || (string.IsNullOrEmpty(apiKey) && string.IsNullOrEmpty(loginError)))
                    {
                        // For example, a browser fetching /favicon.ico gets this page; the loop
                        // then goes on under the same deadline, so a later valid callback is still
                        // accepted.
                        await RespondAsync(ctx, 404, MakeHtml("Not found", "This sign-in link doesn't match the pending Revit login. Return to Revit and try again.", false));
                        continue;
                    }

                    BrowserLoginResult result;
                    string html;
                    // When a callback carries both error and token, the error wins and no key is
                    // returned.
                    if (!string.IsNullOrEmpty(loginError))
                    {
                        result = new BrowserLoginResult { Success = false, Error = $"Authorization cancelled or failed: {loginError}" };
                        html = MakeHtml("Authorization cancelled", "You can return to Revit and try again.", false);
                    }
                    else
                    {
                        result = new BrowserLoginResult
                        {
                            Success = true,
                            ApiKey = apiKey,
                            Email = email,
                            TenantId = tenantId,
                            TenantName = tenantName,
                        };
                        html = MakeHtml("Connected to Revit", "Navigate back to Revit to continue.", true, webappUrl: frontendUrl);
                    }

                    // The page is written before returning so the browser shows it; RespondAsync
                    // swallows write errors, so the result is returned even if the browser has
                    // gone.
                    await RespondAsync(ctx, 200, html);
                    return result;
                }

                // Reached when cancellation lands while a stray request is handled and the loop
                // condition is checked again.
                return new BrowserLoginResult { Success = false, Error = "Login cancelled or timed out." };
            }
            finally
            {
                // Errors from Stop are ignored so they can't replace the result being returned.
                try { listener.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Content length is the UTF-8 byte count, not the character count, so non-ASCII text is
        /// not cut short; closing the output stream completes the response.
        /// </summary>
        private static async Task RespondAsync(HttpListenerContext ctx, int status, string html)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(html);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch { }
        }

        /// <summary>
        /// Binding port 0 makes the operating system assign an unused port; it is released right
        /// away so HttpListener can bind it.
        /// </summary>
        private static int GetFreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Example: "?state=ab&amp;token=x%2By&amp;flag" gives state "ab", token "x+y" and flag "".
        /// A literal '+' stays '+', not a space, and on duplicate keys the last one wins.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return result;
            if (query.StartsWith("?")) query = query.Substring(1);
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) { result[Uri.UnescapeDataString(pair)] = ""; continue; }
                string k = Uri.UnescapeDataString(pair.Substring(0, eq));
                string v = Uri.UnescapeDataString(pair.Substring(eq + 1));
                result[k] = v;
            }
            return result;
        }

        /// <summary>
        /// Success uses a teal accent and check mark, failure a red accent and warning sign; title
        /// and subtitle are HTML-encoded, and doubled braces give literal CSS braces in the
        /// interpolated string.
        /// </summary>
        private static string MakeHtml(string title, string subtitle, bool success, string? webappUrl = null)
        {
            string accent = success ? "#0d9488" : "#dc2626";
            string icon = success ? "&#10003;" : "&#9888;";

            // Only emit the CTA when it's a tidy http(s) URL — avoids surprising
            // javascript: / data: schemes in case the URL ever drifts in.
            string safeHref = "";
            bool hasCta = false;
            if (success && !string.IsNullOrEmpty(webappUrl))
            {
                if (webappUrl!.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    webappUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Encoding keeps quote characters in the URL from closing the single-quoted
                    // href attribute.
                    safeHref = WebUtility.HtmlEncode(webappUrl);
                    hasCta = true;
                }
            }

            var cta = hasCta
                ? $"<a class='cta' href='{safeHref}' target='_blank' rel='noopener noreferrer'>Open SelleLix in browser</a>"
                : "";

            return $@"<!doctype html>
<html><head><meta charset='utf-8'><title>SelleLix</title>
<style>
  body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
         background: #fafafa; display: flex; align-items: center; justify-content: center;
         height: 100vh; margin: 0; }}
  .card {{ background: white; padding: 40px 56px; border-radius: 12px; box-shadow: 0 1px 3px rgba(0,0,0,0.08);
          text-align: center; max-width: 440px; }}
  .icon {{ font-size: 48px; color: {accent}; line-height: 1; margin-bottom: 16px; }}
  h1 {{ color: #111; font-size: 20px; margin: 0 0 8px; font-weight: 600; }}
  p {{ color: #666; font-size: 14px; margin: 0; line-height: 1.5; }}
  .cta {{ display: inline-block; margin-top: 24px; padding: 8px 16px;
          font-size: 13px; font-weight: 500; color: #0f766e;
          background: #fff; border: 1px solid #ccfbf1; border-radius: 6px;
          text-decoration: none; transition: background-color 0.15s; }}
  .cta:hover {{ background: #f0fdfa; }}
</style></head>
<body><div class='card'>
  <div class='icon'>{icon}</div>
  <h1>{WebUtility.HtmlEncode(title)}</h1>
  <p>{WebUtility.HtmlEncode(subtitle)}</p>
  {cta}
</div></body></html>";
        }
    }
}
