// Stand-in for service-side behaviour of .NET Framework's WCF (System.ServiceModel,
// System.ServiceModel.Web, System.Xml's XmlSerializer) that Mono 6.8 lacks or does differently.
// Run-time patches (Lib.Harmony), applied once by ServiceFills.ApplyAll() from the added
// ServiceHostBase.AddDefaultEndpoints(); used only by this machine's start command and tests,
// never by the product's own code.
//   1. WebHttpBehavior ignores [XmlSerializerFormat]: Mono's web formatter (WebMessageFormatter.
//      GetSerializer) always uses the DataContractSerializer. For operations of an XmlSerializer
//      contract, a bare XML body is read and written with the XmlSerializer of the parameter or
//      return type, as .NET's WebHttpBehavior does (its XmlRoot, else the type's name, is the root).
//   2. XmlSerializer reads an XElement member ([XmlElement("body")] XElement Body) as the first child
//      of <body> and loses the members after it; .NET gives the <body> element itself.
//   3. IErrorHandler.ProvideFault is called only for exceptions of the operation's method; errors
//      raised elsewhere (an invoker of its own, a body that can't be read) get HandleError and an
//      empty 200. As .NET: ProvideFault of every handler, the fault they built is the reply. And
//      HandleError gets the operation's own exception, not Mono's TargetInvocationException.
//   4. WebFaultException (added to System.ServiceModel.Web by MonoWcf.Patcher) is answered with its
//      status code and no body, and a fault that another error handler built for an exception that
//      is no FaultException is kept, as .NET's WebErrorHandler does.
//   5. WebHttpDispatchOperationSelector picks an operation of another HTTP method when the URI
//      matches (GET /Create runs Create); as .NET, such a request goes to the unhandled operation.
//   6. A reply's HTTP status line gets the code's reason phrase (Mono sends "HTTP/1.1 400 ").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using HarmonyLib;

namespace MonoWcf
{
    public static class ServerPatches
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly object Gate = new object();
        static bool applied;
        static MethodInfo formatterOperation;
        static readonly ConcurrentDictionary<OperationDescription, bool> XmlOperations = new ConcurrentDictionary<OperationDescription, bool>();

        /// <summary>Applies the service-side patches once per process; later calls do nothing.</summary>
        public static void Apply()
        {
            lock (Gate)
            {
                if (applied) return;
                var harmony = new Harmony("monowcf.serverpatches");
                var sm = typeof(ServiceHostBase).Assembly;
                var web = typeof(WebHttpBehavior).Assembly;

                var formatter = web.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter", true);
                formatterOperation = formatter.GetProperty("Operation", All).GetGetMethod(true);
                Patch(harmony, formatter.GetMethod("GetSerializer", All), "GetSerializerPrefix");

                Patch(harmony, typeof(XmlSerializationReader).GetMethod("ReadSerializable", All, null,
                    new[] { typeof(IXmlSerializable), typeof(bool) }, null), "ReadSerializablePrefix");
                Patch(harmony, typeof(XmlSerializationWriter).GetMethod("WriteSerializable", All, null,
                    new[] { typeof(IXmlSerializable), typeof(string), typeof(string), typeof(bool), typeof(bool) }, null), "WriteSerializablePrefix");

                Patch(harmony, sm.GetType("System.ServiceModel.Dispatcher.ErrorProcessingHandler", true).GetMethod("ProcessRequest", All), "ErrorProcessingPrefix");
                Patch(harmony, sm.GetType("System.ServiceModel.Dispatcher.OperationInvokerHandler", true).GetMethod("ProcessCustomErrorHandlers", All), "CustomErrorHandlersPrefix");
                Patch(harmony, typeof(WebHttpBehavior).GetNestedType("WebHttpErrorHandler", All).GetMethod("ProvideFault", All), "WebErrorProvideFaultPrefix");
                Patch(harmony, typeof(WebHttpDispatchOperationSelector).GetMethod("SelectOperation", All, null,
                    new[] { typeof(Message).MakeByRefType(), typeof(bool).MakeByRefType() }, null), null, "SelectOperationPostfix");
                Patch(harmony, sm.GetType("System.ServiceModel.Channels.Http.HttpRequestContext", true).GetMethod("InternalReply", All), "InternalReplyPrefix");
                applied = true;
            }
        }

        static void Patch(Harmony harmony, MethodBase original, string prefix, string postfix = null)
        {
            if (original == null) throw new InvalidOperationException("MonoWcf.ServerPatches: method to patch not found (" + (prefix ?? postfix) + ")");
            harmony.Patch(original, Method(prefix), Method(postfix));
        }

        static HarmonyMethod Method(string name)
        {
            return name == null ? null : new HarmonyMethod(typeof(ServerPatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        // 1. WebMessageFormatter.GetSerializer(WebContentFormat msgfmt, bool isWrapped, MessagePartDescription part)
        static bool GetSerializerPrefix(object __instance, WebContentFormat __0, bool __1, MessagePartDescription __2, ref XmlObjectSerializer __result)
        {
            if (__0 != WebContentFormat.Xml || __1 || __2 == null || __2.Type == typeof(void)
                || __2.Type == typeof(Stream) || typeof(Message).IsAssignableFrom(__2.Type))
                return true;
            var operation = (OperationDescription)formatterOperation.Invoke(__instance, null);
            if (operation == null || !XmlOperations.GetOrAdd(operation, UsesXmlSerializer)) return true;
            __result = XmlSerializerObjectSerializer.For(__2.Type);
            return false;
        }

        static bool UsesXmlSerializer(OperationDescription operation)
        {
            if (operation.Behaviors.Find<XmlSerializerOperationBehavior>() != null) return true;
            var method = operation.SyncMethod ?? operation.BeginMethod;
            if (method != null && method.IsDefined(typeof(DataContractFormatAttribute), false)) return false;
            if (method != null && method.IsDefined(typeof(XmlSerializerFormatAttribute), false)) return true;
            var contract = operation.DeclaringContract == null ? null : operation.DeclaringContract.ContractType;
            return contract != null && contract.IsDefined(typeof(XmlSerializerFormatAttribute), true);
        }

        // 2. XmlSerializationReader.ReadSerializable(IXmlSerializable serializable, bool wrappedAny) and
        //    XmlSerializationWriter.WriteSerializable(serializable, name, ns, isNullable, bool wrapped):
        //    an XElement member is the element itself, not the content of a wrapper.
        static void ReadSerializablePrefix(IXmlSerializable __0, ref bool __1)
        {
            if (__0 is XElement) __1 = false;
        }

        static void WriteSerializablePrefix(IXmlSerializable __0, ref bool __4)
        {
            if (__0 is XElement) __4 = false;
        }

        // 3. ErrorProcessingHandler.ProcessRequest(MessageProcessingContext mrc): the error chain
        //    for exceptions outside the operation's method.
        static bool ErrorProcessingPrefix(object __0, ref bool __result)
        {
            var type = __0.GetType();
            var error = type.GetProperty("ProcessingException", All).GetValue(__0, null) as Exception;
            var context = type.GetProperty("OperationContext", All).GetValue(__0, null) as OperationContext;
            var dispatcher = context == null || context.EndpointDispatcher == null ? null : context.EndpointDispatcher.ChannelDispatcher;
            if (error == null || dispatcher == null || error is IOException || error is SocketException) return true;

            Message fault = null;
            foreach (IErrorHandler handler in dispatcher.ErrorHandlers)
                handler.ProvideFault(error, dispatcher.MessageVersion, ref fault);
            if (fault == null) return true;

            type.GetProperty("ReplyMessage", All).SetValue(__0, fault, null);
            try
            {
                type.GetMethod("Reply", All, null, new[] { typeof(bool) }, null).Invoke(__0, new object[] { true });
            }
            finally
            {
                foreach (IErrorHandler handler in dispatcher.ErrorHandlers)
                    if (handler.HandleError(error)) break;
            }
            __result = false;
            return false;
        }

        // 3. OperationInvokerHandler.ProcessCustomErrorHandlers(MessageProcessingContext mrc, Exception ex)
        static void CustomErrorHandlersPrefix(ref Exception __1)
        {
            if (__1 is TargetInvocationException && __1.InnerException != null) __1 = __1.InnerException;
        }

        // 4. WebHttpBehavior.WebHttpErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
        static bool WebErrorProvideFaultPrefix(Exception __0, MessageVersion __1, ref Message __2)
        {
            if (__0 == null) return false;
            if (!(__0 is FaultException) && __2 != null) return false;
            for (var type = __0.GetType(); type != null; type = type.BaseType)
            {
                if (type.Namespace != "System.ServiceModel.Web" || !type.Name.StartsWith("WebFaultException", StringComparison.Ordinal)) continue;
                var property = new HttpResponseMessageProperty
                {
                    StatusCode = (HttpStatusCode)type.GetProperty("StatusCode").GetValue(__0, null),
                    SuppressEntityBody = true
                };
                __2 = Message.CreateMessage(__1, (string)null);
                __2.Properties[HttpResponseMessageProperty.Name] = property;
                return false;
            }
            return true;
        }

        // 5. WebHttpDispatchOperationSelector.SelectOperation(ref Message message, out bool uriMatched)
        static void SelectOperationPostfix(Dictionary<string, UriTemplateTable> ___tables, ref Message __0, ref string __result)
        {
            object value;
            var http = string.IsNullOrEmpty(__result) || !__0.Properties.TryGetValue(HttpRequestMessageProperty.Name, out value) ? null : value as HttpRequestMessageProperty;
            if (http == null || http.Method == null) return;
            UriTemplateTable table;
            if (___tables.TryGetValue(http.Method, out table))
                foreach (var pair in table.KeyValuePairs)
                    if (((OperationDescription)pair.Value).Name == __result) return;
            __result = string.Empty;
        }

        // 6. HttpRequestContext.InternalReply(Message msg, TimeSpan timeout) sets StatusDescription to
        // the property's, null unless set: give it the reason phrase, as .NET's HttpListener does.
        static void InternalReplyPrefix(Message __0)
        {
            object value;
            var property = __0 != null && __0.Properties.TryGetValue(HttpResponseMessageProperty.Name, out value) ? value as HttpResponseMessageProperty : null;
            if (property == null || property.StatusDescription != null) return;
            var code = __0.IsFault ? HttpStatusCode.InternalServerError : property.StatusCode == 0 ? HttpStatusCode.OK : property.StatusCode;
            if (Enum.IsDefined(typeof(HttpStatusCode), code))
                property.StatusDescription = Regex.Replace(code.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }

    /// <summary>An XmlObjectSerializer that reads and writes with the XmlSerializer of one type.</summary>
    sealed class XmlSerializerObjectSerializer : XmlObjectSerializer
    {
        static readonly ConcurrentDictionary<Type, XmlSerializerObjectSerializer> Cache = new ConcurrentDictionary<Type, XmlSerializerObjectSerializer>();
        readonly XmlSerializer serializer;

        XmlSerializerObjectSerializer(Type type)
        {
            serializer = new XmlSerializer(type);
        }

        public static XmlSerializerObjectSerializer For(Type type)
        {
            return Cache.GetOrAdd(type, t => new XmlSerializerObjectSerializer(t));
        }

        public override void WriteObject(XmlDictionaryWriter writer, object graph) { WriteObject((XmlWriter)writer, graph); }

        public override void WriteObject(XmlWriter writer, object graph)
        {
            // Through an XDocument, so that the body gets no XML declaration of its own.
            var document = new XDocument();
            using (var documentWriter = document.CreateWriter())
                serializer.Serialize(documentWriter, graph);
            document.Root.WriteTo(writer);
        }

        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName) { return serializer.Deserialize(reader); }
        public override object ReadObject(XmlReader reader, bool verifyObjectName) { return serializer.Deserialize(reader); }
        public override bool IsStartObject(XmlDictionaryReader reader) { return serializer.CanDeserialize(reader); }
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph) { throw new NotSupportedException(); }
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph) { throw new NotSupportedException(); }
        public override void WriteEndObject(XmlDictionaryWriter writer) { throw new NotSupportedException(); }
    }
}
