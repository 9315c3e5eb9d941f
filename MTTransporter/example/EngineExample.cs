/*
 * Drives the transporter service from the console: each request is a JSON string sent through the
 * same client's Invoke, with its response printed. Notifications arrive on the callback passed to
 * Initialize, and the ones that need an answer are answered with further Invoke calls, so logins
 * succeed only for the user and password on the command line.
 */
using System;
using System.Net;
using LorlaVik.MTTransporter.Json;

namespace LorlaVik.MTTransporter.Example
{
    /// <summary>
    /// Does the engine's part for one user given on the command line: starts a listener, answers
    /// the service's UserInfo and LoginUser notifications and prints every notification. Lines on
    /// standard input: "progress", "disconnect SESSION_ID", "quit" (or end of input) stops the
    /// listener and exits.
    /// </summary>
    class EngineExample
    {
        private const string ListenerID = "example";
        private static string[] s_Args;

        static void Main(string[] args)
        {
            // Seven arguments are required; the eighth, the rights list, is optional.
            if (args.Length < 7)
            {
                Console.Error.WriteLine("usage: EngineExample.exe SERVICE_ADDRESS PORT HOST_KEY_FILE PASSPHRASE USER PASSWORD ROOT_FOLDER [send,receive,replace]");
                Environment.Exit(2);
            }
            s_Args = args;
            MTTransporterClientContainer.Initialize(args[0], new NetworkCredential(), new MTTransporterCallback(OnNotification));
            StartListenRequest start = new StartListenRequest();
            start.session_id = ListenerID;
            start.port = int.Parse(args[1]);
            // The listener binds to the loopback interface only, so SSH clients have to run on
            // this machine.
            start.listen_interface = "127.0.0.1";
            start.welcome_banner = "Welcome to MTTransporter\n";
            start.host_private_key = args[2];
            start.host_private_key_passphrase = args[3];
            // The listener starts under ListenerID, and the stop request at the end uses the same
            // ID.
            Invoke(Serializer<StartListenRequest>.ToJson(start));
            string line;
            // Ends on end of input as well as on "quit", so a piped file of commands also stops
            // the listener; lines matching no command are ignored.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line == "progress")
                    Invoke(Serializer<RetrieveProgressRequest>.ToJson(new RetrieveProgressRequest()));
                else if (line.StartsWith("disconnect "))
                {
                    DisconnectSessionRequest disconnect = new DisconnectSessionRequest();
                    // Everything after "disconnect " is the ID, spaces included: "disconnect s1"
                    // asks for session "s1".
                    disconnect.session_id = line.Substring("disconnect ".Length);
                    Invoke(Serializer<DisconnectSessionRequest>.ToJson(disconnect));
                }
            }
            StopListenRequest stop = new StopListenRequest();
            stop.session_id = ListenerID;
            Invoke(Serializer<StopListenRequest>.ToJson(stop));
        }

        private static void Invoke(string request)
        {
            string response = "";
            MTTransporterClientContainer.GetClientInstance().Invoke(request, ref response);
            Console.WriteLine("response: " + response);
        }

        private static void OnNotification(string json)
        {
            Console.WriteLine("notification: " + json);
            // Every notification parses as NotifyLoginUser; fields it does not carry stay empty.
            NotifyLoginUser notification = Serializer<NotifyLoginUser>.FromJson(json);
            if (notification.code == MessageCode.UserInfo)
            {
                UserInfoRequest answer = new UserInfoRequest();
                answer.session_id = notification.session_id;
                // Only the configured name is known, and password is the only method offered for
                // it.
                answer.success = notification.user_name == s_Args[4];
                answer.auth_types = "password";
                Invoke(Serializer<UserInfoRequest>.ToJson(answer));
            }
            else if (notification.code == MessageCode.LoginUser)
            {
                // Rights are matched as substrings, so "send,receive,replace" grants all three,
                // while the default grants no replacing.
                string rights = s_Args.Length > 7 ? s_Args[7] : "send,receive";
                LoginUserRequest answer = new LoginUserRequest();
                answer.session_id = notification.session_id;
                // Both name and password have to match; the root folder and rights are sent even
                // when success is false.
                answer.success = notification.user_name == s_Args[4] && notification.password == s_Args[5];
                answer.root_path = s_Args[6];
                answer.can_send_files = rights.Contains("send");
                answer.can_receive_files = rights.Contains("receive");
                answer.can_replace_files = rights.Contains("replace");
                Invoke(Serializer<LoginUserRequest>.ToJson(answer));
            }
        }
    }
}
