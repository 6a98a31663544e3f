/*
 * Wraps an array of UpsertResponse items under an upsertResponses XML root, each written as an
 * upsertResponse element, with batch-level Success and Message inherited from ResponseCollection.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [XmlRootAttribute("upsertResponses")]
    public class UpsertResponseCollection : ResponseCollection
    {
        #region Properties

        [DataMember]
        [XmlElement("upsertResponse")]
        public UpsertResponse[] Responses { get; set; }

        #endregion Properties

        #region Constructors

        public UpsertResponseCollection()
        {

        }

        #endregion Constructors
    }
}
