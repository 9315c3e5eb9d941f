/*
 * Connects SSH transfer sessions to one external engine that talks to the service over a WCF
 * duplex channel. The static OnNotify methods turn session events into JSON and queue them, and
 * one static background thread sends the queue to the engine's callback. When the queue stays
 * empty for the callback timeout, that thread sends a ping instead. Questions that need an answer,
 * such as user info and login, register a pending request under the session ID, queue a
 * notification and block until the engine replies. The engine replies by calling Invoke, which
 * passes the raw JSON to the waiting thread through ProcessResultFromNotification. Only the latest
 * engine's channel is kept, and a new connection or a failed send to the current channel stops all
 * listeners and sessions.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using LorlaVik.MTTransporter;
using System.IO;

using log4net;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// PerSession gives each client connection its own instance, so the constructor runs once per
    /// connecting engine. Reentrant lets the engine call back into Invoke while an operation on
    /// this channel is in progress. All shared state below is static, so every instance works on
    /// the same queue, pending requests and callback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class MTTransporterSvc : IMTTransporter
    {
        /// <summary>
        /// A connecting client becomes the only engine: the old channel reference is dropped and
        /// every listener and session is stopped before the new channel is stored, so nothing
        /// started for an earlier engine survives. The callback thread is created only on the first
        /// connection and reused after that.
        /// </summary>
        public MTTransporterSvc()
        {
            log.Debug("MTTransporterSvc(): NEW CLIENT CONNECTED");

            // Between clearing the field here and storing the new channel below, the callback
            // thread reads null and discards whatever it dequeues.
            if (s_Callback != null)
            {
                log.Info("MTTransporterSvc(): Replacing existing service callback");
                s_Callback = null;
            }

            log.Debug("MTTransporterSvc(): Clearing all listeners / sessions");
            Globals.StopAllListeners();
            Globals.StopAllSessions();

            log.Debug("MTTransporterSvc(): Setting up new callback channel and ping thread");
            // OperationContext.Current is the context of the call that opened this session, so the
            // channel belongs to the connecting client. OperationTimeout uses the same setting in
            // seconds as the queue wait and the request wait, which is 30 by default, so a Notify
            // that hangs fails after about one callback period.
            s_Callback = OperationContext.Current.GetCallbackChannel<IMTTransporterCallback>();
            s_Callback.OperationTimeout = TimeSpan.FromSeconds(Globals.Settings.EngineCallbackTimeout);

            // The field is not reset when the thread exits, so once the thread has ended because
            // of shutdown, a later connection does not start a new one.
            if (s_CallbackThread == null)
            {
                s_CallbackThread = new System.Threading.Thread(CallbackThread);
                s_CallbackThread.Priority = System.Threading.ThreadPriority.AboveNormal;
                s_CallbackThread.Name = "Transporter_Callback_Thread";
                s_CallbackThread.Start();
            }
        }
        /// <summary>
        /// Only logs. Channel and thread state are static and outlive any instance.
        /// </summary>
        ~MTTransporterSvc()
        {
            log.Debug("~MTTransporterSvc()");
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MTTransporterSvc));

        /// <summary>
        /// Holds the channel of the most recently connected engine, or null when no engine is
        /// connected or the last send failed. It is read without a lock. It is written only by the
        /// constructor and by the CompareExchange in CallbackThread, which clears it only if it
        /// still holds the channel that failed.
        /// </summary>
        private static IMTTransporterCallback s_Callback = null;
        
        // Worker thread for handling callbacks (to the script component), includes keep-alive pings
        private static System.Threading.Thread s_CallbackThread = null;

        // Queued notifications awaiting send to script component
        private static Object s_NotificationQueueLock = new Object();
        /// <summary>
        /// Holds JSON that is already serialized. Every access takes s_NotificationQueueLock, which
        /// is also the monitor the callback thread waits on.
        /// </summary>
        private static Queue<String> s_NotificationQueue = new Queue<String>();

        // Pending requests to script component, contains blocking events for request servicing
        private static Object s_PendingRequestsLock = new Object();
        /// <summary>
        /// Keyed by session ID, so each session can have at most one outstanding request. A second
        /// request for the same ID while one is pending makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<String, QueuedRequest> s_PendingRequests = new Dictionary<String, QueuedRequest>();

        /// <summary>
        /// The only consumer of the notification queue, and each pass sends at most one message.
        /// That message is a queued notification if one arrives within the callback timeout, and a
        /// ping otherwise. Sending happens outside the queue lock, so producers are not blocked by
        /// a slow Notify.
        /// </summary>
        private static void CallbackThread()
        {
            log.Debug("CallbackThread() Starting");
            // Shutdown is checked once per pass. Once Globals.ShuttingDown is set, the thread
            // exits after finishing its current wait, and StopCallbackThread can cut that wait
            // short.
            while (!Globals.ShuttingDown)
            {
                String notification;
                bool bPingNotification = false;
                lock (s_NotificationQueueLock)
                {
                    if (s_NotificationQueue.Count == 0)
                    {
                        // The timeout is in milliseconds, so the default of 30 seconds gives a
                        // 30000 ms wait. Wait releases the lock while blocked and takes it back
                        // before returning, whether it was woken by a Pulse or by the timeout.
                        System.Threading.Monitor.Wait(s_NotificationQueueLock, Globals.Settings.EngineCallbackTimeout * 1000);
                    }
                    // Checked again after the wait, because both a timeout and a Pulse from
                    // StopCallbackThread return with the queue still empty.
                    if (s_NotificationQueue.Count == 0)
                    {
                        Json.NotifyPing request = new Json.NotifyPing();
                        notification = Json.Serializer<Json.NotifyPing>.ToJson(request);
                        bPingNotification = true;
                    }
                    else
                    {
                        notification = s_NotificationQueue.Dequeue();
                    }
                }
                // Copied to a local so that the send, the Close and the CompareExchange all act on
                // the same channel, even if the constructor swaps s_Callback in the meantime.
                IMTTransporterCallback callback = s_Callback;
                if (callback == null || Globals.ShuttingDown)
                {
                    // Pings are dropped silently. Real notifications are logged and then
                    // discarded, not requeued.
                    if (!bPingNotification)
                    {
                    log.Debug("CallbackThread(): No callback active, eating notification");
                }
                }
                else
                {
                    try
                    {
                        // Blocks until the engine accepts the message or OperationTimeout expires,
                        // which shows up as an exception in the catch below.
                        callback.Notify(notification);
                    }
                    catch (Exception ex)
                    {
                        // The inner try keeps a failure while logging, closing or cleaning up from
                        // ending the thread; such errors are swallowed.
                        try
                        {
                            string errmsg = "Transporter CallbackThread caught exception: " + ex.GetType().ToString() + ": " + ex.Message;
                            log.Error(errmsg);
                            System.Diagnostics.EventLog.WriteEntry(TransporterService.TransporterServiceName,
                                errmsg, System.Diagnostics.EventLogEntryType.Error);
                            // On any send failure the channel is closed and cleared, so later
                            // requests fail fast in NotifyAndWaitForResult instead of waiting out
                            // the timeout. An engine that took over meanwhile keeps its channel,
                            // listeners and sessions.
                            try { ((ICommunicationObject)callback).Close(); } catch { }
                            // Clears s_Callback only if it still holds the failed channel. If the
                            // constructor replaced or cleared the field during the send,
                            // CompareExchange returns that other value, and the loop moves on
                            // without waking requests or stopping anything.
                            if (System.Threading.Interlocked.CompareExchange(ref s_Callback, null, callback) != callback)
                                continue;
                            // Wake up any stanzas that are in-progress and failing, so they do not hang around blocking dispose
                            lock (s_PendingRequestsLock)
                            {
                                // Setting every pending handle lets each NotifyAndWaitForResult
                                // return at once instead of waiting out the timeout. Result is not
                                // touched here, so each waiter reports whatever its request
                                // already holds.
                                foreach (KeyValuePair<String, QueuedRequest> entry in s_PendingRequests)
                                {
                                    entry.Value.QueuedWaitHandle.Set();
                                }
                            }
                            // Kill the port
                            log.Debug("CallbackThread(): Callback failure, shutting down all listeners / sessions");
                            Globals.StopAllListeners();
                            Globals.StopAllSessions();
                        }
                        catch { }
                    }
                }
            }
            log.Debug("CallbackThread() exiting...");
        }

        /// <summary>
        /// Only wakes the thread from its wait. The loop ends only if Globals.ShuttingDown is
        /// already true at its next check. Woken with an empty queue, the thread builds a ping and
        /// drops it, because ShuttingDown is set.
        /// </summary>
        public static void StopCallbackThread()
        {
            lock (s_NotificationQueueLock)
            {
                System.Threading.Monitor.Pulse(s_NotificationQueueLock);
            }
        }

        /// <summary>
        /// May be called from any thread. The Pulse wakes the callback thread if it is waiting. If
        /// the thread is busy sending, it still sees the item on its next pass, because the count
        /// is checked before each wait.
        /// </summary>
        private static void QueueNotification(String inNotification)
        {
            lock (s_NotificationQueueLock)
            {
                s_NotificationQueue.Enqueue(inNotification);
                System.Threading.Monitor.Pulse(s_NotificationQueueLock);
            }
        }

        /// <summary>
        /// Queues a notification and blocks the caller until one of three things happens: the
        /// engine's reply arrives through ProcessResultFromNotification, a callback failure wakes
        /// it, or EngineCallbackTimeout seconds pass. Returns true only when the reply text is
        /// non-empty, and outResult then holds the raw JSON the engine sent to Invoke.
        /// </summary>
        private static bool NotifyAndWaitForResult(String inSessionID, String inNotification, ref String outResult)
        {
            bool bRet;
            // Fails at once when no engine is connected, so callers such as LoginUser do not wait
            // out the timeout.
            if (s_Callback == null)
            {
                log.Debug("NotifyAndWaitForResult (" + inSessionID + "): No callback, failing request");
                bRet = false;
            }
            else
            {
                log.Debug("NotifyAndWaitForResult (" + inSessionID + ")");
                try
                {
                    QueuedRequest newRequest = new QueuedRequest();

                    // The request is registered before its notification is queued, so a reply that
                    // comes back immediately already finds the entry.
                    lock (s_PendingRequestsLock)
                    {
                        s_PendingRequests.Add(inSessionID, newRequest);
                    }

                    QueueNotification(inNotification);
                    // The WaitOne result is not checked. A timeout, a wake from a callback failure
                    // and a real reply are told apart only by Result below.
                    newRequest.QueuedWaitHandle.WaitOne(Globals.Settings.EngineCallbackTimeout * 1000);

                    lock (s_PendingRequestsLock)
                    {
                        // Removed before Result is read, so a reply that arrives later finds no
                        // entry, and ProcessResultFromNotification reports an error to the engine
                        // instead of touching this request.
                        s_PendingRequests.Remove(inSessionID);
                    }

                    outResult = newRequest.Result;
                    // An empty Result counts as failure. If Result is null, Length throws and the
                    // catch below also returns false.
                    bRet = (outResult.Length > 0);
                }
                catch (Exception ex)
                {
                    // Also catches the ArgumentException from Add when the session already has a
                    // pending request; in that case nothing is queued.
                    log.Debug("NotifyAndWaitForResult (" + inSessionID + "): caught exception: " + ex.ToString());
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Hands an engine reply to the thread blocked in NotifyAndWaitForResult for the same
        /// session ID. When no request is pending for that session, for example after a timeout, it
        /// returns false with the exception text in outErrorMessage, and Invoke passes that text
        /// back to the engine.
        /// </summary>
        private static bool ProcessResultFromNotification(String inSessionID, String inResult, ref String outErrorMessage)
        {
            log.Debug("ProcessResultFromNotification (" + inSessionID + ")");
            bool bRet = true;
            try
            {
                QueuedRequest activeRequest = null;
                lock (s_PendingRequestsLock)
                {
                    s_PendingRequests.TryGetValue(inSessionID, out activeRequest);
                }
                if (activeRequest == null)
                {
                    throw new Exception("Transporter could not find session waiting for notification result");
                }
                // Result is written before the handle is set, so the waiting thread sees the whole
                // reply once WaitOne returns. The stored text is the engine's entire call JSON,
                // which the waiting caller parses again.
                activeRequest.Result = inResult;
                activeRequest.QueuedWaitHandle.Set();
            }
            catch (Exception ex)
            {
                log.Debug("ProcessResultFromNotification (" + inSessionID + "): Caught exception: " + ex.ToString());
                outErrorMessage = ex.Message;
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// The OnNotify methods are fire-and-forget: each one serializes one event and queues it
        /// without waiting. If no engine is connected when the callback thread dequeues the event,
        /// it is discarded.
        /// </summary>
        public static void OnNotifyError(String inSessionID, String inErrorMessage, bool inFileTransferRelated, bool inWarningOnly)
        {
            log.Debug("OnNotifyError: ID = " + inSessionID + ", err = " + inErrorMessage);
            Json.NotifyError request = new Json.NotifyError();
            request.session_id = inSessionID;
            request.error_msg = inErrorMessage;
            request.filetransfer_related = inFileTransferRelated;
            request.warning_only = inWarningOnly;
            QueueNotification(Json.Serializer<Json.NotifyError>.ToJson(request));
        }

        public static void OnNotifyIncomingCall(String inSessionID, String inListenerID, String inLocalIP, String inLocalPort, String inRemoteIP, String inRemotePort)
        {
            log.Debug("OnNotifyIncomingCall: ID = " + inSessionID + ", listen: " + inListenerID);
            Json.NotifyIncomingCall request = new Json.NotifyIncomingCall();
            request.session_id = inSessionID;
            request.listener_id = inListenerID;
            request.local_ip = inLocalIP;
            request.local_port = inLocalPort;
            request.remote_ip = inRemoteIP;
            request.remote_port = inRemotePort;
            QueueNotification(Json.Serializer<Json.NotifyIncomingCall>.ToJson(request));
        }

        public static void OnNotifyFileSent(String inSessionID, SFTPFileInfo fileInfo)
        {
            log.Debug("OnNotifyFileSent: ID = " + inSessionID);
            Json.NotifyFileSent request = new Json.NotifyFileSent();
            request.session_id = inSessionID;
            request.file_path = fileInfo.Path;
            // Transfer time and byte count are sent as text produced by ToString.
            request.transfer_time = fileInfo.TransferTime().ToString();
            request.bytesTotal = fileInfo.BytesRead.ToString();
            QueueNotification(Json.Serializer<Json.NotifyFileSent>.ToJson(request));
        }

        /// <summary>
        /// Unlike OnNotifyFileSent, this notification carries no byte count.
        /// </summary>
        public static void OnNotifyFileReceived(String inSessionID, SFTPFileInfo fileInfo)
        {
            log.Debug("OnNotifyFileReceived: ID = " + inSessionID);
            Json.NotifyFileReceived request = new Json.NotifyFileReceived();
            request.session_id = inSessionID;
            request.file_path = fileInfo.Path;
            request.transfer_time = fileInfo.TransferTime().ToString();
            QueueNotification(Json.Serializer<Json.NotifyFileReceived>.ToJson(request));
        }

        public static void OnNotifyDirectoryCreated(String inSessionID, String path)
        {
            log.Debug("OnNotifyDirectoryCreated: ID = " + inSessionID);
            Json.NotifyDirectoryCreated request = new Json.NotifyDirectoryCreated();
            request.session_id = inSessionID;
            request.file_path = path;
            QueueNotification(Json.Serializer<Json.NotifyDirectoryCreated>.ToJson(request));
        }

        public static void OnNotifyFileDirectoryDeleted(String inSessionID, String path)
        {
            log.Debug("OnNotifyFileDirectoryDeleted: ID = " + inSessionID);
            Json.NotifyFileDirectoryDeleted request = new Json.NotifyFileDirectoryDeleted();
            request.session_id = inSessionID;
            request.file_path = path;
            QueueNotification(Json.Serializer<Json.NotifyFileDirectoryDeleted>.ToJson(request));
        }

        public static void OnNotifyFileDirectoryRenamed(String inSessionID, String old_path, String new_path)
        {
            log.Debug("OnNotifyFileDirectoryRenamed: ID = " + inSessionID);
            Json.NotifyFileDirectoryRenamed request = new Json.NotifyFileDirectoryRenamed();
            request.session_id = inSessionID;
            request.old_path = old_path;
            request.new_path = new_path;
            QueueNotification(Json.Serializer<Json.NotifyFileDirectoryRenamed>.ToJson(request));
        }

        public static void OnNotifySessionDied(String inSessionID, String inReason)
        {
            log.Debug("OnNotifySessionDied: ID = " + inSessionID);
            Json.NotifySessionDied request = new Json.NotifySessionDied();
            request.session_id = inSessionID;
            request.reason = inReason;
            QueueNotification(Json.Serializer<Json.NotifySessionDied>.ToJson(request));
        }

        // IMTTransporter method
        public bool Invoke(string jsonRequest, ref string jsonResponse)
        {
            // The return value tells the caller whether jsonResponse was filled. It stays false
            // when the request cannot be parsed or its code is unknown, and jsonResponse then
            // keeps the value passed in.
            bool bGenerateResponse = false;

            try
            {
                // Parsed first only to read the code. Each branch then parses the same text again
                // as its specific request type.
                Json.Request request = Json.Serializer<Json.Request>.FromJson(jsonRequest);

                if (request.code == Json.MessageCode.StartListen)
                {
                    Json.StartListenRequest thisCallReq = Json.Serializer<Json.StartListenRequest>.FromJson(jsonRequest);
                    bool bRetSuccess = true;
                    String errmsg_tmp = "";
                    // An error from the operation becomes success = false with the exception
                    // message in the response, not a failed Invoke. The other branches follow the
                    // same pattern.
                    try
                    {
                        Globals.StartListen(thisCallReq.session_id, thisCallReq.welcome_banner, thisCallReq.listen_interface, thisCallReq.port, thisCallReq.host_private_key, thisCallReq.host_private_key_passphrase);
                    }
                    catch (Exception e)
                    {
                        bRetSuccess = false;
                        errmsg_tmp = e.Message;
                    }
                    Json.StartListenResponse thisCallResp = new Json.StartListenResponse();
                    thisCallResp.success = bRetSuccess;
                    thisCallResp.error_msg = errmsg_tmp;
                    jsonResponse = Json.Serializer<Json.StartListenResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else if (request.code == Json.MessageCode.StopListen)
                {
                    Json.StopListenRequest thisCallReq = Json.Serializer<Json.StopListenRequest>.FromJson(jsonRequest);
                    bool bRetSuccess = true;
                    String errmsg_tmp = "";
                    try
                    {
                        Globals.StopListen(thisCallReq.session_id);
                    }
                    catch (Exception e)
                    {
                        bRetSuccess = false;
                        errmsg_tmp = e.Message;
                    }
                    Json.StopListenResponse thisCallResp = new Json.StopListenResponse();
                    thisCallResp.success = bRetSuccess;
                    thisCallResp.error_msg = errmsg_tmp;
                    jsonResponse = Json.Serializer<Json.StopListenResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else if (request.code == Json.MessageCode.RetrieveProgress)
                {
                    Json.RetrieveProgressRequest thisCallReq = Json.Serializer<Json.RetrieveProgressRequest>.FromJson(jsonRequest);
                    Json.RetrieveProgressResponse thisCallResp = new Json.RetrieveProgressResponse();
                    try
                    {
                        // The progress data is filled in directly inside the response object, and
                        // success is set only if this call did not throw.
                        Globals.RetrieveProgress(ref thisCallResp.session_progress);
                        thisCallResp.success = true;
                        thisCallResp.error_msg = "";
                    }
                    catch (Exception e)
                    {
                        thisCallResp.success = false;
                        thisCallResp.error_msg = e.Message;
                    }
                    jsonResponse = Json.Serializer<Json.RetrieveProgressResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else if (request.code == Json.MessageCode.DisconnectSession)
                {
                    Json.DisconnectSessionRequest thisCallReq = Json.Serializer<Json.DisconnectSessionRequest>.FromJson(jsonRequest);
                    bool bRetSuccess = true;
                    String errmsg_tmp = "";
                    try
                    {
                        Globals.DisconnectSession(thisCallReq.session_id);
                    }
                    catch (Exception e)
                    {
                        bRetSuccess = false;
                        errmsg_tmp = e.Message;
                    }
                    Json.DisconnectSessionResponse thisCallResp = new Json.DisconnectSessionResponse();
                    thisCallResp.success = bRetSuccess;
                    thisCallResp.error_msg = errmsg_tmp;
                    jsonResponse = Json.Serializer<Json.DisconnectSessionResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else if (request.code == Json.MessageCode.UserInfo)
                {
                    // UserInfo and LoginUser are not new requests but the engine's answers to
                    // NotifyUserInfo and NotifyLoginUser. The raw JSON goes to the session thread
                    // waiting in GetUserInfo or LoginUser, and the response only says whether a
                    // waiting session was found.
                    Json.UserInfoRequest thisCallReq = Json.Serializer<Json.UserInfoRequest>.FromJson(jsonRequest);
                    string errmsg_tmp = "";
                    bool bRetSuccess = ProcessResultFromNotification(thisCallReq.session_id, jsonRequest, ref errmsg_tmp);
                    Json.UserInfoResponse thisCallResp = new Json.UserInfoResponse();
                    thisCallResp.success = bRetSuccess;
                    thisCallResp.error_msg = errmsg_tmp;
                    jsonResponse = Json.Serializer<Json.UserInfoResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else if (request.code == Json.MessageCode.LoginUser)
                {
                    // Same hand-off as UserInfo; the waiting LoginUser parses this JSON itself.
                    Json.LoginUserRequest thisCallReq = Json.Serializer<Json.LoginUserRequest>.FromJson(jsonRequest);
                    string errmsg_tmp = "";
                    bool bRetSuccess = ProcessResultFromNotification(thisCallReq.session_id, jsonRequest, ref errmsg_tmp);
                    Json.LoginUserResponse thisCallResp = new Json.LoginUserResponse();
                    thisCallResp.success = bRetSuccess;
                    thisCallResp.error_msg = errmsg_tmp;
                    jsonResponse = Json.Serializer<Json.LoginUserResponse>.ToJson(thisCallResp);
                    bGenerateResponse = true;
                }
                else
                {
                    log.Error("Invoke: invalid request code: " + request.code.ToString());
                    // Caught just below, so an unknown code gives a false return and a logged
                    // error rather than a fault sent to the client.
                    throw new Exception("Invalid request code: " + request.code);
                }
            }
            catch (Exception e)
            {
                log.Error("Invoke: caught exception: " + e.Message);
            }
            return bGenerateResponse;
        }

        /// <summary>
        /// Runs on the calling session's thread and blocks for up to EngineCallbackTimeout seconds
        /// while the engine decides. outAuthTypes is written only when the engine replied with
        /// success; otherwise it keeps the caller's value and false is returned.
        /// </summary>
        public static bool GetUserInfo(SSHSession inSession, string inUserName, ref string outAuthTypes)
        {
            log.Debug("GetUserInfo (" + inSession.ID + ") user: " + inUserName);
            bool ret = false;
            try
            {
                Json.NotifyUserInfo request = new Json.NotifyUserInfo();
                request.session_id = inSession.ID;
                request.user_name = inUserName;
                String jsonrequest = Json.Serializer<Json.NotifyUserInfo>.ToJson(request);

                String jsonresponse = "";
                if (NotifyAndWaitForResult(inSession.ID, jsonrequest, ref jsonresponse))
                {
                    // The reply is the JSON the engine passed to Invoke with the UserInfo code, so
                    // it is read with the same UserInfoRequest type.
                    Json.UserInfoRequest response = Json.Serializer<Json.UserInfoRequest>.FromJson(jsonresponse);
                    ret = response.success;
                    if (ret)
                    {
                        outAuthTypes = response.auth_types;
                    }
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                log.Debug("GetUserInfo (" + inSession.ID + "): Caught exception: " + ex.ToString());
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Asks the engine to check a user name with a password or public key. On success it fills
        /// the out parameters with the root path, the three file permissions and, when requested,
        /// five mailbox mappings. Blocks the same way as GetUserInfo.
        /// </summary>
        public static bool LoginUser(SSHSession inSession, string inUserName, string inPassword, string inPublicKey, ref string outRootPath, ref bool outCanSendFiles, ref bool outCanReceiveFiles, ref bool outCanReplaceFiles, ref bool outMapMailboxes, ref List<MailboxMapping> outMailboxMap, ref bool outForceDisconnect)
        {
            log.Debug("LoginUser (" + inSession.ID + ") user: " + inUserName);
            bool ret = false;
            try
            {
                // Generate request to authenticate user credentials
                Json.NotifyLoginUser request = new Json.NotifyLoginUser();
                request.session_id = inSession.ID;
                request.user_name = inUserName;
                request.password = inPassword;
                request.public_key = inPublicKey;
                String jsonrequest = Json.Serializer<Json.NotifyLoginUser>.ToJson(request);

                String jsonresponse = "";
                if (NotifyAndWaitForResult(inSession.ID, jsonrequest, ref jsonresponse))
                {
                    Json.LoginUserRequest response = Json.Serializer<Json.LoginUserRequest>.FromJson(jsonresponse);
                    // Taken from the reply whether or not the login succeeded, so a refusal can
                    // come with or without a disconnect order.
                    outForceDisconnect = response.force_disconnect;
                    // If a later line throws, the catch sets ret back to false, but out values
                    // assigned before the failure keep their new values.
                    ret = response.success;
                    if (ret)
                    {
                        outRootPath = response.root_path;
                        outCanSendFiles = response.can_send_files;
                        outCanReceiveFiles = response.can_receive_files;
                        outCanReplaceFiles = response.can_replace_files;                        
                        outMapMailboxes = response.map_mailboxes;
                        // The five mappings are appended in a fixed order to the caller's list,
                        // which must already exist. A null list or a missing mapping object
                        // throws, and the catch turns that into a failed login with a forced
                        // disconnect.
                        if (outMapMailboxes)
                        {
                            log.Debug("LoginUser (" + inSession.ID + ") mappings: " + response.to_send_mapping + ", " + response.sent_mapping + ", " + response.received_mapping + ", " + response.to_be_forwarded_mapping + ", " + response.cannot_be_sent_mapping);
                            // Flag triples by position: to_send, sent and to_be_forwarded get
                            // (true, false, false), received gets (true, true, false), and
                            // cannot_be_sent gets (false, false, true).
                            outMailboxMap.Add(new MailboxMapping(response.to_send_mapping.disk_name, response.to_send_mapping.client_name, true, false, false));
                            outMailboxMap.Add(new MailboxMapping(response.sent_mapping.disk_name, response.sent_mapping.client_name, true, false, false));
                            outMailboxMap.Add(new MailboxMapping(response.received_mapping.disk_name, response.received_mapping.client_name, true, true, false));
                            outMailboxMap.Add(new MailboxMapping(response.to_be_forwarded_mapping.disk_name, response.to_be_forwarded_mapping.client_name, true, false, false));
                            outMailboxMap.Add(new MailboxMapping(response.cannot_be_sent_mapping.disk_name, response.cannot_be_sent_mapping.client_name, false, false, true));
                        }
                    }
                }
                else
                {
                    ret = false;
                    // No reply, a timeout or no connected engine all refuse the login and request
                    // a disconnect.
                    outForceDisconnect = true;
                }
            }
            catch (Exception ex)
            {
                log.Debug("LoginUser (" + inSession.ID + "): Caught exception: " + ex.ToString());
                ret = false;
                outForceDisconnect = true;
            }

            return ret;
        }
    }
}
