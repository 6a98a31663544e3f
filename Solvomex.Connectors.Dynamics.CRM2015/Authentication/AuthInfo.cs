/*
 * Holds the credentials and addresses needed to connect to Dynamics CRM. It can be serialized
 * either as a data contract or by XmlSerializer, with lowercase element names. Setters accept any
 * value in any order. Every getter first checks the whole record, so reading any one property
 * throws until all of these are set: the discovery address, the organization name, the user name,
 * the password, an auth type other than None, and a domain when the type is ActiveDirectory. Both
 * serializers read values through these getters, so serializing an incomplete instance throws as
 * well.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Solvomex.Connectors.Dynamics.CRM2015.Support;

namespace Solvomex.Connectors.Dynamics.CRM2015.Authentication
{
    [DataContract]
    public class AuthInfo : LogBase
    {
        /// <summary>
        /// Starts as AuthType.None, the enum's zero value, which the completeness check treats as
        /// missing until a real type is assigned.
        /// </summary>
        private AuthType _authType;

        [DataMember]
        [System.Xml.Serialization.XmlElement("authType")]
        public AuthType AuthType
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _authType;
            }
            set { _authType = value; }
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement("discoveryServiceAddress")]
        public string DiscoveryServiceAddress
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _discoveryServiceAddress;
            }
            set { _discoveryServiceAddress = value; }
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement("domain")]
        public string Domain
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _domain;
            }
            set { _domain = value; }
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement("organizationUniqueName")]
        public string OrganizationUniqueName
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _organizationUniqueName;
            }
            set { _organizationUniqueName = value; }
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement("password")]
        public string Password
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _password;
            }
            set { _password = value; }
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement("userName")]
        public string UserName
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _userName;
            }
            set { _userName = value; }
        }

        /// <summary>
        /// Whitespace-only strings count as missing. For example, Federation with an empty domain
        /// passes, but ActiveDirectory with an empty domain throws.
        /// </summary>
        private void ThrowExceptionIfNotInitialized()
        {
            if (string.IsNullOrWhiteSpace(_discoveryServiceAddress) ||
                                 string.IsNullOrWhiteSpace(_organizationUniqueName) ||
                                 string.IsNullOrWhiteSpace(_userName) ||
                                 string.IsNullOrWhiteSpace(_password) ||
                                 _authType == AuthType.None ||
                                 (_authType == AuthType.ActiveDirectory && string.IsNullOrWhiteSpace(_domain)))
            {
                // A single generic exception is thrown for any missing field, so the message does
                // not say which field was absent.
                throw new Exception(Messages.Instance.RequiredFieldsMissingError);
            }
        }

        /// <summary>
        /// The discovery address starts non-empty. A request must still supply the organization,
        /// user name, password and auth type before any getter works.
        /// </summary>
        private string _discoveryServiceAddress = "https://disco.crm.dynamics.com/XRMServices/2011/Discovery.svc";
        /// <summary>
        /// Empty defaults fail the check by design, so a caller must assign each of these before
        /// any getter can succeed.
        /// </summary>
        private string _organizationUniqueName = "";
        private string _userName = "";
        private string _password = "";
        private string _domain = "";
    }

    /// <summary>
    /// XmlEnum gives each member a lowercase camel-case name in XML. None = 0 is also the value a
    /// missing element deserializes to.
    /// </summary>
    [DataContract]
    public enum AuthType
    {
        [DataMember]
        [System.Xml.Serialization.XmlEnum("none")]
        None = 0,

        [DataMember]
        [System.Xml.Serialization.XmlEnum("activeDirectory")]
        ActiveDirectory = 1,

        [DataMember]
        [System.Xml.Serialization.XmlEnum("federation")]
        Federation = 2,

        [DataMember]
        [System.Xml.Serialization.XmlEnum("liveId")]
        LiveId = 3,

        [DataMember]
        [System.Xml.Serialization.XmlEnum("onlineFederation")]
        OnlineFederation = 4
    } ;
}
