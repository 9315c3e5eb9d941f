/*
 * Holds an auto-reset wait handle, created unsignaled, and a result string that starts empty; each
 * Set of the handle releases one waiting thread.
 */
namespace LorlaVik.MTTransporter
{
    public class QueuedRequest
    {
        private global::System.Threading.EventWaitHandle m_WH = new System.Threading.AutoResetEvent(false);
        public global::System.Threading.EventWaitHandle QueuedWaitHandle
        {
            get { return m_WH; }
        }

        private string m_Result = "";
        public string Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }
    }
}
