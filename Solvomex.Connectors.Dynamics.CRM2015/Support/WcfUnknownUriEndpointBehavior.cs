using System;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    /// <summary>
    /// A WebHttpBehavior whose unhandled operation throws, so that a URI that matches no
    /// operation is answered by the registered error handler instead of a plain 404. Being a
    /// WebHttpBehavior itself, it keeps WebServiceHost from adding another one.
    /// </summary>
    public class WcfUnknownUriEndpointBehavior : WebHttpBehavior
    {
        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
            endpointDispatcher.DispatchRuntime.UnhandledDispatchOperation.Invoker = new UnknownUriInvoker();
        }

        private class UnknownUriInvoker : IOperationInvoker
        {
            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs()
            {
                return new object[1];
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                throw new Exception(Messages.Instance.UnknownOperationError);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
