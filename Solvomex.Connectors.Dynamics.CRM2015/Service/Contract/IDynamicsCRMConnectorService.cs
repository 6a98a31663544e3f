/*
 * Declares the connector's REST contract: eleven operations, each taking the same Request body and
 * told apart only by the URI path that selects it and the response type it returns. The templates
 * hold no variables, so all input reaches an operation through its XML body. The four metadata
 * operations share MetadataResponseCollection, and each other operation has its own response type.
 * A path that matches no template goes to WCF's unhandled operation, which
 * WcfUnknownUriEndpointBehavior turns into an exception when it is attached to the endpoint.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Solvomex.Connectors.Dynamics.CRM2015.Requests;
using Solvomex.Connectors.Dynamics.CRM2015.Responses;

namespace Solvomex.Connectors.Dynamics.CRM2015.Service.Contract
{
    /// <summary>
    /// Every operation is a POST with an XML body. XmlSerializerFormat means the XmlElement and
    /// XmlEnum attributes on request types define the wire names.
    /// </summary>
    [ServiceContract]
    [XmlSerializerFormat]
    public interface IDynamicsCRMConnectorService
    {
        /// <summary>
        /// The last URI segment of each template must match an Operations member name.
        /// ErrorBodyWriter relies on this to pick the fault root element, so renaming a template
        /// changes the fault shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/BasicEntityDetails", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(FaultException))]
        MetadataResponseCollection BasicEntityDetails(Request request);

        /// <summary>
        /// Returns the same MetadataResponseCollection type as BasicEntityDetails, SpecificMetadata
        /// and RefreshCache, so a change to that type changes all four responses.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/CompleteMetadata", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(FaultException))]
        MetadataResponseCollection CompleteMetadata(Request request);

        /// <summary>
        /// Create, Delete, Retrieve, SpecificMetadata, TestConnection and Update declare
        /// HttpStatusCode as their fault detail, while the other five declare FaultException. The
        /// declared type becomes part of the operation's contract description, so changing it
        /// changes the contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Create", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(System.Net.HttpStatusCode))]
        CreateResponseCollection Create(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Delete", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(System.Net.HttpStatusCode))]
        DeleteResponseCollection Delete(Request request);

        /// <summary>
        /// UriTemplate matches literal segments case-insensitively, so a POST to /retrieve also
        /// selects this operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Retrieve", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(System.Net.HttpStatusCode))]
        RetrieveResponseCollection Retrieve(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/SavedQuery", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(FaultException))]
        SavedQueryResponseCollection SavedQuery(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/SpecificMetadata", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(System.Net.HttpStatusCode))]
        MetadataResponseCollection SpecificMetadata(Request request);

        /// <summary>
        /// TestConnection returns a single Response, and its fault body uses the generic "response"
        /// root.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/TestConnection", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof (System.Net.HttpStatusCode))]
        Response TestConnection(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Update", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(System.Net.HttpStatusCode))]
        UpdateResponseCollection Update(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Upsert", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(FaultException))]
        UpsertResponseCollection Upsert(Request request);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/RefreshCache", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [FaultContract(typeof(FaultException))]
        MetadataResponseCollection RefreshCache(Request request);
    }
}
