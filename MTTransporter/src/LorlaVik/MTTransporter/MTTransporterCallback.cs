using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;


namespace LorlaVik.MTTransporter
{
    public partial class MTTransporterCallback : IMTTransporterCallback
    {
        /// <summary>
        /// The engine's handler: it receives every notification from the service as JSON.
        /// </summary>
        public delegate void NotificationHandler(string jsonNotification);

        private NotificationHandler m_Callback;

        // Notifications reach the handler in order, each after the previous one is handled.
        private Task m_Delivery = Task.CompletedTask;

        public MTTransporterCallback(NotificationHandler inCallback)
        {
            m_Callback = inCallback;
        }

        /// <summary>
        /// A Ping notification only tests the link and goes to Ping(); every other one goes to the
        /// engine's handler off the WCF thread, which must return before the reply to an Invoke
        /// that the handler sends can be read.
        /// </summary>
        public void Notify(string jsonNotification)
        {
            XElement notification = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsonNotification), XmlDictionaryReaderQuotas.Max));
            if ((string)notification.Element("code") == "Ping")
                Ping();
            else if (m_Callback != null)
                m_Delivery = m_Delivery.ContinueWith(previous => m_Callback(jsonNotification));
        }

        /// <summary>
        /// Liveness reply to the server. It always returns true, and subclasses may override it.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool Ping()
        {
            return true;
        }
    }
}
