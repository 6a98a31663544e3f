/*
 * Builds a TProxy by reflection from a service-management object and credentials. For endpoints
 * that are not ActiveDirectory, it first authenticates through RetryRequest, which serializes and
 * retries the call, and passes the resulting token response to the proxy constructor.
 * ActiveDirectory endpoints pass the client credentials directly.
 */
using System;

using Microsoft.Xrm.Sdk.Client;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
	class ProxyCreator<TService,TProxy>
	{
		public TProxy GetProxy(IServiceManagement<TService> serviceManagement, AuthenticationCredentials authCredentials)
		{
			Type supportedType = typeof(TProxy);

			if (serviceManagement.AuthenticationType != AuthenticationProviderType.ActiveDirectory)
			{
				AuthenticationCredentials tokenCredentials = (AuthenticationCredentials)RetryRequest<IServiceManagement<TService>, AuthenticationCredentials, object>.Execute(GetTokenCredentials, serviceManagement, authCredentials, null);
				// TProxy must expose a public constructor with exactly these parameter types;
				// otherwise GetConstructor returns null and Invoke throws.
				return (TProxy)supportedType.GetConstructor(new[] { typeof(IServiceManagement<TService>), typeof(SecurityTokenResponse) }).Invoke(new object[] { serviceManagement, tokenCredentials.SecurityTokenResponse });
			}
			else
				return (TProxy)supportedType.GetConstructor(new[] { typeof(IServiceManagement<TService>), typeof(System.ServiceModel.Description.ClientCredentials) }).Invoke(new object[] { serviceManagement, authCredentials.ClientCredentials });
		}

		private object GetTokenCredentials(IServiceManagement<TService> serviceManagement, AuthenticationCredentials authCredentials)
		{
			return serviceManagement.Authenticate(authCredentials);
		}
	}
}
