/*
 * Turns a delete outcome into the shared success and message shape. Batch results are matched
 * against a map of errors recorded before sending, keyed by request index, so a faulted item can
 * report a clearer cause than the service fault.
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
    public class DeleteResponse : Response
    {
        #region Constructors

        public DeleteResponse()
        {
        }

        public DeleteResponse(Exception ex)
        {
            Success = false;
            Message = ex.Message;
        }

        public DeleteResponse(ExecuteMultipleResponseItem responseItem, IDictionary<int, ErrorRecord> indicesKeyList)
        {
            // With a fault and a recorded error, NoPrimaryAttribute formats the key-required text
            // and any other type formats the invalid-id text, both with the primary attribute
            // name. A fault with no record keeps the fault message, and no fault gives the
            // delete-success text. For example, index 3 recorded as NoPrimaryAttribute gives the
            // key-required message.
            Message = responseItem.Fault != null ? indicesKeyList.ContainsKey(responseItem.RequestIndex) ? (indicesKeyList[responseItem.RequestIndex].Type == ErrorType.NoPrimaryAttribute ? string.Format(Messages.Instance.PrimaryKeyRequiredForDeleteError, indicesKeyList[responseItem.RequestIndex].PrimaryAttribute) : string.Format(Messages.Instance.InvalidIdErrorFormat, indicesKeyList[responseItem.RequestIndex].PrimaryAttribute)) : responseItem.Fault.Message : Messages.Instance.DeleteSuccess ;
            Success = responseItem.Fault != null ? false : true;
        }
        #endregion Constructors
    }
}
