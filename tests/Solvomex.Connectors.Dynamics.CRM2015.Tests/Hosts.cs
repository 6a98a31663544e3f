/*
 * Starts and drives the real processes the tests need. CrmServer runs the stub CRM executable
 * under mono. ConnectorHost copies the host's build, rewrites its config and starts it through the
 * start script. Stack pairs one of each as the xUnit collection fixture shared by every "stack"
 * test class. Every wait goes through CrmServer.WaitFor, which polls a condition such as IsOpen on
 * a port or a line in the host's log. Stack.Request builds the XML request the tests send,
 * Xml.Field reads a child of a reply by local name, and test parallelization is off for the
 * assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    /// <summary>
    /// The CRM stand-in of stubs/CrmServer, run with mono on a port of its own.
    /// </summary>
    public sealed class CrmServer : IDisposable
    {
        /// <summary>
        /// Five folders up from the test output folder. Both the stub's build folder and the host's
        /// build folder are found from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public readonly int Port;
        private readonly Process _process;

        public CrmServer(int port, int delayMs = 0)
        {
            Port = port;
            // The executable gets the port and delayMs as its two arguments.
            _process = Process.Start(new ProcessStartInfo("mono", string.Format("CrmServer.exe {0} {1}", port, delayMs))
            {
                WorkingDirectory = Path.Combine(Root, "stubs/CrmServer/bin/Debug/net48"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously with no handler attached, so
            // the child's output is drained and thrown away.
            _process.BeginOutputReadLine();
            // The constructor returns only once the port accepts a TCP connection, or throws after
            // 60 seconds.
            WaitFor(() => IsOpen(port), "the CRM stand-in on port " + port);
        }

        public string Discovery
        {
            get { return string.Format("http://127.0.0.1:{0}/XRMServices/2011/Discovery.svc", Port); }
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits for it to exit so it is
            // gone when Dispose returns.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }

        public static bool IsOpen(int port)
        {
            try
            {
                // A connection that succeeds, and is closed at once, counts as open. A refused
                // connection throws SocketException and counts as closed.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 200 ms. The condition is checked before the deadline, so one that is already
        /// true costs no sleep. After the deadline it throws a TimeoutException that names what was
        /// being waited for.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// The connector's host, started as the README starts it (stubs/start-service.sh, mono-service),
    /// from a copy of its build folder whose config the test sets.
    /// </summary>
    public sealed class ConnectorHost : IDisposable
    {
        public readonly string Dir;
        public readonly int Port;
        private readonly string _lockFile;

        public ConnectorHost(int port, string executeMultiple = "true", string retryLimit = "2", string suppressIPCheck = "false", string logLevel = "INFO")
        {
            Port = port;
            // A fresh folder per host, named with the port and a Guid, so hosts and runs never
            // share config or logs.
            Dir = Path.Combine(Path.GetTempPath(), "connector-" + port + "-" + Guid.NewGuid().ToString("N"));
            var build = Path.Combine(CrmServer.Root, "Solvomex.Connectors.Dynamics.CRM2015.Host/bin/Debug/net48");
            Directory.CreateDirectory(Dir);
            // Copies only the top-level files of the build folder.
            foreach (var file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));

            var configFile = Path.Combine(Dir, "Solvomex.Connectors.Dynamics.CRM2015.Host.exe.config");
            var config = XDocument.Load(configFile);
            // Single throws unless exactly one add element has a baseAddress. The endpoint is set
            // to this host's port.
            config.Descendants("add").Single(a => a.Attribute("baseAddress") != null).SetAttributeValue("baseAddress", "http://localhost:" + port + "/CRM2015Connector/");
            // Each setting is found by its key attribute; a missing or duplicated key makes Single
            // throw.
            Action<string, string> setting = (key, value) => config.Descendants("add").Single(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
            setting("ExecuteMultiple", executeMultiple);
            setting("RetryLimit", retryLimit);
            // WaitTime is fixed at 300 for every host, and the retry test's timing depends on it.
            setting("WaitTime", "300");
            setting("SuppressIPCheck", suppressIPCheck);
            // The root logger's level decides whether request bodies are logged: the tests expect
            // them at DEBUG and not at INFO.
            config.Descendants("root").Single().Element("level").SetAttributeValue("value", logLevel);
            config.Save(configFile);

            _lockFile = Path.Combine(Dir, "host.lock");
            // The start script gets the copied folder and the lock file path through environment
            // variables. The lock file then holds the process id that Signal reads and Dispose
            // waits on.
            var start = new ProcessStartInfo("bash", Path.Combine(CrmServer.Root, "stubs/start-service.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["HOST_DIR"] = Dir;
            start.EnvironmentVariables["LOCK_FILE"] = _lockFile;
            Process.Start(start).WaitForExit();
            // Readiness is judged by the Host opened line in the log, not by the script's exit.
            CrmServer.WaitFor(() => Log.Contains("Host opened"), "the host's start");
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the log be read while the host keeps it open for
                // writing. A log that does not exist yet reads as empty, so waits can poll before
                // it appears.
                var file = Path.Combine(Dir, "logs/connector.log");
                if (!File.Exists(file))
                    return "";
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Sends a signal to mono-service: USR1 pauses, USR2 continues, TERM stops.
        /// </summary>
        public void Signal(string signal)
        {
            // The lock file's content, trimmed of surrounding whitespace, is the process id passed
            // to kill.
            Process.Start("kill", "-" + signal + " " + File.ReadAllText(_lockFile).Trim()).WaitForExit();
        }

        public XElement Post(string operation, string request, HttpStatusCode expected)
        {
            // UseProxy false keeps any system proxy away from these local calls. The proxy test
            // configures only the host's own CRM traffic, not this client.
            var handler = new HttpClientHandler { UseProxy = false };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) })
            {
                // Blocks on Result. The three-minute timeout leaves room for retries on the host's
                // side.
                var reply = client.PostAsync(string.Format("http://127.0.0.1:{0}/CRM2015Connector/{1}", Port, operation),
                    new StringContent(request, Encoding.UTF8, "application/xml")).Result;
                var body = reply.Content.ReadAsStringAsync().Result;
                // The body goes into the failure message, so an unexpected status shows the host's
                // answer.
                Assert.True(expected == reply.StatusCode, reply.StatusCode + ": " + body);
                // An empty body gives null instead of a parse error.
                return body.Length == 0 ? null : XElement.Parse(body);
            }
        }

        public void Dispose()
        {
            // Only a host whose lock file still exists is signalled, so a host that has already
            // stopped is not signalled again.
            if (File.Exists(_lockFile))
            {
                Signal("TERM");
                CrmServer.WaitFor(() => !File.Exists(_lockFile), "the host's stop");
            }
        }
    }
}

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    /// <summary>
    /// One CRM stand-in and one host for the tests that share them.
    /// </summary>
    public sealed class Stack : IDisposable
    {
        /// <summary>
        /// The field initializers start CrmServer on 15555 and then the shared host on 18733 when
        /// xUnit builds the fixture, once for the whole collection.
        /// </summary>
        public readonly CrmServer Crm = new CrmServer(15555);
        public readonly ConnectorHost Host = new ConnectorHost(18733);

        /// <summary>
        /// Takes the discovery address from a running CrmServer. The string overload is for
        /// addresses with no server behind them.
        /// </summary>
        public static string Request(CrmServer crm, string body, bool? executeMultiple = null, string organization = "ORG", string userName = "admin", string extra = "")
        {
            return Request(crm.Discovery, body, executeMultiple, organization, userName, extra);
        }

        public static string Request(string discovery, string body, bool? executeMultiple = null, string organization = "ORG", string userName = "admin", string extra = "")
        {
            // Values are joined into the XML as given. A null userName or a null executeMultiple
            // leaves that element out, and extra is placed between body and executeMultiple.
            return "<Request><authInfo><authType>activeDirectory</authType><discoveryServiceAddress>" + discovery + "</discoveryServiceAddress>"
                + "<domain>CONTOSO</domain><organizationUniqueName>" + organization + "</organizationUniqueName><password>secret</password>"
                + (userName == null ? "" : "<userName>" + userName + "</userName>") + "</authInfo><body>" + body + "</body>" + extra
                + (executeMultiple == null ? "" : "<executeMultiple>" + (executeMultiple.Value ? "true" : "false") + "</executeMultiple>") + "</Request>";
        }

        public XElement Post(string operation, string body, bool? executeMultiple = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return Host.Post(operation, Request(Crm, body, executeMultiple), expected);
        }

        /// <summary>
        /// The host is stopped before the CRM server it calls.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
            Crm.Dispose();
        }
    }

    /// <summary>
    /// Ties the name "stack" on the test classes to the single Stack fixture.
    /// </summary>
    [CollectionDefinition("stack")]
    public class StackCollection : ICollectionFixture<Stack>
    {
    }
}

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    public static class Xml
    {
        /// <summary>
        /// The value of a child by local name; fault bodies are in a namespace, replies are not.
        /// </summary>
        public static string Field(this XElement element, string localName)
        {
            // Returns the value of the first child with that local name. First throws if there is
            // none.
            return element.Elements().First(e => e.Name.LocalName == localName).Value;
        }
    }
}
