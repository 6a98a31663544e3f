/*
 * Wraps an array of RetrieveResponse items under a retrieveResponses XML root, each written as a
 * retrieveResponse element, with batch-level Success and Message inherited from
 * ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("retrieveResponses")]
    public class RetrieveResponseCollection : ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("retrieveResponse")]
        public RetrieveResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public RetrieveResponseCollection()
        {

        }

        #endregion Constructors
    }
}
