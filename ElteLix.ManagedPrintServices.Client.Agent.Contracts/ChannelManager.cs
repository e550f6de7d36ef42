using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// Creates and pools REST channels of <typeparamref name="T"/> to the MPS server. Callers take a
    /// channel with <see cref="GetChannel"/> and hand it back with <see cref="PoolChannel"/> when the
    /// call succeeded; a channel that is not handed back is dropped.
    /// </summary>
    public sealed class ChannelManager<T> : IDisposable where T : class
    {
        private readonly ConcurrentBag<T> pool = new ConcurrentBag<T>();
        private readonly WebChannelFactory<T> factory;
        private readonly bool enforceCertificateValidation;

        public ChannelManager(string url, bool enforceCertificateValidation, string username, string password, bool useProxy)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            this.BaseUri = new Uri(url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/");
            this.enforceCertificateValidation = enforceCertificateValidation;

            var binding = new WebHttpBinding(
                this.BaseUri.Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = 64 * 1024 * 1024,
                UseDefaultWebProxy = useProxy,
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(5)
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            this.factory = new WebChannelFactory<T>(binding, this.BaseUri);
            if (!string.IsNullOrEmpty(username))
            {
                this.factory.Endpoint.Behaviors.Add(new BasicAuthorizationBehavior(username, password));
            }

            if (!enforceCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback += this.AcceptAnyCertificate;
            }
        }

        /// <summary>
        /// The server URL all channels talk to.
        /// </summary>
        public Uri BaseUri { get; }

        public T GetChannel()
        {
            while (this.pool.TryTake(out T channel))
            {
                var state = ((ICommunicationObject)channel).State;
                if (state == CommunicationState.Opened || state == CommunicationState.Created)
                {
                    return channel;
                }

                ((ICommunicationObject)channel).Abort();
            }

            return this.factory.CreateChannel();
        }

        public void PoolChannel(T channel)
        {
            if (channel is ICommunicationObject communicationObject)
            {
                if (communicationObject.State == CommunicationState.Opened || communicationObject.State == CommunicationState.Created)
                {
                    this.pool.Add(channel);
                }
                else
                {
                    communicationObject.Abort();
                }
            }
        }

        public void Dispose()
        {
            while (this.pool.TryTake(out T channel))
            {
                ((ICommunicationObject)channel).Abort();
            }

            if (!this.enforceCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback -= this.AcceptAnyCertificate;
            }

            this.factory.Abort();
        }

        private bool AcceptAnyCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Adds the registration's user name and password as an HTTP Basic Authorization header to every request.
        /// </summary>
        private sealed class BasicAuthorizationBehavior : IEndpointBehavior, IClientMessageInspector
        {
            private readonly string authorization;

            public BasicAuthorizationBehavior(string username, string password)
            {
                this.authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(this);
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object value) || !(value is HttpRequestMessageProperty property))
                {
                    property = new HttpRequestMessageProperty();
                    request.Properties[HttpRequestMessageProperty.Name] = property;
                }

                property.Headers[HttpRequestHeader.Authorization] = this.authorization;
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }
    }
}
