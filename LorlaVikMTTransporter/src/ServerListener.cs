/*
 * Runs SSH server listeners, each keyed by an ID in the static registry. StartListen rejects a
 * duplicate ID, then constructs the listener, which registers itself and creates but does not
 * start its thread. It then calls Start, which binds the TcpListener and starts the accept thread.
 * The accept loop wraps each accepted socket in an SSHSession with a new GUID ID, raises
 * SessionStarted, loads the host key and starts the session. Dispose reverses this; StopListen and
 * StopAllListeners reach Dispose through the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using log4net;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// One TCP accept loop per ID. s_Listeners maps each ID to its live listener; an entry is added
    /// in the constructor and removed in Dispose or when Start fails, and every access goes through
    /// s_ListenersLock.
    /// </summary>
    public class ServerListener : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ServerListener));
        private static object s_ListenersLock = new object();
        private static Dictionary<string, ServerListener> s_Listeners = new Dictionary<string, ServerListener>();

        public delegate void SessionStartedHandler(SSHSession sender, ServerListener listener);
        private SessionStartedHandler m_SessionStarted;
        /// <summary>
        /// The custom add and remove accessors are marked Synchronized, which locks on this
        /// instance. Subscribing and unsubscribing from different threads is therefore serialized
        /// per listener.
        /// </summary>
        public event SessionStartedHandler SessionStarted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_SessionStarted += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_SessionStarted -= value;
            }
        }

        public delegate void ListenerStoppedHandler(ServerListener sender);
        private ListenerStoppedHandler m_ListenerStopped;
        public event ListenerStoppedHandler ListenerStopped
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_ListenerStopped += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_ListenerStopped -= value;
            }
        }

        private string m_WelcomeBanner;
        private string m_Interface;
        private int m_Port;
        private string m_HostPrivateKey;
        private string m_HostPrivateKeyPassphrase;
        private TcpListener m_SocketListener;
        private Thread m_ListenThread;
        //
        private string m_ID;
        public string ID
        {
            get
            {
                return m_ID;
            }
        }
        /// <summary>
        /// Set by Dispose before the socket is stopped. The accept loop checks it both to exit and
        /// to tell a shutdown apart from a real accept error.
        /// </summary>
        private bool m_ShuttingDown = false;

        /// <summary>
        /// m_ShuttingDown is set first, so the AcceptSocket exception caused by Stop ends the loop
        /// instead of being logged and retried. ListenerStopped is raised while the socket is still
        /// open. The thread gets up to one second to exit before it is aborted. Errors are only
        /// logged, and the registry entry is removed outside the try, so it goes even if stopping
        /// failed.
        /// </summary>
        public void Dispose()
        {
            log.Debug("ServerListener::Dispose (" + m_ID + ")");
            try
            {
                m_ShuttingDown = true;
                if (m_ListenerStopped != null)
                    m_ListenerStopped(this);

                if (m_SocketListener != null)
                {
                    log.Debug("Stopping socket listener (" + m_ID + "), interface: " + m_Interface + ", port: " + m_Port.ToString());
                    m_SocketListener.Stop();
                    log.Debug("Socket listener stopped (" + m_ID + ")");
                }
                //
                if (m_ListenThread != null)
                {
                    m_ListenThread.Join(1000);
                    if (m_ListenThread.IsAlive)
                        m_ListenThread.Abort();
                    m_ListenThread = null;
                }
            }
            catch (System.Exception e)
            {
                log.Warn("ServerListener::Dispose (" + m_ID + "): Caught exception: " + e.Message);
            }
            //
            lock (s_ListenersLock)
            {
                s_Listeners.Remove(m_ID);
            }
        }

        /// <summary>
        /// The duplicate check, construction and Start all happen under one lock, so two calls with
        /// the same ID cannot both pass the check. The constructor and Start take the same lock
        /// again, which Monitor allows on the same thread. A duplicate throws before anything is
        /// built, leaving the existing listener untouched. Every exception is logged and rethrown.
        /// </summary>
        public static ServerListener StartListen(string inID, string inWelcomeBanner, string inInterface, int inPort, string inHostPrivateKey, string inHostPrivateKeyPassphrase)
        {
            log.Debug("StartListen: id = " + inID + ", interface = " + inInterface + ", port = " + inPort);
            ServerListener newListener = null;
            try
            {
                lock (s_ListenersLock)
                {
                    // check that the given ID is not already in use
                    if (s_Listeners.TryGetValue(inID, out newListener))
                    {
                        throw new Exception("Could not start listening: duplicate listener ID found");
                    }
                    // create listener instance
                    newListener = new ServerListener(inID, inWelcomeBanner, inInterface, inPort, inHostPrivateKey, inHostPrivateKeyPassphrase);
                    // start
                    newListener.Start();
                }
                // return newly created listener
                return (newListener);
            }
            catch (System.Exception e)
            {
                log.Warn("StartListen (" + inID + "): Caught exception: " + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// An unknown ID is only logged. Dispose runs while s_ListenersLock is held and re-enters
        /// that lock itself, so ListenerStopped handlers also run under it.
        /// </summary>
        public static void StopListen(string inID)
        {
            try
            {
                ServerListener listener = null;
                // get listener by ID
                lock (s_ListenersLock)
                {
                    if (!s_Listeners.TryGetValue(inID, out listener))
                    {
                        log.Warn("StopListen: No listener of that ID found - ignoring (" + inID + ")");
                    }
                    else
                        listener.Dispose();
                }
            }
            catch (System.Exception e)
            {
                log.Warn("StopListen (" + inID + ") Caught exception in Dispose(): " + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Drains the registry one ID at a time. Each round takes an arbitrary first key under the
        /// lock and releases the lock before calling StopListen. Example: with IDs a and b, round
        /// one stops a and Dispose removes it, round two stops b, and round three sees zero keys
        /// and breaks. If stopping throws, the ID is removed by hand so the loop cannot pick it
        /// again.
        /// </summary>
        public static void StopAllListeners()
        {
            try
            {
                string id = null;
                while (true)
                {
                    // get listener by ID
                    lock (s_ListenersLock)
                    {
                        if (s_Listeners.Keys.Count == 0)
                            break;

                        // get first listener
                        Dictionary<string, ServerListener>.KeyCollection.Enumerator enumerator = s_Listeners.Keys.GetEnumerator();
                        if (enumerator.MoveNext())
                            id = enumerator.Current;
                        else
                            break;
                    }
                    //
                    log.Debug("Removing listeners id " + id);
                    try
                    {
                        StopListen(id);
                    }
                    catch (System.Exception e)
                    {
                        log.Warn("Failed to stop listen " + id + ", " + e.ToString());
                        lock (s_ListenersLock)
                        {
                            s_Listeners.Remove(id);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                log.Warn("StopAllListeners: Caught exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Private, so only StartListen creates listeners. The thread object is only created here;
        /// Start launches it once the socket is bound.
        /// </summary>
        ServerListener(string inID, string inWelcomeBanner, string inInterface, int inPort, string inHostPrivateKey, string inHostPrivateKeyPassphrase)
        {
            log.Debug("ServerListener(): id=" + inID + ", interface=" + inInterface + ", port=" + inPort.ToString());
            m_ID = inID;
            m_WelcomeBanner = inWelcomeBanner;
            m_Interface = inInterface;
            m_Port = inPort;
            m_HostPrivateKey = inHostPrivateKey;
            m_HostPrivateKeyPassphrase = inHostPrivateKeyPassphrase;
            // add to list
            lock (s_ListenersLock)
            {
                // The registration happens in the constructor; if Start throws afterwards, it
                // removes the ID again.
                s_Listeners.Add(m_ID, this);
            }
            // create listener thread
            m_ListenThread = new Thread(ListenThread);
            m_ListenThread.Name = "SSH_Server_Listener_Thread";
        }
        void Start()
        {
            try
            {
                log.Info("Starting SSH server listener... (" + m_ID + "), interface: " + m_Interface + ", port: " + m_Port.ToString());
                IPAddress listeningAtAddress;
                if (m_Interface == "All" || m_Interface == "all" || m_Interface == "")
                    listeningAtAddress = IPAddress.Any;
                else
                    listeningAtAddress = System.Net.IPAddress.Parse(m_Interface);
                m_SocketListener = new TcpListener(listeningAtAddress, m_Port);
                m_SocketListener.Start();
                // The accept thread starts only after the socket is listening, so AcceptSocket
                // never runs on an unstarted TcpListener.
                m_ListenThread.Start();
                log.Info("SSH server listener started. (" + m_ID + ")");
            }
            catch (System.Exception e)
            {
                // On any failure the ID is removed from the registry and the exception is
                // rethrown. StartListen's caller sees the error, and the ID can be used again.
                log.Error("ServerListener::Start failed (" + m_ID + ") " + e.Message);
                lock (s_ListenersLock)
                {
                    s_Listeners.Remove(m_ID);
                }
                throw e;
            }
        }
        /// <summary>
        /// Loops until m_ShuttingDown is set. AcceptSocket blocks until the next connection and
        /// throws once Dispose stops the socket; the loop then ends because the flag is already
        /// true.
        /// </summary>
        void ListenThread()
        {
            log.Debug("ServerListener::Listen (" + m_ID + ")");
            while (m_ShuttingDown == false)
            {
                try
                {
                    System.Net.Sockets.Socket s = m_SocketListener.AcceptSocket();
                    if (s != null)
                    {
                        log.Info("ServerListener::Listen (" + m_ID + ") New connection available");
                        // create new session
                        SSHSession newSession = new SSHSession(s, System.Guid.NewGuid().ToString(), m_WelcomeBanner);
                        // SessionStarted is raised before the host key is loaded and the session
                        // is started. Subscribers can therefore attach their handlers before the
                        // session produces any events.
                        log.Info("ServerListener::Listen (" + m_ID + ") Connection accepted.");
                        // notify that new session has been created
                        if (m_SessionStarted != null)
                            m_SessionStarted(newSession, this);
                        // load server key
                        if (!newSession.LoadServerKey(m_HostPrivateKey, m_HostPrivateKeyPassphrase))
                            log.Error("Listen: failed to load server key");
                        // start session
                        newSession.Start();
                    }
                }
                catch (System.Exception e)
                {
                    // Outside shutdown, the error is logged and the loop pauses before accepting
                    // again. During shutdown, the error is dropped silently.
                    if (m_ShuttingDown == false)
                    {
                        log.Error("Listen: Caught exception waiting for connections, not shutting down: " + e.ToString());
                        // sleep 500ms to allow any underlying connection error to clear itself.
                        Thread.Sleep(500);
                    }
                }
            }
        }

    }
}
