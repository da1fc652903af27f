using AzureCatalogSynchLib.APIClients;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    public class EvrenixClientTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;

        public EvrenixClientTests(StubServer stub)
        {
            _stub = stub;
        }

        [Fact]
        public void EmptyClientSecretIsAMissingConfiguration()
        {
            var settings = _stub.Settings();
            settings.ClientSecret = "";

            // The missing secret is rejected in the constructor, before any request is sent.
            var e = Assert.Throws<RestApiConnectorException>(() => new EvrenixClient(settings));

            Assert.Equal("Missing configuration: Client Secret not set", e.Message);
        }

        [Fact]
        public void WrongClientSecretFailsTheUpload()
        {
            var settings = _stub.Settings();
            settings.ClientSecret = "wrong";

            Assert.Throws<RestApiConnectorException>(() => new EvrenixClient(settings).SendContacts("anna@company.example;Anna", true));
        }

        [Fact]
        public void TwoUploadsFetchOneToken()
        {
            var client = new EvrenixClient(_stub.Settings());
            // Counts are taken first, because other tests on the same fixture may already have
            // fetched tokens and uploaded contacts.
            int tokens = _stub.Count("POST /oauth/token"), uploads = _stub.Count("POST /12345/catalog/contacts/upload");

            client.SendContacts("anna@company.example;Anna", true);
            client.SendContacts("ola@company.example;Ola", true);

            // Waits until the log shows both uploads. Because replace is true, the second upload
            // replaces the first, so contacts.csv ends up holding only Ola's row.
            StubServer.WaitFor(() => _stub.Count("POST /12345/catalog/contacts/upload?replace=True -> 200") == uploads + 2, "the uploads");
            // Exactly one new token for two uploads shows that the client keeps the first token
            // instead of signing in again.
            Assert.Equal(tokens + 1, _stub.Count("POST /oauth/token -> 200"));
            Assert.Equal("ola@company.example;Ola", _stub.Output("contacts.csv").Trim());
        }

        [Fact]
        public async Task ProxyEnabledSendsTheRequestsThroughTheProxy()
        {
            // Port 0 lets the operating system pick a free port.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var settings = _stub.Settings();
            settings.ProxyEnabled = true;
            settings.ProxyUrl = "localhost";
            settings.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
            // Requests to localhost never go through a proxy; this host name only reaches the proxy
            settings.TokenEndpoint = $"https://{Dns.GetHostName()}:{_stub.Port}/oauth/token";
            // The fake proxy reads only the first request line and answers 502, so the client's
            // tunnel fails and SendContacts throws.
            var firstLine = Task.Run(() =>
            {
                using (var connection = proxy.AcceptTcpClient())
                {
                    var line = new StreamReader(connection.GetStream()).ReadLine();
                    var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                    connection.GetStream().Write(refusal, 0, refusal.Length);
                    return line;
                }
            });

            try
            {
                Assert.Throws<RestApiConnectorException>(() => new EvrenixClient(settings).SendContacts("anna@company.example;Anna", true));
                // Racing a 10-second delay keeps the test from hanging when the client never
                // reaches the proxy.
                Assert.Same(firstLine, await Task.WhenAny(firstLine, Task.Delay(10000)));
                // An https request through a proxy opens with CONNECT to host:port, so this line
                // proves the token request went to the proxy.
                Assert.Equal($"CONNECT {Dns.GetHostName()}:{_stub.Port} HTTP/1.1", await firstLine);
            }
            finally
            {
                proxy.Stop();
            }
        }
    }
}
