using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace AuthRestWCF
{
    /// <summary>
    /// Mono's WCF cannot write the fault of a request it fails to read (a POST without one of its
    /// route's query values) and ends the whole process; with this handler the service answers
    /// that request with an empty body and goes on serving.
    /// </summary>
    public class RequestErrorBehavior : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error) { return true; }
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault) { }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }
        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }
        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }
}
