using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Authentication
{
    /// <summary>
    /// The HTTP proxy through which the CRM traffic goes. An empty address means no proxy.
    /// </summary>
    [DataContract]
    public class ProxyConnectionInfo
    {
        [DataMember]
        [XmlElement("address")]
        public string Address { get; set; }

        [DataMember]
        [XmlElement("userName")]
        public string UserName { get; set; }

        [DataMember]
        [XmlElement("password")]
        public string Password { get; set; }

        [DataMember]
        [XmlElement("domain")]
        public string Domain { get; set; }
    }
}
