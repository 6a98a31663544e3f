/*
 * Base for batch results: a batch-wide success flag and message, which each derived collection
 * pairs with its own array of per-record responses.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class ResponseCollection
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

        public ResponseCollection()
        {
            // Starts as failed, so a batch reads as successful only after code sets the flag.
            Success = false;
        }

        #endregion Constructors
    }
}
