/*
 * Runs the connector's connection and metadata operations end to end. Each test posts an XML
 * request through the shared Stack fixture to the running host, which calls the CRM server stub,
 * and then checks the parsed XML reply. Most tests run twice through an InlineData flag that adds
 * an executeMultiple element to the request, so both the batched path and the single-call path are
 * covered. CrmRequestsDuring finds which CRM messages the host really sent by comparing the host's
 * requestLog files before and after an action; this is how the cache and logging tests tell a
 * cached answer from a fresh call. The retry and proxy tests build their own requests with
 * Stack.Request so they can reach addresses other than the shared CrmServer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    /// <summary>
    /// The connection and metadata jobs against the CRM stand-in, and the retries, HTTP proxy and
    /// CRM message log they rest on.
    /// </summary>
    [Collection("stack")]
    public class CrmJobTests
    {
        /// <summary>
        /// The one Stack is shared by every class in the "stack" collection, so the host's metadata
        /// cache carries over from test to test.
        /// </summary>
        private readonly Stack _stack;

        /// <summary>
        /// xUnit passes in the single Stack it built for the collection, and the constructor only
        /// stores it.
        /// </summary>
        public CrmJobTests(Stack stack)
        {
            _stack = stack;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TestConnectionFindsTheOrganizationAndSignsIn(bool executeMultiple)
        {
            // The body is empty, because the authInfo that Stack.Request builds already carries
            // the organization and credentials being checked.
            var reply = _stack.Post("TestConnection", "", executeMultiple);
            // A successful test answers with a Response root whose success field is "true".
            Assert.Equal("Response", reply.Name.LocalName);
            Assert.Equal("true", reply.Field("success"));
        }

        [Fact]
        public void TestConnectionFailsClearlyForAnUnknownOrganizationOrDiscoveryAddress()
        {
            // Uses Host.Post directly so it can expect a 400 and give an organization other than
            // the default ORG. The message must name the organization that was not found.
            var reply = _stack.Host.Post("TestConnection", Stack.Request(_stack.Crm, "", organization: "NOSUCHORG"), HttpStatusCode.BadRequest);
            Assert.Contains("The organization NOSUCHORG was not found", reply.Field("message"));

            // No CrmServer is started on this discovery address's port, so the call cannot
            // connect, and the error message must repeat the address the caller gave.
            reply = _stack.Host.Post("TestConnection", Stack.Request("http://127.0.0.1:15599/XRMServices/2011/Discovery.svc", ""), HttpStatusCode.BadRequest);
            Assert.Contains("http://127.0.0.1:15599/XRMServices/2011/Discovery.svc", reply.Field("message"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SpecificMetadataDescribesEachNamedEntityWithSortedAttributes(bool executeMultiple)
        {
            // Two empty elements name the entities to describe. The reply lists them in request
            // order, so account comes first.
            var reply = _stack.Post("SpecificMetadata", "<account/><contact/>", executeMultiple);
            var entities = reply.Descendants("Entity").ToList();
            Assert.Equal(new[] { "account", "contact" }, entities.Select(e => e.Element("EntityLogicalName").Value));
            var account = entities[0];
            Assert.Equal("1", account.Element("OTC").Value);
            Assert.Equal("True", account.Element("IsConnectionsEnabled").Value);
            var names = account.Element("Attributes").Elements("Attribute").Select(a => a.Element("LogicalName").Value).ToList();
            // The attribute names must equal their own sorted copy, and primarycontactidname must
            // be absent from them.
            Assert.Equal(names.OrderBy(n => n), names);
            Assert.DoesNotContain("primarycontactidname", names);
            // statecode is always written as valid for create and update.
            Assert.Equal("True", account.Descendants("Attribute").Single(a => a.Element("LogicalName").Value == "statecode").Element("IsValidForCreate").Value);
            // At least one option anywhere under account must carry the DisplayName Inactive.
            Assert.Contains(account.Descendants("Option"), o => (string)o.Attribute("DisplayName") == "Inactive");
            Assert.NotEmpty(account.Element("ManyToOneRelationships").Elements());
        }

        [Fact]
        public void SpecificMetadataOfAnUnknownEntity()
        {
            // With single calls each entity gets its own metadataResponse. The known account
            // succeeds, and only the unknown entity's response carries the error.
            var single = _stack.Post("SpecificMetadata", "<account/><nosuchentity/>", false).Elements("metadataResponse").ToList();
            Assert.Equal("true", single[0].Field("success"));
            Assert.Contains("nosuchentity", single[1].Field("message"));

            // In a batch, one unknown entity fails the whole request with a 400 and a single
            // message that names it.
            var batch = _stack.Post("SpecificMetadata", "<account/><nosuchentity/>", true, HttpStatusCode.BadRequest);
            Assert.Contains("nosuchentity", batch.Field("message"));
        }

        [Fact]
        public void ConnectionMetadataCarriesTheInjectedRecordNames()
        {
            // The logical names in the connection entity's metadata must include record1name and
            // record2name.
            var names = _stack.Post("SpecificMetadata", "<connection/>").Descendants("LogicalName").Select(n => n.Value).ToList();
            Assert.Contains("record1name", names);
            Assert.Contains("record2name", names);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CompleteMetadataDescribesAllEntitiesWithAttributesAndRelationships(bool executeMultiple)
        {
            var entities = _stack.Post("CompleteMetadata", "", executeMultiple).Descendants("Entity").ToList();
            // Five entities are expected here and again after a full RefreshCache, so both paths
            // must describe the same set.
            Assert.Equal(5, entities.Count);
            Assert.All(entities, e => Assert.NotNull(e.Element("Attributes")));
            Assert.All(entities, e => Assert.NotNull(e.Element("OneToManyRelationships")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BasicEntityDetailsDescribesAllEntitiesWithoutAttributes(bool executeMultiple)
        {
            var entities = _stack.Post("BasicEntityDetails", "", executeMultiple).Descendants("Entity").ToList();
            Assert.Contains(entities, e => e.Element("EntityLogicalName").Value == "savedquery");
            // BasicEntityDetails lists entities, savedquery among them, but none of them may have
            // an Attributes element.
            Assert.All(entities, e => Assert.Null(e.Element("Attributes")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RefreshCacheReloadsTheNamedEntitiesOrAll(bool executeMultiple)
        {
            // Loads contact into the cache first, so the refresh below replaces an entry that
            // already exists.
            _stack.Post("SpecificMetadata", "<contact/>", executeMultiple);
            XElement reply = null;
            // The lambda assigns reply, so both the reply and the CRM messages sent during the
            // call can be checked.
            var sent = CrmRequestsDuring(() => reply = _stack.Post("RefreshCache", "<contact/>", executeMultiple));
            Assert.Equal("contact", reply.Descendants("Entity").Single().Element("EntityLogicalName").Value);
            // Refreshing a named entity must go to CRM with RetrieveEntity, even though contact
            // was already cached.
            Assert.Contains(sent, r => r.Contains("RetrieveEntity"));
            // A read of the same entity comes from the cache.
            Assert.Empty(CrmRequestsDuring(() => _stack.Post("SpecificMetadata", "<contact/>", executeMultiple)));

            // An empty body refreshes every entity. Five come back, and the host sends a
            // RetrieveAllEntities message.
            sent = CrmRequestsDuring(() => reply = _stack.Post("RefreshCache", "", executeMultiple));
            Assert.Equal(5, reply.Descendants("Entity").Count());
            Assert.Contains(sent, r => r.Contains("RetrieveAllEntities"));
        }

        [Fact]
        public void AFailedCrmCallIsRetriedThenFails()
        {
            // A CrmServer on its own port answers one call and is then disposed, leaving an
            // address that worked before but now refuses connections.
            using (var crm = new CrmServer(15556))
                _stack.Host.Post("TestConnection", Stack.Request(crm, "", false), HttpStatusCode.OK);
            var start = DateTime.Now;
            // Calls the discovery address of that stopped server. ConnectorHost's defaults are
            // RetryLimit 2 and WaitTime 300, and the 600 ms lower bound is 2 × 300.
            _stack.Host.Post("TestConnection", Stack.Request("http://127.0.0.1:15556/XRMServices/2011/Discovery.svc", "", false), HttpStatusCode.BadRequest);
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(600));
            var log = _stack.Host.Log;
            // Exactly two failed attempts must be logged, with no third one.
            Assert.Contains("CRM call failed, attempt 1", log);
            Assert.Contains("CRM call failed, attempt 2", log);
            Assert.DoesNotContain("CRM call failed, attempt 3", log);
        }

        [Fact]
        public void TheCrmTrafficGoesThroughTheGivenProxy()
        {
            // A fresh temporary directory per run holds the proxy's config file and its log.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tinyproxy-" + Guid.NewGuid().ToString("N"))).FullName;
            // The proxy listens on port 18888 and sends requests for the reserved .invalid host
            // name on to CrmServer's port 15555. Names under .invalid never resolve in DNS, so the
            // connection test can only succeed through the proxy.
            File.WriteAllText(Path.Combine(dir, "tinyproxy.conf"), string.Join("\n",
                "Port 18888", "Listen 127.0.0.1", "Timeout 600", "LogLevel Info", "MaxClients 20", "Allow 127.0.0.1",
                "LogFile \"" + dir + "/tinyproxy.log\"", "Upstream http 127.0.0.1:15555 \"crm2015.invalid\"") + "\n");
            // -d keeps the proxy in the foreground, so this Process is the proxy itself and the
            // Kill in finally stops it.
            var proxy = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + dir + "/tinyproxy.conf") { UseShellExecute = false });
            try
            {
                // Waits until the proxy's port accepts connections before the host is told to use
                // it.
                CrmServer.WaitFor(() => CrmServer.IsOpen(18888), "tinyproxy");
                // The extra proxyConnectionInfo element gives the host the proxy to send its CRM
                // calls through.
                var request = Stack.Request("http://crm2015.invalid:15555/XRMServices/2011/Discovery.svc", "", false,
                    extra: "<proxyConnectionInfo><address>http://127.0.0.1:18888</address></proxyConnectionInfo>");
                Assert.Equal("true", _stack.Host.Post("TestConnection", request, HttpStatusCode.OK).Field("success"));
                // The proxy's log must show the POST to the discovery address, which proves the
                // call passed through it.
                Assert.Contains("POST http://crm2015.invalid:15555/XRMServices/2011/Discovery.svc", File.ReadAllText(dir + "/tinyproxy.log"));
            }
            finally
            {
                proxy.Kill();
            }
        }

        [Fact]
        public void EachCrmRequestAndReplyIsWrittenToAFile()
        {
            // Counts the replyLog files in the host's folder. Only growth is checked, so a count
            // is enough.
            Func<int> replies = () => Directory.GetFiles(_stack.Host.Dir, "replyLog*.xml").Length;
            var before = replies();
            // The test connection must send a WhoAmI message, which shows up in one of the new
            // request logs.
            Assert.Contains(CrmRequestsDuring(() => _stack.Post("TestConnection", "", false)), r => r.Contains("WhoAmI"));
            Assert.True(replies() > before);
        }

        /// <summary>The CRM requests that ServiceInspector wrote while the action ran.</summary>
        private List<string> CrmRequestsDuring(Action action)
        {
            // Lists the request log files before the action; every path that is new afterwards is
            // read as one request sent during it. A request written to a file name that already
            // existed would not be seen.
            Func<string[]> files = () => Directory.GetFiles(_stack.Host.Dir, "requestLog*.xml");
            var before = files();
            action();
            // Except compares file paths, not file contents.
            return files().Except(before).Select(File.ReadAllText).ToList();
        }
    }
}
