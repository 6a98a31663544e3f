/*
 * Wraps an array of UpdateResponse items under an updateResponses XML root, each written as an
 * updateResponse element, with batch-level Success and Message inherited from ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("updateResponses")]
    public class UpdateResponseCollection : ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("updateResponse")]
        public UpdateResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public UpdateResponseCollection()
        {

        }

        #endregion Constructors
    }
}
