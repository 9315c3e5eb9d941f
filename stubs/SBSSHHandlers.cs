// Stand-in for the SecureBlackbox library (namespace SBSSHHandlers): not the real library, only the
// members MTTransporter calls. See README.md.
using System.Threading;
using SBSSHCommon;

namespace SBSSHHandlers
{
    /// <summary>
    /// Serves one subsystem on a tunnel connection until the connection closes.
    /// </summary>
    public abstract class TElCustomSSHSubsystemHandler
    {
        private readonly bool m_CloseConnection;

        protected TElCustomSSHSubsystemHandler(TElSSHTunnelConnection Connection, bool CloseConnection)
        {
            this.Connection = Connection;
            m_CloseConnection = CloseConnection;
        }

        public TElSSHTunnelConnection Connection { get; }

        protected abstract void Serve();

        internal void Execute()
        {
            try
            {
                Serve();
                if (m_CloseConnection)
                    Connection.Close();
            }
            finally
            {
                Connection.Ended();
            }
        }
    }

    /// <summary>
    /// Runs a subsystem handler on a thread of its own.
    /// </summary>
    public class TElSSHSubsystemThread
    {
        private readonly Thread m_Thread;

        public TElSSHSubsystemThread(TElCustomSSHSubsystemHandler Handler, TElSSHTunnelConnection Connection, bool FreeOnTerminate)
        {
            this.Handler = Handler;
            m_Thread = new Thread(Handler.Execute) { IsBackground = true, Name = "SSH_Subsystem_Thread" };
        }

        public TElCustomSSHSubsystemHandler Handler { get; }

        /// <summary>
        /// Starts the thread, which serves the subsystem until the channel closes.
        /// </summary>
        public void Resume()
        {
            m_Thread.Start();
        }
    }
}
