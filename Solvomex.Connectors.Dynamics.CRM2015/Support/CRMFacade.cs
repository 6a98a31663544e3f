using System;
using System.Linq;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Solvomex.Connectors.Dynamics.CRM2015.Authentication;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    /// <summary>
    /// Finds the organization through the discovery service and hands out proxies to its
    /// Organization service. The discovered service is kept while the discovery address,
    /// organization and HTTP proxy of the requests stay the same. ServiceInspector is attached
    /// to both services' endpoints, which every proxy of them shares.
    /// </summary>
    public class CRMFacade : LogBase
    {
        public static readonly CRMFacade Instance = new CRMFacade();

        private static readonly IWebProxy SystemWebProxy = WebRequest.DefaultWebProxy;
        private readonly object syncRoot = new object();
        private string _connectionKey;
        private IServiceManagement<IOrganizationService> _organizationManagement;
        private AuthenticationCredentials _organizationCredentials;

        private CRMFacade()
        {
        }

        /// <summary>
        /// A new proxy at each read; the caller disposes it.
        /// </summary>
        public OrganizationServiceProxy OrganizationServiceProxy
        {
            get { return new ProxyCreator<IOrganizationService, OrganizationServiceProxy>().GetProxy(_organizationManagement, _organizationCredentials); }
        }

        public void Init(AuthInfo authInfo, ProxyConnectionInfo proxyConnectionInfo)
        {
            lock (syncRoot)
            {
                // The CRM traffic goes through the given HTTP proxy, or through the system's one.
                bool useProxy = proxyConnectionInfo != null && !string.IsNullOrWhiteSpace(proxyConnectionInfo.Address);
                WebRequest.DefaultWebProxy = useProxy ? new WebProxy(proxyConnectionInfo.Address, false)
                {
                    Credentials = string.IsNullOrWhiteSpace(proxyConnectionInfo.UserName) ? null : new NetworkCredential(proxyConnectionInfo.UserName, proxyConnectionInfo.Password, proxyConnectionInfo.Domain)
                } : SystemWebProxy;

                string connectionKey = string.Join("|", authInfo.DiscoveryServiceAddress, authInfo.OrganizationUniqueName, useProxy ? proxyConnectionInfo.Address : "");
                if (connectionKey != _connectionKey)
                {
                    var discoveryManagement = ServiceConfigurationFactory.CreateManagement<IDiscoveryService>(new Uri(authInfo.DiscoveryServiceAddress));
                    discoveryManagement.CurrentServiceEndpoint.Behaviors.Add(new ServiceInspector());
                    OrganizationDetail organization;
                    using (var discoveryProxy = new ProxyCreator<IDiscoveryService, DiscoveryServiceProxy>().GetProxy(discoveryManagement, GetCredentials(discoveryManagement.AuthenticationType, authInfo)))
                    {
                        var response = (RetrieveOrganizationsResponse)discoveryProxy.Execute(new RetrieveOrganizationsRequest());
                        organization = response.Details.FirstOrDefault(d => string.Equals(d.UniqueName, authInfo.OrganizationUniqueName, StringComparison.OrdinalIgnoreCase));
                    }
                    if (organization == null)
                        throw new Exception(string.Format(Messages.Instance.OrganizationNotFoundError, authInfo.OrganizationUniqueName));

                    _organizationManagement = ServiceConfigurationFactory.CreateManagement<IOrganizationService>(new Uri(organization.Endpoints[EndpointType.OrganizationService]));
                    _organizationManagement.CurrentServiceEndpoint.Behaviors.Add(new ServiceInspector());
                    _connectionKey = connectionKey;
                    Log.Info("Organization service found at " + organization.Endpoints[EndpointType.OrganizationService]);
                }
                _organizationCredentials = GetCredentials(_organizationManagement.AuthenticationType, authInfo);
            }
        }

        /// <summary>
        /// Directory sign-in uses Windows credentials with the domain; the others a user name and
        /// password.
        /// </summary>
        private static AuthenticationCredentials GetCredentials(AuthenticationProviderType authenticationType, AuthInfo authInfo)
        {
            var credentials = new AuthenticationCredentials();
            if (authenticationType == AuthenticationProviderType.ActiveDirectory)
                credentials.ClientCredentials.Windows.ClientCredential = new NetworkCredential(authInfo.UserName, authInfo.Password, authInfo.Domain);
            else
            {
                credentials.ClientCredentials.UserName.UserName = authInfo.UserName;
                credentials.ClientCredentials.UserName.Password = authInfo.Password;
            }
            return credentials;
        }
    }
}
