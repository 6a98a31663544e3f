/*
 * Installs the custom error handling. When WCF applies dispatch behaviors, this service behavior
 * adds one ErrorHandler to every channel dispatcher of the host. Its validation and
 * binding-parameter hooks do nothing.
 */
using System.ServiceModel.Dispatcher;
using System.Collections.ObjectModel;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Solvomex.Connectors.Dynamics.CRM2015.ErrorHandling
{
    public class ErrorServiceBehavior : IServiceBehavior
    {
        public void Validate(ServiceDescription serviceDescription,
                                               ServiceHostBase serviceHostBase)
        {
            // do nothing.
        }

        public void AddBindingParameters(ServiceDescription serviceDescription,
                                               ServiceHostBase serviceHostBase,
                                Collection<ServiceEndpoint> endpoints,
                            BindingParameterCollection bindingParameters)
        {
            // do nothing.
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription,
                                               ServiceHostBase serviceHostBase)
        {
            // A single instance is added to every dispatcher, so all endpoints of the host share
            // the same handler object.
            var errorHandler = new ErrorHandler();

            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                channelDispatcher.ErrorHandlers.Add(errorHandler);
        }
    }
}
