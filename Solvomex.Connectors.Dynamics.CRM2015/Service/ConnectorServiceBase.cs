/*
 * Base class for connector service operations. It logs incoming requests with passwords masked,
 * rejects callers whose IP address is not one of this host's own addresses, and checks CRM
 * credentials. The credential check sends a WhoAmI request through RetryRequest on the shared
 * CRMFacade organization service proxy. Validation failures are reported by throwing, not by
 * returning false.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Solvomex.Connectors.Dynamics.CRM2015.Requests;
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using log4net;
using Microsoft.Xrm.Sdk.Client;
using Request = Solvomex.Connectors.Dynamics.CRM2015.Requests.Request;
using System.ServiceModel.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System;

namespace Solvomex.Connectors.Dynamics.CRM2015.Service
{
    public class ConnectorServiceBase : LogBase
    {
        /// <summary>
        /// Caches the host's own addresses on first use and never refreshes them. Without a lock,
        /// concurrent first calls may each resolve the list.
        /// </summary>
        private static List<IPAddress> ipAddresses;

        private static List<IPAddress> IPAddresses
        {
            get
            {
                if (ipAddresses == null)
                    ipAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList.ToList();

                return ipAddresses;
            }
        }

        /// <summary>
        /// Always throws. Only the original message text is carried into the new exception.
        /// </summary>
        public void RaiseError(Exception exception)
        {
            string errorMessage = "An error occurred while performing the operation: " + exception.Message;
            
            Log.Error(errorMessage);
            throw new Exception(errorMessage);
        }
         
        protected void LogRequest(Request request)
        {
            // The request is serialized only when Debug is enabled, although the result is written
            // at Info level.
            if (Log.Logger.IsEnabledFor(log4net.Core.Level.Debug))
            {
                var serializer = new XmlSerializer(typeof (Request));
                var xmlStringBuilder = new StringBuilder();
                var xmlStringWriter = new StringWriter(xmlStringBuilder);
                serializer.Serialize(xmlStringWriter, request);
                var doc = XDocument.Load(new StringReader(xmlStringBuilder.ToString()));

                // Every element named password anywhere in the serialized request, such as the one
                // AuthInfo emits, is replaced with "Removed" before the request is logged.
                foreach (var element in doc.Descendants("password"))
                    element.Value = "Removed";
                
                Log.Info("Request Received:" + doc.ToString());
            }
        }

        protected bool ValidateCredentials()
        {
            try
            {
                WhoAmI();

                return true;
            }
            catch (MessageSecurityException messageSecurityException)
            {
                // Only security failures are rewrapped, with a prefix and the inner exception's
                // message. Any other exception from WhoAmI propagates unchanged.
                throw new Exception("AUTHORIZATION ERROR: " + messageSecurityException.InnerException.Message, messageSecurityException);
            }
        }

        protected bool ValidateRequest(Request request)
        {
            var endpointProperty = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            
            Validation.Assert(endpointProperty != null, "endpointProperty is null");
            
            string requestIP = endpointProperty.Address;
            var matchedIpAddress = IPAddresses.Find(ip => ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ToString().Equals(requestIP)) 
                                   ?? IPAddresses.Find(ip => ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString().Equals(requestIP));

            if (matchedIpAddress == null && requestIP != "127.0.0.1")
            {
                string errorMsg = "Request recieved from forbidden ip: " + requestIP;
                Log.Info(errorMsg);

                // A trimmed, case-insensitive "true" only logs the forbidden IP and lets the
                // request through. A missing setting or any other value returns HTTP 401.
                string suppressIPCheck = ConfigurationManager.AppSettings["SuppressIPCheck"];
                if (suppressIPCheck == null || !suppressIPCheck.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    throw new WebFaultException(HttpStatusCode.Unauthorized);
            }

            // Returns true or throws, never false.
            return true;
        }

        /// <summary>
        /// This is a one way method that will use the credentials of the user
        /// and make sure they exist in CRM.
        /// </summary>
        protected OrganizationResponse WhoAmI()
        {
            // instantiate a new WhoAmI request
            OrganizationRequest request = new OrganizationRequest { RequestName = "WhoAmI" };

            // Hands RunRequest and the shared proxy to RetryRequest, then casts the returned
            // object back to OrganizationResponse.
            return (OrganizationResponse)RetryRequest<OrganizationServiceProxy, OrganizationRequest, object>.Execute(RunRequest, CRMFacade.Instance.OrganizationServiceProxy, request, null);

        }

        /// <summary>
        /// A single Execute call on the given proxy, which RetryRequest uses as its callback.
        /// </summary>
        public object RunRequest(OrganizationServiceProxy serviceProxy, OrganizationRequest req)
        {
            return serviceProxy.Execute(req);
        }
    }
}
