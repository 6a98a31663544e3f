/*
 * Tests the host process's life cycle and its request handling rather than CRM operations. Most
 * tests use the shared Stack host. The stop, pause, IP check and debug logging tests start their
 * own ConnectorHost on a separate port with different settings, and a using block disposes it,
 * which stops it with TERM. Life-cycle changes are driven by Unix signals through
 * ConnectorHost.Signal and observed through the host's log and whether its port accepts
 * connections. CurlFrom127002 sends a request from a second loopback address so that the caller
 * address check is triggered.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    /// <summary>
    /// Jobs of the host and the service's request handling: start, stop, pause and continue,
    /// faults, unknown URIs, the caller address check and request logging.
    /// </summary>
    [Collection("stack")]
    public class HostJobTests
    {
        private readonly Stack _stack;

        public HostJobTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void StartOpensTheConfiguredEndpointAndLogsIt()
        {
            // The Stack fixture started the shared host on port 18733, so its log already holds
            // the opening line.
            Assert.Contains("Host opened, Endpoint: http://localhost:18733/CRM2015Connector/", _stack.Host.Log);
            Assert.Equal("true", _stack.Post("TestConnection", "").Field("success"));
        }

        [Fact]
        public void StopClosesTheHostAndLogsBothLines()
        {
            // A separate host, so stopping it leaves the shared one running. Dispose sends TERM
            // and waits until the lock file is gone.
            var host = new ConnectorHost(18734);
            host.Dispose();
            Assert.Contains("Host at endpoint: http://localhost:18734/CRM2015Connector/ will be closed.", host.Log);
            Assert.Contains("was closed due to service being stopped.", host.Log);
            // After the stop, nothing answers on the port.
            Assert.False(CrmServer.IsOpen(18734));
        }

        [Fact]
        public void PauseClosesTheHostAndContinueOpensANewOne()
        {
            using (var host = new ConnectorHost(18735))
            {
                // USR1 pauses the host, and the wait polls until the port stops accepting
                // connections.
                host.Signal("USR1");
                CrmServer.WaitFor(() => !CrmServer.IsOpen(18735), "the pause");
                Assert.Contains("was closed due to service being paused.", host.Log);

                // USR2 resumes the host. It counts as ready once the log says so, and then a real
                // call on it must succeed.
                host.Signal("USR2");
                CrmServer.WaitFor(() => host.Log.Contains("was opened due to service being resumed."), "the resume");
                var reply = host.Post("TestConnection", Stack.Request(_stack.Crm, ""), HttpStatusCode.OK);
                Assert.Equal("true", reply.Field("success"));
            }
        }

        [Fact]
        public void AMissingAuthInfoFieldGivesTheFaultBodyOfTheOperation()
        {
            // A null userName leaves the userName element out of authInfo, which must give the
            // missing-field fault with a 400.
            var reply = _stack.Host.Post("TestConnection", Stack.Request(_stack.Crm, "", userName: null), HttpStatusCode.BadRequest);
            // The fault root is lowercase response, unlike the Response root of a success.
            Assert.Equal("response", reply.Name.LocalName);
            Assert.Equal("false", reply.Field("success"));
            Assert.Contains("Required fields missing in authInfo", reply.Field("message"));

            // Every operation answers with the root of its own response; the metadata calls share one.
            Assert.Equal("createResponses", _stack.Host.Post("Create", Stack.Request(_stack.Crm, "", userName: null), HttpStatusCode.BadRequest).Name.LocalName);
            Assert.Equal("metadataResponses", _stack.Host.Post("BasicEntityDetails", Stack.Request(_stack.Crm, "", userName: null), HttpStatusCode.BadRequest).Name.LocalName);
            Assert.Equal("metadataResponses", _stack.Host.Post("RefreshCache", Stack.Request(_stack.Crm, "", userName: null), HttpStatusCode.BadRequest).Name.LocalName);
        }

        [Fact]
        public void AnUnknownUriGoesThroughTheErrorHandler()
        {
            // An operation name that matches no endpoint still gets a response body with a
            // message.
            var reply = _stack.Host.Post("NoSuchOperation", Stack.Request(_stack.Crm, ""), HttpStatusCode.BadRequest);
            Assert.Equal("response", reply.Name.LocalName);
            Assert.Contains("matches no operation", reply.Field("message"));
        }

        [Fact]
        public void ACallerThatIsNotThisHostIsRefusedUnlessTheCheckIsSuppressed()
        {
            // The shared host has SuppressIPCheck false, so a call from the second loopback
            // address gets 401, and the refused caller is logged.
            Assert.Equal("401", CurlFrom127002(18733));
            Assert.Contains("Request recieved from forbidden ip: 127.0.0.2", _stack.Host.Log);

            // The same call to a host with SuppressIPCheck true gets 200.
            using (var host = new ConnectorHost(18736, suppressIPCheck: "true"))
                Assert.Equal("200", CurlFrom127002(18736));
        }

        [Fact]
        public void DebugLoggingLogsTheRequestWithoutPasswords()
        {
            // The marker element in the body and the proxy password let the log be searched for
            // the request and for any password.
            var request = Stack.Request(_stack.Crm, "<marker19/>", extra: "<proxyConnectionInfo><address></address><password>proxysecret</password></proxyConnectionInfo>");
            _stack.Host.Post("TestConnection", request, HttpStatusCode.OK);
            // The shared host logs at INFO, where the request body is not written.
            Assert.DoesNotContain("marker19", _stack.Host.Log);

            // A DEBUG host logs the request with each password element replaced by Removed, so
            // neither secret nor proxysecret appears.
            using (var host = new ConnectorHost(18737, logLevel: "DEBUG"))
            {
                host.Post("TestConnection", request, HttpStatusCode.OK);
                Assert.Contains("<marker19 />", host.Log);
                Assert.Contains("<password>Removed</password>", host.Log);
                Assert.DoesNotContain("secret", host.Log);
            }
        }

        private string CurlFrom127002(int port)
        {
            // -s hides progress, -o /dev/null drops the body and -w prints only the status code,
            // so the output is just the number, such as 401. --interface binds the second loopback
            // address, and --data-binary @- reads the body from stdin. The doubled braces keep
            // %{http_code} literal through string.Format.
            var start = new ProcessStartInfo("curl", string.Format("-s -o /dev/null -w %{{http_code}} --interface 127.0.0.2 -H Content-Type:application/xml --data-binary @- http://127.0.0.1:{0}/CRM2015Connector/TestConnection", port))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var curl = Process.Start(start))
            {
                curl.StandardInput.Write(Stack.Request(_stack.Crm, ""));
                // Closing stdin ends the body so curl sends it. Standard output is then read to
                // the end before waiting for the exit.
                curl.StandardInput.Close();
                var status = curl.StandardOutput.ReadToEnd();
                curl.WaitForExit();
                return status;
            }
        }
    }
}
