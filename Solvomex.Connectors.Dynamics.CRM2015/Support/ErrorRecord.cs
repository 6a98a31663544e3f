/*
 * Holds an error recorded before sending for one request: its kind and the primary attribute name
 * used in messages.
 */
namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    public class ErrorRecord
    {
        #region Public members

        public ErrorType Type { get; set; }
        public string PrimaryAttribute { get; set; }

        #endregion
    }
}
