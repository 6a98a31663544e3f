/*
 * Extends the common success and message result with one XML element of metadata, which XML
 * serialization writes as metadataResponse.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class MetadataResponse : Response
    {
        [DataMember(Order = 0)]
        [XmlElement("metadataResponse")]
        public XElement Metadata { get; set; }

        public MetadataResponse()
        {
        }
    }
}
