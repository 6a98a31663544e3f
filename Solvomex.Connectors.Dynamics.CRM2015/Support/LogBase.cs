using log4net;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    /// <summary>
    /// Base class that hands the connector's classes one shared log4net logger.
    /// </summary>
    public class LogBase
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(LogBase));
    }
}
