/*
 * Hosts the file transfer server as a Windows service. OnStart configures log4net, loads
 * Globals.Settings and opens a WCF host for MTTransporterSvc. Listener and session control goes
 * through static Globals wrappers over ServerListener and SSHSession. Globals subscribes to
 * listener and session events and forwards each one to a static MTTransporterSvc.OnNotify* call
 * with the session or listener ID. OnStop works in reverse: it sets Globals.ShuttingDown, closes
 * the WCF host, stops listeners, then sessions, and finally the callback thread. The installer
 * class registers the service under the same assembly-title name that the service itself uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading; // for Mutex
using System.ServiceModel; // for Binding
using System.ServiceModel.Web; // for WebHttpBinding
using System.ServiceProcess;
using System.Configuration.Install;
using log4net;
using log4net.Config;
using SBSSHServer;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// Static state shared across the process: one Settings instance created when the type is first
    /// used, and the shutdown flag that OnStop sets.
    /// </summary>
    public class Globals
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Globals));
        private static Settings m_Settings = new Settings();
        private static bool m_ShuttingDown = false;
        //
        public Globals() { }
        public static Settings Settings
        {
            get { return m_Settings; }
        }
        public static bool ShuttingDown
        {
            get { return m_ShuttingDown; }
            set { m_ShuttingDown = value; }
        }
        public static string GetApplicationPath()
        {
            log.Debug("GetApplicationPath()");
            // CodeBase is a file URI; it becomes a local path such as C:\Program Files\App\x.exe
            // before the directory is taken, so no "file:" scheme is left in the result.
            string strPath = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
            return System.IO.Path.GetDirectoryName(strPath);
        }
        /// <summary>
        /// ServerListener.StartListen logs and rethrows on a duplicate ID or a failed bind, so
        /// those errors reach the caller. The Globals handlers are attached once it returns;
        /// OnListenerStopped later detaches the session handler.
        /// </summary>
        public static void StartListen(string inID, string inWelcomeBanner, string inInterface, int inPort, string inHostPrivateKey, string inHostPrivateKeyPassphrase)
        {
            // start via listener
            ServerListener newListener = ServerListener.StartListen(inID, inWelcomeBanner, inInterface, inPort, inHostPrivateKey, inHostPrivateKeyPassphrase);
            if (newListener != null)
            {
                // subscribe to session started event
                newListener.SessionStarted += new ServerListener.SessionStartedHandler(Globals.OnSessionStarted);
                // subscribe to listener stopped event
                newListener.ListenerStopped += new ServerListener.ListenerStoppedHandler(Globals.OnListenerStopped);
            }
        }
        public static void StopListen(string inID)
        {
            ServerListener.StopListen(inID);
        }
        public static void StopAllListeners()
        {
            ServerListener.StopAllListeners();
        }

        /// <summary>
        /// Passes the list by reference straight to SSHSession.RetrieveProgress, which may
        /// therefore assign a new list to the caller's variable.
        /// </summary>
        public static void RetrieveProgress(ref List<LorlaVik.MTTransporter.Json.SessionProgress> session_progress)
        {
            SSHSession.RetrieveProgress(ref session_progress);
        }

        public static void DisconnectSession(string inID)
        {
            SSHSession.DisconnectSession(inID);
        }
        public static void StopAllSessions()
        {
            SSHSession.StopAllSessions();
        }

        /// <summary>
        /// Maps an SSH authentication type code to a display name. The literal cases 1 and 8 sit
        /// beside the TElSSHServer constants, so those constants must differ from 1, from 8 and
        /// from each other, or the switch will not compile. Any other value logs a warning and
        /// yields "Unknown".
        /// </summary>
        public static string AuthTypeToStr(int AuthType)
        {
            switch (AuthType)
            {
                case 1:
                    return "Rhosts";
                case TElSSHServer.SSH_AUTH_TYPE_PUBLICKEY:
                    return "PublicKey";
                case TElSSHServer.SSH_AUTH_TYPE_PASSWORD:
                    return "Password";
                case 8:
                    return "Hostbased";
                case TElSSHServer.SSH_AUTH_TYPE_KEYBOARD:
                    return "Keyboard-interactive";
            }
            log.Warn("AuthTypeToStr: Unknown format: " + AuthType.ToString());
            return "Unknown";
        }

        /// <summary>
        /// Raised from ServerListener.Dispose. It detaches only the SessionStarted handler. It then
        /// reports the listener ID to the service with an empty message, through the same call used
        /// for dead sessions.
        /// </summary>
        static void OnListenerStopped(ServerListener listener)
        {
            // de-subscribe
            log.Debug("OnListenerStopped, listener ID is " + listener.ID);
            listener.SessionStarted -= new ServerListener.SessionStartedHandler(Globals.OnSessionStarted);
            // call to service
            MTTransporterSvc.OnNotifySessionDied(listener.ID, "");
        }
        /// <summary>
        /// Runs on the listener's accept thread right after the SSHSession is built, before its
        /// host key is loaded and Start is called. All seven handlers are therefore attached before
        /// the session can raise any of them. The service is then told the session ID, the owning
        /// listener ID and both endpoints.
        /// </summary>
        static void OnSessionStarted(SSHSession session, ServerListener listener)
        {
            log.Debug("OnSessionStarted, session ID is " + session.ID);
            session.SessionError += new SSHSession.SessionErrorHandler(OnSessionError);
            session.SessionClosed += new SSHSession.SessionClosedHandler(OnSessionStopped);
            session.FileReceived += new SSHSession.FileReceivedHandler(OnFileReceived);
            session.FileSent += new SSHSession.FileSentHandler(OnFileSent);
            session.DirectoryCreated += new SSHSession.DirectoryCreatedHandler(OnDirectoryCreated);
            session.FileDirectoryDeleted += new SSHSession.FileDirectoryDeletedHandler(OnFileDirectoryDeleted);
            session.FileDirectoryRenamed += new SSHSession.FileDirectoryRenamedHandler(OnFileDirectoryRenamed);
            // call to service
            MTTransporterSvc.OnNotifyIncomingCall(session.ID, listener.ID, session.LocalIP, session.LocalPort, session.RemoteIP, session.RemotePort);
        }

        /// <summary>
        /// This handler and the ones below it log the session ID and pass the event arguments
        /// unchanged to the matching MTTransporterSvc notification.
        /// </summary>
        static void OnFileDirectoryRenamed(SSHSession session, string oldpath, string newpath)
        {
            log.Debug("OnFileDirectoryRenamed, session ID is " + session.ID);
            // call to service
            MTTransporterSvc.OnNotifyFileDirectoryRenamed(session.ID, oldpath, newpath);
        }
        static void OnFileDirectoryDeleted(SSHSession session, string path)
        {
            log.Debug("OnFileDirectoryDeleted, session ID is " + session.ID);
            // call to service
            MTTransporterSvc.OnNotifyFileDirectoryDeleted(session.ID, path);
        }
        static void OnDirectoryCreated(SSHSession session, string path)
        {
            log.Debug("OnDirectoryCreated, session ID is " + session.ID);
            // call to service
            MTTransporterSvc.OnNotifyDirectoryCreated(session.ID, path);
        }
        static void OnFileSent(SSHSession session, SFTPFileInfo fileInfo)
        {
            log.Debug("OnFileSent, session ID is " + session.ID);
            // call to service
            MTTransporterSvc.OnNotifyFileSent(session.ID, fileInfo);
        }
        static void OnFileReceived(SSHSession session, SFTPFileInfo fileInfo)
        {
            log.Debug("OnFileReceived, session ID is " + session.ID);
            // call to service
            MTTransporterSvc.OnNotifyFileReceived(session.ID, fileInfo);
        }
        /// <summary>
        /// ErrorCode is neither logged nor forwarded. Only the message and the two flags reach the
        /// service.
        /// </summary>
        static void OnSessionError(SSHSession session, int ErrorCode, string ErrorMessage, bool FileTransferRelated, bool WarningOnly)
        {
            log.Warn("OnSessionError, session ID: " + session.ID + ", error: " + ErrorMessage + ", FileXfer Related: " + FileTransferRelated.ToString()
                + ", Warning Only: " + WarningOnly.ToString());
            // call to service
            MTTransporterSvc.OnNotifyError(session.ID, ErrorMessage, FileTransferRelated, WarningOnly);
        }
        /// <summary>
        /// Detaches every handler added in OnSessionStarted, including this one. Removal works with
        /// a freshly created delegate because delegates compare equal by target and method. The
        /// service then receives the session ID and LastErrorMessage, which is also sent when
        /// LastErrorCode is zero.
        /// </summary>
        static void OnSessionStopped(SSHSession session)
        {
            // this event can occur either due to a user's client disconnecting or a forced Disconnect()
            log.Debug("OnSessionStopped, session ID is " + session.ID);
            if (session.LastErrorCode != 0)
                log.Warn("OnSessionStopped with error: id: " + session.ID + " error (" + session.LastErrorCode.ToString() + ") " + session.LastErrorMessage);

            // unsubscribe from any event notifications
            session.SessionError -= new SSHSession.SessionErrorHandler(OnSessionError);
            session.SessionClosed -= new SSHSession.SessionClosedHandler(OnSessionStopped);
            session.FileReceived -= new SSHSession.FileReceivedHandler(OnFileReceived);
            session.FileSent -= new SSHSession.FileSentHandler(OnFileSent);
            session.DirectoryCreated -= new SSHSession.DirectoryCreatedHandler(OnDirectoryCreated);
            session.FileDirectoryDeleted -= new SSHSession.FileDirectoryDeletedHandler(OnFileDirectoryDeleted);
            session.FileDirectoryRenamed -= new SSHSession.FileDirectoryRenamedHandler(OnFileDirectoryRenamed);
            // call to service
            MTTransporterSvc.OnNotifySessionDied(session.ID, session.LastErrorMessage);
        }
    }

    #region windows service

    /// <summary>
    /// Windows service wrapper. Its name comes from the assembly title, so the service and
    /// TransporterServiceInstaller always agree.
    /// </summary>
    class TransporterService : ServiceBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TransporterService));
        /// <summary>
        /// Read once in the static initializer. The assembly needs an AssemblyTitle attribute: a
        /// missing one makes the cast yield null, and reading Title then fails type initialization.
        /// </summary>
        public static readonly string TransporterServiceName = ((AssemblyTitleAttribute)AssemblyTitleAttribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title;
        private ServiceHost selfHost;
 
        public TransporterService()
        {
            ServiceName = TransporterServiceName;
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        /// <summary>
        /// Logging is configured first so that later steps can log. Settings are loaded before the
        /// WCF host because the host's base address is built from them.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // set up logging framework
            try
            {
                // The config file is read from the executable's directory and watched, so edits
                // apply without a restart. If configuring throws, log4net falls back to
                // BasicConfigurator's default console output.
                string strPath = Globals.GetApplicationPath();
                strPath += "\\mtTransporter.log.config.xml";
                System.IO.FileInfo fi = new System.IO.FileInfo(strPath);
                log4net.Config.XmlConfigurator.ConfigureAndWatch(fi);
            }
            catch (System.Exception ex)
            {
                log4net.Config.BasicConfigurator.Configure();
                log.Info("!! Could not find log configuration file, using default settings, exception: " + ex.Message);
            }
            //
            log.Info("Starting MTTransporter");
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");
            SBUnicode.__Global.Initialize();
            // load settings
            Globals.Settings.LoadSettings();
            // start WCF
            try
            {
                Uri baseAddress = new Uri("net.tcp://" + Globals.Settings.SOAPBindingAddress.ToString() + ":" + Globals.Settings.SOAPBindingPort.ToString() + "/LorlaVik/MTTransporterSvc");
                this.selfHost = new ServiceHost(typeof(MTTransporterSvc), new Uri[] { baseAddress });
                NetTcpBinding binding = new NetTcpBinding();
                // The timeout is set to the maximum so an idle duplex client, which is waiting
                // for callbacks, is not dropped by WCF's default inactivity limit.
                binding.ReceiveTimeout = TimeSpan.MaxValue;
                this.selfHost.AddServiceEndpoint(typeof(IMTTransporter), binding, "MTTransporterService");
                System.ServiceModel.Description.ServiceMetadataBehavior smb = new System.ServiceModel.Description.ServiceMetadataBehavior();
                // Publishes metadata over HTTP GET so the management client can fetch the WSDL;
                // the base address is net.tcp, so it is served over HTTP on the next port.
                smb.HttpGetEnabled = true;
                smb.HttpGetUrl = new Uri("http://" + Globals.Settings.SOAPBindingAddress.ToString() + ":" + (Globals.Settings.SOAPBindingPort + 1).ToString() + "/LorlaVik/MTTransporterSvc");
                this.selfHost.Description.Behaviors.Add(smb);
                this.selfHost.Open();
                
            }
            catch (Exception exc)
            {
                // Any failure while opening the host is written to the service's own event log.
                // The service then stops itself rather than running without its management
                // endpoint.
                EventLog.WriteEntry(exc.ToString(), EventLogEntryType.Error);
                Stop();
            }
        }

        /// <summary>
        /// Shutdown order: the WCF host closes first so no new management calls arrive. Listeners
        /// then stop accepting, and open sessions are stopped. The callback thread goes last, after
        /// the listener and session stop events, which call into MTTransporterSvc, have been
        /// raised.
        /// </summary>
        protected override void OnStop()
        {
            log.Info("Stopping MTTransporter...");
            Globals.ShuttingDown = true;
            // close service
            try
            {
                // selfHost stays null if OnStart failed before creating it. A failed Close is only
                // logged, so the remaining steps still run.
                if (this.selfHost != null)
                    this.selfHost.Close();
            }
            catch (Exception e)
            {
                log.Error("Caught exception shutting down WCF service: " + e.ToString());
            }
            log.Info("...Stopping listeners and sessions");
            // stop listeners and sessions
            Globals.StopAllListeners();
            Globals.StopAllSessions();
            log.Info("...Stopping callback thread");
            // stop callback thread
            MTTransporterSvc.StopCallbackThread();
            log.Info("Stop complete");
        }

        /// <summary>
        /// Hands the service to the Service Control Manager; Run blocks until the service stops.
        /// </summary>
        public static void Main(string[] args)
        {
            Run(new TransporterService());
        }
    }

    /// <summary>
    /// RunInstaller lets installutil find this class. It installs the service under the LocalSystem
    /// account with automatic start.
    /// </summary>
    [RunInstaller(true)]
    public class TransporterServiceInstaller : Installer
    {
        public TransporterServiceInstaller()
        {
            ServiceProcessInstaller spi = new ServiceProcessInstaller();
            ServiceInstaller si = new ServiceInstaller();

            spi.Account = ServiceAccount.LocalSystem;
            si.StartType = ServiceStartMode.Automatic;
            si.ServiceName = TransporterService.TransporterServiceName;

            this.Installers.Add(spi);
            this.Installers.Add(si);
        }
    }

    #endregion

    public class MTVersion
    {
        public static readonly string VersionString;
        //
        static MTVersion()
        {
            VersionString =
                Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + "x" +
                Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString();
        }
    }
}
