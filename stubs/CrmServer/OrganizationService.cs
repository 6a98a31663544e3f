// Stand-in for a Dynamics CRM 2015 Organization service: keeps records in memory per organization
// and executes the messages the connector sends, checked against metadata.xml. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
    AddressFilterMode = AddressFilterMode.Any, IncludeExceptionDetailInFaults = true)]
public class OrganizationService : IOrganizationService, IWsTransferGet
{
    readonly Metadata meta;
    readonly int maxBatch, delay;
    readonly Dictionary<string, Organization> orgs = new(StringComparer.OrdinalIgnoreCase);

    public OrganizationService(Metadata meta, int maxBatch, int delay) { this.meta = meta; this.maxBatch = maxBatch; this.delay = delay; }

    public void AddOrganization(string name, MetadataSet wsdl) { orgs[name] = new Organization(name, meta, maxBatch, wsdl); }

    // The organization is the first segment of the address: /ORG/XRMServices/2011/Organization.svc
    Organization Current
    {
        get
        {
            var to = OperationContext.Current.IncomingMessageHeaders.To ?? OperationContext.Current.Channel.LocalAddress.Uri;
            if (orgs.TryGetValue(to.AbsolutePath.Trim('/').Split('/')[0], out var org)) return org;
            throw Organization.Fault("No organization is served at " + to);
        }
    }

    public Message Get(Message request) => MetadataSetWriter.Reply(request, Current.Wsdl);
    public OrganizationResponse Execute(OrganizationRequest request) => Run(request);
    public Guid Create(Entity entity) => (Guid)Run(new CreateRequest { Target = entity })["id"];
    public void Update(Entity entity) => Run(new UpdateRequest { Target = entity });
    public void Delete(string entityName, Guid id) => Run(new DeleteRequest { Target = new EntityReference(entityName, id) });
    public EntityCollection RetrieveMultiple(QueryBase query) => (EntityCollection)Run(new RetrieveMultipleRequest { Query = query })["EntityCollection"];
    /// <summary>
    /// Retrieve, Associate and Disassociate build a request with no parameters, and Dispatch has no
    /// case for it. Each of them therefore always faults, and Retrieve never returns a record,
    /// whereas CRM carries these calls out.
    /// </summary>
    public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { Run(new OrganizationRequest("Retrieve")); return null; }
    public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => Run(new OrganizationRequest("Associate"));
    public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => Run(new OrganizationRequest("Disassociate"));

    OrganizationResponse Run(OrganizationRequest request)
    {
        if (delay > 0) Thread.Sleep(delay);
        var org = Current;
        lock (org) return org.Execute(request);
    }
}

public class Organization
{
    class Query
    {
        public string Entity, Cookie;
        public string[] Columns; // null: all
        public Func<Entity, bool> Where = e => true;
        public List<(string Name, bool Descending)> Order = new();
        public int Count = 5000, Page = 1;
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public readonly MetadataSet Wsdl;
    readonly Metadata meta;
    readonly int maxBatch;
    readonly Dictionary<string, List<Entity>> rows = new();
    readonly Guid userId, businessUnitId, organizationId;

    public Organization(string name, Metadata meta, int maxBatch, MetadataSet wsdl)
    {
        this.meta = meta;
        this.maxBatch = maxBatch;
        Wsdl = wsdl;
        organizationId = Metadata.IdOf("org:" + name);
        businessUnitId = Metadata.IdOf("businessunit:" + name);
        foreach (var n in meta.Names) rows[n] = new List<Entity>();
        userId = meta.Seeds.Where(s => (string)s.Attribute("entity") == "systemuser").Select(s => (Guid)s.Attribute("id")).FirstOrDefault();
        foreach (var s in meta.Seeds)
        {
            var em = Def((string)s.Attribute("entity"));
            var e = new Entity(em.LogicalName, (Guid?)s.Attribute("id") ?? Guid.NewGuid());
            foreach (var x in s.Elements()) e[x.Name.LocalName] = Metadata.Parse(Attr(em, x.Name.LocalName), x);
            Create(e, false);
        }
    }

    public static FaultException<OrganizationServiceFault> Fault(string message) => new FaultException<OrganizationServiceFault>(
        new OrganizationServiceFault { Message = message, ErrorCode = -2147220891, Timestamp = DateTime.UtcNow }, new FaultReason(message));

    public OrganizationResponse Execute(OrganizationRequest r)
    {
        try { return Dispatch(r); }
        catch (FaultException<OrganizationServiceFault>) { throw; }
        catch (Exception ex) { throw Fault(ex.GetType().Name + ": " + ex.Message); }
    }

    OrganizationResponse Dispatch(OrganizationRequest r)
    {
        switch (r?.RequestName)
        {
            case "WhoAmI":
                return Resp(new WhoAmIResponse(), "UserId", userId, "BusinessUnitId", businessUnitId, "OrganizationId", organizationId);
            case "Create":
                return Resp(new CreateResponse(), "id", Create(Need<Entity>(r, "Target"), true));
            case "Update":
                Update(Need<Entity>(r, "Target"));
                return new UpdateResponse();
            case "Delete":
                var target = Need<EntityReference>(r, "Target");
                // Only this one row is removed. Cascading deletes are not run, and lookups on
                // other rows that point at it are left as they are, unlike CRM, which applies the
                // relationships' cascade rules.
                Rows(target.LogicalName).Remove(Find(target.LogicalName, target.Id));
                return new DeleteResponse();
            case "SetState":
                var moniker = Need<EntityReference>(r, "EntityMoniker");
                SetState(Def(moniker.LogicalName), Find(moniker.LogicalName, moniker.Id), Need<OptionSetValue>(r, "State").Value, (P(r, "Status") as OptionSetValue)?.Value ?? -1);
                return new SetStateResponse();
            case "RetrieveMultiple":
                var q = ToQuery(Need<QueryBase>(r, "Query"));
                var found = Select(q, out var more);
                return Resp(new RetrieveMultipleResponse(), "EntityCollection",
                    new EntityCollection(found) { EntityName = q.Entity, MoreRecords = more, PagingCookie = Cookie(q), TotalRecordCount = -1 });
            case "ExecuteFetch":
                return Resp(new ExecuteFetchResponse(), "FetchXmlResult", FetchResult(FromFetch(Need<string>(r, "FetchXml"))));
            case "RetrieveEntity":
                var name = P(r, "LogicalName") as string;
                // The entity is looked up only by LogicalName, so a request that names it by
                // MetadataId faults, whereas CRM accepts either.
                if (name == null || !meta.Full.ContainsKey(name)) throw Fault("Could not find entity with logical name '" + name + "'.");
                return Resp(new RetrieveEntityResponse(), "EntityMetadata", meta.Build(name, Filters(r)));
            case "RetrieveAllEntities":
                return Resp(new RetrieveAllEntitiesResponse(), "EntityMetadata", meta.Names.Select(n => meta.Build(n, Filters(r))).ToArray());
            case "ExecuteMultiple":
                return ExecuteMultiple(Need<OrganizationRequestCollection>(r, "Requests"), P(r, "Settings") as ExecuteMultipleSettings ?? new ExecuteMultipleSettings());
            default:
                throw Fault("The stand-in CRM server does not handle the message '" + r?.RequestName + "'.");
        }
    }

    static OrganizationResponse Resp(OrganizationResponse response, params object[] pairs)
    {
        for (int i = 0; i < pairs.Length; i += 2) response.Results[(string)pairs[i]] = pairs[i + 1];
        return response;
    }

    static object P(OrganizationRequest r, string name) => r.Parameters.Contains(name) ? r.Parameters[name] : null;

    static T Need<T>(OrganizationRequest r, string name) where T : class =>
        P(r, name) as T ?? throw Fault("Required field '" + name + "' is missing for the message '" + r.RequestName + "'.");

    static EntityFilters Filters(OrganizationRequest r) => (EntityFilters)Convert.ToInt32(P(r, "EntityFilters") ?? EntityFilters.Entity, Inv);

    EntityMetadata Def(string entity) => entity != null && meta.Full.TryGetValue(entity, out var em) ? em
        : throw Fault("The entity with a name = '" + entity + "' was not found in the MetadataCache.");

    static AttributeMetadata Attr(EntityMetadata em, string name) => em.Attributes.FirstOrDefault(x => x.LogicalName == name)
        ?? throw Fault("'" + em.LogicalName + "' entity doesn't contain attribute with Name = '" + name + "'.");

    List<Entity> Rows(string entity) => rows[Def(entity).LogicalName];

    Entity Find(string entity, Guid id) => Rows(entity).FirstOrDefault(x => x.Id == id) ?? throw Fault(entity + " With Id = " + id + " Does Not Exist");

    static Guid IdOf(EntityMetadata em, Entity e) => e.Id != Guid.Empty ? e.Id : e.Contains(em.PrimaryIdAttribute) && e[em.PrimaryIdAttribute] is Guid g ? g : Guid.Empty;

    /// <summary>
    /// This checks only that each attribute exists and is valid for create or update. The value's
    /// type is not checked, so a string can be stored in an integer attribute, where CRM faults on
    /// a value of the wrong type.
    /// </summary>
    static void Check(EntityMetadata em, IEnumerable<KeyValuePair<string, object>> values, bool create)
    {
        foreach (var kv in values)
            if (!(create ? Attr(em, kv.Key).IsValidForCreate.Value : Attr(em, kv.Key).IsValidForUpdate.Value))
                throw Fault("The attribute '" + kv.Key + "' of entity '" + em.LogicalName + "' is not valid for " + (create ? "create" : "update") + ".");
    }

    Guid Create(Entity e, bool check)
    {
        var em = Def(e.LogicalName);
        if (check) Check(em, e.Attributes, true);
        var id = IdOf(em, e);
        if (id == Guid.Empty) id = Guid.NewGuid();
        var rec = new Entity(em.LogicalName, id);
        // Only the given non-null values, the primary id and the state are stored. CRM also fills
        // system columns such as createdon, modifiedon and ownerid where the entity has them.
        foreach (var kv in e.Attributes.Where(kv => kv.Value != null)) rec[kv.Key] = kv.Value;
        rec[em.PrimaryIdAttribute] = id;
        if (em.Attributes.Any(a => a.LogicalName == "statecode") && !rec.Contains("statecode")) SetState(em, rec, 0, -1);
        // A record whose id is already stored is added a second time instead of faulting on the
        // duplicate key as CRM does. Find then returns the first of the two.
        Rows(em.LogicalName).Add(rec);
        return id;
    }

    void Update(Entity e)
    {
        var em = Def(e.LogicalName);
        var id = IdOf(em, e);
        if (id == Guid.Empty) throw Fault("Entity Id must be specified for Update");
        var rec = Find(em.LogicalName, id);
        var changes = e.Attributes.Where(kv => kv.Key != em.PrimaryIdAttribute).ToList();
        Check(em, changes, false);
        foreach (var kv in changes)
            if (kv.Value == null) rec.Attributes.Remove(kv.Key);
            else rec[kv.Key] = kv.Value;
    }

    // Status -1 is the state's default status, as in CRM.
    static void SetState(EntityMetadata em, Entity rec, int state, int status)
    {
        var so = (Attr(em, "statecode") as StateAttributeMetadata)?.OptionSet.Options.OfType<StateOptionMetadata>().FirstOrDefault(o => o.Value == state)
            ?? throw Fault(state + " is not a valid state code on " + em.LogicalName + ".");
        if (status == -1) status = so.DefaultStatus ?? -1;
        var ss = em.Attributes.OfType<StatusAttributeMetadata>().FirstOrDefault();
        if (ss != null && !ss.OptionSet.Options.OfType<StatusOptionMetadata>().Any(o => o.Value == status && o.State == state))
            throw Fault(status + " is not a valid status code for state code " + em.LogicalName + "State." + so.InvariantName + " on " + em.LogicalName + " with Id " + rec.Id + ".");
        rec["statecode"] = new OptionSetValue(state);
        if (ss != null) rec[ss.LogicalName] = new OptionSetValue(status);
    }

    ExecuteMultipleResponse ExecuteMultiple(OrganizationRequestCollection requests, ExecuteMultipleSettings settings)
    {
        if (requests.Count > maxBatch)
        {
            var fault = Fault("The number of requests in the ExecuteMultiple batch (" + requests.Count + ") exceeds the maximum batch size (" + maxBatch + ").");
            fault.Detail.ErrorCode = -2147220715;
            fault.Detail.ErrorDetails["MaxBatchSize"] = maxBatch;
            throw fault;
        }
        var items = new ExecuteMultipleResponseItemCollection();
        bool faulted = false;
        for (int i = 0; i < requests.Count; i++)
        {
            try
            {
                var response = Execute(requests[i]);
                if (settings.ReturnResponses) items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Response = response });
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                faulted = true;
                items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = ex.Detail });
                if (!settings.ContinueOnError) break;
            }
        }
        return (ExecuteMultipleResponse)Resp(new ExecuteMultipleResponse(), "Responses", items, "IsFaulted", faulted);
    }

    // ---- queries: a FetchExpression, FetchXml or QueryExpression becomes one Query ----

    Query ToQuery(QueryBase query)
    {
        if (query is FetchExpression fetch) return FromFetch(fetch.Query);
        var qe = query as QueryExpression ?? throw Fault("The stand-in CRM server handles only FetchExpression and QueryExpression queries.");
        var em = Def(qe.EntityName);
        if (qe.LinkEntities.Count > 0) throw Fault("Link entities are not supported by the stand-in CRM server.");
        var q = new Query { Entity = em.LogicalName, Where = Filter(em, qe.Criteria) };
        if (qe.ColumnSet != null && !qe.ColumnSet.AllColumns) q.Columns = Columns(em, qe.ColumnSet.Columns);
        q.Order = qe.Orders.Select(o => (Attr(em, o.AttributeName).LogicalName, o.OrderType == OrderType.Descending)).ToList();
        if (qe.PageInfo != null && qe.PageInfo.Count > 0)
        {
            q.Count = qe.PageInfo.Count;
            q.Page = Math.Max(1, qe.PageInfo.PageNumber);
            q.Cookie = qe.PageInfo.PagingCookie;
        }
        return q;
    }

    static Func<Entity, bool> Filter(EntityMetadata em, FilterExpression f)
    {
        if (f == null) return e => true;
        var ops = new Dictionary<ConditionOperator, string> { { ConditionOperator.Equal, "eq" }, { ConditionOperator.NotEqual, "ne" },
            { ConditionOperator.Null, "null" }, { ConditionOperator.NotNull, "not-null" }, { ConditionOperator.Like, "like" } };
        // QueryExpression operators outside this map reach Condition under their enum name, such
        // as GreaterThan, and fault there, although CRM supports them.
        var parts = f.Conditions.Select(c => Condition(em, c.AttributeName, ops.TryGetValue(c.Operator, out var op) ? op : c.Operator.ToString(), c.Values.Select(Str).ToArray()))
            .Concat(f.Filters.Select(x => Filter(em, x))).ToList();
        return All(parts, f.FilterOperator == LogicalOperator.Or);
    }

    static Func<Entity, bool> All(List<Func<Entity, bool>> parts, bool or) => e => parts.Count == 0 || (or ? parts.Any(p => p(e)) : parts.All(p => p(e)));

    Query FromFetch(string xml)
    {
        var fetch = XElement.Parse(xml);
        var en = fetch.Element("entity");
        if (fetch.Name != "fetch" || en == null) throw Fault("Invalid FetchXml: a fetch element with an entity element is expected.");
        if (en.Descendants("link-entity").Any()) throw Fault("link-entity is not supported by the stand-in CRM server.");
        var em = Def((string)en.Attribute("name"));
        var q = new Query { Entity = em.LogicalName, Cookie = (string)fetch.Attribute("paging-cookie") };
        if (en.Element("all-attributes") == null && en.Elements("attribute").Any())
            q.Columns = Columns(em, en.Elements("attribute").Select(a => (string)a.Attribute("name")));
        q.Where = All(en.Elements("filter").Select(f => FetchFilter(em, f)).ToList(), false);
        q.Order = en.Elements("order").Select(o => (Attr(em, (string)o.Attribute("attribute")).LogicalName, (string)o.Attribute("descending") == "true")).ToList();
        q.Count = (int?)fetch.Attribute("count") ?? 5000;
        int cookiePage = 0; // without a page attribute, the page after the paging cookie's
        if (!string.IsNullOrEmpty(q.Cookie))
            try { cookiePage = (int?)XElement.Parse(q.Cookie).Attribute("page") ?? 0; } catch (XmlException) { }
        q.Page = (int?)fetch.Attribute("page") ?? cookiePage + 1;
        return q;
    }

    static Func<Entity, bool> FetchFilter(EntityMetadata em, XElement f) => All(f.Elements("condition")
        .Select(c => Condition(em, (string)c.Attribute("attribute"), (string)c.Attribute("operator"),
            c.Attribute("value") != null ? new[] { (string)c.Attribute("value") } : c.Elements("value").Select(v => v.Value).ToArray()))
        .Concat(f.Elements("filter").Select(x => FetchFilter(em, x))).ToList(), (string)f.Attribute("type") == "or");

    static Func<Entity, bool> Condition(EntityMetadata em, string attribute, string op, string[] values)
    {
        string name = Attr(em, attribute).LogicalName;
        Func<Entity, object> get = e => e.Contains(name) ? e[name] : null;
        if ((op == "eq" || op == "ne" || op == "neq" || op == "like") && values.Length == 0)
            throw Fault("The condition on '" + name + "' with operator '" + op + "' needs a value.");
        switch (op)
        {
            case "eq": return e => Same(get(e), values[0]);
            case "ne": case "neq": return e => get(e) != null && !Same(get(e), values[0]);
            case "null": return e => get(e) == null;
            case "not-null": return e => get(e) != null;
            case "like":
                // Only % and _ act as wildcards here. Regex.Escape makes SQL LIKE bracket classes
                // such as [a-c] match literally.
                var rx = new Regex("^" + Regex.Escape(values[0]).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return e => get(e) != null && rx.IsMatch(Str(get(e)));
            default: throw Fault("Condition operator '" + op + "' is not supported by the stand-in CRM server.");
        }
    }

    static string[] Columns(EntityMetadata em, IEnumerable<string> names) => names.Select(n => Attr(em, n).LogicalName).ToArray();

    // Values are compared as strings (Guid and number aware), as the SQL behind CRM would.
    static string Str(object v)
    {
        switch (v)
        {
            case null: return null;
            case OptionSetValue o: return o.Value.ToString(Inv);
            case EntityReference r: return r.Id.ToString();
            case Money m: return m.Value.ToString(Inv);
            case bool b: return b ? "1" : "0";
            case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
            case IFormattable f: return f.ToString(null, Inv);
            default: return v.ToString();
        }
    }

    static bool Same(object stored, string value)
    {
        string s = Str(stored);
        if (s == null || value == null) return false;
        if (Guid.TryParse(s, out var g1) && Guid.TryParse(value, out var g2)) return g1 == g2;
        if (stored is bool && (value == "true" || value == "false")) value = value == "true" ? "1" : "0";
        if (decimal.TryParse(s, NumberStyles.Float, Inv, out var d1) && decimal.TryParse(value, NumberStyles.Float, Inv, out var d2)) return d1 == d2;
        return string.Equals(s, value, StringComparison.OrdinalIgnoreCase);
    }

    static int Compare(object a, object b)
    {
        string x = Str(a), y = Str(b);
        if (decimal.TryParse(x, NumberStyles.Float, Inv, out var d1) && decimal.TryParse(y, NumberStyles.Float, Inv, out var d2)) return d1.CompareTo(d2);
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    List<Entity> Select(Query q, out bool more)
    {
        var em = Def(q.Entity);
        IEnumerable<Entity> list = Rows(q.Entity).Where(q.Where);
        IOrderedEnumerable<Entity> sorted = null;
        foreach (var o in q.Order)
        {
            Func<Entity, object> value = e => e.Contains(o.Name) ? e[o.Name] : null;
            var cmp = Comparer<object>.Create((a, b) => (o.Descending ? -1 : 1) * Compare(a, b));
            sorted = sorted == null ? list.OrderBy(value, cmp) : sorted.ThenBy(value, cmp);
        }
        var all = (sorted ?? list).ToList();
        more = all.Count > q.Page * q.Count;
        return all.Skip((q.Page - 1) * q.Count).Take(q.Count).Select(e =>
        {
            var r = new Entity(e.LogicalName, e.Id);
            foreach (var kv in e.Attributes)
                if (q.Columns == null || q.Columns.Contains(kv.Key) || kv.Key == em.PrimaryIdAttribute) r[kv.Key] = kv.Value;
            return r;
        }).ToList();
    }

    /// <summary>
    /// The paging cookie holds only the page number, without the first and last record ids that CRM
    /// puts in it, and ToQuery ignores a QueryExpression's cookie altogether. Paging is done by
    /// skipping (page − 1) × count rows, so page 3 with count 50 skips 100 rows.
    /// </summary>
    static string Cookie(Query q) => new XElement("cookie", new XAttribute("page", q.Page)).ToString(SaveOptions.DisableFormatting);

    static string Braced(Guid id) => "{" + id.ToString().ToUpperInvariant() + "}";

    // CRM's ExecuteFetch answer: <resultset morerecords="0|1" paging-cookie="..."><result><attr>value</attr>...</result></resultset>
    string FetchResult(Query q)
    {
        var found = Select(q, out var more);
        return new XElement("resultset", new XAttribute("morerecords", more ? "1" : "0"), new XAttribute("paging-cookie", Cookie(q)),
            found.Select(e => new XElement("result", e.Attributes.Select(kv =>
                new XElement(kv.Key, kv.Value is EntityReference r ? Braced(r.Id) : kv.Value is Guid g ? Braced(g) : Str(kv.Value))))))
            .ToString(SaveOptions.DisableFormatting);
    }
}
