using System.ServiceProcess;

// log4net reads its settings from the host's config file when the first logger is made.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Solvomex.Connectors.Dynamics.CRM2015.Host
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
				{ 
					new CRM2015ConnectorService() 
				};
            // Run blocks until every service has stopped. It only works when the service manager
            // launches the process, not when it is started from a console.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
