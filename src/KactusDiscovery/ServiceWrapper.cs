using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a session channel of contract T to the application server over net.tcp; the
    /// contract requires a session, which net.tcp gives.
    /// </summary>
    /// <typeparam name="T">The service contract.</typeparam>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Creates the channel to net.tcp://host:port/T.
        /// </summary>
        /// <param name="host">The application server's host.</param>
        /// <param name="port">The application server's port.</param>
        public ServiceWrapper(string host, string port)
        {
            EndpointAddress address = new EndpointAddress(
                string.Format("net.tcp://{0}:{1}/{2}", host, port, typeof(T).Name));
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address);
            Channel = factory.CreateChannel();
        }

        /// <summary>
        /// The channel this wrapper created.
        /// </summary>
        public T Channel { get; private set; }
    }
}
