/*
 * Starts the stub server as a dotnet process on a free localhost port, with its own temporary data
 * file and output folder, and waits until the port accepts connections. Tests rewrite the data
 * file to change what the stub answers and read its output files. Requests collects each line the
 * stub prints to standard output. Settings() points every endpoint the service uses at that port,
 * and Dispose kills the process and deletes the folder.
 */
using Newtonsoft.Json;
using SettingsHelper;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace AzureCatalogSynchLib.Tests
{
    /// <summary>
    /// Runs the stand-ins (stubs/) on a free port with a data file and output folder of its own
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Passed to the stub on its command line and returned by Settings(), so the service's
        /// credentials match what the stub accepts.
        /// </summary>
        public const string ClientId = "test-client", ClientSecret = "test-secret", ApplicationId = "11111111-2222-3333-4444-555555555555";

        private readonly Process _process;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly int Port = FreePort();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "acs-stubs-" + Guid.NewGuid().ToString("N"));
        public string DataFile => Path.Combine(Folder, "graph-data.json");

        /// <summary>
        /// The paths come from assembly metadata attributes; First throws if a key is missing.
        /// </summary>
        private static string Metadata(string key) => typeof(StubServer).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        private static readonly string Certs = Path.Combine(Metadata("StubsFolder"), "certs");

        // The service's client certificate, where AuthClient looks for it; once for all stand-ins
        static StubServer()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cert"));
            // Overwrites any copy left from an earlier run.
            File.Copy(Path.Combine(Certs, "SyncCert.pfx"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cert", "SyncCert.pfx"), true);
        }

        public StubServer()
        {
            Directory.CreateDirectory(Folder);
            // The process starts with a data file that holds no users.
            WriteData(new { users = new object[0] });

            // A page size of 2 makes the Graph endpoints split the tests' data over several pages.
            _process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Metadata("StubsDll")}\" --urls https://localhost:{Port} --data \"{DataFile}\" --out \"{Folder}\" --pagesize 2 " +
                $"--clientid {ClientId} --clientsecret {ClientSecret} --appid {ApplicationId} --certs \"{Certs}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Subscribed before BeginOutputReadLine; a null Data marks the end of the stream and
            // is not logged.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) Requests.Enqueue(e.Data); };
            _process.BeginOutputReadLine();

            WaitFor(() =>
            {
                try
                {
                    // Connecting succeeds once the stub listens; until then the refused connection
                    // throws and polling goes on.
                    using (new TcpClient("localhost", Port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the stand-ins to start");
        }

        public void WriteData(object data) => File.WriteAllText(DataFile, JsonConvert.SerializeObject(data));

        /// <summary>
        /// Matches by prefix, so a method and path count every request made to them, whatever
        /// follows.
        /// </summary>
        public int Count(string request) => Requests.Count(r => r.StartsWith(request));

        public string Output(string name) => File.Exists(Path.Combine(Folder, name)) ? File.ReadAllText(Path.Combine(Folder, name)) : "";

        public Settings Settings() => new Settings
        {
            TokenEndpoint = $"https://localhost:{Port}/oauth/token",
            ClientId = ClientId,
            ClientSecret = ClientSecret,
            UserId = "1001",
            EvrenixCustomerKey = "12345",
            EvrenixUri = $"https://localhost:{Port}",
            WinGraphUrl = $"https://localhost:{Port}",
            WinLoginUrl = $"https://localhost:{Port}",
            CompanyDomain = "company.example",
            ApplicationID = ApplicationId,
            CertName = "SyncCert.pfx",
            CertPassword = "stub-cert-password"
        };

        /// <summary>
        /// Polls every 200 ms until the condition holds, and throws TimeoutException after the
        /// given number of seconds, 30 by default.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back before the listener
            // is closed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
