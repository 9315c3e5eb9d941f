using System;
using System.ServiceModel;


namespace LorlaVik.MTTransporter
{
    public partial class MTTransporterCallback : IMTTransporterCallback
    {
        private ValueType m_Callback;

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
