using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.IO;
using System.Reflection;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
	/// <summary>
	/// WCF Client Inspector is used to intercept the request and reply messages. As an endpoint
	/// behavior it attaches itself to the client endpoint it is added to.
	/// </summary>
	public class ServiceInspector : IClientMessageInspector, IEndpointBehavior
	{
	
		/// <summary>
		/// Log files are written next to the entry assembly; a host without an entry assembly fails
		/// when this inspector is constructed.
		/// </summary>
		string exeDir = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath);
		/// <summary>
		/// This method is used to log the reply as a xml document.
		/// </summary>
		/// <param name="reply">Reply object</param>
		/// <param name="correlationState">Correlation State</param>
		public void AfterReceiveReply(ref Message reply, object correlationState)
		{
			try
			{
				// A message can be read only once, so it is buffered and the caller gets a fresh
				// copy while a second copy is written out.
				MessageBuffer buffer = reply.CreateBufferedCopy(Int32.MaxValue);
				reply = buffer.CreateMessage();
				Message messageCopy = buffer.CreateMessage();
				// Tick-based names keep files distinct; two messages within one tick would share a
				// name.
				String filePath = Path.Combine(exeDir, "replyLog" + DateTime.Now.Ticks + ".xml");
				using (XmlWriter writer = XmlWriter.Create(filePath))
				{
					messageCopy.WriteMessage(writer);
				}
			}

			catch (Exception) {}
		}

		/// <summary>
		/// This method is used to log the request as a xml document.
		/// </summary>
		/// <param name="request">Request object</param>
		/// <param name="channel">The Client Channel</param>
		/// <returns>Returns null</returns>
		public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
		{
			try
			{
				
				MessageBuffer buffer = request.CreateBufferedCopy(Int32.MaxValue);
				request = buffer.CreateMessage();
				Message messageCopy = buffer.CreateMessage();
				String filePath = Path.Combine(exeDir, "requestLog" + DateTime.Now.Ticks + ".xml");
				using (XmlWriter writer = XmlWriter.Create(filePath))
				{
					messageCopy.WriteMessage(writer);
				}
			}

			catch (Exception) {}

			// No correlation state is needed by AfterReceiveReply.
			return null;
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			clientRuntime.MessageInspectors.Add(this);
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) {}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {}

		public void Validate(ServiceEndpoint endpoint) {}
	}

	/// <summary>
	/// Lets the endpoint behavior be registered from configuration files.
	/// </summary>
	public class WebHttpExceptionBehaviorElement : BehaviorExtensionElement
	{
		public override Type BehaviorType
		{
			get { return typeof(WcfUnknownUriEndpointBehavior); }
		}
		protected override object CreateBehavior()
		{
			return new WcfUnknownUriEndpointBehavior();
		}
	}
}
