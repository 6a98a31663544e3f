/*
 * Turns a retrieve outcome into a success flag, a message and, on success, the fetched records as
 * one XML element. A batch item's FetchXmlResult string is parsed into ResultSet, while exceptions
 * and faults leave ResultSet null.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class RetrieveResponse : Response
    {
        #region Properties

        [DataMember]
        [XmlElement("resultSet")]
        public XElement ResultSet { get; set; }

        #endregion Properties

        #region Constructors

        public RetrieveResponse()
        {

        }

        public RetrieveResponse(ExecuteMultipleResponseItem responseItem)
        {
            Message = responseItem.Fault != null ? responseItem.Fault.Message : Messages.Instance.RetrieveSuccess;
            Success = responseItem.Fault != null ? false : true;
            if (responseItem.Fault == null)
            {
                // Parsing needs the results to hold a FetchXmlResult entry with well-formed XML; a
                // missing entry or malformed text throws from this constructor instead of
                // producing a failed response.
                ResultSet = XElement.Load(new StringReader(responseItem.Response.Results["FetchXmlResult"].ToString()));
            }

        }

        public RetrieveResponse(Exception ex)
        {
            Success = false;
            Message = ex.Message;
        }

        #endregion Constructors
    }
}
