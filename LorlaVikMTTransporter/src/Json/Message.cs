using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LorlaVik.MTTransporter.Json
{
    // Message types used to distinguish between requests, responses and notifications.
    class MessageType
    {
        public MessageType() {}
        /// <summary>
        /// These are mutable static fields, not constants, so assigning to one changes the tag for
        /// every message created afterwards.
        /// </summary>
        public static string Log = "Log";
        public static string Request = "Request";
        public static string Response = "Response";
        public static string Notification = "Notification";
    }

    // Message codes identify the command or event a request, response
    // or notification carries.
    public class MessageCode
    {
        /// <summary>
        /// A request and its response share the same code; the type field, not the code, tells them
        /// apart.
        /// </summary>
        public static string StartListen = "StartListen";
        public static string StopListen = "StopListen";
        public static string IncomingCall = "IncomingCall";
        public static string UserInfo = "UserInfo";
        public static string LoginUser = "LoginUser";
        public static string FileSent = "FileSent";
        public static string FileReceived = "FileReceived";
        public static string DirectoryCreated = "DirectoryCreated";
        public static string FileDirectoryDeleted = "FileDirectoryDeleted";
        public static string FileDirectoryRenamed = "FileDirectoryRenamed";
        public static string SessionDied = "SessionDied";
        /// <summary>
        /// The wire value differs from the member name, so matching on the string must use "Error",
        /// not "TransportError".
        /// </summary>
        public static string TransportError = "Error";
        public static string DisconnectSession = "DisconnectSession";
        public static string RetrieveProgress = "RetrieveProgress";
        public static string Ping = "Ping";
    }

    // Base class for request and responses and notifications.
    [DataContract]
    public abstract class Message
    {
        [DataMember]
        internal string type
        {
            // The type tag is never stored; it is always derived from the concrete class, so a
            // serialized message carries the tag of whatever subclass was written.
            get { return GetMsgType(); }
            set
            {
                // The setter exists only so deserialization can check the incoming tag; it stores
                // nothing, and any value other than this class's own type aborts the read with an
                // exception.
                if (value != GetMsgType())
                    throw new System.Exception("Wrong message type: " + value + 
                        " (expected " + GetMsgType() + ")");
            }
        }
        [DataMember]
        internal string version = MTVersion.VersionString;
        [DataMember]
        internal string code = "";
        /// <summary>
        /// Each concrete subclass returns one of the MessageType strings, which is what the type
        /// setter compares against.
        /// </summary>
        abstract protected string GetMsgType();
    }

    // Log message marks a textual log entry.
    [DataContract]
    public class Log : Message
    {
        protected override string GetMsgType() { return MessageType.Log; }
    }

    // Request message is sent as a result of a method call.
    [DataContract]
    public class Request : Message
    {
        protected override string GetMsgType() { return MessageType.Request; }
    }

    // Response message is sent in response to Request message.
    [DataContract]
    public class Response : Message
    {
        protected override string GetMsgType() { return MessageType.Response; }
    }

    // Notification message is sent as a result of an event.
    [DataContract]
    public class Notification : Message
    {
        protected override string GetMsgType() { return MessageType.Notification; }
    }

    /// Sent by user to SFTP transfer server to start listening for incoming SFTP connection requests.

    [DataContract]
    public class StartListenRequest : Request
    {
        [DataMember]
        internal int port;
        [DataMember]
        internal string session_id = "";
        [DataMember]
        internal string welcome_banner = "";
        [DataMember]
        internal string listen_interface = "";
        [DataMember]
        internal string host_private_key = "";
        [DataMember]
        internal string host_private_key_passphrase = "";

        public StartListenRequest()
        {
            code = MessageCode.StartListen;
        }
    }

    /// Sent to user by SFTP server, when its sent listen request is finished.

    [DataContract]
    public class StartListenResponse : Response
    {
        [DataMember]
        internal bool success;
        [DataMember]
        internal string error_msg = "";

        public StartListenResponse()
        {
            code = MessageCode.StartListen;
        }
    }

    /// Sent by user to SFTP server to stop listening.

    [DataContract]
    public class StopListenRequest : Request
    {
        [DataMember]
        internal string session_id = "";

        public StopListenRequest()
        {
            code = MessageCode.StopListen;
        }
    }

    // Sent to user by SFTP server when its sent StopListenRequest is finished.

    [DataContract]
    public class StopListenResponse : Response
    {
        [DataMember]
        internal bool success;
        [DataMember]
        internal string error_msg = "";

        public StopListenResponse()
        {
            code = MessageCode.StopListen;
        }
    }

    // Requests the progress of active sessions

    [DataContract]
    public class RetrieveProgressRequest : Request
    {
        public RetrieveProgressRequest()
		{
            code = MessageCode.RetrieveProgress;
		}
    }

    // Sessions Progress response fields.

    [DataContract]
    public class SessionProgress
    {
        // True if fields send_* contain meaningful values for this session.
        [DataMember]
        internal bool has_send_progress;
        // True if fields receive_* contain meaningful values for this session.
        [DataMember]
        internal bool has_receive_progress;
        // Session identifier.
        [DataMember]
        internal string session_id = "";

        // Progress information of the session (sending)

        // File being sent, if any (otherwise empty).
        [DataMember]
        internal string send_file_name = "";
        // Progress of recently sent file in bytes (if any).
        [DataMember]
        internal string send_file_position = "";
        // Size of the recently sent file (if any).
        [DataMember]
        internal string send_file_size = "";
        // Elapsed time of the recently sent file (if any).
        [DataMember]
        internal string send_elapsed_time_seconds = "";

        // Progress information of the session (receiving)

        // File being received, if any (otherwise empty).
        [DataMember]
        internal string receive_file_name = "";
        // Progress of recently received file in bytes (if any).
        [DataMember]
        internal string receive_file_position = "";
        // Elapsed time of the recently received file (if any).
        [DataMember]
        internal string receive_elapsed_time_seconds = "";
    }

    /// Retrieves progress of the sessions

    [DataContract]
    public class RetrieveProgressResponse : Response
    {
        // True if retrieving progress was successful.
        [DataMember]
        internal bool success;
        // An error mesage if retrieving progress failed.
        [DataMember]
        internal string error_msg = "";

        /// <summary>
        /// Starts as an empty list, so a response with no active sessions serializes an empty array
        /// rather than null.
        /// </summary>
        [DataMember]
        internal List<SessionProgress> session_progress = new List<SessionProgress>();

        public RetrieveProgressResponse()
        {
            code = MessageCode.RetrieveProgress;
        }
    }


    // Disconnects session by session id

    [DataContract]
    public class DisconnectSessionRequest : Request
    {
        [DataMember]
        internal string session_id = "";

        public DisconnectSessionRequest()
        {
            code = MessageCode.DisconnectSession;
        }
    }

    /// Returns the result of disconnecting of the session

    [DataContract]
    public class DisconnectSessionResponse : Response
    {
        // True if disconnect was successful.
        [DataMember]
        internal bool success;
        // An error mesage if disconnect failed.
        [DataMember]
        internal string error_msg = "";

        public DisconnectSessionResponse()
        {
            code = MessageCode.DisconnectSession;
        }
    }

    /// Sent by the server when an error occurred inside the server.

    [DataContract]
    public class NotifyError : Notification
    {
        [DataMember]
        internal string session_id = "";
        // A text of the error message reported by the server.
        [DataMember]
        internal string error_msg = "";
        // True if the error is related to the file work, false if it is information about infrastructure.
        [DataMember]
        internal bool filetransfer_related;
        // True if the error was minor and did not cause critical failture.
        [DataMember]
        internal bool warning_only;

        public NotifyError()
        {
            code = MessageCode.TransportError;
        }
    }

    /// Sent by server to user when new client connection was detected.

    [DataContract]
    public class NotifyIncomingCall : Notification
    {
        // This alphanumeric code is unique for the SFTP/SSH connection accepted by the server
        // which generated the incoming call.
        [DataMember]
        internal string session_id = "";
        // Identifies the listener that accepted the call.
        [DataMember]
        internal string listener_id = "";
        // Local endpoint IP.
        [DataMember]
        internal string local_ip = "";
        // Local endpoint port.
        [DataMember]
        internal string local_port = "";
        // Remote endpoint IP.
        [DataMember]
        internal string remote_ip = "";
        // Remote endpoint port.
        [DataMember]
        internal string remote_port = "";

        public NotifyIncomingCall()
        {
            code = MessageCode.IncomingCall;
        }
    }

    /// Sent by server to user when the client of an incoming connection
    /// presents its user name (or anonymous user).

    [DataContract]
    public class NotifyUserInfo : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // The user name to be used when connecting the server.
        [DataMember]
        internal string user_name = "";

        public NotifyUserInfo()
        {
            code = MessageCode.UserInfo;
        }
    }

    /// Replies to NotifyUserInfo and requests the SFTP connection to be activated,
    /// as defined in the request.

    [DataContract]
    public class UserInfoRequest : Request
    {
        /// <summary>
        /// Tells the server whether the user name was accepted; auth_types is only meaningful when
        /// this is true.
        /// </summary>
        [DataMember]
        internal bool success;
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Specifies available authentication types, or empty string if user
        // verification is not necessary.
        [DataMember]
        internal string auth_types = "";

        public UserInfoRequest()
        {
            code = MessageCode.UserInfo;
        }

    }

    /// Replies to UserInfoRequest, specifying whether it was accepted or not.

    [DataContract]
    public class UserInfoResponse : Response
    {
        // True if user info command was successful.
        [DataMember]
        internal bool success;
        // An error mesage if user info command failed.
        [DataMember]
        internal string error_msg = "";

        public UserInfoResponse()
        {
            code = MessageCode.UserInfo;
        }

    }

    // Format for Mapping to client files folders names and server disk folders names
    [DataContract]
    public class FolderMapping
    {
        [DataMember]
        internal string disk_name = "";
        [DataMember]
        internal string client_name = "";
    }

    /// Sent to the user notifying that a client requested to log in a certain user
    /// and providing optional additional authentication information (password, key) -
    /// or nothing if anonymous user is logging in.

    [DataContract]
    public class NotifyLoginUser : Notification
    {
        // Copy of the session ID sent in NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // User name to be logged in.
        [DataMember]
        internal string user_name = "";
        // Specifies password if password authentication is requested, or empty string.
        [DataMember]
        internal string password = "";
        // Specifies public key to be passed to the server during session authentication,
        // or empty string if public key authentication is not used in this call.
        [DataMember]
        internal string public_key = "";

        public NotifyLoginUser()
        {
            code = MessageCode.LoginUser;
        }
    }

    /// Sent by user to the server in response to NotifyLoginUser.

    [DataContract]
    public class LoginUserRequest : Request
    {
        // True if user authenticated successfully.
        [DataMember]
        internal bool success;
        // Full path to user's root folder on the server's disk.
        [DataMember]
        internal string root_path = "";
        // True if user can send files.
        [DataMember]
        internal bool can_send_files;
        // True if user can receive files.
        [DataMember]
        internal bool can_receive_files;
        // True if user can replace files.
        [DataMember]
        internal bool can_replace_files;
        // True if mailbox folders are mapped.
        [DataMember]
        internal bool map_mailboxes;
        /// <summary>
        /// Copy of the session ID from NotifyIncomingCall, tying this login decision to one
        /// connection.
        /// </summary>
        [DataMember]
        internal string session_id = "";
        /// <summary>
        /// Lets the controlling side ask for the connection to be dropped as part of the login
        /// reply.
        /// </summary>
        [DataMember]
        internal bool force_disconnect;

        /// <summary>
        /// Each mapping is created empty, so an unmapped folder serializes with empty disk and
        /// client names rather than null.
        /// </summary>
        [DataMember]
        internal FolderMapping to_send_mapping = new FolderMapping();
        [DataMember]
        internal FolderMapping sent_mapping = new FolderMapping();
        [DataMember]
        internal FolderMapping received_mapping = new FolderMapping();
        [DataMember]
        internal FolderMapping to_be_forwarded_mapping = new FolderMapping();
        [DataMember]
        internal FolderMapping cannot_be_sent_mapping = new FolderMapping();

        public LoginUserRequest()
        {
            code = MessageCode.LoginUser;
        }
    }

    /// Replies to LoginUserRequest, specifying whether login was successful;
    /// optionally providing an error message if login failed.

    [DataContract]
    public class LoginUserResponse : Response
    {
        [DataMember]
        internal bool success;
        [DataMember]
        internal string error_msg = "";

        public LoginUserResponse()
        {
            code = MessageCode.LoginUser;
        }
    }

    /// Notifies user that a file was sent.

    [DataContract]
    public class NotifyFileSent : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Full path to the sent file on the server's disk.
        [DataMember]
        internal string file_path = "";
        // Time (in seconds) it took to send the file
        [DataMember]
        internal string transfer_time = "";
        // Bytes count the file occupies
        [DataMember]
        internal string bytesTotal = "";

        public NotifyFileSent()
        {
            code = MessageCode.FileSent;
        }
    }

    /// Notifies user that a file was received.

    [DataContract]
    public class NotifyFileReceived : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Full path to the received file on the server's disk.
        [DataMember]
        internal string file_path = "";
        // Time (in seconds) it took to receive the file
        [DataMember]
        internal string transfer_time = "";

        /// <summary>
        /// This notification carries no size field, unlike NotifyFileSent.
        /// </summary>
        public NotifyFileReceived()
        {
            code = MessageCode.FileReceived;
        }
    }

    /// Notifies user that a directory was created.

    [DataContract]
    public class NotifyDirectoryCreated : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Full path to the created directory on the server's disk.
        [DataMember]
        internal string file_path = "";

        public NotifyDirectoryCreated()
        {
            code = MessageCode.DirectoryCreated;
        }
    }

    /// Notifies user that a file or direcory was deleted.

    [DataContract]
    public class NotifyFileDirectoryDeleted : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Full path to the deleted file on the server's disk.
        [DataMember]
        internal string file_path = "";

        public NotifyFileDirectoryDeleted()
        {
            code = MessageCode.FileDirectoryDeleted;
        }
    }

    /// Notifies user that a file or direcory was renamed.

    [DataContract]
    public class NotifyFileDirectoryRenamed : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to User in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Full path before renaming.
        [DataMember]
        internal string old_path = "";
        // Full path after renaming.
        [DataMember]
        internal string new_path = "";

        public NotifyFileDirectoryRenamed()
        {
            code = MessageCode.FileDirectoryRenamed;
        }
    }

    /// Notifies user that connection to a remote has died.

    [DataContract]
    public class NotifySessionDied : Notification
    {
        // Copy of the session ID sent by the SFTP server
        // to the user in its NotifyIncomingCall.
        [DataMember]
        internal string session_id = "";
        // Reason why session has died (e.g. transport error, timeout etc).
        [DataMember]
        internal string reason = "";

        public NotifySessionDied()
        {
            code = MessageCode.SessionDied;
        }
    }

    /// This notification is used to check if the client connection is alive.
    /// The client may disconnect because of closed network connections.
    /// 
    /// WCF does not provide a method to check the peer "aliveness",
    /// so ping messages are sent and tested for successfull delivery.

    [DataContract]
    public class NotifyPing : Notification
    {
        /// <summary>
        /// The message has no payload beyond type, version and code; only whether delivery succeeds
        /// matters.
        /// </summary>
        public NotifyPing()
        {
            code = MessageCode.Ping;
        }
    }
}
