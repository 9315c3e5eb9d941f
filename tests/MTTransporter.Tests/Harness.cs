/*
 * Shared test harness. It hosts the service over net.tcp, with metadata over HTTP, and connects
 * the client library as the engine. It records every notification and answers user lookups and
 * logins for the current TestUser. It also runs OpenSSH's sftp against listeners started through
 * the service. Engine's static constructor writes the ini, loads the settings, opens the host and
 * connects on the first use of Engine. Engine's User, Silent and notification list are shared
 * statics, so tests run one at a time, and the collection named Stop runs last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using LorlaVik.MTTransporter.Json;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LorlaVik.MTTransporter.Tests.StopLast", "MTTransporter.Tests")]

namespace LorlaVik.MTTransporter.Tests
{
    /// <summary>
    /// The service hosted the way TransporterService.OnStart hosts it after the licence call, with
    /// settings from an mtTransporter.ini beside the program: a short engine timeout for the tests.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// The ini written from IniText names this port, and Engine hosts on the port the loaded
        /// settings give back, so Address points at that host.
        /// </summary>
        public const int Port = 18002;
        /// <summary>
        /// Written to the ini as ENGINE_CALLBACK_TIMEOUT, in seconds; the ping test sleeps Timeout
        /// + 1 seconds.
        /// </summary>
        public const int Timeout = 5;
        public static readonly string Address = Url(Port) + "/MTTransporterService";
        public static readonly string Ini = Globals.GetApplicationPath() + "/mtTransporter.ini";
        public static readonly string IniText = "TRANSPORTER_SOAP_ADDRESS=127.0.0.1:" + Port + "\nENGINE_CALLBACK_TIMEOUT=" + Timeout + "\n";

        public static string Url(int port)
        {
            return "net.tcp://127.0.0.1:" + port + "/LorlaVik/MTTransporterSvc";
        }

        public static string Wsdl(int port)
        {
            // Metadata is served over HTTP on the next port up, for example 18003 for 18002, so
            // that port must be free as well.
            return "http://127.0.0.1:" + (port + 1) + "/LorlaVik/MTTransporterSvc";
        }

        public static ServiceHost Host(int port)
        {
            ServiceHost host = new ServiceHost(typeof(MTTransporterSvc), new Uri(Url(port)));
            NetTcpBinding binding = new NetTcpBinding();
            // A receive timeout of MaxValue stops the binding from closing the engine's session
            // while it is idle.
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            host.AddServiceEndpoint(typeof(IMTTransporter), binding, "MTTransporterService");
            System.ServiceModel.Description.ServiceMetadataBehavior smb = new System.ServiceModel.Description.ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            smb.HttpGetUrl = new Uri(Wsdl(port));
            host.Description.Behaviors.Add(smb);
            host.Open();
            return host;
        }

    }

    /// <summary>
    /// The engine's part, through the 001 library: it records every notification and answers
    /// UserInfo and LoginUser for User, unless Silent.
    /// </summary>
    public static class Engine
    {
        public static readonly ServiceHost Host;
        private static readonly List<string> s_Notifications = new List<string>();
        public static TestUser User = new TestUser();
        /// <summary>
        /// When true, notifications are still recorded but not answered; Listen sets it back to
        /// false.
        /// </summary>
        public static bool Silent;
        /// <summary>
        /// Ping raises the count with Interlocked, because it can run on another thread than the
        /// test that reads Pings.
        /// </summary>
        public static int Pings;

        private class Callback : MTTransporterCallback
        {
            public Callback() : base(OnNotification)
            {
            }

            public override bool Ping()
            {
                Interlocked.Increment(ref Pings);
                return true;
            }
        }

        static Engine()
        {
            // The ini is written before LoadSettings, so the settings give the test port and the
            // short timeout.
            File.WriteAllText(Service.Ini, Service.IniText);
            Globals.Settings.LoadSettings();
            Host = Service.Host(Globals.Settings.SOAPBindingPort);
            // When no client is given, a connect that hangs is ended by aborting the container's
            // client instance.
            Assert.True(Connect(() => MTTransporterClientContainer.Initialize(Service.Address, new NetworkCredential(), new Callback())));
        }

        /// <summary>
        /// Runs a connect through the 001 library; client is the channel it opens, the library's
        /// own unless named. Under load, Mono 6.8's net.tcp listener sometimes loses a connection
        /// it has accepted, and the client, whose Open has no time limit under Mono, then waits
        /// for the service's greeting forever. Such a client is aborted and the connect run again.
        /// </summary>
        public static bool Connect(Func<bool> connect, Func<ICommunicationObject> client = null)
        {
            while (true)
            {
                System.Threading.Tasks.Task<bool> connecting = System.Threading.Tasks.Task.Run(connect);
                // A connect still running after 10000 ms is treated as hung.
                if (connecting.Wait(10000))
                    return connecting.Result;
                (client == null ? MTTransporterClientContainer.GetClientInstance() : client()).Abort();
                try
                {
                    // The code waits for the aborted attempt to end, so two connects never
                    // overlap. Its failure, wrapped in AggregateException, is dropped, and the
                    // loop starts a new attempt.
                    connecting.Wait();
                }
                catch (AggregateException)
                {
                }
            }
        }

        public static void OnNotification(string json)
        {
            lock (s_Notifications)
            {
                s_Notifications.Add(json);
                // PulseAll wakes every WaitFor blocked on the list so that it scans the list
                // again.
                Monitor.PulseAll(s_Notifications);
            }
            // Every notification is parsed as NotifyLoginUser, whose code, session_id, user_name,
            // password and public_key serve both the UserInfo and the LoginUser answers.
            NotifyLoginUser notification = Serializer<NotifyLoginUser>.FromJson(json);
            // Silent is checked only after the notification is recorded, so WaitFor and All still
            // see the notifications that go unanswered.
            if (Silent)
                return;
            if (notification.code == MessageCode.UserInfo)
            {
                UserInfoRequest answer = new UserInfoRequest();
                answer.session_id = notification.session_id;
                // success is true only when the name asked about is User.Name; auth_types is sent
                // either way.
                answer.success = notification.user_name == User.Name;
                answer.auth_types = User.AuthTypes;
                Invoke(Serializer<UserInfoRequest>.ToJson(answer));
            }
            else if (notification.code == MessageCode.LoginUser)
            {
                // User.Login itself is the answer object, so the root and rights set by the
                // TestUser constructor go out with it, and session_id and success are overwritten
                // on each login.
                LoginUserRequest answer = User.Login;
                answer.session_id = notification.session_id;
                // A login succeeds when the name matches and either the password or the public key
                // matches.
                answer.success = notification.user_name == User.Name && (notification.password == User.Password || notification.public_key == User.PublicKey);
                Invoke(Serializer<LoginUserRequest>.ToJson(answer));
            }
        }

        public static string Invoke(string request)
        {
            string response = "";
            // The call must succeed; the response JSON is left for the caller to check.
            Assert.True(MTTransporterClientContainer.GetClientInstance().Invoke(request, ref response));
            return response;
        }

        /// <summary>
        /// The first notification of that code, sent from now on, that matches.
        /// </summary>
        public static T WaitFor<T>(string code, Func<T, bool> match = null, int seconds = 20) where T : Message
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (s_Notifications)
            {
                while (true)
                {
                    // The list is scanned from its start, so it includes notifications recorded
                    // before this call; only Clear, which Listen calls, empties it.
                    foreach (string json in s_Notifications)
                    {
                        T notification = Serializer<T>.FromJson(json);
                        if (notification.code == code && (match == null || match(notification)))
                        {
                            // The match is removed so that it is returned only once. The method
                            // returns at once, so the enumerator is never advanced after the list
                            // changes.
                            s_Notifications.Remove(json);
                            return notification;
                        }
                    }
                    TimeSpan left = end - DateTime.Now;
                    // Once the deadline has passed, the test fails with a message that names the
                    // code.
                    Assert.True(left > TimeSpan.Zero, "no " + code + " notification");
                    // Wait releases the lock until OnNotification pulses or the time left runs
                    // out; then the whole list is scanned again.
                    Monitor.Wait(s_Notifications, left);
                }
            }
        }

        /// <summary>
        /// The notifications of that code recorded so far, left in place.
        /// </summary>
        public static List<T> All<T>(string code) where T : Message
        {
            lock (s_Notifications)
                return s_Notifications.Select(json => Serializer<T>.FromJson(json)).Where(notification => notification.code == code).ToList();
        }

        public static void Clear()
        {
            lock (s_Notifications)
                s_Notifications.Clear();
        }
    }

    /// <summary>
    /// The collection "Stop" runs last: it stops the service that the others use.
    /// </summary>
    public class StopLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy on a bool puts false before true, and OrderBy is stable, so Stop sorts last
            // while the other collections keep their order.
            return testCollections.OrderBy(collection => collection.DisplayName == "Stop");
        }
    }

    public class TestUser
    {
        public string Name = "alice";
        public string Password = "pw1";
        public string PublicKey = Keys.UserPublicKey;
        public string AuthTypes = "password publickey";
        public LoginUserRequest Login = new LoginUserRequest();

        /// <summary>
        /// Unless a root is given, each user gets a new empty temporary root; sending, receiving
        /// and replacing files are allowed by default.
        /// </summary>
        public TestUser(string root = null, bool send = true, bool receive = true, bool replace = true)
        {
            Login.root_path = root ?? Sftp.NewRoot();
            Login.can_send_files = send;
            Login.can_receive_files = receive;
            Login.can_replace_files = replace;
        }
    }

    public static class Keys
    {
        public static readonly string Folder = Sftp.NewRoot();
        public static readonly string HostKey = Folder + "hostkey";
        public static readonly string UserKey = Folder + "userkey";
        public static readonly string Ed25519Key = Folder + "ed25519key";
        public const string Passphrase = "secret";
        public static readonly string UserPublicKey;

        static Keys()
        {
            // Only the host key is encrypted, as a PEM RSA key with Passphrase; StartListenJson
            // sends the same Passphrase by default. The user and ed25519 keys have empty
            // passphrases.
            Sftp.Exec("ssh-keygen", "-q -m PEM -t rsa -b 2048 -N " + Passphrase + " -f " + HostKey);
            Sftp.Exec("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + UserKey);
            Sftp.Exec("ssh-keygen", "-q -t ed25519 -N \"\" -f " + Ed25519Key);
            string[] publicKey = File.ReadAllText(UserKey + ".pub").Split(' ');
            // A .pub line is the key type, the base64 key and a comment; only the first two parts
            // are kept.
            UserPublicKey = publicKey[0] + " " + publicKey[1];
        }
    }

    /// <summary>
    /// A listener started through Invoke, and OpenSSH's sftp client run against it.
    /// </summary>
    public static class Sftp
    {
        /// <summary>
        /// Each Listen takes the next port, starting at 22300, so no two listeners in a run share a
        /// port.
        /// </summary>
        private static int s_NextPort = 22300;
        public const string NoKey = "-oPubkeyAuthentication=no";

        public static string NewRoot()
        {
            // The trailing slash lets callers append a file name directly, as in Folder +
            // "hostkey".
            string root = Path.Combine(Path.GetTempPath(), "mt-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(root);
            return root;
        }

        public static string StartListen(string id, int port, string listenInterface = "127.0.0.1", string passphrase = Keys.Passphrase)
        {
            return Engine.Invoke(StartListenJson(id, port, listenInterface, passphrase));
        }

        public static string StartListenJson(string id, int port, string listenInterface = "127.0.0.1", string passphrase = Keys.Passphrase)
        {
            StartListenRequest request = new StartListenRequest();
            request.session_id = id;
            request.port = port;
            request.listen_interface = listenInterface;
            request.welcome_banner = "Welcome " + id + "\n";
            request.host_private_key = Keys.HostKey;
            request.host_private_key_passphrase = passphrase;
            return Serializer<StartListenRequest>.ToJson(request);
        }

        /// <summary>
        /// Starts a listener for the user and returns its port.
        /// </summary>
        public static int Listen(TestUser user)
        {
            Engine.Silent = false;
            Engine.User = user;
            Engine.Clear();
            // The session id is "listener" plus the port, for example listener22300.
            int port = s_NextPort++;
            Assert.Contains("\"success\":true", StartListen("listener" + port, port));
            return port;
        }

        /// <summary>
        /// Runs the commands (one a line) in one sftp session and returns all it printed.
        /// </summary>
        public static string Run(int port, string commands, string password = "pw1", string options = NoKey, string user = "alice")
        {
            return Start(port, commands, password, options, user).Wait();
        }

        public static Client Start(int port, string commands, string password = "pw1", string options = NoKey, string user = "alice", string limit = "")
        {
            // limit comes first, for example "-l 400" from SlowUpload. Host key checks are turned
            // off because each run makes a new host key. The default NoKey option turns off public
            // key login, so the password is used.
            string sftp = limit + " -oStrictHostKeyChecking=no -oUserKnownHostsFile=/dev/null " + options + " -P " + port + " " + user + "@127.0.0.1";
            // With a password the command is "sshpass -p pw1 sftp ..." and sshpass types the
            // password. With null, sftp runs alone, so the options must supply a way to log in,
            // such as a key.
            Process process = Process.Start(new ProcessStartInfo(password == null ? "sftp" : "sshpass", (password == null ? "" : "-p " + password + " sftp ") + sftp)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Client starts draining stdout and stderr before the commands are written, so sftp
            // cannot block on a full pipe.
            Client client = new Client(process);
            // The commands are followed by bye, and stdin is then closed, so the session ends even
            // if a command fails.
            process.StandardInput.Write(commands + "\nbye\n");
            process.StandardInput.Close();
            return client;
        }

        /// <summary>
        /// A bandwidth-limited upload of big.bin, which keeps its session busy for seconds.
        /// </summary>
        public static Client SlowUpload(int port)
        {
            string local = NewRoot() + "big.bin";
            // 400000 bytes is 3.2 Mbit, and sftp's -l limit is in Kbit/s, so at 400 the upload
            // takes about 8 seconds.
            File.WriteAllBytes(local, new byte[400000]);
            return Start(port, "put " + local + " big.bin", limit: "-l 400");
        }

        public class Client
        {
            public readonly Process Process;
            private readonly System.Threading.Tasks.Task<string> m_Output, m_Error;

            public Client(Process process)
            {
                Process = process;
                // Both streams are read to the end asynchronously from the start, so the output is
                // complete once the process exits.
                m_Output = process.StandardOutput.ReadToEndAsync();
                m_Error = process.StandardError.ReadToEndAsync();
            }

            public string Wait()
            {
                // The test fails if the process is still running after 60 seconds; otherwise
                // stdout and stderr are returned joined.
                Assert.True(Process.WaitForExit(60000), "sftp did not end");
                return m_Output.Result + m_Error.Result;
            }
        }

        public static string Exec(string program, string arguments)
        {
            Client client = new Client(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }));
            string output = client.Wait();
            // A nonzero exit code fails the test, with the program's output in the message.
            Assert.True(client.Process.ExitCode == 0, program + ": " + output);
            return output;
        }
    }
}
