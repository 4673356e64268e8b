using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Makes the channel to the application server on host and port. The contract requires
    /// sessions, so the channel goes over net.tcp.
    /// </summary>
    internal class ServiceWrapper<T>
    {
        public ServiceWrapper(String host, String port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + host + ":" + port + "/");
            // Dispose casts the channel to IClientChannel, so the factory's own object is handed on.
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
