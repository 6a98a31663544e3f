/*
 * Groups MetadataResponse items under a metadataResponses XML root, each written as a
 * metadataResponse element, with batch-level Success and Message inherited from
 * ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("metadataResponses")]
    public class MetadataResponseCollection : ResponseCollection
    {
        #region Properties
        
        [DataMember(Order = 0)]
        [XmlElement("metadataResponse")]
        public MetadataResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public MetadataResponseCollection()
        {

        }

        #endregion Constructors
    }
}
