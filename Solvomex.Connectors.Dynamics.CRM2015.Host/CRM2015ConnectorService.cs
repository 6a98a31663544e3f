using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Text;
using Solvomex.Connectors.Dynamics.CRM2015.Service;
using Solvomex.Connectors.Dynamics.CRM2015.Support;
using log4net;

namespace Solvomex.Connectors.Dynamics.CRM2015.Host
{
    public class CRM2015ConnectorService : ServiceBase
    {
        protected static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared host instance. StartService replaces it on every start and resume, and the other
        /// lifecycle methods read it without a null check, so it must already be set when they run.
        /// </summary>
        private static WebServiceHost _crmConnectorServiceHost;
        private IContainer components = null;

        /// <summary>
        /// Initializes a new instance of <see cref="CRM2015ConnectorService"/>.
        /// </summary>
        public CRM2015ConnectorService()
        {
            InitializeComponent();
            // These flags decide which commands the service manager sends. Without
            // CanPauseAndContinue, OnPause and OnContinue are never called, and without
            // CanShutdown, OnShutdown is not called.
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;
        }

        /// <summary>
        /// Starts the web service host and logs its endpoint.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartService();
            // Only the first endpoint's address is logged, and at least one endpoint has to exist.
            Log.InfoFormat("Host opened, Endpoint: {0}", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
        }

        private static void StartService()
        {
            // A fresh host is built on every call because a WCF host cannot be opened again once
            // it has been closed. This is also why resume goes through StartService.
            _crmConnectorServiceHost = new WebServiceHost(typeof(DynamicsCRMConnectorService));
            // No base addresses are passed to the constructor, so the endpoints come from the base
            // addresses in configuration.
            var endpoints = _crmConnectorServiceHost.AddDefaultEndpoints();
            foreach (var endpoint in endpoints)
            {
                // Behaviors and binding settings must be applied before Open, because changes made
                // to the description afterwards are not picked up.
                endpoint.Behaviors.Add(new WcfUnknownUriEndpointBehavior());
                // Only BasicHttpBinding endpoints are switched to UTF-8; other bindings keep their
                // own encoding.
                if (endpoint.Binding is BasicHttpBinding)
                    (endpoint.Binding as BasicHttpBinding).TextEncoding = Encoding.UTF8;
            }

            // If Open throws, the exception leaves OnStart and the service does not reach the
            // running state.
            _crmConnectorServiceHost.Open();
        }

        /// <summary>
        /// Invoked upon a stop command from ServiceController. WebServiceHost will be closed.
        /// </summary>
        protected override void OnStop()
        {
            Log.InfoFormat("Host at endpoint: {0} will be closed.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
            // Close lets calls already in progress finish, up to the close timeout. The
            // description stays readable afterwards, so the next log line still works.
            _crmConnectorServiceHost.Close();
            Log.InfoFormat("Host at endpoint: {0} was closed due to service being stopped.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
        }

        /// <summary>
        /// Invoked upon a pause command from ServiceController. WebServiceHost will be closed.
        /// </summary>
        protected override void OnPause()
        {
            Log.InfoFormat("Host at endpoint: {0} will be stopped.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
            _crmConnectorServiceHost.Close();
            Log.InfoFormat("Host at endpoint: {0} was closed due to service being paused.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
        }

        /// <summary>
        /// Invoked when ServiceController resumes previously paused service. WebServiceHost will be re-opened.
        /// </summary>
        protected override void OnContinue()
        {
            Log.InfoFormat("Host at endpoint: {0} will be opened.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
            StartService();
            Log.InfoFormat("Host at endpoint: {0} was opened due to service being resumed.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
        }

        /// <summary>
        /// Invoked when services is going to shut down.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.InfoFormat("Host at endpoint: {0} will be closed.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
            _crmConnectorServiceHost.Close();
            Log.InfoFormat("Host at endpoint: {0} was closed due to service being stopped.", _crmConnectorServiceHost.Description.Endpoints[0].ListenUri);
        }

        /// <summary>
        /// Code in this method was generated by VS Designer.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Code in this method was generated by VS Designer.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            // 
            // CRM2015ConnectorService
            // 
            ServiceName = "Service1";
        }
    }
}
