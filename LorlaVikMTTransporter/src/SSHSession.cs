/*
 * Wraps one accepted socket in a TElSSHServer and turns the server's callbacks into this class's
 * events. The constructor wires the handlers; LoadServerKey has to come before Start, because the
 * server reads HostKey when Start opens it. Login attempts are settled in Server_OnAuthAttempt
 * through UserInfo, and an opened subsystem's SFTPSession events are re-raised with this session
 * as sender. The static members reach other sessions only through the shared registry under
 * s_SessionsLock, to report progress and to close one or all of them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using SBSSHCommon;
using SBSSHServer;
using log4net;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// One accepted SSH connection. The engine logs the user in, and the "sftp" subsystem is served
    /// by an SFTPSession rooted at the user's folder. s_Sessions maps each ID to its live session;
    /// an entry is added in the constructor and removed when the connection ends.
    /// </summary>
    public class SSHSession
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SSHSession));
        /// <summary>
        /// Guards s_Sessions, which the constructor, the close callback and the static methods may
        /// reach from different threads.
        /// </summary>
        private static object s_SessionsLock = new object();
        private static Dictionary<string, SSHSession> s_Sessions = new Dictionary<string, SSHSession>();

        /// <summary>
        /// sender is always this session; FileTransferRelated is true only for errors forwarded
        /// from the SFTPSession, and WarningOnly is false for every SSH-level error.
        /// </summary>
        public delegate void SessionErrorHandler(SSHSession sender, int ErrorCode, string ErrorMessage, bool FileTransferRelated, bool WarningOnly);
        private SessionErrorHandler m_SessionError;
        public event SessionErrorHandler SessionError
        {
            // Synchronized add and remove lock on the instance, so subscribers added from several
            // threads do not lose each other; each raise reads the field once through ?. so a
            // concurrent remove cannot null it mid-call.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_SessionError += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_SessionError -= value; }
        }

        public delegate void SessionClosedHandler(SSHSession sender);
        private SessionClosedHandler m_SessionClosed;
        public event SessionClosedHandler SessionClosed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_SessionClosed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_SessionClosed -= value; }
        }

        public delegate void FileReceivedHandler(SSHSession sender, SFTPFileInfo fileInfo);
        private FileReceivedHandler m_FileReceived;
        public event FileReceivedHandler FileReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_FileReceived += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_FileReceived -= value; }
        }

        public delegate void FileSentHandler(SSHSession sender, SFTPFileInfo fileInfo);
        private FileSentHandler m_FileSent;
        public event FileSentHandler FileSent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_FileSent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_FileSent -= value; }
        }

        public delegate void DirectoryCreatedHandler(SSHSession sender, string path);
        private DirectoryCreatedHandler m_DirectoryCreated;
        public event DirectoryCreatedHandler DirectoryCreated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_DirectoryCreated += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_DirectoryCreated -= value; }
        }

        public delegate void FileDirectoryDeletedHandler(SSHSession sender, string path);
        private FileDirectoryDeletedHandler m_FileDirectoryDeleted;
        public event FileDirectoryDeletedHandler FileDirectoryDeleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_FileDirectoryDeleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_FileDirectoryDeleted -= value; }
        }

        public delegate void FileDirectoryRenamedHandler(SSHSession sender, string oldpath, string newpath);
        private FileDirectoryRenamedHandler m_FileDirectoryRenamed;
        public event FileDirectoryRenamedHandler FileDirectoryRenamed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_FileDirectoryRenamed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_FileDirectoryRenamed -= value; }
        }

        private Socket m_Socket;
        private TElSSHServer m_Server;
        private SFTPSession m_SFTPSession;
        // The user named in the last login attempt, and the engine's answer for that name (null
        // when the engine did not know the user or did not answer).
        private string m_UserName;
        private UserInfo m_User;

        /// <summary>
        /// The registry key; it has to be unique among live sessions, as a second Add with the same
        /// ID throws.
        /// </summary>
        private string m_ID;
        public string ID { get { return m_ID; } }
        private string m_LocalIP;
        public string LocalIP { get { return m_LocalIP; } }
        private string m_LocalPort;
        public string LocalPort { get { return m_LocalPort; } }
        private string m_RemoteIP;
        public string RemoteIP { get { return m_RemoteIP; } }
        private string m_RemotePort;
        public string RemotePort { get { return m_RemotePort; } }
        /// <summary>
        /// Set by a failed key load or by the server's OnError; 0 and empty until then.
        /// </summary>
        private int m_LastErrorCode = 0;
        public int LastErrorCode { get { return m_LastErrorCode; } }
        private string m_LastErrorMessage = "";
        public string LastErrorMessage { get { return m_LastErrorMessage; } }

        public SSHSession(Socket inSocket, string inID, string inWelcomeBanner)
        {
            log.Debug("SSHSession(): id=" + inID);
            m_Socket = inSocket;
            m_ID = inID;
            IPEndPoint local = (IPEndPoint)inSocket.LocalEndPoint;
            IPEndPoint remote = (IPEndPoint)inSocket.RemoteEndPoint;
            m_LocalIP = local.Address.ToString();
            m_LocalPort = local.Port.ToString();
            m_RemoteIP = remote.Address.ToString();
            m_RemotePort = remote.Port.ToString();
            m_Server = new TElSSHServer();
            m_Server.Banner = inWelcomeBanner;
            m_Server.OnAuthAttempt += Server_OnAuthAttempt;
            m_Server.OnOpenSubsystem += Server_OnOpenSubsystem;
            m_Server.OnError += Server_OnError;
            m_Server.OnCloseConnection += Server_OnCloseConnection;
            // Registration happens before Start, so the session is listed, with no progress, from
            // construction on; if the ID is already live, Add throws and the constructor fails.
            lock (s_SessionsLock)
            {
                s_Sessions.Add(m_ID, this);
            }
        }

        /// <summary>
        /// Reads the host key from a private key file; on failure the session keeps no key, and
        /// the client cannot complete the key exchange.
        /// </summary>
        public bool LoadServerKey(string inKeyFile, string inPassphrase)
        {
            TElSSHKey key = new TElSSHKey();
            // The loader answers 0 on success and a nonzero code otherwise, which is kept as
            // LastErrorCode.
            int result = key.LoadPrivateKey(inKeyFile, inPassphrase);
            if (result != 0)
            {
                m_LastErrorCode = result;
                m_LastErrorMessage = "Could not load server key from " + inKeyFile;
                log.Error("LoadServerKey (" + m_ID + "): " + m_LastErrorMessage + ", error " + result);
                return false;
            }
            // Only a key that loaded replaces the host key, so a failed call leaves any earlier
            // key in place.
            m_Server.HostKey = key;
            return true;
        }

        public void Start()
        {
            log.Info("SSH session starting (" + m_ID + "), remote: " + m_RemoteIP + ":" + m_RemotePort);
            // Open returns at once and the connection runs in the background; the stream owns the
            // socket, so when the server disposes the stream on close the socket is closed too.
            m_Server.Open(new NetworkStream(m_Socket, true));
        }

        /// <summary>
        /// The engine is asked for each new user name once; the user's methods become the ones
        /// offered. Each attempt with an offered method (or "none" when the user has no methods) is
        /// checked by the engine. With RequireAllAuth the login completes only when every offered
        /// method has passed.
        /// </summary>
        private void Server_OnAuthAttempt(object Sender, string Username, int AuthType, string Credential, ref bool Accept)
        {
            // Accept arrives as false, so every return before the last line refuses the attempt.
            if (Username != m_UserName)
            {
                m_UserName = Username;
                m_User = UserInfo.GetUser(this, Username);
                // 0 leaves only "none" offered, and every later attempt under an unknown name is
                // refused at the next check without asking the engine again.
                m_Server.AuthTypes = m_User == null ? 0 : m_User.AuthTypes;
            }
            if (m_User == null)
            {
                log.Info("Login refused (" + m_ID + "), unknown user: " + Username);
                return;
            }
            // A "none" attempt goes on only for a user with no methods, and any other method only
            // when its bit is in the user's AuthTypes; anything else is refused here.
            if (AuthType == TElSSHServer.SSH_AUTH_TYPE_NONE ? m_User.AuthTypes != 0 : (m_User.AuthTypes & AuthType) == 0)
                return;
            bool forceDisconnect = false;
            // The credential goes in the first string argument for password, keyboard and "none"
            // attempts and in the second for a public key; the other one is empty.
            bool bResult = m_User.LoginUser(this, AuthType == TElSSHServer.SSH_AUTH_TYPE_PUBLICKEY ? "" : Credential, AuthType == TElSSHServer.SSH_AUTH_TYPE_PUBLICKEY ? Credential : "", ref forceDisconnect);
            log.Info("Login (" + m_ID + ") user: " + Username + ", method: " + (AuthType == TElSSHServer.SSH_AUTH_TYPE_NONE ? "None" : Globals.AuthTypeToStr(AuthType)) + ", accepted: " + bResult);
            // The engine can ask for the connection to end; the attempt is then refused and the
            // close ends in Server_OnCloseConnection.
            if (forceDisconnect)
            {
                m_Server.Close();
                return;
            }
            if (!bResult)
                return;
            // Passed methods build up on the user object. Example: AuthTypes 6 (public key 2 plus
            // password 4) with RequireAllAuth: a good password gives 4, not 6, so Accept stays
            // false; a good key then gives 6 and the login completes. For a user with no methods a
            // "none" attempt gives 0 == 0 and is accepted.
            m_User.ValidatedAuthTypes |= AuthType;
            Accept = !m_User.RequireAllAuth || m_User.ValidatedAuthTypes == m_User.AuthTypes;
        }

        private void Server_OnOpenSubsystem(object Sender, TElSSHTunnelConnection Connection, string Subsystem)
        {
            log.Info("Subsystem " + Subsystem + " opened (" + m_ID + ") for user " + m_User.Name);
            SFTPSession sftp = new SFTPSession(Connection, m_ID, m_User.RootPath, m_User.CanSendFiles, m_User.CanReceiveFiles, m_User.CanReplaceFiles, m_User.MapMailboxes, m_User.MailboxMapping);
            // SFTP errors carry FileTransferRelated true, unlike the SSH errors raised from
            // Server_OnError.
            sftp.OnSFTPError += (sender, code, message, warningOnly) => m_SessionError?.Invoke(this, code, message, true, warningOnly);
            sftp.FileSent += (sender, fileInfo) => m_FileSent?.Invoke(this, fileInfo);
            sftp.FileReceived += (sender, fileInfo) => m_FileReceived?.Invoke(this, fileInfo);
            sftp.DirectoryCreated += (sender, path) => m_DirectoryCreated?.Invoke(this, path);
            sftp.FileDirectoryDeleted += (sender, path) => m_FileDirectoryDeleted?.Invoke(this, path);
            sftp.FileDirectoryRenamed += (sender, oldpath, newpath) => m_FileDirectoryRenamed?.Invoke(this, oldpath, newpath);
            // Kept for progress reporting and for disposal when the connection closes.
            m_SFTPSession = sftp;
        }

        private void Server_OnError(object Sender, int ErrorCode, string ErrorMessage)
        {
            log.Warn("SSH error (" + m_ID + "): " + ErrorCode + ", " + ErrorMessage);
            // Stored before SessionError is raised, so a handler can read LastErrorCode and
            // LastErrorMessage.
            m_LastErrorCode = ErrorCode;
            m_LastErrorMessage = ErrorMessage;
            m_SessionError?.Invoke(this, ErrorCode, ErrorMessage, false, false);
        }

        /// <summary>
        /// The server raises this once, after the connection and every subsystem it served have
        /// ended.
        /// </summary>
        private void Server_OnCloseConnection(object Sender)
        {
            log.Info("SSH session closed (" + m_ID + ")");
            // Unregistering first means progress snapshots and DisconnectSession no longer see the
            // session while it is torn down; a later DisconnectSession for this ID throws.
            lock (s_SessionsLock)
            {
                s_Sessions.Remove(m_ID);
            }
            if (m_SFTPSession != null)
                m_SFTPSession.Dispose();
            m_SessionClosed?.Invoke(this);
        }

        /// <summary>
        /// One entry per live session, with the file it is sending or receiving, if any.
        /// </summary>
        public static void RetrieveProgress(ref List<Json.SessionProgress> session_progress)
        {
            lock (s_SessionsLock)
            {
                foreach (SSHSession session in s_Sessions.Values)
                {
                    Json.SessionProgress progress = new Json.SessionProgress();
                    progress.session_id = session.ID;
                    SFTPFileInfo send = session.m_SFTPSession == null ? null : session.m_SFTPSession.SendProgress;
                    if (send != null)
                    {
                        progress.has_send_progress = true;
                        progress.send_file_name = send.FileName;
                        // Numbers go out as strings, e.g. "1048576" of "4194304" after 1 MiB of a
                        // 4 MiB file; a received file gets no size.
                        progress.send_file_position = send.BytesRead.ToString();
                        progress.send_file_size = send.KnownFileSize.ToString();
                        progress.send_elapsed_time_seconds = send.ElapsedTime().ToString();
                    }
                    SFTPFileInfo receive = session.m_SFTPSession == null ? null : session.m_SFTPSession.ReceiveProgress;
                    if (receive != null)
                    {
                        progress.has_receive_progress = true;
                        progress.receive_file_name = receive.FileName;
                        progress.receive_file_position = receive.BytesWritten.ToString();
                        progress.receive_elapsed_time_seconds = receive.ElapsedTime().ToString();
                    }
                    session_progress.Add(progress);
                }
            }
        }

        /// <summary>
        /// Ends the session; SessionClosed follows once the connection is down.
        /// </summary>
        public static void DisconnectSession(string inID)
        {
            SSHSession session;
            lock (s_SessionsLock)
            {
                // Lookup runs under the lock but Close is called after it is released, since the
                // close path ends in Server_OnCloseConnection, which takes the same lock; an
                // unknown or already closed ID throws.
                if (!s_Sessions.TryGetValue(inID, out session))
                    throw new Exception("Could not disconnect session: no session of that ID found");
            }
            log.Info("Disconnecting session " + inID);
            session.m_Server.Close();
        }

        public static void StopAllSessions()
        {
            List<SSHSession> sessions;
            lock (s_SessionsLock)
            {
                // Copies under the lock and closes outside it, because a close can end in
                // Server_OnCloseConnection removing entries, which would break an enumeration of
                // s_Sessions itself; the method returns before the connections are down.
                sessions = new List<SSHSession>(s_Sessions.Values);
            }
            foreach (SSHSession session in sessions)
                session.m_Server.Close();
        }
    }
}
