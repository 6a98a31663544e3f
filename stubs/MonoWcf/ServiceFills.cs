// Stand-in for .NET Framework's ServiceHostBase.AddDefaultEndpoints(), which Mono 6.8's
// System.ServiceModel lacks. Used only by this machine's start command and tests, never by the
// product's own code: the patched copy of System.ServiceModel.dll that MonoWcf.Patcher writes
// (bin/.../monopath/, first on MONO_PATH) gets a public ServiceHostBase.AddDefaultEndpoints() whose
// body calls ServiceFills.AddDefaultEndpoints(this). The host calls it before Open and before any
// CRM call, so it is also where every run-time patch of stubs/MonoWcf is applied, once per process.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace MonoWcf
{
    public static class ServiceFills
    {
        static readonly object Gate = new object();
        static bool applied;

        /// <summary>Applies the server-side and the client-side run-time patches once per process.</summary>
        public static void ApplyAll()
        {
            lock (Gate)
            {
                if (applied) return;
                ServerPatches.Apply();
                // The CRM SDK client's fills, written in ClientPatches.cs.
                ClientPatches.Apply();
                applied = true;
            }
        }

        /// <summary>
        /// As .NET: for each base address whose scheme has a protocolMapping entry (configuration,
        /// else machine.config), one endpoint per implemented contract, at the base address, with
        /// the mapped binding (and its bindingConfiguration). Returns the endpoints it added.
        /// </summary>
        public static ReadOnlyCollection<ServiceEndpoint> AddDefaultEndpoints(ServiceHostBase host)
        {
            if (host == null) throw new ArgumentNullException("host");
            ApplyAll();
            const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var mapping = typeof(ServiceHostBase).Assembly.GetType("System.ServiceModel.Configuration.ConfigUtil", true)
                .GetMethod("GetBindingByProtocolMapping", All, null, new[] { typeof(Uri) }, null);
            var contracts = (IDictionary<string, ContractDescription>)host.GetType().GetProperty("ImplementedContracts", All).GetValue(host, null);
            var added = new List<ServiceEndpoint>();
            foreach (Uri baseAddress in host.BaseAddresses)
            {
                var binding = (Binding)mapping.Invoke(null, new object[] { baseAddress });
                if (binding == null) continue;
                foreach (ContractDescription contract in contracts.Values)
                {
                    if (contract.ContractType == typeof(IMetadataExchange)) continue;
                    var endpoint = new ServiceEndpoint(contract, binding, new EndpointAddress(baseAddress));
                    host.Description.Endpoints.Add(endpoint);
                    added.Add(endpoint);
                }
            }
            return new ReadOnlyCollection<ServiceEndpoint>(added);
        }
    }
}
