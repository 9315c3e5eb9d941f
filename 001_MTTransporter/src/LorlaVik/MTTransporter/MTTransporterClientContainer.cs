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
        private static WSDualHttpBinding m_Binding;
        private static EndpointAddress m_Address;
        private static NetworkCredential m_Credential;
        private static bool m_Initialized = false;

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool Reconnect()
        {
            bool result = false;
            /// Create and Customize Client*/
            m_Client = new MTTransporterClient(m_InstanceContext, m_Binding, m_Address);
            // Credentials must be set before Open, because WCF makes them read-only once the
            // client opens.
            m_Client.ClientCredentials.Windows.ClientCredential =
                 m_Credential;

            /// Open Client */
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

        public static MTTransporterClient GetClientInstance()
        {
            // Null until Reconnect first runs. Each later Reconnect replaces it.
            return m_Client;
        }
    }
}
