/*
 * Runs the Invoke-TSMCLI cmdlet end to end in fresh PowerShell runspaces against two management
 * service processes, one over http with Basic authentication and one over https. The fixture
 * starts both once for the test class and kills them at the end. Each test instance gets its own
 * temporary folder as the runspace's current location, so saved credential files never collide.
 * The tests cover the core's own commands, the JSON round trip through the service,
 * authentication, certificate checks, service failures and logging.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TSMCLIPowerShell.Snapin;
using Xunit;

namespace TMMCLIPowerShell.Tests
{
    /// <summary>
    /// Starts the stand-in management service twice on free loopback ports: over http requiring
    /// alice/secret, and over https with its self-signed certificate.
    /// </summary>
    public sealed class ManagementServiceFixture : IDisposable
    {
        private readonly Process _plain;
        private readonly Process _secure;
        /// <summary>
        /// Tests aim service commands at Port for the http process and at SecurePort for the https
        /// one.
        /// </summary>
        public readonly int Port;
        public readonly int SecurePort;

        public ManagementServiceFixture()
        {
            // Both processes are running before any test starts; only the http one demands the
            // user and password passed here.
            _plain = Start(out Port, "--user", "alice", "--password", "secret");
            _secure = Start(out SecurePort, "--https");
        }

        private static Process Start(out int port, params string[] options)
        {
            // Binding to port 0 lets the system choose a free port, which is released again so the
            // service process can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ManagementService.dll"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(port.ToString());
            // Any extra options follow --port on the service's command line.
            options.ToList().ForEach(start.ArgumentList.Add);
            var process = Process.Start(start);
            // The service counts as ready once a TCP connection succeeds. Attempts repeat every
            // 100 ms, and after 300 failures the when filter lets the SocketException escape,
            // about 30 seconds in.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return process;
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends each process together with its child processes.
            _plain.Kill(true);
            _secure.Kill(true);
        }
    }


    public class CmdletTests : IClassFixture<ManagementServiceFixture>
    {
        private readonly ManagementServiceFixture _service;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test works in its own empty
        /// temporary folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public CmdletTests(ManagementServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Runs Invoke-TSMCLI in a new runspace whose current location is this test's folder.
        /// </summary>
        private PSObject Invoke(IDictionary parameters)
        {
            // A new runspace per call keeps the current location and session state from carrying
            // over between invocations. Single fails the call unless the cmdlet writes exactly one
            // object.
            var state = InitialSessionState.CreateDefault2();
            state.Commands.Add(new SessionStateCmdletEntry("Invoke-TSMCLI", typeof(InvokeTSMCLICmdlet), null));
            using var runspace = RunspaceFactory.CreateRunspace(state);
            runspace.Open();
            runspace.SessionStateProxy.Path.SetLocation(_folder);
            using var shell = PowerShell.Create(runspace);
            return shell.AddCommand("Invoke-TSMCLI").AddParameters(parameters).Invoke().Single();
        }

        private string Fails(IDictionary parameters)
        {
            // Any RuntimeException or subclass is accepted, and its message is returned so the
            // test can check what it names.
            return Assert.ThrowsAny<RuntimeException>(() => Invoke(parameters)).Message;
        }

        private PSObject CreateCredential(string password, string file = null)
        {
            // The user name carries a leading backslash, yet the tests expect it back without one.
            var arguments = new Hashtable { ["Username"] = @"\alice", ["Password"] = password };
            if (file != null)
            {
                arguments["SaveToFile"] = file;
            }
            return Invoke(new Hashtable { ["CommandName"] = "create-credential", ["CommandArgs"] = arguments });
        }

        private static object Property(PSObject record, string name)
        {
            // AsPSObject also wraps plain values, so BaseObject yields the unwrapped value whether
            // or not the property holds a PSObject.
            return PSObject.AsPSObject(record.Properties[name].Value).BaseObject;
        }

        [Fact]
        public void GetHelpListsTheCoreCommands()
        {
            // The test expects no command name and an empty one to give the same get-help list, in
            // the order the core table declares.
            var list = (object[])Invoke(new Hashtable()).BaseObject;
            Assert.Equal(new[] { "get-help", "create-credential" }, list.Select(name => name.ToString()));
            Assert.Equal(list, (object[])Invoke(new Hashtable { ["CommandName"] = "" }).BaseObject);
        }

        [Fact]
        public void CreateCredentialAnswersTheRecordAndSavesItToTheCurrentFolder()
        {
            // The padded file name is expected to be saved as alice.cred in the test folder, the
            // runspace's current location.
            PSObject credential = CreateCredential("secret", " alice.cred ");
            Assert.Equal("alice", Property(credential, "Username"));
            Assert.Equal("secret", Property(credential, "Password"));
            Assert.Equal(new[] { "alice", "secret" }, File.ReadAllLines(Path.Combine(_folder, "alice.cred")));
        }

        [Fact]
        public void CreateCredentialWithoutPasswordFailsNamingIt()
        {
            Assert.Contains("Password", Fails(new Hashtable { ["CommandName"] = "create-credential", ["CommandArgs"] = new Hashtable { ["Username"] = "alice", ["SaveToFile"] = "alice.cred" } }));
            // The missing Password must stop the command before SaveToFile writes anything.
            Assert.False(File.Exists(Path.Combine(_folder, "alice.cred")));
        }

        [Fact]
        public void ServiceCommandRoundTripsThroughTheManagementService()
        {
            // The date travels as text in the JSON body, the service echoes it, and FromJson turns
            // it back into a date, so it must equal the original to the second.
            var since = new DateTime(2020, 1, 2, 3, 4, 5);
            PSObject record = Invoke(new Hashtable
            {
                ["CommandName"] = "get-status",
                ["CommandArgs"] = new Hashtable { ["Name"] = "disk1", ["Since"] = since },
                ["ComputerName"] = "localhost",
                ["Port"] = _service.Port,
                ["Credential"] = CreateCredential("secret"),
                ["Locale"] = "de-DE",
            });
            Assert.Equal("get-status", Property(record, "Command"));
            Assert.Equal(since, Property((PSObject)record.Properties["Arguments"].Value, "Since"));
            // A count of 2 shows that only Name and Since reached the body.
            Assert.Equal(2, Property(record, "ArgumentCount"));
            // The plain port serves http, so Secure is false, and User shows that Basic
            // authentication succeeded.
            Assert.Equal(false, Property(record, "Secure"));
            Assert.Equal("alice", Property(record, "User"));
            Assert.Equal("de-DE", Property(record, "Language"));
            Assert.StartsWith("TSMCLI/", (string)Property(record, "ClientVersion"));
        }

        [Fact]
        public void CredentialFileAuthenticatesAndAMissingOneIsNamed()
        {
            // The file written here is then read back as the credential, its first line the user
            // name and its second the password.
            CreateCredential("secret", "alice.cred");
            PSObject record = Invoke(new Hashtable { ["CommandName"] = "get-status", ["Port"] = _service.Port, ["Credential"] = "alice.cred" });
            Assert.Equal("alice", Property(record, "User"));
            // The failure for a missing file must name its full path inside the test folder.
            Assert.Contains(Path.Combine(_folder, "missing.cred"), Fails(new Hashtable { ["CommandName"] = "get-status", ["Port"] = _service.Port, ["Credential"] = "missing.cred" }));
        }

        [Fact]
        public void SslAcceptsTheSelfSignedCertificateOnlyWithoutTheCheck()
        {
            var parameters = new Hashtable { ["CommandName"] = "get-status", ["Port"] = _service.SecurePort, ["UseSSL"] = true, ["SkipSSLCertificateCheck"] = true };
            Assert.Equal(true, Property(Invoke(parameters), "Secure"));
            parameters.Remove("SkipSSLCertificateCheck");
            // Without the skip setting the self-signed certificate is rejected, and the error
            // mentions it.
            Assert.Contains("certificate", Fails(parameters));
        }

        [Fact]
        public void ServiceFailuresAreErrors()
        {
            // A wrong password makes the service answer 401, which the core turns into an error
            // carrying the status code.
            Assert.Contains("401", Fails(new Hashtable { ["CommandName"] = "get-status", ["Port"] = _service.Port, ["Credential"] = CreateCredential("wrong") }));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A port just released by a listener is treated as closed, so the connection fails and
            // the error names localhost with that port.
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Contains("localhost:" + closedPort, Fails(new Hashtable { ["CommandName"] = "get-status", ["Port"] = closedPort }));
        }

        [Fact]
        public void LogLevelsLogRunsAndFailures()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\TSMCLI", "tsmcli.log");
            // The log file persists across runs, so only the text appended after this length is
            // checked.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            Invoke(new Hashtable { ["CommandName"] = "get-help", ["LogLevel"] = "2" });
            Fails(new Hashtable { ["CommandName"] = "create-credential", ["LogLevel"] = "1" });
            // At level 1 only failures are logged, so this success adds nothing and two lines are
            // expected in all.
            Invoke(new Hashtable { ["CommandName"] = "get-help", ["LogLevel"] = "1" });
            string added = File.ReadAllText(log).Substring((int)start);
            Assert.Contains("get-help on core: succeeded", added);
            Assert.Contains("create-credential on core: failed: Missing argument: Username", added);
            Assert.Equal(2, added.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
            // A log level that is not a number must fail with a message that mentions the log
            // level.
            Assert.Contains("log level", Fails(new Hashtable { ["CommandName"] = "get-help", ["LogLevel"] = "abc" }));
        }
    }
}
