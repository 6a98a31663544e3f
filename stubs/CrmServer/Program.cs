// Stand-in for a Dynamics CRM 2015 server: hosts the Discovery and Organization services on
// 127.0.0.1 with the binding, authentication policy and WS-Transfer metadata answer the CRM SDK's
// client expects: SOAP 1.2 over HTTP, and the WSDL answered to a WS-Transfer Get. Not Microsoft's server code.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;

namespace CrmServer;

public static class Program
{
    public static void Main(string[] args)
    {
        typeof(Microsoft.Crm.Sdk.Messages.WhoAmIRequest).Assembly.GetTypes(); // KnownTypesResolver scans loaded assemblies
        int port = int.Parse(args.Length > 0 ? args[0] : Setting("Port", "5555"));
        int delay = int.Parse(args.Length > 1 ? args[1] : Setting("DelayMs", "0"));
        var orgs = Setting("Organizations", "ORG").Split(',').Select(o => o.Trim()).Where(o => o != "").ToArray();
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("MetadataFile", "metadata.xml"));
        var metadata = new Metadata(file);
        string root = "http://127.0.0.1:" + port + "/";

        var org = new OrganizationService(metadata, int.Parse(Setting("MaxBatchSize", "1000")), delay);
        var orgHost = new ServiceHost(org);
        foreach (var name in orgs)
        {
            var binding = Binding();
            var ep = orgHost.AddServiceEndpoint(typeof(IOrganizationService), binding, root + name + "/XRMServices/2011/Organization.svc");
            foreach (var op in ep.Contract.Operations)
            {
                op.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                op.Behaviors.Add(new ResolvingSerializerBehavior(op));
            }
            orgHost.AddServiceEndpoint(typeof(IWsTransferGet), binding, ep.Address.Uri);
            org.AddOrganization(name, Wsdl(ep));
        }

        var disco = new DiscoveryService(orgs.ToDictionary(o => o, o => root + o + "/XRMServices/2011/Organization.svc", StringComparer.OrdinalIgnoreCase));
        var discoHost = new ServiceHost(disco);
        var discoBinding = Binding();
        var dep = discoHost.AddServiceEndpoint(typeof(IDiscoveryService), discoBinding, root + "XRMServices/2011/Discovery.svc");
        discoHost.AddServiceEndpoint(typeof(IWsTransferGet), discoBinding, dep.Address.Uri);
        disco.Wsdl = Wsdl(dep);

        orgHost.Open();
        discoHost.Open();
        Console.WriteLine("CRM stand-in listening: " + dep.Address.Uri + " ; organizations " + string.Join(", ", orgs)
            + " ; MaxBatchSize " + Setting("MaxBatchSize", "1000") + " ; delay " + delay + " ms");
        Thread.Sleep(Timeout.Infinite);
    }

    static string Setting(string key, string fallback)
    {
        return ConfigurationManager.AppSettings[key] ?? fallback;
    }

    // SOAP 1.2 + WS-Addressing 1.0 over plain HTTP, carrying the ms-xrm authentication policy.
    static Binding Binding()
    {
        var text = new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8);
        text.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
        var http = new HttpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
        // The binding has no security element, so callers are not authenticated and any
        // credentials the connector sends are accepted, unlike a CRM server, which checks them.
        return new CustomBinding(new XrmPolicyElement(), text, http);
    }

    static MetadataSet Wsdl(ServiceEndpoint ep)
    {
        var exporter = new WsdlExporter();
        exporter.ExportEndpoint(ep);
        return exporter.GetGeneratedMetadata();
    }
}

/// <summary>Pass-through binding element that exports CRM's AuthenticationPolicy assertion.</summary>
public class XrmPolicyElement : BindingElement, IPolicyExportExtension
{
    public override BindingElement Clone() { return new XrmPolicyElement(); }
    public override T GetProperty<T>(BindingContext context) { return context.GetInnerProperty<T>(); }

    public void ExportPolicy(MetadataExporter exporter, PolicyConversionContext context)
    {
        const string ns = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        var doc = new XmlDocument();
        var policy = doc.CreateElement("ms-xrm", "AuthenticationPolicy", ns);
        // The advertised provider is always ActiveDirectory, unlike CRM, which advertises the
        // provider it is configured with. Against this stub, CRMFacade's credential choice
        // therefore always takes the Windows-credential branch.
        policy.AppendChild(doc.CreateElement("ms-xrm", "Authentication", ns)).InnerText = "ActiveDirectory";
        context.GetBindingAssertions().Add(policy);
    }
}

/// <summary>Mono's server ignores DataContractResolver: build serializers with the SDK's resolver.</summary>
public class ResolvingSerializerBehavior : DataContractSerializerOperationBehavior
{
    public ResolvingSerializerBehavior(OperationDescription op) : base(op) { }

    public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
    {
        return new DataContractSerializer(type, name, ns, knownTypes, int.MaxValue, false, false, null, new KnownTypesResolver());
    }

    public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
    {
        return new DataContractSerializer(type, name, ns, knownTypes, int.MaxValue, false, false, null, new KnownTypesResolver());
    }
}

/// <summary>The WS-Transfer Get the SDK's MetadataExchangeClient sends to "service.svc?wsdl&amp;sdkversion=...".</summary>
[ServiceContract(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/transfer")]
public interface IWsTransferGet
{
    [OperationContract(Action = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get", ReplyAction = "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse")]
    Message Get(Message request);
}

public class MetadataSetWriter : BodyWriter
{
    readonly MetadataSet set;
    public MetadataSetWriter(MetadataSet set) : base(true) { this.set = set; }
    protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { set.WriteTo(writer); }

    public static Message Reply(Message request, MetadataSet set) =>
        Message.CreateMessage(request.Version, "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse", new MetadataSetWriter(set));
}

/// <summary>Stand-in for CRM's Discovery service: lists the configured organizations.</summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any)]
public class DiscoveryService : IDiscoveryService, IWsTransferGet
{
    readonly Dictionary<string, string> orgs; // unique name -> Organization service address
    public MetadataSet Wsdl;

    public DiscoveryService(Dictionary<string, string> orgs) { this.orgs = orgs; }

    public Message Get(Message request) => MetadataSetWriter.Reply(request, Wsdl);

    public DiscoveryResponse Execute(DiscoveryRequest request)
    {
        if (request is RetrieveOrganizationsRequest)
        {
            var details = new OrganizationDetailCollection();
            // Every configured organization is listed for any caller, unlike CRM, which lists only
            // the organizations the signed-in user belongs to.
            foreach (var o in orgs) details.Add(Detail(o.Key));
            return new RetrieveOrganizationsResponse { Details = details };
        }
        if (request is RetrieveOrganizationRequest one)
            return new RetrieveOrganizationResponse { Detail = orgs.ContainsKey(one.UniqueName ?? "") ? Detail(one.UniqueName) : throw Fault("Organization '" + one.UniqueName + "' was not found.") };
        // Only the two organization requests are answered here, and any other discovery request
        // gets a fault, unlike CRM's Discovery service.
        throw Fault("The stand-in Discovery service does not handle " + request?.GetType().Name + ".");
    }

    OrganizationDetail Detail(string name)
    {
        var key = orgs.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        // Version and state are fixed values here, whereas CRM reports each organization's actual
        // version and state.
        var d = new OrganizationDetail { UniqueName = key, UrlName = key, FriendlyName = key, OrganizationId = Metadata.IdOf("org:" + key), OrganizationVersion = "7.0.0.3543", State = OrganizationState.Enabled };
        d.Endpoints[EndpointType.OrganizationService] = orgs[key];
        return d;
    }

    static FaultException<DiscoveryServiceFault> Fault(string message) =>
        new FaultException<DiscoveryServiceFault>(new DiscoveryServiceFault { Message = message, Timestamp = DateTime.UtcNow }, new FaultReason(message));
}
