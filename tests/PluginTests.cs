/*
 * Loads the plug-in once through a shared fixture and connects a WebSocket client to its server on
 * the local port. Each test sends browser messages as JSON and polls the plug-in's static caches
 * until the message shows up. It then queries the two services that were registered for a
 * process's document or status. Since the caches are shared across tests, each test uses process
 * ids that no other test sends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using Xunit;

namespace Plugins.Socket.Tests
{
    // The plug-in binds fixed ports and keeps static caches, so it is loaded once, as the host does, for all tests.
    public class PluginFixture : IDisposable
    {
        public ServiceRegistry ServiceRegistry { get; } = new ServiceRegistry();
        /// <summary>
        /// This single connection is opened when the fixture is built, and every test sends its
        /// messages through it.
        /// </summary>
        public WebSocket Client { get; } = new WebSocket("ws://127.0.0.1:12345/");

        public PluginFixture()
        {
            // Registration and server start happen inside the constructor; the object itself is
            // discarded.
            new PluginRegistrator(ServiceRegistry);
            Client.Connect();
        }

        public void Dispose()
        {
            Client.Close();
        }
    }

    /// <summary>
    /// xUnit builds one PluginFixture for this class and passes it to the constructor of every test
    /// instance, so the plug-in is loaded only once.
    /// </summary>
    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture _plugin;
        private readonly IDocumentRetreiver _documentRetreiver;
        private readonly IApplicationStatusProvider _statusProvider;

        public PluginTests(PluginFixture plugin)
        {
            _plugin = plugin;
            // Each test instance resolves the services from the shared registry, so every test
            // gets the same service instances.
            _documentRetreiver = plugin.ServiceRegistry.Resolve<IDocumentRetreiver>();
            _statusProvider = plugin.ServiceRegistry.Resolve<IApplicationStatusProvider>();
        }

        // Sends a message and waits, within a bound, until the plug-in has cached it.
        private void Send(string json, Func<BrowserMessage> cached)
        {
            _plugin.Client.Send(json);
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 10 seconds. On timeout it returns without failing, so
            // the assertions that follow report the missing entry.
            while (cached() == null && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
        }

        private void SendById(int processId, string json)
        {
            // The lambda captures processId and reads the id-keyed cache again on each poll until
            // an entry appears.
            Send(json, () => DocumentSocketServer.DocumentCacheById.GetValueOrDefault(processId));
        }

        private DocumentInfo Document(string processName, int processId)
        {
            return _documentRetreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
        }

        private ApplicationStatus? Status(int processId)
        {
            // The process name is fixed and the window handle is 0, so only the id tells the
            // entries apart.
            return _statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "firefox.exe", ProcessId = processId }, 0);
        }

        [Fact]
        public void LoadingRegistersBothServicesAndStartsTheServer()
        {
            Assert.IsType<SocketDocumentRetreiver>(_documentRetreiver);
            Assert.IsType<SocketStatusProvider>(_statusProvider);
            // This is the fixture's connection, opened when the plug-in was loaded.
            Assert.Equal(WebSocketState.Open, _plugin.Client.ReadyState);

            // A browser extension may connect; a web page open in the browser may not.
            var extension = new WebSocket("ws://127.0.0.1:12345/") { Origin = "chrome-extension://abcdef" };
            var page = new WebSocket("ws://127.0.0.1:12345/") { Origin = "https://example.org" };
            extension.Connect();
            page.Connect();
            Assert.Equal(WebSocketState.Open, extension.ReadyState);
            // The handshake from the https page origin is expected to be refused, while the
            // chrome-extension origin is accepted.
            Assert.NotEqual(WebSocketState.Open, page.ReadyState);
            extension.Close();
        }

        [Fact]
        public void UrlMessageGivesItsDocument()
        {
            SendById(101, "{\"ProcessId\":101,\"DocumentType\":\"url\",\"Document\":\"https://example.org/a\",\"Title\":\"A\"}");

            var document = Document("firefox.exe", 101);
            Assert.Equal("url", document.DocumentType);
            Assert.Equal("https://example.org/a", document.DocumentName);
            // The group name is expected to be the host of the URL in Document.
            Assert.Equal("example.org", document.DocumentGroupName);
            Assert.Equal("A", document.Title);
        }

        [Fact]
        public void StatusIsPrivateOnlyWhenTheMessageSaysSo()
        {
            SendById(102, "{\"ProcessId\":102,\"IsPrivate\":true,\"Url\":\"https://example.org/\"}");
            SendById(103, "{\"ProcessId\":103,\"Url\":\"https://example.org/\"}");

            Assert.Equal(ApplicationStatus.Private, Status(102));
            Assert.Equal(ApplicationStatus.Normal, Status(103));
            // Id 104 was never sent, so a process with no cached message is expected to count as
            // Normal.
            Assert.Equal(ApplicationStatus.Normal, Status(104));
        }

        [Fact]
        public void DocumentRules()
        {
            SendById(111, "{\"ProcessId\":111,\"DocumentType\":\"files\",\"Document\":\"/home/a/report.txt\"}");
            SendById(112, "{\"ProcessId\":112,\"DocumentType\":\"url\",\"Document\":\"https://example.org/a\",\"DocumentName\":\"Name\",\"DocumentGroup\":\"Group\"}");
            SendById(113, "{\"ProcessId\":113,\"Url\":\"https://example.org/p\"}");
            SendById(114, "{\"ProcessId\":114,\"DocumentType\":\"url\",\"Document\":\"no address here\"}");

            var files = Document("explorer.exe", 111);
            Assert.Equal("/home/a/report.txt", files.DocumentName);
            // For a files document, the group is expected to be the file name taken from the path.
            Assert.Equal("report.txt", files.DocumentGroupName);

            var named = Document("firefox.exe", 112);
            Assert.Equal("Name", named.DocumentName);
            // Explicit DocumentName and DocumentGroup fields are expected to override the values
            // derived from Document.
            Assert.Equal("Group", named.DocumentGroupName);

            var hidden = Document("firefox.exe", 113);
            // A message carrying only a Url and no DocumentType is expected to give type
            // "private", with the URL as both name and group.
            Assert.Equal("private", hidden.DocumentType);
            Assert.Equal("https://example.org/p", hidden.DocumentName);
            Assert.Equal("https://example.org/p", hidden.DocumentGroupName);

            // A url document whose text holds no absolute address is expected to give no document
            // at all.
            Assert.Null(Document("firefox.exe", 114));
        }

        [Fact]
        public void MessageWithoutProcessIdIsFoundByProcessName()
        {
            // The message has no ProcessId, so the wait polls the name-keyed cache under "chrome"
            // in lower case, though "Chrome" was sent.
            Send("{\"ProcessName\":\"Chrome\",\"DocumentType\":\"url\",\"Document\":\"https://example.org/c\"}",
                () => DocumentSocketServer.DocumentCacheByProcessName.GetValueOrDefault("chrome"));

            Assert.Equal("https://example.org/c", Document("chrome.exe", 201).DocumentName);
            // Ids 201 and 202 were never sent, so both chrome.exe and msedge.exe are expected to
            // fall back to the entry cached under the name "chrome".
            Assert.Equal("https://example.org/c", Document("msedge.exe", 202).DocumentName);
        }

        [Fact]
        public void SecondServerListensOnTheNextPort()
        {
            // This second server starts while the fixture's server still holds port 12345, so it
            // is expected to listen on 12346; it is never stopped.
            new DocumentSocketServer();
            var client = new WebSocket("ws://127.0.0.1:12346/");
            client.Connect();

            Assert.Equal(WebSocketState.Open, client.ReadyState);
            client.Close();
        }
    }
}
