/*
 * Drives browser sign-in end to end against a stub browser put first on PATH. The stub writes the
 * URL it was sent to a per-test log file and answers as the sign-in page. One test goes through
 * WebViewBridge and checks both the posted auth message and the credentials AuthStore keeps. The
 * other runs BrowserLoginFlow directly: a wrong state keeps it waiting until cancelled, and an
 * error ends it unsuccessfully. StandIns supplies the stub folders and a polling wait that the
 * updater tests share.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using SelleLix.RevitPlugin.Auth;
using SelleLix.RevitPlugin.Bridge;
using Xunit;

namespace SelleLix.RevitPlugin.Tests
{
    internal static class StandIns
    {
        /// <summary>A folder under the repository's stubs/, found upward from the test output.</summary>
        public static string Folder(string name)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", name))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs", name);
        }

        public static async Task Until(Func<bool> done)
        {
            // Polls every 50 ms for at most 400 rounds, about 20 s, then checks once more so a
            // late completion still passes.
            for (int i = 0; i < 400 && !done(); i++) await Task.Delay(50);
            Assert.True(done(), "timed out waiting");
        }
    }

    /// <summary>Browser sign-in against stubs/browser/xdg-open, the stand-in browser and sign-in page.</summary>
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// A unique log per test instance, so one test's browser record is never read by another.
        /// </summary>
        private readonly string _log = Path.Combine(Path.GetTempPath(), "browser-" + Guid.NewGuid().ToString("N") + ".log");

        public SignInTests()
        {
            var browser = StandIns.Folder("browser");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepends the stub folder only when it is not already first, so repeated construction
            // does not keep growing PATH.
            if (!path.StartsWith(browser)) Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("SELLELIX_STUB_LOG", _log);
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", null);
            // 30 s is longer than the 20 s Until waits, so the flow does not time out on its own
            // before the polling gives up.
            BrowserLoginFlow.Timeout = TimeSpan.FromSeconds(30);
        }

        public void Dispose()
        {
            foreach (var v in new[] { "LOG", "STATE", "ERROR", "EMAIL", "TENANT_ID", "TENANT_NAME" })
                Environment.SetEnvironmentVariable("SELLELIX_STUB_" + v, null);
            // Clears stored credentials so the next test starts signed out.
            AuthStore.Clear();
        }

        [Fact]
        public async Task SignInMessageStoresThePagesSignInForTheCurrentBackendAndPostsAuth()
        {
            Environment.SetEnvironmentVariable("SELLELIX_STUB_EMAIL", "ann@acme.example");
            Environment.SetEnvironmentVariable("SELLELIX_STUB_TENANT_ID", "t-42");
            Environment.SetEnvironmentVariable("SELLELIX_STUB_TENANT_NAME", "Acme Ltd");
            var posts = new ConcurrentQueue<string>();

            new WebViewBridge(posts.Enqueue).HandleMessage("{\"type\":\"signIn\"}");
            // The post arrives asynchronously, so the test waits for the first one.
            await StandIns.Until(() => !posts.IsEmpty);

            var post = JObject.Parse(Assert.Single(posts));
            Assert.Equal("auth", (string?)post["type"]);
            Assert.True((bool)post["payload"]!["signed_in"]!);
            Assert.Equal("Acme Ltd", (string?)post["payload"]!["tenant_name"]);
            // The log's second space-separated field is the URL the stub requested, and its token
            // query value must equal the key AuthStore saved.
            var sent = HttpUtility.ParseQueryString(new Uri(File.ReadAllText(_log).Split(' ')[1]).Query);
            var creds = AuthStore.Load()!;
            Assert.StartsWith("slx_", creds.ApiKey);
            Assert.Equal(sent["token"], creds.ApiKey);
            Assert.Equal("ann@acme.example", creds.Email);
            Assert.Equal("t-42", creds.TenantId);
            Assert.Equal("Acme Ltd", creds.TenantName);
            // No backend was named, so the default base URL is stored.
            Assert.Equal(AuthStore.DefaultBaseUrl, creds.BaseUrl);
        }

        [Fact]
        public async Task WrongStateGets404AndWaitsOnWhileErrorOrCancellationEndsIt()
        {
            Environment.SetEnvironmentVariable("SELLELIX_STUB_STATE", "stale");
            using var cts = new CancellationTokenSource();
            var login = BrowserLoginFlow.RunAsync("https://app.service.example", cts.Token);
            // A log ending in a newline means the stub has finished its line, whose first field is
            // the status it got back.
            await StandIns.Until(() => File.Exists(_log) && File.ReadAllText(_log).EndsWith("\n"));
            Assert.StartsWith("404 ", File.ReadAllText(_log));
            Assert.False(login.IsCompleted);
            cts.Cancel();
            // Cancellation returns an unsuccessful result with no key rather than throwing.
            var cancelled = await login;
            Assert.False(cancelled.Success);
            Assert.Null(cancelled.ApiKey);

            // Clearing the state lets the next run reach the page, which now reports an error.
            Environment.SetEnvironmentVariable("SELLELIX_STUB_STATE", null);
            Environment.SetEnvironmentVariable("SELLELIX_STUB_ERROR", "access_denied");
            var refused = await BrowserLoginFlow.RunAsync("https://app.service.example");
            Assert.False(refused.Success);
            Assert.Null(refused.ApiKey);
            Assert.Contains("access_denied", refused.Error);
        }
    }
}
