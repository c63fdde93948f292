using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates the channel of contract T to the application server at net.tcp://host:port/T's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
