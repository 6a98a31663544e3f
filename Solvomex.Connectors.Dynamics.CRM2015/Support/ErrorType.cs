/*
 * Four error kinds, numbered implicitly from 0 to 3 in declaration order.
 */
namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    public enum ErrorType
    {
        NoPrimaryAttribute,
        InvalidId,
        NoAttributesToUpdate,
        NoUpsertKeyFound
    }
}
