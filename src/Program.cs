/*
 * Opens two WCF hosts for the storage contract, then keeps the process alive. The local host is
 * built from the UsaLocalDataService type and the server host wraps the existing
 * UsaServerDataService.Instance object. Each host gets one basic HTTP endpoint at an address read
 * from appSettings. The local host also gets LocalInstanceProvider as a service behavior: while
 * the host opens, WCF calls its ApplyDispatchBehavior, which sets it as every endpoint's instance
 * provider, so calls are served by UsaLocalDataService.Instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Telbeno.Lmo.UsaService
{
    /// <summary>
    /// Hosts both services over WCF, at the addresses that App.config sets, until stopped.
    /// </summary>
    public static class Program
    {
        public static ServiceHost[] OpenHosts()
        {
            var local = new ServiceHost(typeof(UsaLocalDataService));
            // This must be added before Open, because WCF applies service behaviors while opening;
            // without it, WCF would try to construct UsaLocalDataService itself.
            local.Description.Behaviors.Add(new LocalInstanceProvider());
            var server = new ServiceHost(UsaServerDataService.Instance);
            var hosts = new[] { local, server };
            // The order matches hosts: the local address belongs to hosts[0] and the server
            // address to hosts[1].
            string[] addresses = { ConfigurationManager.AppSettings["LocalServiceAddress"], ConfigurationManager.AppSettings["ServerServiceAddress"] };
            for (int i = 0; i < hosts.Length; i++)
            {
                hosts[i].AddServiceEndpoint(typeof(IUserStorageService), new BasicHttpBinding(), addresses[i]);
                // The endpoint has to be added before Open, since a host's description is fixed
                // once it is open.
                hosts[i].Open();
            }
            // The hosts are returned open; the caller must Close each one, as the host tests do in
            // finally.
            return hosts;
        }

        static void Main()
        {
            foreach (ServiceHost host in OpenHosts())
                Console.WriteLine(host.Description.Endpoints[0].Address);
            // Blocks the main thread forever so the open hosts keep serving.
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Hands WCF the local service's singleton, whose constructor is private.
    /// </summary>
    class LocalInstanceProvider : IServiceBehavior, IInstanceProvider
    {
        /// <summary>
        /// Both overloads return the same shared object, so every call on the local host reaches
        /// one instance.
        /// </summary>
        public object GetInstance(InstanceContext instanceContext) { return UsaLocalDataService.Instance; }

        public object GetInstance(InstanceContext instanceContext, Message message) { return UsaLocalDataService.Instance; }

        /// <summary>
        /// Nothing is released, because the shared instance outlives every call.
        /// </summary>
        public void ReleaseInstance(InstanceContext instanceContext, object instance) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // This runs during host Open, once the channel dispatchers exist, and covers each
            // endpoint added before Open.
            foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                    endpoint.DispatchRuntime.InstanceProvider = this;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }
}
