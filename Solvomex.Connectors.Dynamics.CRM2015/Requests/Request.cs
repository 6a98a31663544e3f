/*
 * Carries one inbound connector call: credentials, an XML body, proxy settings and a flag that
 * chooses batch execution. A new instance starts with a fresh ProxyConnectionInfo.
 */
using System;
using System.Configuration;
using Solvomex.Connectors.Dynamics.CRM2015.Authentication;
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Requests
{
    [DataContract]
    public class Request
    {
        [DataMember]
        [XmlElement("authInfo")]
        public AuthInfo AuthInfo { get; set; }

        [DataMember]
        [XmlElement("body")]
        public XElement Body { get; set; }

        [DataMember]
        [XmlElement("proxyConnectionInfo")]
        public ProxyConnectionInfo ProxyConnectionInfo { get; set; }

        [DataMember]
        [XmlElement("executeMultiple")]
        public bool ExecuteMultiple { get; set; }

        public Request()
        {
            ProxyConnectionInfo =new ProxyConnectionInfo();
            // Read at construction from the ExecuteMultiple app setting; the text must parse as a
            // boolean such as "true" or "False", or Convert.ToBoolean throws FormatException.
            ExecuteMultiple = Convert.ToBoolean(ConfigurationManager.AppSettings["ExecuteMultiple"].ToString());
        }
    }
}
