using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.UpdateServices.UpdateAgent;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Xunit;

namespace Obrotro.UpdateServices.Tests
{
    /// <summary>
    /// Registry values, keydata.json and the event log files are machine-wide state. Each test
    /// undoes its changes before it ends.
    /// </summary>
    public class UpdateAgentTests
    {
        private const string AgentKey = @"SOFTWARE\Obrotro\VirtualDesktopAgent";
        private const string PolicyKey = @"SOFTWARE\Policies\Obrotro\VirtualDesktopAgent";
        private const string InstallManagerKey = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent\InstallManager";
        private const string WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
        private const string AgentSource = "Obrotro VDA Upgrade Agent Service";

        // Where KeyUtils looks for keydata.json on a host without WMI: its fallback folder beside the assembly.
        private static readonly string KeyDataPath = Path.Combine(
            Path.GetDirectoryName(typeof(ApiClientBase).Assembly.Location) + "\\Policy", "BrokerAgentInfo", "keydata.json");

        public UpdateAgentTests()
        {
            // Log must be initialized before the agent code logs through it.
            TestLog.Init();
        }

        /// <summary>
        /// The library's caller: hands in the "ProxyForRest" client, whose handler plays the update controller.
        /// </summary>
        private sealed class ControllerFactory : IHttpClientFactory
        {
            /// <summary>
            /// Records each request as "METHOD uri signed|unsigned body". It answers from the queue
            /// in call order, then with an empty 200.
            /// </summary>
            private sealed class Handler : HttpMessageHandler
            {
                public readonly List<string> Requests = new List<string>();
                public readonly Queue<HttpResponseMessage> Answers = new Queue<HttpResponseMessage>();

                protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    // The body is read here, before the caller can dispose the content.
                    var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync();
                    var signed = request.Headers.Authorization?.Scheme == "CWSAuth" ? "signed" : "unsigned";
                    Requests.Add($"{request.Method} {request.RequestUri} {signed} {body}");
                    return Answers.Count > 0 ? Answers.Dequeue() : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(string.Empty) };
                }
            }

            private readonly Handler m_Handler = new Handler();

            public List<string> Requests => m_Handler.Requests;

            public ControllerFactory Answer(HttpStatusCode status, string body)
            {
                m_Handler.Answers.Enqueue(new HttpResponseMessage(status) { Content = new StringContent(body) });
                return this;
            }

            public HttpClient CreateClient(string name)
            {
                // Checks that the library asks for the client by this name.
                Assert.Equal("ProxyForRest", name);
                // Passing false keeps the shared handler alive when a client is disposed. Requests
                // then spans every client the library creates.
                return new HttpClient(m_Handler, false);
            }
        }

        private sealed class KeyDataFile : IDisposable
        {
            public KeyDataFile(string siteAddress, string privateKey = "secret")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyDataPath));
                // Values go into the JSON unescaped, so they must hold no quotes or backslashes.
                File.WriteAllText(KeyDataPath, $"{{\"SiteAddress\":\"{siteAddress}\",\"PrivateKey\":\"{privateKey}\",\"CustomerId\":\"customer-1\",\"VdaInstanceId\":\"instance-1\",\"VirtualSiteId\":\"site-1\"}}");
            }

            public void Dispose() => File.Delete(KeyDataPath);
        }

        [Fact]
        public void CustomLogger_TracesThroughTheVdaUpgradeAgentModule()
        {
            using (var trace = new TraceCapture())
            {
                CustomLogger.TraceWarn("agent line");

                // The module, level, caller member, caller file and line all come from the
                // CustomLogger call above.
                Assert.Matches(@"VdaUpgradeAgent Warning: \[CustomLogger_TracesThroughTheVdaUpgradeAgentModule\]\[.*UpdateAgentTests\.cs\]\[\d+\]: agent line", trace.Text);
            }
        }

        [Fact]
        public void VersionHelper_ReadsTheRegistry_AndTriggerFailureThrowsWhenItsFlagIsSet()
        {
            // Must be the key that UpdateAgentForcedFailureRoot names, since the reads below go
            // through that constant.
            const string failures = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent\ForcedFailure";
            using (new RegistryValue(AgentKey, "Version", "7.1"))
            using (new RegistryValue(failures, DebugUtility.ForcedFailure.ServiceStartFailure, 1))
            {
                Assert.Equal("7.1", VersionHelper.GetStringRegistryKeyValue(AgentKey, "Version"));
                // A missing key gives null rather than an exception.
                Assert.Null(VersionHelper.GetStringRegistryKeyValue(AgentKey + @"\Missing", "Version"));
                Assert.Equal(1, VersionHelper.GetRegistryKeyValue(DebugUtility.ForcedFailure.UpdateAgentForcedFailureRoot, DebugUtility.ForcedFailure.ServiceStartFailure, 0));
                // An unset flag falls back to the default 0.
                Assert.Equal(0, VersionHelper.GetRegistryKeyValue(DebugUtility.ForcedFailure.UpdateAgentForcedFailureRoot, DebugUtility.ForcedFailure.ServiceStopFailure, 0));

                Assert.Throws<InvalidOperationException>(() => DebugUtility.TriggerFailure(DebugUtility.ForcedFailure.ServiceStartFailure));
                // Its flag is unset, so this call must not throw.
                DebugUtility.TriggerFailure(DebugUtility.ForcedFailure.ServiceStopFailure);
            }
        }

        /// <summary>
        /// Each row gives the registry setting, the policy, the expected host:port and the event
        /// that must be written.
        /// </summary>
        [Theory]
        [InlineData(null, "policyhost:8080", "policyhost:8080", EventIds.ProxyConfigHostPort)]
        [InlineData("http://registryhost:3128", null, "registryhost:3128", EventIds.ProxyConfigHostPort)]
        [InlineData("socks5://sockshost:1080", null, null, EventIds.UnsupportedProtocol)]
        [InlineData("registryhost", null, null, EventIds.WrongProxyFormat)]
        [InlineData("registryhost:port", null, null, EventIds.ParseProxyHostPortFailure)]
        [InlineData("PROXY pac1:8081; PROXY pac2:8082; DIRECT", null, "pac1:8081", EventIds.ProxyViaPacSuccess)]
        [InlineData("DIRECT", null, null, EventIds.ProxyViaPacDirect)]
        [InlineData("missing.pac", null, null, EventIds.ProxyViaPacQueryFailure)]
        public void ReadProxyInformation_FollowsThePolicyThenTheRegistrySetting(string registry, string policy, string expectedProxy, EventIds expectedEvent)
        {
            var pacFile = Path.Combine(Path.GetTempPath(), "obrotro-test.pac");
            // In the PAC rows, the script returns the row's text for hosts under .example.com and
            // not under .local. cdn.example.com matches, so the first PROXY entry is used, and
            // DIRECT gives no proxy.
            if (registry?.Contains("PROXY") == true || registry == "DIRECT")
            {
                File.WriteAllText(pacFile, $"function FindProxyForURL(url, host) {{ return !dnsDomainIs(host, '.local') && shExpMatch(host, '*.example.com') ? '{registry}' : 'DIRECT'; }}");
                // The registry then holds the script's file URI.
                registry = new Uri(pacFile).AbsoluteUri;
            }
            else if (registry == "missing.pac")
            {
                // A PAC URI with no file behind it.
                registry = new Uri(pacFile + ".missing.pac").AbsoluteUri;
            }

            WebProxy proxy = null;
            var events = Events.During(() =>
            {
                // A null setting becomes an empty value, so the value exists but is blank. Both
                // values are removed before events are polled.
                using (new RegistryValue(AgentKey, "ProxySettings", registry ?? string.Empty))
                using (new RegistryValue(PolicyKey, "VdaUpgradeProxy", policy ?? string.Empty))
                {
                    proxy = Proxy.ReadProxyInformation("https://cdn.example.com/vda.exe");
                }
            });
            File.Delete(pacFile);

            Assert.Equal(expectedProxy, proxy == null ? null : $"{proxy.Address.Host}:{proxy.Address.Port}");
            Assert.Contains(events, e => e.Id == (long)expectedEvent && e.Source == AgentSource);
            // Every row writes the ReadProxyConfig information event (type 4).
            Assert.Contains(events, e => e.Id == (long)EventIds.ReadProxyConfig && e.EntryType == 4);
        }

        [Fact]
        public void ReadProxyInformation_WithoutUrl_GivesNullAndAnErrorEvent()
        {
            // An empty URL writes only this one error event (type 1).
            var events = Events.During(() => Assert.Null(Proxy.ReadProxyInformation(string.Empty)));

            Assert.Equal(new[] { (long)EventIds.UnableToDetectProxy }, events.Select(e => e.Id));
            Assert.Equal(1, events[0].EntryType);
        }

        [Fact]
        public void ReadCDNProxyInformation_ReadsTheProxyOfTheUpgradeInfosDownloadLink()
        {
            WebProxy proxy = null;
            var events = Events.During(() =>
            {
                // The proxy is read for the DownloadLink URL. A host:port setting with no scheme
                // becomes an http address.
                using (new RegistryValue(InstallManagerKey, "UpgradeInfo", "{\"DownloadLink\":\"https://cdn.example.com/vda.exe\"}"))
                using (new RegistryValue(AgentKey, "ProxySettings", "cdnproxy:9090"))
                {
                    proxy = Proxy.ReadCDNProxyInformation();
                }
            });

            Assert.Equal(new Uri("http://cdnproxy:9090/"), proxy.Address);
            Assert.Contains(events, e => e.Id == (long)EventIds.ProxyConfigHostPort);
        }

        [Fact]
        public void ReadCDNProxyInformation_WithUnreadableUpgradeInfo_GivesNullAndErrorEvents()
        {
            var events = Events.During(() =>
            {
                // Malformed JSON writes two error events, in this order.
                using (new RegistryValue(InstallManagerKey, "UpgradeInfo", "{not json"))
                {
                    Assert.Null(Proxy.ReadCDNProxyInformation());
                }
            });

            Assert.Equal(new[] { (long)EventIds.UpgradeInfoReadFailure, (long)EventIds.UnableToReadCDNProxySetting }, events.Select(e => e.Id));
            Assert.All(events, e => Assert.Equal(1, e.EntryType));
        }

        [Fact]
        public void KeyData_FromKeydataJson_GivesTheUpdateControllerAddress()
        {
            using (new KeyDataFile("https://site.example.com:8443/path"))
            {
                // Only the scheme and host are kept; port 8443 and "/path" are dropped.
                Assert.Equal("https://site.example.com", new ApiClientBase(new ControllerFactory()).GetUpdateControllerAddress());
            }
            using (new KeyDataFile("no address here"))
            {
                Assert.Null(new ApiClientBase(new ControllerFactory()).GetUpdateControllerAddress());
            }
        }

        [Fact]
        public void KeyData_FallsBackToTheBrokerAgentsRegistryKey()
        {
            // There is no keydata.json here, so the data comes from the broker agent's WebSocket
            // key. In that key the instance id is named VdaHostId.
            var values = new[] { ("SiteAddress", "wss://broker.example.com"), ("PrivateKey", "secret"), ("CustomerId", "customer-2"), ("VdaHostId", "instance-2"), ("VirtualSiteId", "site-2") };
            // ToList writes every value now. A lazy Select would write them only when enumerated,
            // and the finally disposes this list.
            var registry = values.Select(v => new RegistryValue(WebSocketKey, v.Item1, v.Item2)).ToList();
            try
            {
                var client = new ApiClientBase(new ControllerFactory());
                client.GenerateRequestSettings("vdaservice", "/base");
                var request = new HttpRequestMessage();
                client.PrepareRequest(HttpMethod.Get, request, "/ping");

                // wss becomes https, and the base path goes before the request path.
                Assert.Equal("https://broker.example.com/base/ping", request.RequestUri.AbsoluteUri);
                Assert.Equal("customer-2", request.Headers.GetValues("X-Obrotro-CustomerId").Single());
                Assert.StartsWith("CWSAuth service=vdaservice;instance-2;", request.Headers.GetValues("Authorization").Single());
            }
            finally
            {
                registry.ForEach(r => r.Dispose());
            }
        }

        [Fact]
        public void PrepareRequest_SignsAndAddsTheSiteHeaders_AndRefusesWithoutPrivateKey()
        {
            using (new KeyDataFile("https://site.example.com"))
            {
                var client = new ApiClientBase(new ControllerFactory());
                client.GenerateRequestSettings("vdaservice", "/obrotro/vdaupdateservice/api");
                var request = new HttpRequestMessage();
                client.PrepareRequest(HttpMethod.Put, request, "/machines/m1");

                Assert.Equal(HttpMethod.Put, request.Method);
                Assert.Equal("https://site.example.com/obrotro/vdaupdateservice/api/machines/m1", request.RequestUri.AbsoluteUri);
                // The header holds the scheme, service, instance id, a number, then a Base64
                // value.
                Assert.Matches(@"^CWSAuth service=vdaservice;instance-1;\d+;[A-Za-z0-9+/]+=*$", request.Headers.GetValues("Authorization").Single());
                Assert.Equal("customer-1", request.Headers.GetValues("X-Obrotro-CustomerId").Single());
                // The site id is sent under both header names.
                Assert.Equal("site-1", request.Headers.GetValues("VirtualSiteId").Single());
                Assert.Equal("site-1", request.Headers.GetValues("X-Obrotro-VirtualSiteId").Single());
                Assert.Equal("FMATrust", request.Headers.GetValues("X-Obrotro-AuthType").Single());
            }
            using (new KeyDataFile("https://site.example.com", privateKey: ""))
            {
                var client = new ApiClientBase(new ControllerFactory());
                client.GenerateRequestSettings("vdaservice", "/api");

                // Assert.Throws needs the exact type, so a subclass of Exception would fail here.
                var error = Assert.Throws<Exception>(() => client.PrepareRequest(HttpMethod.Get, new HttpRequestMessage(), "/machines/m1"));
                Assert.Equal("Could not generate authorization header.", error.Message);
            }
        }

        [Fact]
        public async Task UpdateControllerClient_MakesItsSevenCalls_AndReadsTheJsonResults()
        {
            // A fresh id shows that the value is parsed from the response.
            var machineId = Guid.NewGuid();
            // Answers are taken in call order. The first four calls get these, and the last three
            // get an empty 200.
            var controller = new ControllerFactory()
                .Answer(HttpStatusCode.OK, $"\"{machineId}\"")
                .Answer(HttpStatusCode.OK, "\"accepted\"")
                .Answer(HttpStatusCode.OK, string.Empty)
                .Answer(HttpStatusCode.OK, "{\"DownloadLink\":\"https://cdn.example.com/vda.exe\"}");
            using (new KeyDataFile("https://site.example.com"))
            {
                var client = new UpdateControllerClient(new ApiClientBase(controller));

                var id = await client.GetMachineIdAsync("S-1-5-21-1");
                var posted = await client.PostComponentVersionsAsync("m1", ComponentType.Vda, "7.1");
                var additional = await client.PostAdditionalComponentVersionsAsync("m1", new List<CompVersion> { new CompVersion(ComponentType.Vus, "2.0") });
                var schedule = await client.GetScheduledUpdatesByMachineIdAsync("m1");
                await client.PutScheduledUpdatesStateAsync("m1", "s1", MachineScheduleState.Downloading, "started");
                await client.PutScheduledUpdateDownloadTimeAsync("m1", 42);
                await client.PostLogsAsync("Error", "boom");

                Assert.Equal(Tuple.Create(machineId, HttpStatusCode.OK), id);
                Assert.Equal(Tuple.Create("accepted", HttpStatusCode.OK), posted);
                // An empty body gives a null value, with the status still OK.
                Assert.Equal(Tuple.Create((string)null, HttpStatusCode.OK), additional);
                Assert.Equal("https://cdn.example.com/vda.exe", schedule.Item1.DownloadLink);
            }

            const string api = "https://site.example.com/obrotro/vdaupdateservice/api";
            // Enums are sent as numbers (Vda 0, Vus 1, Downloading 1), and the download time as a
            // bare number. Every call is signed.
            Assert.Equal(
                new[]
                {
                    $"GET {api}/machines/S-1-5-21-1 signed ",
                    $"POST {api}/machines/m1/componentVersions signed {{\"ComponentType\":0,\"Version\":\"7.1\"}}",
                    $"POST {api}/machines/m1/AdditionalComponentVersions signed [{{\"ComponentType\":1,\"Version\":\"2.0\"}}]",
                    $"GET {api}/machines/m1/schedules signed ",
                    $"PUT {api}/machines/m1/schedules/s1/state signed {{\"State\":1,\"StatusMessage\":\"started\"}}",
                    $"PUT {api}/machines/m1/downloadTime signed 42",
                    $"POST {api}/logs signed {{\"Severity\":\"Error\",\"Message\":\"boom\"}}",
                },
                controller.Requests);
        }

        [Fact]
        public async Task UpdateControllerClient_RetriesATransientError_ReturnsOtherStatusesWithoutValue_AndRefusesNonJson()
        {
            // The 503 is retried. The 404 is returned with its valid JSON body ignored, and the
            // HTML body raises an exception.
            var controller = new ControllerFactory()
                .Answer(HttpStatusCode.ServiceUnavailable, "busy")
                .Answer(HttpStatusCode.OK, "\"after retry\"")
                .Answer(HttpStatusCode.NotFound, "{\"DownloadLink\":\"ignored\"}")
                .Answer(HttpStatusCode.OK, "<html>not json</html>");
            using (new KeyDataFile("https://site.example.com"))
            {
                var client = new UpdateControllerClient(new ApiClientBase(controller));

                Assert.Equal(Tuple.Create("after retry", HttpStatusCode.OK), await client.PostLogsAsync("Info", "retried"));
                // Exactly two requests means one retry after the 503.
                Assert.Equal(2, controller.Requests.Count);
                Assert.Equal(Tuple.Create((UpgradeInfo)null, HttpStatusCode.NotFound), await client.GetScheduledUpdatesByMachineIdAsync("m1"));
                // ThrowsAsync also needs the exact Exception type.
                var error = await Assert.ThrowsAsync<Exception>(() => client.GetScheduledUpdatesByMachineIdAsync("m1"));
                Assert.StartsWith("Could not deserialize the response body string", error.Message);
            }
        }
    }
}
