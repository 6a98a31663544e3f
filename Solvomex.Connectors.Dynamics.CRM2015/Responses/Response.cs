/*
 * Base result for a single record: a success flag and a message. Derived responses set these from
 * an exception, a batch item fault or a success text, and the Order values put success before
 * message.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class Response
    {
        #region Properties

        [DataMember(Order = 0)]
        [XmlElement("success")]
        public bool Success { get; set; }

        [DataMember(Order = 1)]
        [XmlElement("message")]
        public string Message { get; set; }

        #endregion Properties

        #region Constructors

        public Response()
        {
        }

        #endregion Constructors
    }
}
