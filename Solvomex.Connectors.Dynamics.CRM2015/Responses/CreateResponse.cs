/*
 * Builds the result for one created record by adding the new record's Guid to the inherited
 * success and message fields. An instance comes from a thrown exception, an ExecuteMultiple
 * response item or a known created id.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class CreateResponse : Response
    {
        #region Properties

        /// <summary>
        /// Nullable because failed creates, and batch items whose results lack an "id" key, leave
        /// it unset.
        /// </summary>
        [DataMember]
        [XmlElement("id")]
        public Nullable<Guid> ID { get; set; }

        #endregion Properties

        #region Constructors

        public CreateResponse()
        {

        }

        public CreateResponse(Exception ex)
        {
            Success = false;
            Message = ex.Message;
        }

        public CreateResponse(ExecuteMultipleResponseItem responseItem)
        {
            // A fault's own message is used; with no fault the fixed create-success text is used.
            Message = responseItem.Fault != null ? responseItem.Fault.Message : Messages.Instance.CreateSuccess;
            Success = responseItem.Fault != null ? false : true;
            // The id is read only when there is no fault and the results hold an "id" entry, and
            // it is parsed from that entry's string form.
            if (responseItem.Fault == null && responseItem.Response.Results.ContainsKey("id"))
            {
                ID = new Guid(responseItem.Response["id"].ToString());
            }
        }

        public CreateResponse(Guid id)
        {
            Success = true;
            Message = Messages.Instance.CreateSuccess;
            ID = id;
        }

        #endregion Constructors
    }
}
