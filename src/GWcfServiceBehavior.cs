/*
 * Used as an attribute on a service class. It registers one GMessageInspector per channel
 * dispatcher as that dispatcher's error handler and as the message inspector of each of its
 * endpoints, and installs GMonoDeferredFault on Mono.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Telvovio.General.WcfService
{
  [AttributeUsage(AttributeTargets.Class)]
  public class GWcfServiceBehavior : Attribute, IGObject, IServiceBehavior
  {
    #region IServiceBehavior implementation

    public void AddBindingParameters(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
    {
      // A service still on the default tempuri namespace takes the namespace of its first
      // endpoint's contract. Any other namespace is kept.
      if (serviceDescription != null && serviceDescription.Namespace == "http://tempuri.org/" && endpoints != null && endpoints.Count > 0 && endpoints[0].Contract != null)
      {
        serviceDescription.Namespace = endpoints[0].Contract.Namespace;
      }
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
    {
      for (int i = 0; i < serviceHostBase.ChannelDispatchers.Count; i++)
      {
        System.ServiceModel.Dispatcher.ChannelDispatcher channelDispatcher = serviceHostBase.ChannelDispatchers[i] as System.ServiceModel.Dispatcher.ChannelDispatcher;
        if (channelDispatcher != null)
        {
          // One instance serves every endpoint of this dispatcher, so it must keep no per-request
          // state.
          GMessageInspector messageInspector = new GMessageInspector();
          channelDispatcher.ErrorHandlers.Add(messageInspector);

          foreach (System.ServiceModel.Dispatcher.EndpointDispatcher ep in channelDispatcher.Endpoints)
          {
            ep.DispatchRuntime.MessageInspectors.Add(messageInspector);
            if (GMonoDeferredFault.IsMono) GMonoDeferredFault.Install(ep.DispatchRuntime);
          }
        }
      }
    }

    public void Validate(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
    {
    }

    #endregion
  }
}
