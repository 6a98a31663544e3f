/*
 * Writes the XML body of the fault sent back when an operation fails. It takes the failing
 * exception and the request path, and reads the operation name from the last path segment. From
 * that name it picks the root element that the operation's normal response would use. The error
 * therefore reaches the client shaped like a regular response, containing success false and the
 * exception's message. Paths that don't name a known operation fall back to a generic "response"
 * root.
 */
using System.Xml;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using Solvomex.Connectors.Dynamics.CRM2015.Authentication;

namespace Solvomex.Connectors.Dynamics.CRM2015.ErrorHandling
{
    class ErrorBodyWriter : BodyWriter
    {
        readonly Exception _exception;
        private string _operationPath;

        /// <summary>
        /// Passing true to the base constructor marks the body as buffered, which lets WCF write it
        /// more than once.
        /// </summary>
        public ErrorBodyWriter(Exception exception, String operationPath)
            : base(true)
        {
            _exception = exception;
            _operationPath = operationPath;
        }

        /// <summary>
        ///     This function builds the message the error message for both the 
        ///     http return and the inside damn thing.  The description on the 
        ///     http return does not seem to matter as the contents of the 
        ///     message that are sent on "fault" are what are acted on by the 
        ///     connector.
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            var operation = ParseOperationName();
            string responseRootElementName = GetRootResponseElementName(operation);

            // Every Operations value maps to a root name; without one the body is left empty.
            if (string.IsNullOrWhiteSpace(responseRootElementName))
                return;

            writer.WriteStartElement(responseRootElementName);
            // Sets the root's default namespace to the data-contract namespace of the response
            // types, so the success and message children fall into that namespace too.
            writer.WriteAttributeString("xmlns", "http://schemas.datacontract.org/2004/07/Solvomex.Connectors.Dynamics.CRM2015.Responses");

            writer.WriteXmlnsAttribute("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteXmlnsAttribute("xsd", "http://www.w3.org/2001/XMLSchema");
            
            // This is written as an ordinary attribute on the root element. The actual HTTP
            // Content-Type header is set separately in ErrorHandler.
            writer.WriteAttributeString("type", "application/xml; charset=utf-8");

            // Success is always false here, and the client receives only the exception's Message,
            // not its stack or inner exceptions.
            writer.WriteElementString("success", "false");
            writer.WriteElementString("message", _exception.Message);

            writer.WriteEndElement();
        }

        private string GetRootResponseElementName(Operations operation)
        {
            string responseRootElementName = string.Empty;

            switch (operation)
            {
                case Operations.TestConnection:
                case Operations.None:
                case Operations.Invalid:
                    responseRootElementName = "response";
                    break;
                case Operations.Create:
                    responseRootElementName = "createResponses";
                    break;
                case Operations.Retrieve:
                    responseRootElementName = "retrieveResponses";
                    break;
                case Operations.Update:
                    responseRootElementName = "updateResponses";
                    break;
                case Operations.Delete:
                    responseRootElementName = "deleteResponses";
                    break;
                case Operations.SpecificMetadata:
                case Operations.CompleteMetadata:
                case Operations.BasicEntityDetails:
                case Operations.RefreshCache:
                    responseRootElementName = "metadataResponses";
                    break;
                case Operations.SavedQuery:
                    responseRootElementName = "savedQueryResponses";
                    break;
                case Operations.Upsert:
                    responseRootElementName = "upsertResponses";
                    break;
            }

            return responseRootElementName;
        }

        /// <summary>
        /// Parses the last '/' segment case-insensitively. For example, "/svc/create" splits into
        /// "", "svc", "create" and yields Create. A trailing slash or a query string makes that
        /// segment "" or something like "Create?x=1", which fails to parse and gives Invalid. A
        /// numeric segment parses by value, so "2" yields Retrieve, while "99" yields an undefined
        /// value that has no root name.
        /// </summary>
        private Operations ParseOperationName()
        {
            // A null path is turned into an empty string, so Split still returns one empty element
            // and parsing falls through to Invalid.
            if (string.IsNullOrWhiteSpace(_operationPath))
                _operationPath = string.Empty;

            string[] uriPathSplit = _operationPath.Split('/');

            if (uriPathSplit.Length >= 1)
            {
                string operationString = uriPathSplit[uriPathSplit.Length - 1];

                var operation = Operations.None;

                if (Enum.TryParse(operationString, true, out operation))
                    return operation;
            }

            return Operations.Invalid;
        }
    }
}
