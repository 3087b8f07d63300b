/*
 * Exercises DevEnvironment and AuthStore together. An environment variable gates dev mode, and a
 * stored choice picks Production, Staging or Local. Each backend URL maps to its own credential
 * file and to a frontend URL. The constructor and Dispose clear the variable, so dev mode is off
 * unless a test turns it on. The tests read and write real files under the user's application data
 * folder.
 */
using System;
using System.IO;
using Xunit;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Dev-environment switching and the per-backend credential files.</summary>
    public class EnvironmentTests : IDisposable
    {
        public EnvironmentTests()
        {
            // Each test starts with the flag cleared and Production chosen; tests that need dev
            // mode set the flag themselves.
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", null);
            DevEnvironment.Current = AppEnvironment.Production;
        }

        /// <summary>
        /// Clearing the flag after every test keeps a dev-mode value from leaking into later tests
        /// in the same process.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", null);

        [Fact]
        public void SwitchingEnvironmentMovesCredentialsToThatBackendsFile()
        {
            // The flag is set before choosing Staging, because without dev mode Current reads as
            // Production, as DevModeGatesTheStoredChoice shows.
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", "1");
            DevEnvironment.Current = AppEnvironment.Staging;

            // Save writes to the file of the current backend, here the staging one.
            AuthStore.Save(new AuthCredentials { Email = "a@b.example", ApiKey = "k-staging" });

            Assert.Equal(DevEnvironment.StagingBackend, AuthStore.DefaultBaseUrl);
            Assert.Equal("https://staging.service.example", AuthStore.FrontendUrlFor(AuthStore.DefaultBaseUrl));
            Assert.Equal("k-staging", AuthStore.Load()!.ApiKey);
            Assert.True(AuthStore.IsSignedIn());

            // Switching to Production changes which file Load reads, so the staging credentials
            // are not seen. Clear in production leaves the staging file alone, as the Load after
            // switching back shows.
            DevEnvironment.Current = AppEnvironment.Production;
            Assert.Null(AuthStore.Load());
            AuthStore.Clear();
            DevEnvironment.Current = AppEnvironment.Staging;
            Assert.Equal("a@b.example", AuthStore.Load()!.Email);

            AuthStore.Clear();
            Assert.False(AuthStore.IsSignedIn());
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("1", true)]
        [InlineData("TRUE", true)]
        [InlineData("yes", false)]
        public void DevModeGatesTheStoredChoice(string? flag, bool devMode)
        {
            // Local is chosen while the flag is on, and the flag is then replaced by the case
            // value. The stored choice is only honoured while dev mode reads as on.
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", "1");
            DevEnvironment.Current = AppEnvironment.Local;
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", flag);

            // Per the cases, "1" and "TRUE" turn dev mode on, while null and "yes" leave it off.
            Assert.Equal(devMode, DevEnvironment.IsDevMode);
            Assert.Equal(devMode ? AppEnvironment.Local : AppEnvironment.Production, DevEnvironment.Current);
            Assert.Equal(devMode ? "http://localhost:8000" : DevEnvironment.ProdBackend, DevEnvironment.CurrentBackendUrl);
        }

        [Fact]
        public void StoredChoiceParsesNamesAndNumbersAndFallsBackToProduction()
        {
            Environment.SetEnvironmentVariable("SELLELIX_REVIT_DEV", "1");
            // The choice is a text file that is read when Current is accessed, so rewriting the
            // file changes the next read with no setter call.
            var stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelleLix", "dev-environment.txt");

            // Surrounding whitespace, a newline and lower case are accepted: " staging\n" reads as
            // Staging.
            File.WriteAllText(stateFile, " staging\n");
            Assert.Equal(AppEnvironment.Staging, DevEnvironment.Current);
            // "7" names no environment, and the production backend is expected for it.
            File.WriteAllText(stateFile, "7");
            Assert.Equal(DevEnvironment.ProdBackend, DevEnvironment.CurrentBackendUrl);
            // Unrecognised text also falls back to Production.
            File.WriteAllText(stateFile, "nonsense");
            Assert.Equal(AppEnvironment.Production, DevEnvironment.Current);
        }

        [Theory]
        [InlineData("", "https://app.service.example")]
        [InlineData("http://localhost:8000", "http://localhost:5173")]
        [InlineData("http://127.0.0.1:9000", "http://localhost:5173")]
        [InlineData("https://sellelix-backend-staging.cloud.example", "https://staging.service.example")]
        [InlineData("https://api-dev.service.example", "https://dev.service.example")]
        [InlineData("https://api-conference.service.example", "https://conference.service.example")]
        [InlineData("https://api.service.example", "https://app.service.example")]
        [InlineData("https://acme-backend-eu.example", "https://acme-frontend-eu.example")]
        [InlineData("https://api.acme.example", "https://app.acme.example")]
        [InlineData("https://elsewhere.example", "https://app.service.example")]
        public void FrontendUrlForMapsEachBackendKind(string backend, string frontend)
        {
            Assert.Equal(frontend, AuthStore.FrontendUrlFor(backend));
        }

        [Fact]
        public void ConfigFileIsKeyedByNormalisedBackend()
        {
            // The production backend, with or without a trailing slash, and a null backend both
            // use plain config.json.
            Assert.Equal("config.json", Path.GetFileName(AuthStore.ConfigFilePathFor(DevEnvironment.ProdBackend + "/")));
            Assert.Equal("config.json", Path.GetFileName(AuthStore.ConfigFilePathFor(null)));
            // Other backends get config- plus 8 hex digits; case and the trailing slash are
            // normalised away, so this differently written staging URL yields the same file as
            // StagingBackend.
            var other = AuthStore.ConfigFilePathFor("https://API-staging.service.example/");
            Assert.Matches(@"config-[0-9a-f]{8}\.json$", other);
            Assert.Equal(other, AuthStore.ConfigFilePathFor(DevEnvironment.StagingBackend));
        }

        [Fact]
        public void MalformedOrIncompleteFilesReadAsSignedOutOrCurrentBackend()
        {
            // The folder may not exist yet on a fresh profile, so it is created before the file is
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(AuthStore.ConfigFilePath)!);
            File.WriteAllText(AuthStore.ConfigFilePath, "{ not json");
            Assert.Null(AuthStore.Load());
            Assert.False(AuthStore.IsSignedIn());

            // A file with an api key but no base URL still loads, and the missing backend is
            // filled in with the production one, which is current here.
            File.WriteAllText(AuthStore.ConfigFilePath, "{\"api_key\":\"k\",\"tenant_name\":\"T\"}");
            var creds = AuthStore.Load()!;
            Assert.Equal("T", creds.TenantName);
            Assert.Equal(DevEnvironment.ProdBackend, creds.BaseUrl);
            // Clear deletes the file rather than emptying it.
            AuthStore.Clear();
            Assert.False(File.Exists(AuthStore.ConfigFilePath));
        }
    }
}
