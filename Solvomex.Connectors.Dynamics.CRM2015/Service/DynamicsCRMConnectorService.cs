/*
 * Serves each connector operation by passing a lambda to Run, which checks the caller, logs the
 * request, initializes the shared MetadataEngine.Instance with the request's authInfo and proxy
 * settings, and then runs the lambda. Create, Update, Delete and Upsert go through the nested
 * Batch, which turns body records into SDK entities, sends them, applies any statecode afterwards
 * and maps each result back to its record by Positions. Retrieve, SavedQuery and the metadata
 * operations build their own requests or call MetadataEngine directly. Every top-level collection
 * reports Success true once the call completes, and per-record success or failure is carried by
 * the individual responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Solvomex.Connectors.Dynamics.CRM2015.Responses;
using Solvomex.Connectors.Dynamics.CRM2015.Service.Contract;
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using CreateResponse = Solvomex.Connectors.Dynamics.CRM2015.Responses.CreateResponse;
using DeleteResponse = Solvomex.Connectors.Dynamics.CRM2015.Responses.DeleteResponse;
using ErrorType = Solvomex.Connectors.Dynamics.CRM2015.Support.ErrorType;
using Request = Solvomex.Connectors.Dynamics.CRM2015.Requests.Request;
using RetrieveResponse = Solvomex.Connectors.Dynamics.CRM2015.Responses.RetrieveResponse;
using UpdateResponse = Solvomex.Connectors.Dynamics.CRM2015.Responses.UpdateResponse;
using UpsertResponse = Solvomex.Connectors.Dynamics.CRM2015.Responses.UpsertResponse;

namespace Solvomex.Connectors.Dynamics.CRM2015.Service
{
    /// <summary>
    /// The connector's REST service. Each operation checks the caller, logs the request, connects
    /// to CRM with the request's authInfo and does its work; any error becomes the fault body.
    /// With executeMultiple the records go to CRM in one ExecuteMultiple batch, else one SDK call
    /// each. Either way the outcome is read as batch items, so both paths share the responses.
    /// </summary>
    public class DynamicsCRMConnectorService : ConnectorServiceBase, IDynamicsCRMConnectorService
    {
        #region Operations

        public Response TestConnection(Request request)
        {
            return Run(request, () =>
            {
                // The batch path tests the connection with a TestConnection run whose first item's
                // fault becomes the error. ValidateCredentials returns only when WhoAmI succeeds,
                // so reaching the return means the connection worked.
                if (request.ExecuteMultiple)
                {
                    var item = new ExecuteMultiple().Run(null, Operations.TestConnection).Responses[0];
                    if (item.Fault != null)
                        throw new Exception(item.Fault.Message);
                }
                else
                    ValidateCredentials();
                return new Response { Success = true, Message = Messages.Instance.TestConnectionSuccess };
            });
        }

        public CreateResponseCollection Create(Request request)
        {
            // Success on the collection is set before any record result is known; records that
            // fail are reported only in their own CreateResponse.
            return Run(request, () => new CreateResponseCollection { Success = true, Responses = CreateRecords(request) });
        }

        public UpdateResponseCollection Update(Request request)
        {
            return Run(request, () =>
            {
                var batch = new Batch(this, request, Operations.Update);
                // The request list is used only when records are sent one at a time; with
                // executeMultiple, Batch.Send builds the batch from Entities and the operation
                // instead.
                var responses = batch.Send(batch.Entities.ConvertAll(e => (OrganizationRequest)new UpdateRequest { Target = e }));
                // SetStates runs after Collect, so a refused state change overwrites a record's
                // success response with the SetState fault.
                return new UpdateResponseCollection { Success = true, Responses = batch.SetStates(responses, batch.Collect(responses, i => new UpdateResponse(i, batch.Errors), e => new UpdateResponse(e))) };
            });
        }

        public DeleteResponseCollection Delete(Request request)
        {
            return Run(request, () =>
            {
                var batch = new Batch(this, request, Operations.Delete);
                // ToEntity returns delete entities without attributes, so no statecode is ever
                // pending and no SetStates step follows.
                var responses = batch.Send(batch.Entities.ConvertAll(e => (OrganizationRequest)new DeleteRequest { Target = e.ToEntityReference() }));
                return new DeleteResponseCollection { Success = true, Responses = batch.Collect(responses, i => new DeleteResponse(i, batch.Errors), e => new DeleteResponse(e)) };
            });
        }

        public RetrieveResponseCollection Retrieve(Request request)
        {
            return Run(request, () =>
            {
                // Each body record carries a fetch child holding the FetchXML to run.
                var records = Records(request);
                List<ExecuteMultipleResponseItem> items;
                if (request.ExecuteMultiple)
                {
                    var executeMultiple = new ExecuteMultiple();
                    executeMultiple.Init(records, Operations.Retrieve);
                    items = executeMultiple.Run(null, Operations.Retrieve).Responses.ToList();
                }
                else
                    items = ExecuteEach(records.Count, (serviceProxy, i) => FetchAll(serviceProxy, new XElement(records[i].Element("fetch"))));
                return new RetrieveResponseCollection { Success = true, Responses = items.ConvertAll(i => new RetrieveResponse(i)).ToArray() };
            });
        }

        public UpsertResponseCollection Upsert(Request request)
        {
            return Run(request, () => new UpsertResponseCollection { Success = true, Responses = UpsertRecords(request) });
        }

        public SavedQueryResponseCollection SavedQuery(Request request)
        {
            return Run(request, () =>
            {
                var executeMultiple = new ExecuteMultiple();
                // Init builds Queries from the records in both paths; only the batch path then
                // calls Run.
                executeMultiple.Init(Records(request), Operations.SavedQuery);
                var items = request.ExecuteMultiple
                    ? executeMultiple.Run(null, Operations.SavedQuery).Responses.ToList()
                    : ExecuteEach(executeMultiple.Queries.Count, (serviceProxy, i) => Send(serviceProxy, new RetrieveMultipleRequest { Query = executeMultiple.Queries[i] }));
                return new SavedQueryResponseCollection
                {
                    Success = true,
                    Responses = items.ConvertAll(i => new SavedQueryResponse
                    {
                        Success = i.Fault == null,
                        Message = i.Fault != null ? i.Fault.Message : Messages.Instance.SavedQuerySuccess,
                        SavedQueries = i.Fault != null ? null : ((EntityCollection)i.Response["EntityCollection"]).Entities
                            .Select(e => XElement.Parse(e.GetAttributeValue<string>("fetchxml"))).ToArray()
                    }).ToArray()
                };
            });
        }

        public MetadataResponseCollection SpecificMetadata(Request request)
        {
            return Run(request, () => EntitiesMetadata(request, false));
        }

        public MetadataResponseCollection CompleteMetadata(Request request)
        {
            // CompleteMetadata and BasicEntityDetails differ only in the filter, All or Entity;
            // executeMultiple picks the bulk API reader.
            return Run(request, () => MetadataCollection(request.ExecuteMultiple
                ? MetadataEngine.Instance.GetMetadataViaBulkAPI(EntityFilters.All)
                : MetadataEngine.Instance.GetMetadata(EntityFilters.All)));
        }

        public MetadataResponseCollection BasicEntityDetails(Request request)
        {
            return Run(request, () => MetadataCollection(request.ExecuteMultiple
                ? MetadataEngine.Instance.GetMetadataViaBulkAPI(EntityFilters.Entity)
                : MetadataEngine.Instance.GetMetadata(EntityFilters.Entity)));
        }

        /// <summary>
        /// Reloads the named entities, or every entity when the body names none.
        /// </summary>
        public MetadataResponseCollection RefreshCache(Request request)
        {
            return Run(request, () =>
            {
                // Named entities are reloaded with the refresh flag set to true.
                if (Records(request).Count > 0)
                    return EntitiesMetadata(request, true);
                return MetadataCollection(request.ExecuteMultiple
                    ? MetadataEngine.Instance.RefreshCompleteMetadataViaBulkAPI(EntityFilters.All)
                    : MetadataEngine.Instance.RefreshCompleteMetadata(EntityFilters.All));
            });
        }

        #endregion

        #region Operation steps

        private T Run<T>(Request request, Func<T> operation)
        {
            // ValidateRequest is outside the try, so its 401 WebFaultException reaches the caller
            // unchanged instead of being rewrapped by RaiseError.
            ValidateRequest(request);
            try
            {
                LogRequest(request);
                MetadataEngine.Instance.Init(request.AuthInfo, request.ProxyConnectionInfo);
                // Init comes first because Batch and the metadata operations read entity metadata
                // from the same MetadataEngine.Instance.
                return operation();
            }
            catch (Exception exception)
            {
                RaiseError(exception);
                // RaiseError always throws, but the compiler can't see that, so this return is
                // needed to compile and is never reached.
                return default(T);
            }
        }

        private static List<XElement> Records(Request request)
        {
            // Records are the direct children of Body. A null body gives an empty list, so write
            // operations send nothing and RefreshCache reloads every entity.
            return request.Body == null ? new List<XElement>() : request.Body.Elements().ToList();
        }

        private CreateResponse[] CreateRecords(Request request)
        {
            var batch = new Batch(this, request, Operations.Create);
            var items = batch.Send(batch.Entities.ConvertAll(e => (OrganizationRequest)new CreateRequest { Target = e }));
            // SetStates is applied after Collect so that a failed state change can replace a
            // created record's success response.
            return batch.SetStates(items, batch.Collect(items, i => new CreateResponse(i), e => new CreateResponse(e)));
        }

        /// <summary>
        /// Key attributes carry key="true". Each record is looked up by them, then updated when
        /// found and created when not. Records without a key, or with nothing but keys, are
        /// answered from their recorded errors without reaching CRM.
        /// </summary>
        private UpsertResponse[] UpsertRecords(Request request)
        {
            // The batch is built for Upsert, so ToEntity keeps the key attributes in each entity
            // and sets no id.
            var batch = new Batch(this, request, Operations.Upsert);
            var fetches = new List<XElement>();
            var lookups = new List<int>();
            for (int i = 0; i < batch.Entities.Count; i++)
            {
                // The original record, not the entity, is read here, because only the XML still
                // carries the key attributes.
                var record = batch.Records[batch.Positions[i]];
                // Only the exact text "true" marks a key; a missing attribute casts to null and
                // "True" is not a key.
                var keys = record.Elements().Where(e => (string)e.Attribute("key") == "true").ToList();
                // For example, a record whose only child is accountnumber key="true" has
                // keys.Count equal to its element count, so NoAttributesToUpdate is recorded.
                if (keys.Count == 0 || keys.Count == record.Elements().Count())
                {
                    batch.Errors[i] = new ErrorRecord { Type = keys.Count == 0 ? ErrorType.NoUpsertKeyFound : ErrorType.NoAttributesToUpdate };
                    continue;
                }
                var metadata = batch.Metadata[record.Name.LocalName];
                // For example, an account record with accountnumber key="true" holding A1 gives a
                // fetch of account's primary id filtered by accountnumber eq A1. Every key becomes
                // one condition in the same filter, so all keys must match.
                fetches.Add(new XElement("fetch", new XElement("entity", new XAttribute("name", metadata.LogicalName),
                    new XElement("attribute", new XAttribute("name", metadata.PrimaryIdAttribute)),
                    new XElement("filter", keys.Select(k => new XElement("condition", new XAttribute("attribute", k.Name.LocalName), new XAttribute("operator", "eq"), new XAttribute("value", k.Value)))))));
                // lookups maps a fetch index to its entity index.
                lookups.Add(i);
            }

            var executeMultiple = new ExecuteMultiple();
            executeMultiple.Init(fetches, Operations.Upsert);
            List<ExecuteMultipleResponseItem> found;
            if (request.ExecuteMultiple)
                found = fetches.Count == 0 ? new List<ExecuteMultipleResponseItem>() : executeMultiple.Run(null, Operations.Upsert).Responses.ToList();
            else
                found = ExecuteEach(fetches.Count, (serviceProxy, i) => Send(serviceProxy, executeMultiple.FetchXmlRequests[i]));

            // Every item is given the index of its entity, so that the recorded errors match.
            var items = batch.Errors.Keys.Select(i => new ExecuteMultipleResponseItem { RequestIndex = i, Fault = new OrganizationServiceFault() }).ToList();
            // writes maps a write request index to its entity index, for every record whose lookup
            // ran without a fault.
            var writes = new List<int>();
            foreach (var item in found)
            {
                // For example, with entities 0, 1 and 2 where entity 1 has no key, lookups is [0,
                // 2], so fetch item 1 becomes entity 2.
                item.RequestIndex = lookups[item.RequestIndex];
                // When several records match the keys, only the first one's id is used.
                var existing = item.Fault == null ? ((EntityCollection)item.Response["EntityCollection"]).Entities.FirstOrDefault() : null;
                if (existing != null)
                    batch.Entities[item.RequestIndex].Id = existing.Id;
                // A failed lookup is answered with its fault and no write is sent for that record.
                if (item.Fault != null)
                    items.Add(item);
                else
                    writes.Add(item.RequestIndex);
            }
            // An entity left at Guid.Empty had no match and is created; one with an id is updated.
            // prepared is true so the batch path sends exactly these requests.
            var written = batch.Send(writes.ConvertAll(i => batch.Entities[i].Id == Guid.Empty
                ? (OrganizationRequest)new CreateRequest { Target = batch.Entities[i] }
                : new UpdateRequest { Target = batch.Entities[i] }), true);
            // Write items come back indexed by write order and are remapped to entity indexes
            // through writes.
            written.ForEach(i => i.RequestIndex = writes[i.RequestIndex]);
            items.AddRange(written);

            // Created records keep Guid.Empty, because a create returns its id only in its
            // response, so they and recorded errors take the constructor without an id.
            return batch.SetStates(items, batch.Collect(items, i => batch.Entities[i.RequestIndex].Id == Guid.Empty || batch.Errors.ContainsKey(i.RequestIndex)
                ? new UpsertResponse(i, batch.Errors)
                : new UpsertResponse(i, batch.Errors, batch.Entities[i.RequestIndex].Id),
                e => new UpsertResponse { Success = false, Message = e.Message }));
        }

        private MetadataResponseCollection EntitiesMetadata(Request request, bool refreshFlag)
        {
            var records = Records(request);
            MetadataResponse[] responses;
            if (request.ExecuteMultiple)
            {
                // The bulk path has no per-entity catch, so an exception here fails the whole call
                // through Run.
                var metadatas = MetadataEngine.Instance.GetMetadataViaBulkAPI(EntityFilters.All, records, refreshFlag);
                responses = metadatas.Values.Select(m => MetadataResponse(m)).ToArray();
            }
            else
                responses = records.ConvertAll(r =>
                {
                    try
                    {
                        // The entity name is the record element's local name.
                        return MetadataResponse(MetadataEngine.Instance.GetMetadata(EntityFilters.All, r.Name.LocalName, refreshFlag));
                    }
                    catch (Exception exception)
                    {
                        // A failing entity is answered alone while the other entities still return
                        // their metadata.
                        return new MetadataResponse { Success = false, Message = exception.Message };
                    }
                }).ToArray();
            return new MetadataResponseCollection { Success = true, Responses = responses };
        }

        private static MetadataResponseCollection MetadataCollection(XElement metadata)
        {
            // The whole metadata document is returned as a single response.
            return new MetadataResponseCollection { Success = true, Responses = new[] { MetadataResponse(metadata) } };
        }

        private static MetadataResponse MetadataResponse(XElement metadata)
        {
            return new MetadataResponse { Success = true, Message = Messages.Instance.MetadataSuccess, Metadata = metadata };
        }

        #endregion

        #region CRM calls

        /// <summary>
        /// Runs one SDK call per index and gives each outcome as a batch item, a failure as its
        /// fault.
        /// </summary>
        private List<ExecuteMultipleResponseItem> ExecuteEach(int count, Func<OrganizationServiceProxy, int, OrganizationResponse> execute)
        {
            var items = new List<ExecuteMultipleResponseItem>();
            using (var serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
            {
                for (int i = 0; i < count; i++)
                {
                    // RequestIndex is set to the loop index so these items map back the same way
                    // as ExecuteMultiple items.
                    var item = new ExecuteMultipleResponseItem { RequestIndex = i };
                    try
                    {
                        item.Response = execute(serviceProxy, i);
                    }
                    catch (Exception exception)
                    {
                        // A failure is stored as this item's fault and the loop goes on, so one
                        // bad request doesn't stop the later ones.
                        item.Fault = new OrganizationServiceFault { Message = exception.Message };
                    }
                    items.Add(item);
                }
            }
            return items;
        }

        private OrganizationResponse Send(OrganizationServiceProxy serviceProxy, OrganizationRequest request)
        {
            // Uses the same retry wrapper as WhoAmI, executing the request through RunRequest.
            return (OrganizationResponse)RetryRequest<OrganizationServiceProxy, OrganizationRequest, object>.Execute(RunRequest, serviceProxy, request, null);
        }

        /// <summary>
        /// Runs a fetch page by page, with the paging cookie of the page before, and gives all the
        /// rows in the first page's result set.
        /// </summary>
        private OrganizationResponse FetchAll(OrganizationServiceProxy serviceProxy, XElement fetch)
        {
            OrganizationResponse response = null;
            XElement resultSet = null;
            // The first request has no page attribute and returns page 1, so the next request asks
            // for page 2.
            for (int page = 2; ; page++)
            {
                var pageResponse = Send(serviceProxy, new ExecuteFetchRequest { FetchXml = fetch.ToString() });
                var pageResult = XElement.Parse(pageResponse["FetchXmlResult"].ToString());
                // The first page's response object is kept and returned, with later pages' rows
                // appended to its result set.
                if (response == null)
                {
                    response = pageResponse;
                    resultSet = pageResult;
                }
                else
                    resultSet.Add(pageResult.Elements());
                // Paging stops unless morerecords is exactly "1"; a missing attribute ends the
                // loop after the first page.
                if ((string)pageResult.Attribute("morerecords") != "1")
                    break;
                // Each following request carries the paging cookie returned by the page before it.
                fetch.SetAttributeValue("paging-cookie", (string)pageResult.Attribute("paging-cookie"));
                fetch.SetAttributeValue("page", page);
            }
            // The merged rows are written back as a string under the same FetchXmlResult key.
            response.Results["FetchXmlResult"] = resultSet.ToString();
            return response;
        }

        /// <summary>
        /// The records of a request as SDK entities, converted by the attribute types of their
        /// metadata. A record that can't be converted is answered alone; the others are sent.
        /// </summary>
        private class Batch
        {
            private readonly DynamicsCRMConnectorService _service;
            private readonly Request _request;
            private readonly Operations _operation;
            /// <summary>
            /// Conversion exceptions, indexed by record position; null where the record became an
            /// entity.
            /// </summary>
            private readonly Exception[] _failures;

            public List<XElement> Records { get; private set; }
            public IDictionary<string, EntityMetadata> Metadata { get; private set; }
            public List<Entity> Entities { get; private set; }
            /// <summary>Position in Records of each entity.</summary>
            public List<int> Positions { get; private set; }
            /// <summary>Errors found before sending, by entity index.</summary>
            public IDictionary<int, ErrorRecord> Errors { get; private set; }
            /// <summary>The SetState request of each entity whose record sets a statecode, else null.</summary>
            public List<SetStateRequest> States { get; private set; }

            public Batch(DynamicsCRMConnectorService service, Request request, Operations operation)
            {
                _service = service;
                _request = request;
                _operation = operation;
                // Metadata is fetched once per distinct entity name. This is outside the
                // per-record try, so a metadata lookup failure fails the whole operation.
                Records = DynamicsCRMConnectorService.Records(request);
                var names = Records.Select(r => r.Name.LocalName).Distinct().ToList();
                Metadata = request.ExecuteMultiple ? MetadataEngine.Instance[names] : names.ToDictionary(n => n, n => MetadataEngine.Instance[n]);
                Entities = new List<Entity>();
                Positions = new List<int>();
                Errors = new Dictionary<int, ErrorRecord>();
                _failures = new Exception[Records.Count];
                for (int i = 0; i < Records.Count; i++)
                {
                    try
                    {
                        // The record is copied because ToEntity removes the id element, and Upsert
                        // later reads the original record.
                        Entities.Add(ToEntity(new XElement(Records[i]), Metadata[Records[i].Name.LocalName]));
                        // For example, with records 0, 1 and 2 where record 1 fails, Entities
                        // holds two entities and Positions is [0, 2].
                        Positions.Add(i);
                    }
                    catch (Exception exception)
                    {
                        _failures[i] = exception;
                        // ToEntity may have stored an error under Entities.Count before throwing.
                        // That key would belong to the next entity, so it is removed.
                        Errors.Remove(Entities.Count);
                    }
                }
                // States runs parallel to Entities, so an entity index selects both.
                States = Entities.ConvertAll(TakeState);
            }

            /// <summary>
            /// A statecode is not valid for create or update: it is taken out of the entity and
            /// set afterwards, with its statuscode, by a SetState request.
            /// </summary>
            private static SetStateRequest TakeState(Entity e)
            {
                if (!e.Contains("statecode"))
                    return null;
                // When the record sets no statuscode, -1 is passed as the status.
                var setState = new SetStateRequest { State = (OptionSetValue)e["statecode"], Status = e.Contains("statuscode") ? (OptionSetValue)e["statuscode"] : new OptionSetValue(-1) };
                // Both attributes are removed so the create or update request doesn't carry them.
                e.Attributes.Remove("statecode");
                e.Attributes.Remove("statuscode");
                return setState;
            }

            /// <summary>
            /// Sends the SetState requests of the records written without a fault, by their id or
            /// the new one. A record whose state is refused is answered with that fault.
            /// </summary>
            public T[] SetStates<T>(List<ExecuteMultipleResponseItem> items, T[] responses) where T : Response
            {
                // Items with a fault are skipped. Upsert gives its recorded errors an empty fault,
                // so those records get no state change.
                var written = items.Where(i => i.Fault == null && States[i.RequestIndex] != null).ToList();
                written.ForEach(i => States[i.RequestIndex].EntityMoniker = new EntityReference(Entities[i.RequestIndex].LogicalName,
                    Entities[i.RequestIndex].Id != Guid.Empty ? Entities[i.RequestIndex].Id : (Guid)i.Response["id"]));
                if (written.Count > 0)
                {
                    // State changes are always sent in one ExecuteMultiple batch, whatever the
                    // request's executeMultiple flag is.
                    new ExecuteMultiple().RunOrganizationRequests(written.ConvertAll(i => (object)States[i.RequestIndex])).Responses
                        .Where(s => s.Fault != null).ToList()
                        .ForEach(s =>
                        {
                            // s.RequestIndex indexes written, whose item gives the entity index,
                            // and Positions gives the record position.
                            var response = responses[Positions[written[s.RequestIndex].RequestIndex]];
                            response.Success = false;
                            response.Message = s.Fault.Message;
                        });
                }
                return responses;
            }

            /// <summary>
            /// Update and delete find the record by its primary id, which is taken out of the
            /// attributes; a missing or malformed id is recorded, and CRM refuses the record.
            /// </summary>
            private Entity ToEntity(XElement record, EntityMetadata metadata)
            {
                Guid id = Guid.Empty;
                if (_operation == Operations.Update || _operation == Operations.Delete)
                {
                    var idElement = record.Element(metadata.PrimaryIdAttribute);
                    // The id stays Guid.Empty when it is missing or unparsable, and the entity is
                    // still built.
                    if (idElement == null || !Guid.TryParse(idElement.Value, out id))
                        Errors[Entities.Count] = new ErrorRecord { Type = idElement == null ? ErrorType.NoPrimaryAttribute : ErrorType.InvalidId, PrimaryAttribute = metadata.PrimaryIdAttribute };
                    // The id element is removed so it isn't converted again as an ordinary
                    // attribute below.
                    if (idElement != null)
                        idElement.Remove();
                }
                var entity = new Entity(metadata.LogicalName) { Id = id };
                if (_operation == Operations.Delete)
                    return entity;
                foreach (var element in record.Elements())
                {
                    var attribute = metadata.Attributes.FirstOrDefault(a => a.LogicalName == element.Name.LocalName);
                    // An element that names no attribute of the entity throws, and the Batch
                    // constructor records this as the record's failure.
                    if (attribute == null)
                        throw new Exception(string.Format(Messages.Instance.AttributeNotFoundError, metadata.LogicalName, element.Name.LocalName));
                    try
                    {
                        entity[attribute.LogicalName] = ToValue(element, attribute);
                    }
                    catch (Exception exception) when (exception is FormatException || exception is OverflowException)
                    {
                        throw new Exception(string.Format(Messages.Instance.InvalidValueError, metadata.LogicalName, element.Name.LocalName, element.Value));
                    }
                }
                return entity;
            }

            private static object ToValue(XElement element, AttributeMetadata attribute)
            {
                string value = element.Value;
                // An empty element sets the attribute to null, which clears it in CRM.
                if (string.IsNullOrEmpty(value))
                    return null;
                switch (attribute.AttributeType.Value)
                {
                    case AttributeTypeCode.Boolean:
                        // XmlConvert is culture-invariant: booleans accept true, false, 1 or 0,
                        // and a decimal written as "1,5" throws FormatException.
                        return XmlConvert.ToBoolean(value);
                    case AttributeTypeCode.Integer:
                        return XmlConvert.ToInt32(value);
                    case AttributeTypeCode.BigInt:
                        return XmlConvert.ToInt64(value);
                    case AttributeTypeCode.Decimal:
                        return XmlConvert.ToDecimal(value);
                    case AttributeTypeCode.Double:
                        return XmlConvert.ToDouble(value);
                    case AttributeTypeCode.Money:
                        return new Money(XmlConvert.ToDecimal(value));
                    case AttributeTypeCode.DateTime:
                        // A value ending in Z keeps Utc kind, and one with no offset stays
                        // Unspecified.
                        return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
                    case AttributeTypeCode.Picklist:
                    case AttributeTypeCode.State:
                    case AttributeTypeCode.Status:
                        return new OptionSetValue(XmlConvert.ToInt32(value));
                    case AttributeTypeCode.Lookup:
                    case AttributeTypeCode.Customer:
                    case AttributeTypeCode.Owner:
                        // A lookup with several targets names its entity in a type attribute.
                        return new EntityReference((string)element.Attribute("type") ?? ((LookupAttributeMetadata)attribute).Targets[0], new Guid(value));
                    case AttributeTypeCode.Uniqueidentifier:
                        return new Guid(value);
                    default:
                        // All other attribute types, such as strings, get the raw text.
                        return value;
                }
            }

            /// <summary>
            /// Sends the requests in one ExecuteMultiple batch or one call each. Create, update and
            /// delete go through ExecuteMultiple.Run, other requests through RunOrganizationRequests.
            /// </summary>
            public List<ExecuteMultipleResponseItem> Send(List<OrganizationRequest> requests, bool prepared = false)
            {
                // An empty list makes no CRM call, which happens in Upsert when no record reaches
                // the write step.
                if (requests.Count == 0)
                    return new List<ExecuteMultipleResponseItem>();
                if (!_request.ExecuteMultiple)
                    return _service.ExecuteEach(requests.Count, (serviceProxy, i) => _service.Send(serviceProxy, requests[i]));
                if (prepared)
                    return new ExecuteMultiple().RunOrganizationRequests(requests.ConvertAll(r => (object)r)).Responses.ToList();
                // The batch is built from Entities and the operation, not from the given requests.
                return new ExecuteMultiple().Run(Entities, _operation).Responses.ToList();
            }

            /// <summary>
            /// One response per record, in the order of the records.
            /// </summary>
            public T[] Collect<T>(List<ExecuteMultipleResponseItem> items, Func<ExecuteMultipleResponseItem, T> fromItem, Func<Exception, T> fromFailure)
            {
                var responses = new T[Records.Count];
                // Items are placed by entity index through Positions; records that failed
                // conversion are then filled from their stored exceptions.
                items.ForEach(i => responses[Positions[i.RequestIndex]] = fromItem(i));
                for (int i = 0; i < Records.Count; i++)
                    if (_failures[i] != null)
                        responses[i] = fromFailure(_failures[i]);
                return responses;
            }
        }

        #endregion
    }
}
