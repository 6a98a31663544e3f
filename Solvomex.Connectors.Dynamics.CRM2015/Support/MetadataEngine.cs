/*
 * Caches Dynamics CRM entity metadata in one shared instance and renders it as XML. Init must run
 * first: it sets up the CRMFacade connection that every fetch opens a proxy from. The two indexers
 * fetch, through RetryRequest, only the entities that are missing from the cache or are cached
 * without attributes. The GetMetadata, Refresh and ViaBulkAPI methods retrieve metadata for one
 * entity, for all entities, or in ExecuteMultiple batches, and store each result in the shared
 * cache. Each entity then goes to WriteXml, which writes entity details, attributes and
 * relationships as the EntityFilters flags select. Single-entity outputs also pass through
 * SortXMLString.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Solvomex.Connectors.Dynamics.CRM2015.Authentication;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;

#endregion

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
	/// <summary>
	/// A class that stores the metadata of each Entity and is useful when accessing metadata of
	/// multiple entities
	/// Implements the Singleton Pattern to ensure that each instance of the connector does not have
	/// memory pressure
	/// </summary>
	public class MetadataEngine: LogBase
	{
		/// <summary>
		/// Shared cache keyed by the name an entity was requested under, or by LogicalName when it
		/// came from an all-entity listing. Every retrieval path writes here. Because it is a
		/// ConcurrentDictionary, the indexers can read it outside the lock.
		/// </summary>
		private readonly IDictionary<string, EntityMetadata> metadataCache = new ConcurrentDictionary<string, EntityMetadata>();
		/// <summary>
		/// Set only by Init. The indexers and both Refresh...Specific methods throw
		/// Messages.Instance.NotInitialized until it is true.
		/// </summary>
		private bool initialized;
		/// <summary>
		/// Serialises the fetch-and-store steps of the two indexers so that concurrent readers of a
		/// missing entity do not both call the service.
		/// </summary>
		private readonly object syncRoot = new object();
		/// <summary>
		/// The one instance of the class. The constructor is private, so every caller shares
		/// metadataCache and the initialized flag.
		/// </summary>
		public static readonly MetadataEngine Instance;

		/// <summary>
		/// Creates Instance once, on first use of the type, before any member is reached.
		/// </summary>
		static MetadataEngine()
		{
			
			Instance = new MetadataEngine();
		}

		private MetadataEngine()
		{
		}

		/// <summary>
		/// Returns metadata for one entity. It fetches with all filters only when the entry is
		/// absent or has no attributes, and otherwise returns the cached object unchanged.
		/// </summary>
		public EntityMetadata this[string entityName]
		{
            get
            {
                // Checked before the cache, so a value cached before Init still cannot be read
                // until Init runs.
                if (!initialized)
                    throw new Exception(Messages.Instance.NotInitialized);

                // An entry with null Attributes counts as missing. For example, one stored from a
                // listing that retrieved entity details only is replaced here by a full retrieval.
                if (!metadataCache.ContainsKey(entityName) || metadataCache[entityName].Attributes == null)
                {
                    // Same test again inside the lock: a thread that waited may find that another
                    // thread has already stored the entity, and then it skips the call.
                    lock (syncRoot)
                    {
                        // The proxy is disposed when the using block ends, so each fetch opens its
                        // own proxy from CRMFacade.
                        if (!metadataCache.ContainsKey(entityName) || metadataCache[entityName].Attributes == null)
                            using (var _serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
                            {
                                // Makes the proxy return early-bound types where they exist; the
                                // response is read here only as RetrieveEntityResponse.
                                _serviceProxy.EnableProxyTypes();
                                RetrieveEntityRequest request = new RetrieveEntityRequest
                                {
                                    EntityFilters = EntityFilters.All,
                                    RetrieveAsIfPublished = true,
                                    LogicalName = entityName
                                };

                                // RetryRequest wraps the RetrieveEntity method below, which simply
                                // executes the request; the result is typed object and cast back
                                // here.
                                var response =
                                    (RetrieveEntityResponse)
                                        RetryRequest<OrganizationServiceProxy, RetrieveEntityRequest,
                                            object>.Execute(RetrieveEntity, _serviceProxy, request, null);
                                // Overwrites any attribute-less entry under the requested name, so
                                // the next call for the same name finds Attributes set and stays
                                // off the service.
                                metadataCache[entityName] = response.EntityMetadata;
                            }
                    }
                }
                // If the retrieval threw, no entry was written and the exception has already left
                // the method, so this read only runs after a hit or a store.
                return metadataCache[entityName];
            }
		}

		/// <summary>
		/// Returns metadata for several entities at once, keyed by cached name, and fetches any
		/// that are not fully cached in one ExecuteMultiple batch.
		/// </summary>
		public IDictionary<string, EntityMetadata> this[List<string> entityNames]
		{
			get
			{
				// Same precondition as the single-name indexer: Init must have run.
				if (!initialized)
					throw new Exception(Messages.Instance.NotInitialized);
			    // Result map built from the cache at the end, so it holds only the requested
			    // names.
			    var metadatas = new Dictionary<string, EntityMetadata>();
			    // This collects the requested names that are already cached with attributes loaded.
			    // The test below fetches when none or only some of them are cached, so one missing
			    // entity causes every requested entity to be fetched again.
			    var cachedEntities = entityNames.Where(
			        item => metadataCache.Any(
			            m => m.Key.Equals(item) && m.Value.Attributes != null));

                // cachedEntities is a deferred query, so each ToList re-runs it against the
                // current cache. Example: for three names with two cached, the count is 2 and not
                // 3, so all three are fetched.
                if (cachedEntities.ToList().Count == 0 ||
                    cachedEntities.ToList().Count != entityNames.Count)
                {
                    lock (syncRoot)
                    {
                        // Re-evaluated inside the lock, where it sees entries stored by a thread
                        // that held the lock first.
                        if (cachedEntities.ToList().Count == 0 ||
                            cachedEntities.ToList().Count != entityNames.Count)
                            using (var _serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
                            {
                                _serviceProxy.EnableProxyTypes();
                                // Every binding timeout and the proxy timeout are set to
                                // TimeSpan.MaxValue, so a large batch of full-metadata retrievals
                                // is not cut off by them.
                                _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.CloseTimeout =
                                    TimeSpan.MaxValue;
                                _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.OpenTimeout =
                                    TimeSpan.MaxValue;
                                _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.ReceiveTimeout =
                                    TimeSpan.MaxValue;
                                _serviceProxy.ServiceConfiguration.CurrentServiceEndpoint.Binding.SendTimeout =
                                    TimeSpan.MaxValue;
                                _serviceProxy.Timeout = TimeSpan.MaxValue;

                                // With ContinueOnError, the server runs every request even after
                                // one fails. ReturnResponses makes it send back a response item
                                // for each one, which the loop below reads.
                                var multipleRequests = new ExecuteMultipleRequest
                                {
                                    Settings = new ExecuteMultipleSettings
                                    {
                                        ContinueOnError = true,
                                        ReturnResponses = true
                                    },
                                    Requests = new OrganizationRequestCollection()
                                };

                                // One RetrieveEntityRequest per name, added in list order.
                                // RequestIndex in each response refers back to this order.
                                entityNames.ForEach(
                                    e => multipleRequests.Requests.Add(new RetrieveEntityRequest
                                    {
                                        EntityFilters = EntityFilters.All,
                                        RetrieveAsIfPublished = true,
                                        LogicalName = e
                                    }));

                                // ExecuteMultiple.RunRequest is passed to RetryRequest as the
                                // operation to retry.
                                var response =
                                    (ExecuteMultipleResponse)
                                        RetryRequest<OrganizationServiceProxy, ExecuteMultipleRequest, object>
                                            .Execute(new ExecuteMultiple().RunRequest, _serviceProxy, multipleRequests, null);

                                // Responses are handled in order. Entries stored before a faulted
                                // item stay in the cache when the exception is thrown.
                                response.Responses.ToList().ForEach(r =>
                                {
                                    // The first fault found ends the whole call with its message,
                                    // so the caller gets no partial result map.
                                    if (r.Fault != null)
                                    {
                                        throw new Exception(r.Fault.Message);
                                    }
                                    // The logical name is read back from the request at
                                    // RequestIndex, so each entity is stored under the name it was
                                    // asked for.
                                    metadataCache[multipleRequests.Requests[r.RequestIndex].Parameters["LogicalName"].ToString()] = (EntityMetadata)r.Response.Results["EntityMetadata"];
                                });
                            }
                    }
                }
                // Entries are matched by exact key, as in the refresh test above, so a name spelled
                // otherwise than the cached logical name is fetched under its own spelling.
                entityNames.GroupJoin(metadataCache, (item => item), (cachedItem => cachedItem.Key),
                        ((item, parts) => new {item, parts}))
                        .SelectMany(a => a.parts, (a, part) => part)
                        .ToList()
                        .ForEach(r => metadatas[r.Key] = r.Value);
                // Names with no cache entry are left out by the join rather than mapped to null.
                return metadatas;
			}
		}

        /// <summary>
        /// Retrieves every entity with all metadata and returns a Metadata root holding one Entity
        /// element per entity. The filters argument only decides which sections WriteXml writes.
        /// </summary>
        public XElement GetMetadata(EntityFilters filters)
        {
            using (var _serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
            {
                _serviceProxy.EnableProxyTypes();

                // The request always asks for EntityFilters.All, whatever filters the caller
                // passed, so the cached entries are complete.
                RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = EntityFilters.All,
                    RetrieveAsIfPublished = true
                };

                var response = (RetrieveAllEntitiesResponse)RetryRequest<OrganizationServiceProxy, RetrieveAllEntitiesRequest, object>.Execute(RetrieveAllEntity, _serviceProxy, request, null);

                // The XML is written into a string and then parsed, so the caller gets an XElement
                // tree and not a writer.
                StringBuilder sb = new StringBuilder();
                using (var sw = new StringWriter(sb))
                using (var metadataWriter = new XmlTextWriter(sw))
                {
                    // The XML declaration and the Metadata wrapper are written before the loop and
                    // closed after it, so the output stays a single well-formed document.
                    metadataWriter.WriteStartDocument();

                    metadataWriter.WriteStartElement("Metadata");
                    foreach (var entityMetadata in response.EntityMetadata)
                    {
                        // caching this value so that we don't have to repeatedly fetch entities in the engine
                        // Every entity returned replaces its cache entry. This call therefore also
                        // acts as a full refresh of the cache.
                        metadataCache[entityMetadata.LogicalName] = entityMetadata;

                        WriteXml(filters, metadataWriter, entityMetadata);
                    }
                    metadataWriter.WriteEndElement();

                    metadataWriter.WriteEndDocument();
                    metadataWriter.Close();

                }
                // Unlike the single-entity paths, this result does not go through SortXMLString,
                // so attributes keep the server's order.
                return XDocument.Load(new StringReader(sb.ToString())).Root;
            }
        }

	    /// <summary>
	    /// Returns one Entity element for a single entity. A true refreshFlag always fetches it
	    /// again; a false one uses the indexer, which fetches only on a miss.
	    /// </summary>
	    public XElement GetMetadata(EntityFilters filters, string entityName, bool refreshFlag)
	    {
	        EntityMetadata entityMetadata;
            // Either branch leaves the entity in metadataCache under entityName.
            if (refreshFlag)
                entityMetadata = RefreshSpecificMetadata(entityName);
            else
                entityMetadata = this[entityName];
            // No Metadata wrapper is written here, so the root of the result is the Entity element
            // itself.
            StringBuilder sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            using (var metadataWriter = new XmlTextWriter(sw))
            {
                metadataWriter.WriteStartDocument();
                WriteXml(filters, metadataWriter, entityMetadata);
                metadataWriter.WriteEndDocument();
                metadataWriter.Close();
            }
            // SortXMLString leaves the document as it is when the filters leave out attributes.
            return XDocument.Load(new StringReader(SortXMLString(sb.ToString()))).Root;
        }

        /// <summary>
        /// Fetches one entity unconditionally and overwrites its cache entry. The write-through
        /// happens without syncRoot, relying on the dictionary's own thread safety.
        /// </summary>
        private EntityMetadata RefreshSpecificMetadata(string entityName)
	    {
	        // Also reached from the WriteAttributes and relationship writers whenever an entity
	        // lacks a collection, so those writers need Init too.
	        if (!initialized)
	            throw new Exception(Messages.Instance.NotInitialized);

            using (var _serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
            {
                _serviceProxy.EnableProxyTypes();
                RetrieveEntityRequest request = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.All,
                    RetrieveAsIfPublished = true,
                    LogicalName = entityName
                };

                var response =
                    (RetrieveEntityResponse)
                        RetryRequest<OrganizationServiceProxy, RetrieveEntityRequest,
                            object>.Execute(RetrieveEntity, _serviceProxy, request, null);
                // Stored under the requested name; the stored object is then read back and
                // returned.
                metadataCache[entityName] = response.EntityMetadata;
            }
            return metadataCache[entityName];
        }

        /// <summary>
        /// Refetches the listed entities in one batch through ExecuteMultiple. Each XElement stands
        /// for one entity by its local name; its content is not read here.
        /// </summary>
        private IDictionary<string, EntityMetadata> RefreshSpecificMetadataViaBulkAPI(
            List<XElement> entityNames)
	    {
            if (!initialized)
                throw new Exception(Messages.Instance.NotInitialized);

            // Init on the ExecuteMultiple object builds the batch from the elements, and Run then
            // sends it.
            var executeMultiple = new ExecuteMultiple();

            executeMultiple.Init(entityNames, Operations.SpecificMetadata);
            var metadatas = new Dictionary<string, EntityMetadata>();

            executeMultiple.Run(null, Operations.SpecificMetadata).Responses.ToList().ForEach(r =>
            {
                if(r.Fault != null)
                {
                    throw new Exception(r.Fault.Message);
                }
                // RequestIndex is used as an index into entityNames, so the batch must hold one
                // request per element, in list order.
                metadataCache[entityNames[r.RequestIndex].Name.LocalName] = (EntityMetadata)r.Response.Results["EntityMetadata"];
            });

            // The join works like the one in the list indexer but is keyed by element local name.
            // Example: elements <account/> and <contact/> give the keys "account" and "contact".
            entityNames.GroupJoin(metadataCache, (item => item.Name.LocalName),
                    (cachedItem => cachedItem.Key), ((item, parts) => new {item, parts}))
                    .SelectMany(a => a.parts, (a, part) => part)
                    .ToList()
                    .ForEach(r => metadatas[r.Key] = r.Value);
            // As with the indexer, a fault in any response has already thrown, and the entries
            // stored before it remain cached.
            return metadatas;
        }

        /// <summary>
        /// Does the same work as GetMetadata(EntityFilters): it fetches all entities with all
        /// filters, caches each one, and returns an unsorted Metadata root.
        /// </summary>
        public XElement RefreshCompleteMetadata(EntityFilters filters)
        {
            using (var _serviceProxy = CRMFacade.Instance.OrganizationServiceProxy)
            {
                _serviceProxy.EnableProxyTypes();

                RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = EntityFilters.All,
                    RetrieveAsIfPublished = true
                };
                // Goes through the same RetryRequest wrapper and RetrieveAllEntity delegate as
                // GetMetadata.
                var response = (RetrieveAllEntitiesResponse)RetryRequest<OrganizationServiceProxy, RetrieveAllEntitiesRequest, object>.Execute(RetrieveAllEntity, _serviceProxy, request, null);

                StringBuilder sb = new StringBuilder();
                using (var sw = new StringWriter(sb))
                using (var metadataWriter = new XmlTextWriter(sw))
                {
                    metadataWriter.WriteStartDocument();

                    metadataWriter.WriteStartElement("Metadata");
                    foreach (var entityMetadata in response.EntityMetadata)
                    {
                        // caching this value so that we don't have to repeatedly fetch entities in the engine
                        metadataCache[entityMetadata.LogicalName] = entityMetadata;

                        WriteXml(filters, metadataWriter, entityMetadata);
                    }
                    metadataWriter.WriteEndElement();

                    metadataWriter.WriteEndDocument();
                    metadataWriter.Close();

                }
                return XDocument.Load(new StringReader(sb.ToString())).Root;
            }
        }

        /// <summary>
        /// Full listing through the ExecuteMultiple helper instead of a direct
        /// RetrieveAllEntitiesRequest. The XML has the same shape as RefreshCompleteMetadata.
        /// </summary>
        public XElement RefreshCompleteMetadataViaBulkAPI(EntityFilters filters)
        {
            ExecuteMultiple executeMultiple = new ExecuteMultiple();
            // Run is given null and the CompleteMetadata operation. The entity array is then read
            // from the first response only.
            ExecuteMultipleResponse response = executeMultiple.Run(null, Operations.CompleteMetadata);
            StringBuilder sb = new StringBuilder();

            using (var sw = new StringWriter(sb))
            using (var metadataWriter = new XmlTextWriter(sw))
            {
                metadataWriter.WriteStartDocument();
                metadataWriter.WriteStartElement("Metadata");
                // The response value is cast to an EntityMetadata array, which requires the first
                // response to carry the EntityMetadata result.
                foreach (var entityMetadata in
                    (EntityMetadata[])response.Responses[0].Response["EntityMetadata"])
                {
                    // caching this value so that we don't have to repeatedly fetch entities in the engine
                    metadataCache[entityMetadata.LogicalName] = entityMetadata;
                    WriteXml(filters, metadataWriter, entityMetadata);
                }
                metadataWriter.WriteEndElement();

                metadataWriter.WriteEndDocument();
                metadataWriter.Close();

            }
            return XDocument.Load(new StringReader(sb.ToString())).Root;
        }

        /// <summary>
        /// Returns one sorted Entity element per requested entity, keyed by name. refreshFlag
        /// decides whether every entity is refetched or only those not fully cached.
        /// </summary>
        public IDictionary<string, XElement> GetMetadataViaBulkAPI(EntityFilters filters, List<XElement> entityNames, bool refreshFlag)
	    {
            IDictionary<string, XElement> results = new Dictionary<string, XElement>();
            Dictionary<string, EntityMetadata> currentEntities = new Dictionary<string, EntityMetadata>();
            // The refresh path forces one batch for all names. The other path leaves it to the
            // list indexer to decide whether a batch is needed.
            if (refreshFlag)
            {
                RefreshSpecificMetadataViaBulkAPI(entityNames).ToList().ForEach(r =>
                {
                    currentEntities[r.Key] = r.Value;
                });
            }
            else
            {
                // The indexer takes plain names, so each element is reduced to its local name.
                List<string> entityNamesList = entityNames.ConvertAll(e => e.Name.LocalName);
                this[entityNamesList].ToList().ForEach(e =>
                {
                    currentEntities[e.Key] = e.Value;
                });
            }
            // Each entity is converted on its own through ConvertToXml, so each value carries
            // sorted attributes and the statecode adjustment.
            currentEntities.ToList().ForEach(e =>
            {
                results[e.Key] = ConvertToXml(e.Value, filters);
            });

            // The dictionary is empty when no requested name ended up in the cache.
            return results;
        }

        /// <summary>
        /// Lists all entities as a Metadata root. The EntityFilters value chooses both the batch
        /// operation and which sections WriteXml writes.
        /// </summary>
        public XElement GetMetadataViaBulkAPI(EntityFilters filters)
	    {
            // Any filter value other than All selects the BasicEntityDetails batch, which retrieves
            // entity information only. Either way, the entities are read from the first response.
            Operations operation = filters == EntityFilters.All ? Operations.CompleteMetadata : Operations.BasicEntityDetails;
            var executeMultiple = new ExecuteMultiple();

            // The null argument and the chosen operation are passed to Run without further setup
            // of the batch.
            ExecuteMultipleResponse response = executeMultiple.Run(null, operation);
            StringBuilder sb = new StringBuilder();

            using (var sw = new StringWriter(sb))
            using (var metadataWriter = new XmlTextWriter(sw))
            {
                metadataWriter.WriteStartDocument();
                metadataWriter.WriteStartElement("Metadata");
                // Entities from a BasicEntityDetails listing are cached too, so the indexers will
                // count entries without attributes as missing and fetch them again.
                foreach (var entityMetadata in
                    (EntityMetadata[])response.Responses[0].Response["EntityMetadata"])
                {
                    try
                    {
                        // caching this value so that we don't have to repeatedly fetch entities in the engine
                        metadataCache[entityMetadata.LogicalName] = entityMetadata;
                        WriteXml(filters, metadataWriter, entityMetadata);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                metadataWriter.WriteEndElement();

                metadataWriter.WriteEndDocument();
                metadataWriter.Close();

            }
            return XDocument.Load(new StringReader(sb.ToString())).Root;
        }

        /// <summary>
        /// Must run before the indexers and Refresh...Specific methods. It sets up the shared
        /// CRMFacade connection that every proxy here comes from.
        /// </summary>
        public void Init(AuthInfo authInfo, ProxyConnectionInfo proxyConnectionInfo)
		{
			CRMFacade.Instance.Init(authInfo, proxyConnectionInfo);
			// Set only after CRMFacade.Init returns, so if that call throws, the engine stays
			// uninitialized.
			initialized = true;
		}

		/// <summary>
		/// Serialises any data-contract object to a JSON string. It is static and uses no engine
		/// state.
		/// </summary>
		public static string JsonSerializer<T>(T t)
		{
			// The serializer is built for the declared type T, not for the runtime type of t.
			var ds = new DataContractJsonSerializer(typeof(T));
			var ms = new MemoryStream();
			ds.WriteObject(ms, t);
			// The stream is decoded as UTF-8, which is the encoding DataContractJsonSerializer
			// writes by default.
			var jsonString = Encoding.UTF8.GetString(ms.ToArray());
			ms.Close();
			return jsonString;
		}

		/// <summary>
		/// Writes the child elements of one Attribute element. complete adds the deprecation,
		/// customization, security-capability, audit and rename flags in between the basic ones.
		/// </summary>
		private void WriteAttribute(bool complete, AttributeMetadata currentAttribute, XmlTextWriter metadataWriter)
		{
		    metadataWriter.WriteElementString("LogicalName", currentAttribute.LogicalName);
		    // Description is written only when a user-localized label exists. The other nullable
		    // flags below are read through .Value and need a value.
		    if (currentAttribute.Description.UserLocalizedLabel != null)
			    metadataWriter.WriteElementString("Description", currentAttribute.Description.UserLocalizedLabel.Label.ToString(CultureInfo.InvariantCulture));

		    metadataWriter.WriteElementString("Type", currentAttribute.AttributeType.Value.ToString());
		    
		    // Falls back to the logical name when the label is missing or empty. Example: an
		    // attribute "new_code" with no user label gets DisplayName "new_code".
		    if(currentAttribute.DisplayName.UserLocalizedLabel != null && !string.IsNullOrEmpty(currentAttribute.DisplayName.UserLocalizedLabel.Label))
			    metadataWriter.WriteElementString("DisplayName", currentAttribute.DisplayName.UserLocalizedLabel.Label);
		    else
			    metadataWriter.WriteElementString("DisplayName", currentAttribute.LogicalName);

		    if (currentAttribute.SchemaName != null)
			    metadataWriter.WriteElementString("SchemaName", currentAttribute.SchemaName);

		    // The complete-only elements are placed between the basic ones, so element order
		    // depends on this flag as well as on the attribute.
		    if (complete)
		    {
			    if (currentAttribute.DeprecatedVersion != null)
			    {
				    metadataWriter.WriteElementString("DeprecatedVersion", currentAttribute.DeprecatedVersion);
			    }
			    metadataWriter.WriteElementString("IsCustomAttribute", currentAttribute.IsCustomAttribute.Value.ToString(CultureInfo.InvariantCulture));
			    metadataWriter.WriteElementString("IsCustomizable", currentAttribute.IsCustomizable.Value.ToString(CultureInfo.InvariantCulture));
		    }

		    // RequiredLevel is a managed property, and its enum value is written by name.
		    metadataWriter.WriteElementString("RequiredLevel", currentAttribute.RequiredLevel.Value.ToString());
		    metadataWriter.WriteElementString("IsValidForCreate", currentAttribute.IsValidForCreate.Value.ToString(CultureInfo.InvariantCulture));
		    metadataWriter.WriteElementString("IsValidForRead", currentAttribute.IsValidForRead.Value.ToString(CultureInfo.InvariantCulture));
		    metadataWriter.WriteElementString("IsValidForUpdate", currentAttribute.IsValidForUpdate.Value.ToString(CultureInfo.InvariantCulture));
		    
		    if (complete)
		    {
			    metadataWriter.WriteElementString("CanBeSecuredForCreate", currentAttribute.CanBeSecuredForCreate.Value.ToString(CultureInfo.InvariantCulture));
			    metadataWriter.WriteElementString("CanBeSecuredForRead", currentAttribute.CanBeSecuredForRead.Value.ToString(CultureInfo.InvariantCulture));
			    metadataWriter.WriteElementString("CanBeSecuredForUpdate", currentAttribute.CanBeSecuredForUpdate.Value.ToString(CultureInfo.InvariantCulture));
			    metadataWriter.WriteElementString("IsAuditEnabled", currentAttribute.IsAuditEnabled.Value.ToString(CultureInfo.InvariantCulture));
		    }

		    metadataWriter.WriteElementString("IsManaged", currentAttribute.IsManaged.Value.ToString(CultureInfo.InvariantCulture));
		    metadataWriter.WriteElementString("IsPrimaryId", currentAttribute.IsPrimaryId.Value.ToString(CultureInfo.InvariantCulture));
		    metadataWriter.WriteElementString("IsPrimaryName", currentAttribute.IsPrimaryName.Value.ToString(CultureInfo.InvariantCulture));

		    if (complete)
		    {
			    metadataWriter.WriteElementString("IsRenameable", currentAttribute.IsRenameable.Value.ToString(CultureInfo.InvariantCulture));
			    metadataWriter.WriteElementString("IsSecured", currentAttribute.IsSecured.Value.ToString(CultureInfo.InvariantCulture));
		    }

		    metadataWriter.WriteElementString("IsValidForAdvancedFind", currentAttribute.IsValidForAdvancedFind.Value.ToString(CultureInfo.InvariantCulture));

		    // Option-set attributes, and any other EnumAttributeMetadata, get a nested Options
		    // list after their flags.
		    if (currentAttribute is EnumAttributeMetadata)
		    {
			    WriteOptions(metadataWriter, currentAttribute as EnumAttributeMetadata);
			}
		}

		/// <summary>
		/// Writes the Attributes section. If the entity has no attributes loaded, it first
		/// refetches the entity, and it passes the refreshed object back through ref.
		/// </summary>
		private void WriteAttributes(XmlTextWriter metadataWriter, ref EntityMetadata currentEntity)
		{
			metadataWriter.WriteStartElement("Attributes");
            // Through the ref chain from WriteXml, the refreshed entity is also used by the
            // relationship writers that follow, which then do not need to fetch again.
            if (currentEntity.Attributes == null){
                currentEntity = RefreshSpecificMetadata(currentEntity.LogicalName);
            }
			if (currentEntity.Attributes != null)
			{
				foreach (var attribute in currentEntity.Attributes)
				{
					// Attributes with AttributeOf set belong to another attribute and are not
					// written as separate elements.
					if (attribute.AttributeOf == null)
					{
						try
						{
							WriteAttribute(metadataWriter, attribute);
						    // For the connection entity, a synthetic name attribute is written
						    // right after record1id and record2id. Example: record1id is followed
						    // by an Attribute element with LogicalName record1name.
						    if (attribute.EntityLogicalName.Equals("connection"))
						    {
						        if (attribute.LogicalName.Equals("record1id"))
						        {
						            InjectConnectionAttribute(metadataWriter, currentEntity, "record1name");
						        }
						        else if (attribute.LogicalName.Equals("record2id"))
						        {
						            InjectConnectionAttribute(metadataWriter, currentEntity, "record2name");
						        }
						    }
                        }
						catch (Exception)
						{
							throw;
						}
					}
				}
			}
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Builds an AttributeMetadata in memory for a connection record name and writes it like a
		/// real attribute. It is not stored in the cache.
		/// </summary>
		private void InjectConnectionAttribute(XmlTextWriter metadataWriter, EntityMetadata currentEntity, string attributeNameToInject)
		{
			// SingleOrDefault requires at most one attribute named "description"
			// (case-insensitive); the synthetic attribute copies its RequiredLevel.
			var descriptionAttribute = currentEntity.Attributes.SingleOrDefault(
				a => a.LogicalName.Equals("description", StringComparison.OrdinalIgnoreCase));

			// The new object starts empty, and each property that WriteAttribute reads through
			// .Value is filled in below.
			var injectedAttribute = new AttributeMetadata();
			injectedAttribute.LogicalName = attributeNameToInject;

			// The remaining properties are assigned through reflection by property name. A name
			// with no matching property makes GetProperty return null.
			var attributeType = injectedAttribute.GetType();
			attributeType.GetProperty("IsValidForCreate").SetValue(injectedAttribute, true);
			attributeType.GetProperty("IsValidForRead").SetValue(injectedAttribute, true);
			attributeType.GetProperty("IsValidForUpdate").SetValue(injectedAttribute, true);
			attributeType.GetProperty("IsManaged").SetValue(injectedAttribute, true);
			attributeType.GetProperty("Description").SetValue(injectedAttribute,
				new Label { UserLocalizedLabel = new LocalizedLabel { Label = "Logical Name" } });
			attributeType.GetProperty("AttributeType").SetValue(injectedAttribute, AttributeTypeCode.String);
			attributeType.GetProperty("DisplayName").SetValue(injectedAttribute,
				new Label { UserLocalizedLabel = new LocalizedLabel { Label = "RecordLogicalName" } });
			attributeType.GetProperty("SchemaName").SetValue(injectedAttribute, "LogicalName");
			// The copied RequiredLevel is written by WriteAttribute as this attribute's required
			// level.
			attributeType.GetProperty("RequiredLevel").SetValue(injectedAttribute, descriptionAttribute.RequiredLevel);
			// The injected attribute is marked as primary name, not as primary id.
			attributeType.GetProperty("IsPrimaryId").SetValue(injectedAttribute, false);
			attributeType.GetProperty("IsPrimaryName").SetValue(injectedAttribute, true);
			attributeType.GetProperty("IsValidForAdvancedFind").SetValue(injectedAttribute,
				new BooleanManagedProperty { Value = false });

			// Uses the basic form, so the complete-only flags, which are left unset here, are not
			// read.
			WriteAttribute(metadataWriter, injectedAttribute);
		}

		/// <summary>
		/// Wraps one attribute in an Attribute element and always writes the basic form, with
		/// complete false.
		/// </summary>
		private void WriteAttribute(XmlTextWriter metadataWriter, AttributeMetadata currentAttribute)
		{
			metadataWriter.WriteStartElement("Attribute");
			WriteAttribute(false, currentAttribute, metadataWriter);
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the entity-level elements. Nullable values written with ToString become empty
		/// text when they are null, while those read through .Value need a value.
		/// </summary>
		private static void WriteEntityInformation(XmlTextWriter metadataWriter, ref EntityMetadata currentEntity)
		{
			metadataWriter.WriteElementString("EntityLogicalName", currentEntity.LogicalName);
			// ObjectTypeCode is written in its numeric form.
			metadataWriter.WriteElementString("OTC", currentEntity.ObjectTypeCode.ToString());
			metadataWriter.WriteElementString("OwnershipType", currentEntity.OwnershipType.Value.ToString());

			// Same fallback as for attributes: an entity without a usable display label is shown
			// by its logical name.
			if (currentEntity.DisplayName.UserLocalizedLabel != null && !string.IsNullOrEmpty(currentEntity.DisplayName.UserLocalizedLabel.Label))
				metadataWriter.WriteElementString("DisplayName", currentEntity.DisplayName.UserLocalizedLabel.Label);
			else
				metadataWriter.WriteElementString("DisplayName", currentEntity.LogicalName);

			if (currentEntity.DisplayCollectionName.UserLocalizedLabel != null)
				metadataWriter.WriteElementString("DisplayCollectionName", currentEntity.DisplayCollectionName.UserLocalizedLabel.Label);
			
			// These ToString calls are made on the nullable value itself, so a missing value gives
			// an empty element instead of an exception.
			metadataWriter.WriteElementString("AutoRouteToOwnerQueue", currentEntity.AutoRouteToOwnerQueue.ToString());
			metadataWriter.WriteElementString("CanBeInManyToMany",
				currentEntity.CanBeInManyToMany.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanBePrimaryEntityInRelationship",
				currentEntity.CanBePrimaryEntityInRelationship.Value.ToString());
			metadataWriter.WriteElementString("CanBeRelatedEntityInRelationship",
				currentEntity.CanBeRelatedEntityInRelationship.Value.ToString());
			metadataWriter.WriteElementString("CanCreateAttributes",
				currentEntity.CanCreateAttributes.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanCreateCharts",
				currentEntity.CanCreateCharts.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanCreateForms",
				currentEntity.CanCreateForms.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanCreateViews",
				currentEntity.CanCreateViews.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanModifyAdditionalSettings",
				currentEntity.CanModifyAdditionalSettings.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("CanTriggerWorkflow",
				currentEntity.CanTriggerWorkflow.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsActivity",
				currentEntity.IsActivity.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsActivityParty",
				currentEntity.IsActivityParty.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsAuditEnabled",
				currentEntity.IsAuditEnabled.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsAvailableOffline",
				currentEntity.IsAvailableOffline.ToString());
			metadataWriter.WriteElementString("IsChildEntity",
				currentEntity.IsChildEntity.ToString());
			metadataWriter.WriteElementString("IsConnectionsEnabled",
				currentEntity.IsConnectionsEnabled.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsCustomEntity",
				currentEntity.IsCustomEntity.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsCustomizable",
				currentEntity.IsCustomizable.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsDocumentManagementEnabled",
				currentEntity.IsDocumentManagementEnabled.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsDuplicateDetectionEnabled",
				currentEntity.IsDuplicateDetectionEnabled.Value.ToString(CultureInfo.InvariantCulture));
			// Unlike its neighbours, IsEnabledForCharts is checked with HasValue, so the element
			// is left out when the value is absent.
			if (currentEntity.IsEnabledForCharts.HasValue)
			{
				metadataWriter.WriteElementString("IsEnabledForCharts", currentEntity.IsEnabledForCharts.Value.ToString(CultureInfo.InvariantCulture));
			}
			metadataWriter.WriteElementString("IsImportable",
				currentEntity.IsImportable.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsIntersect",
				currentEntity.IsIntersect.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsMailMergeEnabled",
				currentEntity.IsMailMergeEnabled.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsManaged",
				currentEntity.IsManaged.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsMappable",
				currentEntity.IsMappable.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsReadingPaneEnabled",
				currentEntity.IsReadingPaneEnabled.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsRenameable",
				currentEntity.IsRenameable.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsValidForAdvancedFind",
				currentEntity.IsValidForAdvancedFind.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsValidForQueue",
				currentEntity.IsValidForQueue.Value.ToString(CultureInfo.InvariantCulture));
			metadataWriter.WriteElementString("IsVisibleInMobile",
				currentEntity.IsVisibleInMobile.Value.ToString(CultureInfo.InvariantCulture));
			// A null string is written as an empty element, so these name elements appear even
			// when the entity has no value for them.
			metadataWriter.WriteElementString("ReportViewName",
				currentEntity.ReportViewName);
			metadataWriter.WriteElementString("RecurrenceBaseEntityLogicalName",
				currentEntity.RecurrenceBaseEntityLogicalName);
			metadataWriter.WriteElementString("PrimaryNameAttribute",
				currentEntity.PrimaryNameAttribute);
			metadataWriter.WriteElementString("PrimaryIdAttribute",
				currentEntity.PrimaryIdAttribute);
			
			// Description comes last and is written only when a user-localized label exists.
			if (currentEntity.Description.UserLocalizedLabel != null)
				metadataWriter.WriteElementString("Description", currentEntity.Description.UserLocalizedLabel.Label);
		}

		/// <summary>
		/// Writes the ManyToManyRelationships section and refetches the entity first if that
		/// collection was not loaded.
		/// </summary>
		private void WriteManyToManyRelationships(XmlTextWriter metadataWriter, ref EntityMetadata currentEntity)
		{
			metadataWriter.WriteStartElement("ManyToManyRelationships");
            // The refreshed object replaces the caller's entity through ref, so later writers in
            // WriteXml see it as well.
            if (currentEntity.ManyToManyRelationships == null)
            {
                currentEntity = RefreshSpecificMetadata(currentEntity.LogicalName);
            }
			if (currentEntity.ManyToManyRelationships != null)
			{
				// Each relationship becomes one element holding both entity names, their intersect
				// attributes and the intersect entity name.
				currentEntity.ManyToManyRelationships.ToList().ForEach(r =>
				{
					metadataWriter.WriteStartElement("ManyToManyRelationship");
					metadataWriter.WriteElementString("Entity1IntersectAttribute", r.Entity1IntersectAttribute);
					metadataWriter.WriteElementString("Entity1LogicalName", r.Entity1LogicalName);
					metadataWriter.WriteElementString("Entity2IntersectAttribute", r.Entity2IntersectAttribute);
					metadataWriter.WriteElementString("Entity2LogicalName", r.Entity2LogicalName);
					metadataWriter.WriteElementString("IntersectEntityName", r.IntersectEntityName);
					metadataWriter.WriteEndElement();
				});
			}
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the ManyToOneRelationships section, refetching the entity if that collection is
		/// null, with the same four fields as the one-to-many section.
		/// </summary>
		private void WriteManyToOneRelationships(XmlTextWriter metadataWriter, ref EntityMetadata currentEntity)
		{
			metadataWriter.WriteStartElement("ManyToOneRelationships");
            // The refetch asks for all filters, so this collection is normally filled when the
            // entity comes back.
            if (currentEntity.ManyToOneRelationships == null)
            {
                currentEntity = RefreshSpecificMetadata(currentEntity.LogicalName);
            }
            if (currentEntity.ManyToOneRelationships != null)
			{
				currentEntity.ManyToOneRelationships.ToList().ForEach(r =>
				{
					metadataWriter.WriteStartElement("ManyToOneRelationship");
					metadataWriter.WriteElementString("ReferencedAttribute", r.ReferencedAttribute);
					metadataWriter.WriteElementString("ReferencedEntity", r.ReferencedEntity);
					metadataWriter.WriteElementString("ReferencingAttribute", r.ReferencingAttribute);
					metadataWriter.WriteElementString("ReferencingEntity", r.ReferencingEntity);
					metadataWriter.WriteEndElement();
				});
			}
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the OneToManyRelationships section. Its element layout matches the many-to-one
		/// section, so only the wrapping element names tell them apart.
		/// </summary>
		private void WriteOneToManyRelationships(XmlTextWriter metadataWriter, ref EntityMetadata currentEntity)
		{
			metadataWriter.WriteStartElement("OneToManyRelationships");
            // Same null check and refetch as the other relationship writers.
            if (currentEntity.OneToManyRelationships == null)
            {
                currentEntity = RefreshSpecificMetadata(currentEntity.LogicalName);
            }
			if (currentEntity.OneToManyRelationships != null)
			{
				currentEntity.OneToManyRelationships.ToList().ForEach(r =>
				{
					metadataWriter.WriteStartElement("OneToManyRelationship");
					metadataWriter.WriteElementString("ReferencedAttribute", r.ReferencedAttribute);
					metadataWriter.WriteElementString("ReferencedEntity", r.ReferencedEntity);
					metadataWriter.WriteElementString("ReferencingAttribute", r.ReferencingAttribute);
					metadataWriter.WriteElementString("ReferencingEntity", r.ReferencingEntity);
					metadataWriter.WriteEndElement();
				});
			}
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the options of an enum attribute as Option elements with DisplayName and Value
		/// XML attributes. An attribute without an option set gets an empty Options element.
		/// </summary>
		private void WriteOptions(XmlTextWriter metadataWriter, EnumAttributeMetadata options)
		{
			metadataWriter.WriteStartElement("Options");

			if (options != null && options.OptionSet != null && options.OptionSet.Options != null)
			{

				options.OptionSet.Options.ToList().ForEach(o =>
				{
					metadataWriter.WriteStartElement("Option");
					// Missing labels and values become empty strings. Example: option 100000000
					// labelled "Active" gives Option DisplayName="Active" Value="100000000".
					string label = "";
					if (o.Label != null && o.Label.UserLocalizedLabel != null && o.Label.UserLocalizedLabel.Label != null)
					{
						label = o.Label.UserLocalizedLabel.Label;
					}
					metadataWriter.WriteAttributeString("DisplayName", label);
					// The invariant culture keeps the numeric value free of culture-specific
					// formatting.
					metadataWriter.WriteAttributeString("Value", o.Value.HasValue ? o.Value.Value.ToString(CultureInfo.InvariantCulture) : "");
					metadataWriter.WriteEndElement();
				});
			}
			metadataWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes one Entity element. Entity details are always written; attributes and
		/// relationships follow only when their EntityFilters bits are set.
		/// </summary>
		private void WriteXml(EntityFilters filters, XmlTextWriter metadataWriter, EntityMetadata currentEntity)
		{
			metadataWriter.WriteStartElement("Entity");

			// Passed by ref so that a refetch in any writer carries on to the later ones within
			// this call. The caller's variable is not changed.
			WriteEntityInformation(metadataWriter, ref currentEntity);

			// All contains the Attributes bit, so the second test only repeats the first. Example:
			// Entity|Relationships writes details and relationships but no Attributes section.
			if ((filters & EntityFilters.Attributes) == EntityFilters.Attributes || (filters & EntityFilters.All) == EntityFilters.All)
			{
				WriteAttributes(metadataWriter, ref currentEntity);
			}

			// The three relationship sections are always written together, in the order
			// many-to-many, one-to-many, many-to-one.
			if ((filters & EntityFilters.Relationships) == EntityFilters.Relationships)
			{
				WriteManyToManyRelationships(metadataWriter, ref currentEntity);
				WriteOneToManyRelationships(metadataWriter, ref currentEntity);
				WriteManyToOneRelationships(metadataWriter, ref currentEntity);
			}
			metadataWriter.WriteEndElement();
		}

        /// <summary>
        /// Renders one entity as a standalone Entity element, sorted by SortXMLString. It is used
        /// by GetMetadataViaBulkAPI for each requested entity.
        /// </summary>
        private XElement ConvertToXml(EntityMetadata entityMetadata, EntityFilters filters)
	    {
            StringBuilder sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            using (var metadataWriter = new XmlTextWriter(sw))
            {
                metadataWriter.WriteStartDocument();
                WriteXml(filters, metadataWriter, entityMetadata);
                metadataWriter.WriteEndDocument();
                metadataWriter.Close();
            }

            // The XML is parsed twice: once in SortXMLString to reorder it, and once here to
            // return an XElement.
            return XDocument.Load(new StringReader(SortXMLString(sb.ToString()))).Root;
        }

	    /// <summary>
	    /// Orders the Attribute elements by LogicalName and forces statecode to show as valid for
	    /// create and update. Returns the document text without its XML declaration.
	    /// </summary>
	    private string SortXMLString(string xmlString)
        {
            XDocument doc = XDocument.Load(new StringReader(xmlString));
            // With no Attributes section, as when the filters leave attributes out, the text is
            // only reparsed and returned.
            if (doc.Root.Element("Attributes") == null)
                return doc.ToString();
            // OrderBy uses the default string comparer. Every Attribute element has a LogicalName
            // because WriteAttribute always writes one first. Example: name, accountid, statecode
            // become accountid, name, statecode.
            IEnumerable<XElement> sortedAttributes = doc.Root.Element("Attributes").Elements("Attribute").OrderBy(x => x.Element("LogicalName").Value).Select(e =>
            {
                // Only the flag elements already present are changed; their text becomes "True"
                // whatever the service reported.
                if (e.Element("LogicalName") != null && e.Element("LogicalName").Value.Equals("statecode", StringComparison.InvariantCultureIgnoreCase))
                {
                    if(e.Element("IsValidForCreate") != null)
                        e.Element("IsValidForCreate").Value = "True";
                    if(e.Element("IsValidForUpdate") != null)
                        e.Element("IsValidForUpdate").Value = "True";
                }
                return e;
            });
            // The Attributes element keeps its place in the document, and only its children are
            // replaced by the sorted sequence.
            doc.Root.Element("Attributes").ReplaceAll(sortedAttributes);
            return doc.ToString();
        }

        /// <summary>
        /// Passed as the operation delegate to RetryRequest for single-entity fetches. It returns
        /// object to fit the generic signature, and callers cast the result.
        /// </summary>
        public object RetrieveEntity(OrganizationServiceProxy serviceProxy, RetrieveEntityRequest request)
        {
            return serviceProxy.Execute(request);
        }

        /// <summary>
        /// The all-entities counterpart to RetrieveEntity, used by GetMetadata and
        /// RefreshCompleteMetadata through RetryRequest.
        /// </summary>
        public object RetrieveAllEntity(OrganizationServiceProxy serviceProxy, RetrieveAllEntitiesRequest request)
        {
            return serviceProxy.Execute(request);
        }
    }
}
