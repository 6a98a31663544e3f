/*
 * Sends batches of organization requests to Dynamics CRM as one ExecuteMultiple call and returns
 * the combined response. For the retrieve, specific-metadata, upsert and saved-query operations,
 * Init first turns XML record elements into stored request lists, and Run later copies the list
 * for its operation into the batch. Both must therefore be called with the same operation, in that
 * order. Create, update, delete, connection-test and whole-metadata batches are built directly
 * from Run's arguments. Retrieve batches go through FetchAll, which resends unfinished fetches
 * page by page and merges each page's records into the first page's response items.
 */
#region Namespace

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.ServiceModel;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Net.Security;
using System.Globalization;

#endregion

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    public class ExecuteMultiple : LogBase
    {
        #region Private member variables

        /// <summary>
        /// Holds the proxy of the latest Run or RunOrganizationRequests call; that proxy is
        /// disposed when the call's using block ends.
        /// </summary>
        OrganizationServiceProxy _serviceProxy;
        #endregion

        #region Internal memeber variables

        /// <summary>
        /// Filled by Init for Retrieve and read by Run's Retrieve case, so Init must run first with
        /// the same operation.
        /// </summary>
        List<ExecuteFetchRequest> FetchRequests { get; set; }
        List<RetrieveEntityRequest> EntityRequests { get; set; }
        public List<RetrieveMultipleRequest> FetchXmlRequests { get; set; }
        public List<QueryExpression> Queries { get; set; }
        /// <summary>
        /// The batch built most recently; kept in a field so the fault handlers in Run and
        /// RunOrganizationRequests can read its request count.
        /// </summary>
        ExecuteMultipleRequest multipleRequests;
        static object lockMultipleRequest = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds request lists from record elements and stores them in the properties that Run
        /// reads for the matching operation; operations not listed here leave every list untouched.
        /// </summary>
        public void Init(List<XElement> recordInstances, Operations operation)
        {
            switch (operation)
            {
                case Operations.Retrieve:
                    // The whole fetch child element is serialized as FetchXml text, or null when
                    // the record has none; AddRequest later reparses this text to add paging
                    // attributes.
                    FetchRequests = recordInstances.ConvertAll(r => new ExecuteFetchRequest { FetchXml = r.Element("fetch") != null ? r.Element("fetch").ToString() : null });
                    break;
                case Operations.SpecificMetadata:
                    // The element's local name is used as the entity logical name, so an account
                    // element asks for all metadata of the account entity, read as if
                    // customizations were published.
                    EntityRequests = recordInstances.ConvertAll(r => new RetrieveEntityRequest
                    {
                        EntityFilters = EntityFilters.All,
                        RetrieveAsIfPublished = true,
                        LogicalName = r.Name.LocalName
                    }
                    );
                    break;
                case Operations.Upsert:
                    // Unlike Retrieve, the record element itself, not a fetch child, is serialized
                    // as the fetch query.
                    FetchXmlRequests = recordInstances.ConvertAll(r => new RetrieveMultipleRequest
                    {
                        Query = new FetchExpression(r.ToString())
                    });
                    break;
                case Operations.SavedQuery:
                    Queries = new List<QueryExpression>();

                    var notFoundMetadataNames = new List<string>();
                    // Metadata for all element names is looked up at once; every name whose value
                    // is null is collected so they are reported together in one exception before
                    // any query is built.
                    var entitymetadatas = MetadataEngine.Instance[recordInstances.ConvertAll(e => e.Name.LocalName)];
                    entitymetadatas.Where(m => m.Value == null).ToList().ForEach(m => notFoundMetadataNames.Add(m.Key));
                    if (notFoundMetadataNames.Count > 0)
                        throw new Exception(Messages.Instance.MetadatasNotFoundError + string.Join(",", notFoundMetadataNames.ToArray()));

                    entitymetadatas.ToList().ForEach(em =>
                    {
                        // One query per entity: all columns of saved views whose returned type
                        // code equals the entity's object type code and whose fetchxml is set.
                        var query = new QueryExpression
                        {
                            EntityName = "savedquery",
                            ColumnSet = new ColumnSet(true),
                            Criteria = new FilterExpression
                            {
                                Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = "returnedtypecode",
                                        Operator = ConditionOperator.Equal,
                                        Values = { em.Value.ObjectTypeCode }
                                    },
                                    new ConditionExpression
                                    {
                                        AttributeName = "fetchxml",
                                        Operator = ConditionOperator.NotNull
                                    }
                                }
                            }
                        };
                        Queries.Add(query);
                    });
                    break;
            }

        }

        /// <summary>
        /// Wraps the given entities, or the lists prepared by Init, in one ExecuteMultiple batch
        /// for the operation and sends it through RetryRequest.
        /// </summary>
        public ExecuteMultipleResponse Run(List<Entity> entities, Operations operation)
        {
            try
            {
                // The proxy from CRMFacade is also stored in the field, and the using block
                // disposes it when Run returns, including on the early Retrieve return.
                using (var _serviceProxy = this._serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
                {
                    //The following line enables early-binding type support:
                    _serviceProxy.EnableProxyTypes();
                    // Binding and proxy timeouts are raised to their maximum so a long batch is
                    // not cut off on the client side.
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.CloseTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.OpenTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.ReceiveTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.SendTimeout = TimeSpan.MaxValue;
                    _serviceProxy.Timeout = TimeSpan.MaxValue;

                    // ContinueOnError lets the server keep going after a failed request, and
                    // ReturnResponses makes it return an item per request; FetchAll depends on
                    // those items to find each fetch's result.
                    multipleRequests = new ExecuteMultipleRequest
                    {
                        Settings = new ExecuteMultipleSettings
                        {
                            ContinueOnError = true,
                            ReturnResponses = true
                        },
                        Requests = new OrganizationRequestCollection()
                    };

                    // An operation with no case below adds nothing, and the empty batch is still
                    // sent.
                    switch (operation)
                    {

                        case Operations.Create:
                            entities.ForEach(e =>
                            {
                                multipleRequests.Requests.Add(new CreateRequest { Target = e });
                            });
                            break;

                        case Operations.Update:
                            entities.ForEach(e =>
                            {
                                multipleRequests.Requests.Add(new UpdateRequest { Target = e });
                            });
                            break;

                        case Operations.Delete:
                            entities.ForEach(e =>
                            {
                                // A delete needs only a reference, so each entity is reduced to
                                // its logical name and id.
                                multipleRequests.Requests.Add(new DeleteRequest { Target = e.ToEntityReference() });
                            });
                            break;

                        case Operations.Retrieve:
                            // Retrieve returns from inside the switch because its results can span
                            // several pages, which FetchAll requests and merges.
                            multipleRequests.Requests.AddRange(FetchRequests);
                            return FetchAll(multipleRequests, _serviceProxy);

                        case Operations.TestConnection:
                            // A plain WhoAmI request is enough to show that the proxy can reach
                            // the organization.
                            multipleRequests.Requests.Add(new OrganizationRequest { RequestName = "WhoAmI" });
                            break;

                        case Operations.BasicEntityDetails:
                            multipleRequests.Requests.Add(new RetrieveAllEntitiesRequest
                            {
                                EntityFilters = EntityFilters.Entity,
                                RetrieveAsIfPublished = true
                            });
                            break;

                        case Operations.CompleteMetadata:
                            multipleRequests.Requests.Add(new RetrieveAllEntitiesRequest
                            {
                                EntityFilters = EntityFilters.All,
                                RetrieveAsIfPublished = true
                            });
                            break;

                        case Operations.SpecificMetadata:
                            multipleRequests.Requests.AddRange(EntityRequests);
                            break;

                        case Operations.Upsert:
                            multipleRequests.Requests.AddRange(FetchXmlRequests);
                            break;


                        case Operations.SavedQuery:
                            Queries.ForEach(q => multipleRequests.Requests.Add(new RetrieveMultipleRequest
                            {
                                Query = q
                            }));
                            break;

                    }

                    // RetryRequest calls RunRequest with the proxy and batch; the object it
                    // returns is cast back to the batch response.
                    return (ExecuteMultipleResponse)RetryRequest<OrganizationServiceProxy, ExecuteMultipleRequest, object>.Execute(RunRequest, _serviceProxy, multipleRequests, null);
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> exp)
            {
                // When the fault reports MaxBatchSize and the batch was larger, the fault is
                // replaced by a plain exception naming both counts, e.g. 1200 requests against a
                // limit of 1000. Any other fault is rethrown unchanged.
                if (exp.Detail.ErrorDetails.Contains("MaxBatchSize"))
                {
                    int maxBatchSize = Convert.ToInt32(exp.Detail.ErrorDetails["MaxBatchSize"]);
                    if (maxBatchSize < multipleRequests.Requests.Count)
                    {
                        throw new Exception(string.Format("The input request collection contains {0} requests, which exceeds the maximum allowed ({1})", multipleRequests.Requests.Count, maxBatchSize));
                    }
                }
                throw;
            }
        }


        /// <summary>
        /// Has the delegate shape RetryRequest expects for the call it may repeat, and executes the
        /// batch on the given proxy.
        /// </summary>
        public object RunRequest(OrganizationServiceProxy serviceProxy, ExecuteMultipleRequest requests)
        {
            return serviceProxy.Execute(requests);
        }
        #endregion

        /// <summary>
        /// Uses the same proxy setup and batch-size fault handling as Run, but sends requests the
        /// caller built.
        /// </summary>
        public ExecuteMultipleResponse RunOrganizationRequests(List<object> statusUpdateRequests)
        {
            try
            {
                using (var _serviceProxy = this._serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
                {
                    //The following line enables early-binding type support:
                    _serviceProxy.EnableProxyTypes();
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.CloseTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.OpenTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.ReceiveTimeout = TimeSpan.MaxValue;
                    _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.SendTimeout = TimeSpan.MaxValue;
                    _serviceProxy.Timeout = TimeSpan.MaxValue;

                    multipleRequests = new ExecuteMultipleRequest
                    {
                        Settings = new ExecuteMultipleSettings
                        {
                            ContinueOnError = true,
                            ReturnResponses = true
                        },
                        Requests = new OrganizationRequestCollection()
                    };

                    // Each item is cast to OrganizationRequest, so any other object in the list
                    // throws InvalidCastException before anything is sent.
                    statusUpdateRequests.ForEach(o => multipleRequests.Requests.Add((OrganizationRequest)o));

                    return (ExecuteMultipleResponse)RetryRequest<OrganizationServiceProxy, ExecuteMultipleRequest, object>.Execute(RunRequest, _serviceProxy, multipleRequests, null);
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> exp)
            {
                if (exp.Detail.ErrorDetails.Contains("MaxBatchSize"))
                {
                    int maxBatchSize = Convert.ToInt32(exp.Detail.ErrorDetails["MaxBatchSize"]);
                    if (maxBatchSize < multipleRequests.Requests.Count)
                    {
                        throw new Exception(string.Format("The input request collection contains {0} requests, which exceeds the maximum allowed ({1})", multipleRequests.Requests.Count, maxBatchSize));
                    }
                }
                throw;
            }
        }


        #region Fetch all


        /// <summary>
        /// Sends the fetch batch repeatedly, each round asking only for the next page of fetches
        /// that reported more records, until every fetch has finished.
        /// </summary>
        private ExecuteMultipleResponse FetchAll(ExecuteMultipleRequest multipleRequests, OrganizationServiceProxy _serviceProxy)
        {
            // After each call page is one ahead of the pages received: it is 2 after the first
            // call, the number AddRequest then writes into each fetch still running.
            int page = 1;
            try
            {
                ExecuteMultipleResponse multipleResponses = null;
                bool isFetchCompleted = false;

                // The first round sends the full batch; later rounds send only the batch that
                // AddResponses builds.
                var pageRequests = multipleRequests;
                List<int> requestIndices = new List<int>();
                while (!isFetchCompleted)
                {
                    var response = (ExecuteMultipleResponse)RetryRequest<OrganizationServiceProxy, ExecuteMultipleRequest, object>.Execute(RunRequest, _serviceProxy, pageRequests, null);
                    page++;
                    // AddResponses replaces pageRequests with the next round's batch and keeps
                    // requestIndices aligned with it; it returns true only when no fetch has more
                    // records.
                    isFetchCompleted = AddResponses(multipleRequests, ref multipleResponses, page, ref pageRequests, ref requestIndices, response);
                }
                return multipleResponses;
            }
            catch (Exception exp)
            {
                // page has already been advanced when AddResponses fails, so the logged number is
                // then one past the page whose response was being processed.
                var errorMessage = "ExecteMultiple FetchAll failed at Page " + Convert.ToString(page);
                LogBase.Log.Error(errorMessage, exp);
                throw;
            }
        }

        /// <summary>
        /// Merges one round's response items into the stored response and builds the next round's
        /// batch from the fetches that report more records.
        /// </summary>
        private bool AddResponses(ExecuteMultipleRequest multipleRequests, ref ExecuteMultipleResponse storedResponses, int page, ref ExecuteMultipleRequest requests, ref List<int> requestIndices, ExecuteMultipleResponse multipleResponses)
        {
            // The next batch starts empty but shares the original settings, so ContinueOnError and
            // ReturnResponses still apply.
            requests = new ExecuteMultipleRequest();
            requests.Requests = new OrganizationRequestCollection();
            requests.Settings = multipleRequests.Settings;
            bool isFetchCompleted = true;
            foreach (var response in multipleResponses.Responses)
            {

                XDocument fetchXmlResult = AddResponse(ref storedResponses, ref requestIndices, multipleResponses, response);
                // Faulted items give a null result and are treated as finished, just like fetches
                // with no more records; AddResponse has kept their fault.
                if (fetchXmlResult != null && fetchXmlResult.Root.Attribute("morerecords").Value == "1")
                {
                    isFetchCompleted = AddRequest(multipleRequests, page, isFetchCompleted, requests, requestIndices, multipleResponses, response, fetchXmlResult);
                }
                else
                {
                    // A finished fetch keeps its merged result in the stored response and only
                    // gives up its slot in requestIndices.
                    storedResponses = RemoveRequest(storedResponses, requestIndices, multipleResponses, response);
                }
            }
            // The -1 marks are dropped only after the loop, so positions stay valid while it runs.
            // The rest line up with the next batch: with indices [0,1,2] and fetch 1 finished,
            // they become [0,2], so item 1 of the next response maps to original request 2.
            requestIndices.RemoveAll(i => i == -1);
            return isFetchCompleted;
        }

        /// <summary>
        /// Parses an item's fetch result and records it in the stored response, either by adopting
        /// the first response or by appending records or a fault to the matching stored item.
        /// </summary>
        private XDocument AddResponse(ref ExecuteMultipleResponse storedResponses, ref List<int> requestIndices, ExecuteMultipleResponse multipleResponses, ExecuteMultipleResponseItem response)
        {
            try
            {
                XDocument fetchXmlResult = null;
                if (response.Fault == null)
                {
                    // FetchXmlResult holds XML text whose root carries the morerecords and
                    // paging-cookie attributes that the callers read.
                    fetchXmlResult = XDocument.Load(new XmlTextReader(new StringReader(response.Response.Results["FetchXmlResult"].ToString())));
                }
                if (storedResponses == null)
                {
                    // The first response becomes the stored result, and requestIndices maps each
                    // position in it to the original request index.
                    storedResponses = multipleResponses;
                    requestIndices = storedResponses.Responses.Select(r => r.RequestIndex).ToList();
                }
                else if (fetchXmlResult != null && storedResponses.Responses[requestIndices[multipleResponses.Responses.IndexOf(response)]] != response)
                {
                    // The reference check above skips first-page items, since they already are the
                    // stored items. For later pages the stored XML is reparsed and the new record
                    // elements are appended under its root, whose attributes stay those of the
                    // first page.
                    XDocument prevPageFetchXml = XDocument.Load(new StringReader(storedResponses.Responses[requestIndices[multipleResponses.Responses.IndexOf(response)]].Response.Results["FetchXmlResult"].ToString()));
                    prevPageFetchXml.Root.Add(fetchXmlResult.Root.Elements());
                    storedResponses.Responses[requestIndices[multipleResponses.Responses.IndexOf(response)]].Response.Results["FetchXmlResult"] = prevPageFetchXml.ToString();
                }
                else if (response.Fault != null)
                {
                    // A later page that faults gives its fault to the stored item, so the earlier
                    // pages are not shown as the whole result.
                    storedResponses.Responses[requestIndices[multipleResponses.Responses.IndexOf(response)]].Fault = response.Fault;
                }

                return fetchXmlResult;
            }
            catch (Exception exp)
            {
                var errorMessage = "AddResponse failed with following response:" + Environment.NewLine + Convert.ToString(response.Response.Results["FetchXmlResult"]);
                LogBase.Log.Error(errorMessage, exp);
                throw;
            }

        }

        /// <summary>
        /// Marks a finished or faulted fetch so it is not requested again.
        /// </summary>
        private ExecuteMultipleResponse RemoveRequest(ExecuteMultipleResponse storedResponses, List<int> requestIndices, ExecuteMultipleResponse multipleResponses, ExecuteMultipleResponseItem response)
        {
            storedResponses = storedResponses == null ? multipleResponses : storedResponses;
            if (requestIndices != null)
            {
                // Removing the entry here would shift the positions that later items of the same
                // response look up.
                requestIndices[multipleResponses.Responses.IndexOf(response)] = -1;
            }
            // Instead of removing the response, its index is made negative
            return storedResponses;
        }

        /// <summary>
        /// Queues the next page of one fetch in the next batch and returns false, so the caller
        /// keeps looping.
        /// </summary>
        private bool AddRequest(ExecuteMultipleRequest multipleRequests, int page, bool isFetchCompleted, ExecuteMultipleRequest requests, List<int> requestIndices, ExecuteMultipleResponse multipleResponses, ExecuteMultipleResponseItem response, XDocument fetchXmlResult)
        {
            try
            {
                isFetchCompleted = false;
                // The original request object is reused, so from the second round on its FetchXml
                // already has paging attributes, which SetPageNumber overwrites.
                requests.Requests.Add(multipleRequests.Requests[requestIndices[multipleResponses.Responses.IndexOf(response)]]);
                // The query sits in the request's FetchXml parameter as text; it is parsed,
                // changed and written back as a string.
                var fetchXml = XElement.Load(new XmlTextReader(new StringReader(requests.Requests[requests.Requests.Count - 1].Parameters["FetchXml"].ToString())));
                SetPageNumber(page, fetchXmlResult, fetchXml);
                requests.Requests[requests.Requests.Count - 1].Parameters["FetchXml"] = fetchXml.ToString();
                return isFetchCompleted;

            }
            catch (Exception exp)
            {
                var errorMessage = "AddRequest failed with following FetchXml" + Environment.NewLine + Convert.ToString(requests.Requests[requests.Requests.Count - 1].Parameters["FetchXml"]);
                LogBase.Log.Error(errorMessage, exp);
                throw;
            }

        }

        /// <summary>
        /// Copies the paging cookie from the result just received onto the fetch element and sets
        /// its page, e.g. page 3 on the third round. Fetches still running can share one number
        /// because each has received the same count of pages.
        /// </summary>
        private static void SetPageNumber(int page, XDocument fetchXmlResult, XElement fetchXml)
        {
            if (fetchXml.Attribute("paging-cookie") == null)
                fetchXml.Add(new XAttribute("paging-cookie", fetchXmlResult.Root.Attribute("paging-cookie").Value));
            else
                fetchXml.SetAttributeValue("paging-cookie", fetchXmlResult.Root.Attribute("paging-cookie").Value);

            // Invariant culture writes the page number as plain digits whatever the thread culture
            // is.
            if (fetchXml.Attribute("page") == null)
                fetchXml.Add(new XAttribute("page", page.ToString(CultureInfo.InvariantCulture)));
            else
                fetchXml.SetAttributeValue("page", page.ToString(CultureInfo.InvariantCulture));
        }
    }
    #endregion
}
