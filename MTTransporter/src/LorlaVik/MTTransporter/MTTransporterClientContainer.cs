using System;
using System.ServiceModel;
using System.Net;

namespace LorlaVik.MTTransporter
{
    public partial class MTTransporterClientContainer
    {
        private static MTTransporterClient m_Client;
        private static MTTransporterCallback m_Callback;
        private static InstanceContext m_InstanceContext;
        private static NetTcpBinding m_Binding;
        private static EndpointAddress m_Address;
        private static NetworkCredential m_Credential;
        private static bool m_Initialized = false;

        /// <summary>
        /// Sets the service address (for example net.tcp://127.0.0.1:8002/LorlaVik/MTTransporterSvc/MTTransporterService),
        /// the Windows credential and the engine's callback, then connects through Reconnect.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool Initialize(string inAddress, NetworkCredential inCredential, MTTransporterCallback inCallback)
        {
            m_Callback = inCallback;
            m_InstanceContext = new InstanceContext(m_Callback);
            m_Binding = new NetTcpBinding();
            // The link idles while the engine waits for notifications.
            m_Binding.ReceiveTimeout = TimeSpan.MaxValue;
            m_Address = new EndpointAddress(inAddress);
            m_Credential = inCredential;
            m_Initialized = true;
            return Reconnect();
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool Reconnect()
        {
            bool result = false;
            // Create and customize the client
            m_Client = new MTTransporterClient(m_InstanceContext, m_Binding, m_Address);
            // Credentials must be set before Open, because WCF makes them read-only once the
            // client opens.
            m_Client.ClientCredentials.Windows.ClientCredential =
                 m_Credential;

            // Open the client
            m_Client.Open();

            // The Faulted handler is attached only to an opened channel, so a client that did not
            // open gets no handler and returns false.
            if (m_Client.State == CommunicationState.Opened)
            {
                m_Client.InnerChannel.Faulted += new EventHandler(OnFaulted);
                result = true;
            }

            return result;

        }

        /// <summary>
        /// A faulted channel cannot be used again: the client is aborted and dropped, so
        /// GetClientInstance returns null until the engine calls Reconnect.
        /// </summary>
        private static void OnFaulted(object sender, EventArgs e)
        {
            // Only the current client is dropped; a replaced one that faults later is left alone.
            MTTransporterClient client = m_Client;
            if (client != null && client.State == CommunicationState.Faulted)
            {
                client.Abort();
                m_Client = null;
            }
        }

        public static MTTransporterClient GetClientInstance()
        {
            // Null until Reconnect first runs, and again after the channel faults. Each later
            // Reconnect replaces it.
            return m_Client;
        }
    }
}
