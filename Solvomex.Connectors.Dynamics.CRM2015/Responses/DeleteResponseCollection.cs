/*
 * Wraps an array of DeleteResponse items under a deleteResponses XML root, each written as a
 * deleteResponse element, with batch-level Success and Message inherited from ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("deleteResponses")]
    public class DeleteResponseCollection : ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("deleteResponse")]
        public DeleteResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public DeleteResponseCollection()
        {

        }

        #endregion Constructors
    }
}
