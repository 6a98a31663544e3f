// Stand-in: fills, at run time, what Mono 6.8's WCF client lacks compared with .NET Framework's,
// so that the CRM SDK's client (ServiceConfigurationFactory, DiscoveryServiceProxy,
// OrganizationServiceProxy) can run under mono. Applied only by this machine's start command and
// tests, never by the product's own code. Each patch below says which gap it fills.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Web.Services.Description;
using System.Xml;
using HarmonyLib;

namespace MonoWcf
{
    public static class ClientPatches
    {
        static readonly object Gate = new object();
        static bool applied;
        static readonly ConditionalWeakTable<MetadataImporter, Dictionary<XmlQualifiedName, ContractDescription>> Known =
            new ConditionalWeakTable<MetadataImporter, Dictionary<XmlQualifiedName, ContractDescription>>();

        /// <summary>Applies the patches once per process; later calls do nothing.</summary>
        public static void Apply()
        {
            lock (Gate)
            {
                if (applied) return;
                // The SDK's KnownTypesResolver only scans assemblies already loaded.
                typeof(Microsoft.Crm.Sdk.Messages.WhoAmIRequest).Assembly.GetTypes();

                var harmony = new Harmony("monowcf.clientpatches");
                var asm = typeof(ChannelFactory).Assembly;
                const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

                // 1. MetadataImporter.KnownContracts throws NotImplementedException.
                Patch(harmony, typeof(MetadataImporter).GetProperty("KnownContracts").GetGetMethod(), "KnownContractsPrefix", null);
                // 2. WsdlImporter ignores KnownContracts when importing a port type.
                Patch(harmony, typeof(WsdlImporter).GetMethod("DoImportContract", All, null, new[] { typeof(PortType) }, null), "DoImportContractPrefix", null);
                // 3. ChannelFactory(ServiceEndpoint) has no ClientCredentials behavior.
                Patch(harmony, typeof(ChannelFactory).GetProperty("Credentials").GetGetMethod(), null, "CredentialsPostfix");
                // 4. HttpRequestChannel casts timeout.TotalMilliseconds to int.
                var http = asm.GetType("System.ServiceModel.Channels.HttpRequestChannel", true);
                foreach (var m in http.GetMethods(All).Where(m => m.DeclaringType == http && (m.Name == "Request" || m.Name == "BeginRequest")
                                                                   && m.GetParameters().Length > 1 && m.GetParameters()[1].ParameterType == typeof(TimeSpan)))
                    Patch(harmony, m, "TimeoutPrefix", null);
                // 5. DataContractSerializerOperationBehavior.CreateSerializer ignores DataContractResolver.
                foreach (var m in typeof(DataContractSerializerOperationBehavior).GetMethods().Where(m => m.Name == "CreateSerializer" && m.DeclaringType == typeof(DataContractSerializerOperationBehavior)))
                    Patch(harmony, m, "CreateSerializerPrefix", null);
                // 6. Contract descriptions miss IContractBehavior attributes and serializer behaviors.
                var gen = asm.GetType("System.ServiceModel.Description.ContractDescriptionGenerator", true);
                Patch(harmony, gen.GetMethod("GetContractInternal", All), null, "GetContractPostfix");
                applied = true;
            }
        }

        static void Patch(Harmony harmony, MethodBase original, string prefix, string postfix)
        {
            if (original == null) throw new InvalidOperationException("MonoWcf.ClientPatches: method to patch not found (" + (prefix ?? postfix) + ")");
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(ClientPatches).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)),
                postfix == null ? null : new HarmonyMethod(typeof(ClientPatches).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static bool KnownContractsPrefix(MetadataImporter __instance, ref Dictionary<XmlQualifiedName, ContractDescription> __result)
        {
            __result = Known.GetValue(__instance, _ => new Dictionary<XmlQualifiedName, ContractDescription>());
            return false;
        }

        static bool DoImportContractPrefix(WsdlImporter __instance, PortType __0, ref ContractDescription __result)
        {
            Dictionary<XmlQualifiedName, ContractDescription> known;
            ContractDescription contract;
            if (__0 != null && Known.TryGetValue(__instance, out known)
                && known.TryGetValue(new XmlQualifiedName(__0.Name, __0.ServiceDescription.TargetNamespace), out contract))
            {
                __result = contract;
                return false;
            }
            return true;
        }

        static void CredentialsPostfix(ChannelFactory __instance, ref ClientCredentials __result)
        {
            if (__result != null || __instance.Endpoint == null) return;
            __result = new ClientCredentials();
            __instance.Endpoint.Behaviors.Add(__result);
        }

        static void TimeoutPrefix(ref TimeSpan __1)
        {
            // .NET treats TimeSpan.MaxValue as infinite; int.MaxValue ms is the longest Mono accepts.
            if (__1.TotalMilliseconds > int.MaxValue) __1 = TimeSpan.FromMilliseconds(int.MaxValue);
        }

        static bool CreateSerializerPrefix(DataContractSerializerOperationBehavior __instance, Type __0, object __1, object __2, IList<Type> __3, ref XmlObjectSerializer __result)
        {
            var b = __instance;
            if (b.DataContractResolver == null) return true;
            __result = __1 is string
                ? new DataContractSerializer(__0, (string)__1, (string)__2, __3, b.MaxItemsInObjectGraph, b.IgnoreExtensionDataObject, false, b.DataContractSurrogate, b.DataContractResolver)
                : new DataContractSerializer(__0, (XmlDictionaryString)__1, (XmlDictionaryString)__2, __3, b.MaxItemsInObjectGraph, b.IgnoreExtensionDataObject, false, b.DataContractSurrogate, b.DataContractResolver);
            return false;
        }

        static void GetContractPostfix(ContractDescription __result)
        {
            if (__result == null || __result.ContractType == null) return;
            var type = __result.ContractType;
            var behaviors = type.GetCustomAttributes(true).OfType<IContractBehavior>().ToList();
            // Only contracts that carry contract behaviors (the SDK's KnownAssembly) are changed, so a
            // REST contract's formatters (WebHttpBehavior) stay as Mono makes them.
            if (behaviors.Count == 0) return;
            foreach (var b in behaviors)
                if (!__result.Behaviors.Contains(b.GetType())) __result.Behaviors.Add(b);
            bool typeXml = type.IsDefined(typeof(XmlSerializerFormatAttribute), true);
            foreach (var op in __result.Operations)
            {
                if (op.Behaviors.Find<DataContractSerializerOperationBehavior>() != null || op.Behaviors.Find<XmlSerializerOperationBehavior>() != null) continue;
                var method = op.SyncMethod ?? op.BeginMethod;
                if (typeXml || (method != null && method.IsDefined(typeof(XmlSerializerFormatAttribute), false))) continue;
                // The behavior is built from the operation alone, so it gets a default
                // DataContractFormatAttribute and Document style. This differs from .NET, which
                // passes the contract's or method's own [DataContractFormat], so an operation
                // marked Style = OperationFormatStyle.Rpc keeps Rpc there but gets Document here.
                op.Behaviors.Add(new DataContractSerializerOperationBehavior(op));
            }
        }
    }
}
