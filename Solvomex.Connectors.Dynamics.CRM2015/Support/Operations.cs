/*
 * ErrorBodyWriter parses these names case-insensitively from a request path. Numeric segments map
 * by declaration order, so reordering the list changes their meaning.
 */
namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    public enum Operations
    {
        TestConnection,
        Create,
        Retrieve,
        Update,
        Delete,
        SpecificMetadata,
        CompleteMetadata,
        SavedQuery,
        Upsert,
        BasicEntityDetails,
        None,
        Invalid,
        RefreshCache
    };
}
