/*
 * Groups SavedQueryResponse items under a savedQueryResponses XML root, each written as a
 * savedQueryResponse element, with batch-level Success and Message inherited from
 * ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("savedQueryResponses")]
    public class SavedQueryResponseCollection: ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("savedQueryResponse")]
        public SavedQueryResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public SavedQueryResponseCollection()
        {

        }

        #endregion Constructors
    }
}
