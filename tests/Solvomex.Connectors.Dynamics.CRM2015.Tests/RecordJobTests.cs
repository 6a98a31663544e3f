/*
 * Tests the record operations Create, Update, Delete, Upsert, Retrieve and SavedQuery through the
 * shared Stack, most of them once with executeMultiple true and once with it false. Each test
 * writes records whose names or keys contain a fresh Guid, so rows left in the shared CRM server
 * by other tests or runs never match its filters. Results are read back with Fetch, which posts
 * one FetchXML query through Retrieve and returns its result rows. AccountsNamed builds the
 * exact-name query that most checks use. The tests read per-record replies by position, pairing
 * each input record with its success flag, id or message in request order.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Solvomex.Connectors.Dynamics.CRM2015.Tests
{
    /// <summary>
    /// The record jobs against the CRM stand-in, each through ExecuteMultiple and through single
    /// calls: value conversion by attribute type, the errors recorded before sending, and paging.
    /// </summary>
    [Collection("stack")]
    public class RecordJobTests
    {
        private readonly Stack _stack;

        public RecordJobTests(Stack stack)
        {
            _stack = stack;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CreateConvertsValuesByAttributeTypeAndSetsStatesAfterwards(bool executeMultiple)
        {
            // A fresh Guid in the name keeps the fetch filters below limited to this test's rows.
            var name = "Contoso " + Guid.NewGuid();
            // Four accounts are sent: one with a value of each converted type, one with a state,
            // one whose integer value is not a number, and one that names an unknown attribute.
            // The last two fail, each with its own message.
            var created = _stack.Post("Create",
                "<account><name>" + name + "</name><numberofemployees>12</numberofemployees><revenue>1000.50</revenue>"
                + "<accountcategorycode>2</accountcategorycode><lastusedincampaign>2024-05-01T10:00:00Z</lastusedincampaign><donotemail>true</donotemail></account>"
                + "<account><name>" + name + " inactive</name><statecode>1</statecode><statuscode>2</statuscode></account>"
                + "<account><name>" + name + "</name><numberofemployees>many</numberofemployees></account>"
                + "<account><nosuchattribute>1</nosuchattribute></account>", executeMultiple).Elements("createResponse").ToList();
            Assert.Equal(new[] { "true", "true", "false", "false" }, created.Select(c => c.Field("success")));
            Assert.Equal("The value 'many' is not valid for the attribute numberofemployees of the entity account.", created[2].Field("message"));
            Assert.Equal("The entity account has no attribute nosuchattribute.", created[3].Field("message"));
            var accountId = Guid.Parse(created[0].Field("id"));

            // The lookup parentcustomerid carries the target entity in its type attribute and the
            // new account's id as its value.
            var contact = _stack.Post("Create", "<contact><lastname>" + name + "</lastname><parentcustomerid type=\"account\">" + accountId + "</parentcustomerid></contact>", executeMultiple);
            Assert.Equal("true", contact.Element("createResponse").Field("success"));

            // The like filter with a trailing % matches both accounts that were created with this
            // name as a prefix.
            var rows = Fetch("<fetch><entity name=\"account\"><all-attributes/><filter><condition attribute=\"name\" operator=\"like\" value=\"" + name + "%\"/></filter></entity></fetch>", executeMultiple);
            // Ids are matched with Contains on the uppercase Guid, so whatever format surrounds
            // the id in the reply does not matter.
            var account = rows.Single(r => r.Element("accountid").Value.Contains(accountId.ToString().ToUpperInvariant()));
            Assert.Equal("12", account.Element("numberofemployees").Value);
            Assert.Equal(1000.50m, decimal.Parse(account.Element("revenue").Value, System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("2", account.Element("accountcategorycode").Value);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), DateTime.Parse(account.Element("lastusedincampaign").Value).ToUniversalTime());
            // A boolean sent as true reads back as 1.
            Assert.Equal("1", account.Element("donotemail").Value);
            var inactive = rows.Single(r => r.Element("name").Value.EndsWith(" inactive"));
            Assert.Equal("1", inactive.Element("statecode").Value);
            Assert.Equal("2", inactive.Element("statuscode").Value);

            // The contact's lookup must point to the account created above.
            var contactRow = Fetch("<fetch><entity name=\"contact\"><attribute name=\"parentcustomerid\"/><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"" + name + "\"/></filter></entity></fetch>", executeMultiple).Single();
            Assert.Contains(accountId.ToString().ToUpperInvariant(), contactRow.Element("parentcustomerid").Value.ToUpperInvariant());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateAndDeleteFindRecordsByPrimaryIdAndReportTheRecordedErrors(bool executeMultiple)
        {
            var name = "Fabrikam " + Guid.NewGuid();
            // The created record's id is used by both the update and the delete.
            var id = _stack.Post("Create", "<account><name>" + name + "</name></account>", executeMultiple).Element("createResponse").Field("id");
            // Two records that fail the primary-key check: one has no accountid, and the other's
            // accountid is not a Guid.
            const string broken = "<account><name>no id</name></account><account><accountid>not-a-guid</accountid><name>x</name></account>";

            // The valid record comes first, so the replies read true, false, false.
            var updated = _stack.Post("Update", "<account><accountid>" + id + "</accountid><name>" + name + " renamed</name></account>" + broken, executeMultiple).Elements("updateResponse").ToList();
            Assert.Equal(new[] { "true", "false", "false" }, updated.Select(u => u.Field("success")));
            Assert.Equal("The primary key attribute accountid is required for update.", updated[1].Field("message"));
            Assert.Equal("The value of the primary key attribute accountid is not a valid Guid.", updated[2].Field("message"));
            Assert.Equal(name + " renamed", Fetch(AccountsNamed(name + " renamed"), executeMultiple).Single().Element("name").Value);

            var deleted = _stack.Post("Delete", "<account><accountid>" + id + "</accountid></account>" + broken, executeMultiple).Elements("deleteResponse").ToList();
            Assert.Equal(new[] { "true", "false", "false" }, deleted.Select(u => u.Field("success")));
            Assert.Equal("The primary key attribute accountid is required for delete.", deleted[1].Field("message"));
            Assert.Equal("The value of the primary key attribute accountid is not a valid Guid.", deleted[2].Field("message"));
            // After the delete, no account matches the new name.
            Assert.Empty(Fetch(AccountsNamed(name + " renamed"), executeMultiple));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARecordThatFailsConversionLeavesNoRecordedErrorForTheNext(bool executeMultiple)
        {
            var missing = Guid.NewGuid().ToString();
            // The first record fails conversion, and the second has a Guid that matches no record.
            // The second's message must be the Does Not Exist error, not the first record's error
            // carried over.
            var updated = _stack.Post("Update", "<account><name>x</name><nosuchattribute>1</nosuchattribute></account><account><accountid>" + missing + "</accountid><name>y</name></account>", executeMultiple).Elements("updateResponse").ToList();
            Assert.Equal("The entity account has no attribute nosuchattribute.", updated[0].Field("message"));
            Assert.Contains(missing + " Does Not Exist", updated[1].Field("message"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateAndUpsertSetTheStateAfterwards(bool executeMultiple)
        {
            // Twelve hex characters of a Guid serve as both the account name and the account
            // number.
            var key = Guid.NewGuid().ToString("N").Substring(0, 12);
            const string state = "<statecode>1</statecode><statuscode>2</statuscode>";
            var id = _stack.Post("Create", "<account><name>" + key + "</name></account>", executeMultiple).Element("createResponse").Field("id");
            // The update sets statecode 1 and statuscode 2 on the created account.
            Assert.Equal("true", _stack.Post("Update", "<account><accountid>" + id + "</accountid>" + state + "</account>", executeMultiple).Element("updateResponse").Field("success"));
            var upsert = "<account><accountnumber key=\"true\">" + key + "</accountnumber><name>" + key + "</name>{0}</account>";
            // The created account has no account number, so the key lookup finds nothing, and
            // Upsert creates a second account with the same state.
            Assert.Equal("true", _stack.Post("Upsert", string.Format(upsert, state), executeMultiple).Element("upsertResponse").Field("created"));
            // Inserts the two state attributes before the filter of the exact-name query. Both
            // accounts share the name, so two rows come back.
            var states = AccountsNamed(key).Replace("<filter>", "<attribute name=\"statecode\"/><attribute name=\"statuscode\"/><filter>");
            Assert.Equal(new[] { "1 2", "1 2" }, Fetch(states, executeMultiple).Select(r => r.Element("statecode").Value + " " + r.Element("statuscode").Value));

            // The key now matches the upserted account, so it is updated rather than created, and
            // its statecode is set back to 0.
            var upserted = _stack.Post("Upsert", string.Format(upsert, "<statecode>0</statecode><statuscode>1</statuscode>"), executeMultiple).Element("upsertResponse");
            Assert.Equal("false", upserted.Field("created"));
            Assert.Equal("0", Fetch(states, executeMultiple).Single(r => r.Element("accountid").Value.Contains(upserted.Field("id").ToUpperInvariant())).Element("statecode").Value);
            // A state that CRM refuses is answered on its record.
            var refused = _stack.Post("Update", "<account><accountid>" + id + "</accountid><statecode>5</statecode></account>", executeMultiple).Element("updateResponse");
            Assert.Equal("false", refused.Field("success"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RetrieveFollowsEveryPageOfEachFetch(bool executeMultiple)
        {
            var name = "Paged " + Guid.NewGuid();
            // Five contacts share a fresh last name, with first names 1 to 5. This setup is always
            // sent as a batch.
            _stack.Post("Create", string.Concat(Enumerable.Range(1, 5).Select(i => "<contact><lastname>" + name + "</lastname><firstname>" + i + "</firstname></contact>")), true);
            var fetch = "<fetch count=\"2\"><entity name=\"contact\"><attribute name=\"firstname\"/><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"" + name + "\"/></filter></entity></fetch>";

            // The same query needs three pages (2, 2, 1) with count 2 and two pages (4, 1) with
            // count 4, and each reply must hold all five rows.
            var responses = _stack.Post("Retrieve", "<q>" + fetch + "</q><q>" + fetch.Replace("count=\"2\"", "count=\"4\"") + "</q>", executeMultiple).Elements("retrieveResponse").ToList();
            Assert.Equal(2, responses.Count);
            // Sorting as strings is enough for the single digits 1 to 5.
            Assert.All(responses, r => Assert.Equal(new[] { "1", "2", "3", "4", "5" }, r.Element("resultset").Elements("result").Select(e => e.Element("firstname").Value).OrderBy(v => v)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpsertUpdatesWhatItFindsByKeyAndCreatesTheRest(bool executeMultiple)
        {
            var key = Guid.NewGuid().ToString("N").Substring(0, 12);
            // {0} is the name. The accountnumber element marked key="true" is what Upsert looks
            // records up by.
            var record = "<account><accountnumber key=\"true\">" + key + "</accountnumber><name>{0}</name></account>";

            // Three records: a new key with a name, one with no key attribute, and one with only
            // the key. The last two are refused, each with its own message.
            var first = _stack.Post("Upsert", string.Format(record, "first")
                + "<account><name>no key</name></account><account><accountnumber key=\"true\">" + key + "</accountnumber></account>", executeMultiple).Elements("upsertResponse").ToList();
            Assert.Equal("true", first[0].Field("created"));
            Assert.Equal("The record has no key attribute to look it up by.", first[1].Field("message"));
            Assert.Equal("The record has no attributes to update besides its key.", first[2].Field("message"));

            // Sending the same key again finds the first record: created is false, the id is
            // unchanged, and the name becomes second.
            var second = _stack.Post("Upsert", string.Format(record, "second"), executeMultiple).Element("upsertResponse");
            Assert.Equal("false", second.Field("created"));
            Assert.Equal(first[0].Field("id"), second.Field("id"));
            Assert.Equal("second", Fetch("<fetch><entity name=\"account\"><attribute name=\"name\"/><filter><condition attribute=\"accountnumber\" operator=\"eq\" value=\"" + key + "\"/></filter></entity></fetch>", executeMultiple).Single().Element("name").Value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SavedQueryGivesTheFetchXmlOfEachEntitysViews(bool executeMultiple)
        {
            // One savedQueryResponse per named entity, in request order, each with at least one
            // fetch for that entity.
            var responses = _stack.Post("SavedQuery", "<account/><contact/>", executeMultiple).Elements("savedQueryResponse").ToList();
            Assert.Equal(2, responses.Count);
            Assert.All(responses[0].Elements("fetch"), f => Assert.Equal("account", f.Element("entity").Attribute("name").Value));
            Assert.All(responses[1].Elements("fetch"), f => Assert.Equal("contact", f.Element("entity").Attribute("name").Value));
            Assert.All(responses, r => Assert.NotEmpty(r.Elements("fetch")));

            // An unknown entity fails the whole call with a 400 under the savedQueryResponses
            // root, in both modes.
            var fault = _stack.Post("SavedQuery", "<account/><nosuchentity/>", executeMultiple, HttpStatusCode.BadRequest);
            Assert.Equal("savedQueryResponses", fault.Name.LocalName);
            Assert.Contains("nosuchentity", fault.Field("message"));
        }

        [Fact]
        public void ABatchOverTheServersMaximumSizeIsRefusedWithItsLimit()
        {
            var body = new StringBuilder();
            // 1001 records, one more than the limit of 1000 named in the expected message, are
            // sent as one batch.
            for (int i = 0; i < 1001; i++)
                body.Append("<account><name>n</name></account>");
            var fault = _stack.Post("Create", body.ToString(), true, HttpStatusCode.BadRequest);
            Assert.Contains("The input request collection contains 1001 requests, which exceeds the maximum allowed (1000)", fault.Field("message"));
        }

        private static string AccountsNamed(string name)
        {
            // An exact-name account query that returns only the name. Callers may insert more
            // attributes before the filter.
            return "<fetch><entity name=\"account\"><attribute name=\"name\"/><filter><condition attribute=\"name\" operator=\"eq\" value=\"" + name + "\"/></filter></entity></fetch>";
        }

        private XElement[] Fetch(string fetch, bool executeMultiple)
        {
            // Wraps the FetchXML in a q element for Retrieve and returns the rows of the first
            // response, or an empty array when nothing matches.
            return _stack.Post("Retrieve", "<q>" + fetch + "</q>", executeMultiple).Element("retrieveResponse").Element("resultset").Elements("result").ToArray();
        }
    }
}
