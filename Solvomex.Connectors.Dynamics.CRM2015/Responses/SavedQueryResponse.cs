/*
 * Extends the common success and message result with an array of saved query definitions held as
 * XML elements, each written as a fetchXml element.
 */
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using Microsoft.Xrm.Sdk.Metadata;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    [DataContract]
    public class SavedQueryResponse : Response
    {
        [XmlElement("fetchXml")]
        public XElement[] SavedQueries { get; set; }

        public SavedQueryResponse()
        {

        }
    }
}
