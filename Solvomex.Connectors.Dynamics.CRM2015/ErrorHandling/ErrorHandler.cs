/*
 * Logs each unhandled service exception and replaces the outgoing fault with the XML body from
 * ErrorBodyWriter. That fault is sent as HTTP 400 with an XML content type. HandleError returns
 * true, so WCF treats every error as handled.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using log4net;
using System;

namespace Solvomex.Connectors.Dynamics.CRM2015.ErrorHandling
{
    class ErrorHandler : Support.LogBase, IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            Log.Error("Error occurred during processing: " + error.Message, error);

            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error == null)
                return;

            try
            {
                
                // The path and query of the To header is what ErrorBodyWriter splits to recover
                // the operation name.
                string operationPath = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                
                fault = Message.CreateMessage(version, null, new ErrorBodyWriter(error, operationPath));

                HttpResponseMessageProperty messageProperty = new HttpResponseMessageProperty();
                messageProperty.StatusCode = HttpStatusCode.BadRequest;
                messageProperty.Headers[HttpResponseHeader.ContentType] = "application/xml; charset=utf-8";
                
                fault.Properties.Add(HttpResponseMessageProperty.Name, messageProperty);
                // Marks the body as XML for the web message encoder.
                fault.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Xml));
                
            }
            catch (Exception exception)
            {
                // If building the fault fails, the error is only logged and the fault keeps
                // whatever value it held on entry.
                Log.Error("Error while creating fault.", exception);
            }
        }
    }
}
