/*
 * Declares a type with no properties and only an empty constructor, so its instances carry no
 * data.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Serialization;

namespace Solvomex.Connectors.Dynamics.CRM2015.Responses
{
    public class EntityNamesResponse
    {
        public EntityNamesResponse()
        {

        }
    }
}
