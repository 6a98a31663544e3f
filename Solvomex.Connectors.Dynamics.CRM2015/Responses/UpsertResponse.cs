/*
 * Reports one upsert result: whether the record was created, its id, and the shared success and
 * message. The two batch constructors split the outcomes: one reads a new id from the item's
 * response and reports a create, and the other takes an existing record's id from the caller and
 * reports an update. Both use the recorded-error map, keyed by request index, to replace the fault
 * text.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class UpsertResponse : Response
    {
        #region Properties

        /// <summary>
        /// True only when the create-path constructor sees no fault; the other constructors set
        /// false.
        /// </summary>
        [DataMember]
        [XmlElement("created")]
        public bool Created { get; set; }

        [DataMember]
        [XmlElement("id")]
        public Guid ID { get; set; }

        #endregion Properties

        #region Constructors

        public UpsertResponse()
        {
            Created = false;
        }

        public UpsertResponse(ExecuteMultipleResponseItem responseItem, IDictionary<int, ErrorRecord> indicesKeyList)
        {
            Created = responseItem.Fault != null ? false : true;
            Success = responseItem.Fault != null ? false : true;
            // On a fault with a recorded error, NoAttributesToUpdate picks its own text and every
            // other type picks the no-upsert-key text; a fault with no record keeps the service
            // message.
            Message = responseItem.Fault != null ? indicesKeyList.ContainsKey(responseItem.RequestIndex) ? indicesKeyList[responseItem.RequestIndex].Type == ErrorType.NoAttributesToUpdate ? Messages.Instance.NoAttributesToUpdateFoundError : Messages.Instance.NoUpsertKeyFoundError : responseItem.Fault.Message : Messages.Instance.UpsertSuccessWithCreate;
            if (responseItem.Fault == null)
            {
                // The create path reads the new id from the response's "id" entry, parsing it from
                // its string form.
                ID = new Guid(responseItem.Response["id"].ToString());
            }
        }

        public UpsertResponse(ExecuteMultipleResponseItem responseItem, IDictionary<int, ErrorRecord> indicesKeyList, Guid id)
        {
            Created = false;
            Success = responseItem.Fault != null ? false : true;
            Message = responseItem.Fault != null ? indicesKeyList.ContainsKey(responseItem.RequestIndex) ? indicesKeyList[responseItem.RequestIndex].Type == ErrorType.NoAttributesToUpdate ? Messages.Instance.NoAttributesToUpdateFoundError : Messages.Instance.NoUpsertKeyFoundError : responseItem.Fault.Message : Messages.Instance.UpsertSuccessWithUpdate;
            // ID stays Guid.Empty on a fault, because Guid is not nullable here.
            if (responseItem.Fault == null)
            {
                ID = id;
            }
        }
        #endregion Constructors
    }
}
