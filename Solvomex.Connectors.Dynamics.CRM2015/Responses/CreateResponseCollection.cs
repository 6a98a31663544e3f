/*
 * Wraps an array of CreateResponse items under a createResponses XML root, each written as a
 * createResponse element, with batch-level Success and Message inherited from ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("createResponses")]
    public class CreateResponseCollection : ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("createResponse")]
        public CreateResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public CreateResponseCollection()
        {

        }

        #endregion Constructors
    }
}
