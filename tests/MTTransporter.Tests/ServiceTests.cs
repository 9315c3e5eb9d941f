/*
 * Tests of the transporter's service layer: settings loading, the hosted SOAP endpoint and its
 * WSDL, engine takeover, listener start and stop, service shutdown and the installer. Most tests
 * share a running host through the Engine helper and open SFTP listeners through the Sftp helper,
 * then check what the engine is told. The takeover test replaces the service's private static
 * callback with a stalling proxy, so it restores a working engine connection before it ends.
 * StopTests closes the shared host, so it sits in its own xUnit collection.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using LorlaVik.MTTransporter.Json;
using Xunit;

namespace LorlaVik.MTTransporter.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Counts any SocketException from a loopback connect as refused, not only a refusal; a
        /// successful connect is closed at once and gives false.
        /// </summary>
        public static bool Refused(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        [Fact]
        public void SettingsComeFromTheIniBesideTheProgramWithDefaultsWithoutIt()
        {
            Settings settings = new Settings();
            try
            {
                // The first line is a comment, and the two keys differ in case and spacing, so the
                // parser is expected to skip comments, match keys without regard to case and trim
                // around '='; "localhost" is read back upper-cased.
                File.WriteAllText(Service.Ini, "; comment\ntransporter_soap_address=localhost:9100\nENGINE_CALLBACK_TIMEOUT = 7\n");
                Assert.True(settings.LoadSettings());
                Assert.Equal("LOCALHOST", settings.SOAPBindingAddress);
                Assert.Equal(9100, settings.SOAPBindingPort);
                Assert.Equal(7, settings.EngineCallbackTimeout);

                File.WriteAllText(Service.Ini, "TRANSPORTER_SOAP_ADDRESS=nocolon\nENGINE_CALLBACK_TIMEOUT=99999\n");
                Assert.False(settings.LoadSettings());
                Assert.Equal("127.0.0.1", settings.SOAPBindingAddress);

                // With no ini file at all, loading still succeeds and yields port 8002 and a 30
                // second timeout.
                File.Delete(Service.Ini);
                Assert.True(settings.LoadSettings());
                Assert.Equal(8002, settings.SOAPBindingPort);
                Assert.Equal(30, settings.EngineCallbackTimeout);
            }
            finally
            {
                // Writes the shipped ini text back so later tests read the normal settings again.
                File.WriteAllText(Service.Ini, Service.IniText);
            }
        }

        [Fact]
        public void StartLogsThroughTheShippedConfigurationAndEndsAtTheLicence()
        {
            string program = Globals.GetApplicationPath() + "/LorlaVikMTTransporter.exe";
            // Runs the built program under mono-service in the foreground with a lock file in a
            // fresh directory, capturing both output streams.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Sftp.NewRoot() + "lock " + program)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Sftp.Client service = new Sftp.Client(Process.Start(start));
            // Waits for the service process to end; the run is expected to log its start and then
            // exit with a nonzero code once the licence key is refused.
            string output = service.Wait();
            Assert.Matches(@"INFO .*TransporterService - Starting MTTransporter", output);
            Assert.Contains("licence key refused", output);
            Assert.NotEqual(0, service.Process.ExitCode);
        }

        [Fact]
        public void ANewEngineTakesOverListenersAndNotifications()
        {
            int port = Sftp.Listen(new TestUser());
            NotifySessionDied died = null;
            ManualResetEvent received = new ManualResetEvent(false);
            // The second engine's callback deserializes each notification as NotifySessionDied and
            // signals the waiting test.
            MTTransporterCallback callback = new MTTransporterCallback(json =>
            {
                died = Serializer<NotifySessionDied>.FromJson(json);
                received.Set();
            });
            MTTransporterClient other = null;
            try
            {
                // Connects a second client with its own callback to the same service address; the
                // assertions below check what changes once this client has taken over.
                Assert.True(Engine.Connect(() =>
                {
                    other = new MTTransporterClient(new InstanceContext(callback), new NetTcpBinding(), new EndpointAddress(Service.Address));
                    other.Open();
                    return true;
                }, () => other));
                // Starts empty because Invoke takes the response by ref.
                string response = "";
                StopListenRequest stop = new StopListenRequest();
                stop.session_id = "other";
                Assert.True(other.Invoke(Serializer<StopListenRequest>.ToJson(stop), ref response));
                // After the takeover the port opened by the first engine's listener refuses
                // connections.
                Assert.True(Refused(port));
                // The taken-over engine's listener is gone; what the new engine starts reports to it.
                Assert.True(other.Invoke(Sftp.StartListenJson("other", port), ref response));
                Assert.True(other.Invoke(Serializer<StopListenRequest>.ToJson(stop), ref response));
                // Bounds the wait for the SessionDied notification at 10 seconds; it must reach
                // the new engine, while the first engine's record gets none for "other".
                Assert.True(received.WaitOne(10000));
                Assert.Equal("other", died.session_id);
                Assert.Empty(Engine.All<NotifySessionDied>(MessageCode.SessionDied).FindAll(n => n.session_id == "other"));
            }
            finally
            {
                // Aborts the second client and reconnects the test engine, so the tests after this
                // one talk to the normal engine again.
                other?.Abort();
                Engine.Connect(MTTransporterClientContainer.Reconnect);
            }

            // A send to the replaced engine that fails only after the takeover leaves the new
            // engine's channel and listeners alone.
            StalledCallback stalled = new StalledCallback();
            StopListenRequest stopOld = new StopListenRequest();
            stopOld.session_id = "listener" + Sftp.Listen(new TestUser());
            // Swaps the service's private static callback for the stalling proxy, so the next
            // Notify blocks inside StalledCallback.Invoke.
            typeof(MTTransporterSvc).GetField("s_Callback", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, stalled.GetTransparentProxy());
            Engine.Invoke(Serializer<StopListenRequest>.ToJson(stopOld));
            // Once Sending is set, a notification to the replaced engine is held; the reconnect
            // and the new listener then happen while that send is stuck.
            Assert.True(stalled.Sending.WaitOne(10000));
            Assert.True(Engine.Connect(MTTransporterClientContainer.Reconnect));
            port = Sftp.Listen(new TestUser());
            // Releasing the send makes it fail with a TimeoutException after the takeover; the pwd
            // run shows the new listener still serves SFTP.
            stalled.Release.Set();
            Assert.Contains("Remote working directory", Sftp.Run(port, "pwd"));
        }

        /// <summary>
        /// An engine's callback channel whose send stalls until released, then times out.
        /// </summary>
        private class StalledCallback : RealProxy
        {
            /// <summary>
            /// Sending reports that a Notify has begun; Release lets it finish. Release is never
            /// reset, so after the first release later Notify calls return at once.
            /// </summary>
            public readonly ManualResetEvent Sending = new ManualResetEvent(false), Release = new ManualResetEvent(false);

            public StalledCallback() : base(typeof(IMTTransporterCallback))
            {
            }

            /// <summary>
            /// Calls other than Notify get an empty return message with no out arguments. A Notify
            /// blocks until released and then comes back as a thrown TimeoutException.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                if (call.MethodName != "Notify")
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
                Sending.Set();
                Release.WaitOne();
                return new ReturnMessage(new System.TimeoutException(), call);
            }
        }

        [Fact]
        public void StartAndStopListenAnswerTheEngine()
        {
            int port = Sftp.Listen(new TestUser());
            Assert.Contains("Welcome listener" + port, Sftp.Run(port, "pwd"));
            // Reusing an active listener ID is refused. The ports are offset by 1000 so they do
            // not clash with the listener under test.
            Assert.Contains("duplicate listener ID", Sftp.StartListen("listener" + port, port + 1000));
            // An unknown interface fails with a nonempty error_msg; the same ID then starts on the
            // default interface, so a failed start does not keep its ID.
            Assert.Matches("\"error_msg\":\".+\",\"success\":false", Sftp.StartListen("bad-interface", port + 1000, "no-such-interface"));
            Assert.Contains("\"success\":true", Sftp.StartListen("bad-interface", port + 1000));

            StopListenRequest stop = new StopListenRequest();
            stop.session_id = "listener" + port;
            Assert.Contains("\"success\":true", Engine.Invoke(Serializer<StopListenRequest>.ToJson(stop)));
            // Waits for the listener's SessionDied notification before checking that its port now
            // refuses connections.
            Engine.WaitFor<NotifySessionDied>(MessageCode.SessionDied, n => n.session_id == "listener" + port);
            Assert.True(Refused(port));
        }

        [Fact]
        public void AHostKeyThatDoesNotLoadEndsEachConnection()
        {
            TestUser user = new TestUser();
            int port = Sftp.Listen(user);
            // The start itself succeeds with a wrong passphrase; the host key problem only shows
            // when a client connects.
            Assert.Contains("\"success\":true", Sftp.StartListen("wrong-passphrase", port + 2000, passphrase: "wrong"));
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port + 2000, "pwd"));
            // The connection is still announced with IncomingCall and then ends with a nonempty
            // SessionDied reason, and the sftp client never reaches a working directory.
            string sessionId = Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall, n => n.listener_id == "wrong-passphrase").session_id;
            Assert.NotEqual("", Engine.WaitFor<NotifySessionDied>(MessageCode.SessionDied, n => n.session_id == sessionId).reason);
        }

        [Fact]
        public void InvokeAnswersNothingForAWrongTypeTagOrAnUnknownCode()
        {
            Sftp.Listen(new TestUser());
            string response = "";
            MTTransporterClient client = MTTransporterClientContainer.GetClientInstance();
            // A Response tag, an unknown code and text that is not JSON each make Invoke return
            // false.
            Assert.False(client.Invoke("{\"code\":\"StartListen\",\"type\":\"Response\",\"version\":\"1\"}", ref response));
            Assert.False(client.Invoke("{\"code\":\"NoSuchCode\",\"type\":\"Request\",\"version\":\"1\"}", ref response));
            Assert.False(client.Invoke("not json", ref response));
        }

        [Fact]
        public void TheWsdlIsServedOverHttpOnTheNextPort()
        {
            Assert.Equal(CommunicationState.Opened, Engine.Host.State);
            // Fetches the WSDL with the ?wsdl query and expects the Invoke operation and the
            // service address in it.
            string wsdl = new System.Net.WebClient().DownloadString(Service.Wsdl(Service.Port) + "?wsdl");
            Assert.Contains("operation name=\"Invoke\"", wsdl);
            Assert.Contains(Service.Address, wsdl);
        }

        [Fact]
        public void InstallerRegistersTheServiceUnderItsAssemblyTitle()
        {
            Installer installer = new TransporterServiceInstaller();
            // Relies on the order of the installers: first the process installer running as
            // LocalSystem, then the service installer.
            Assert.Equal(ServiceAccount.LocalSystem, ((ServiceProcessInstaller)installer.Installers[0]).Account);
            ServiceInstaller service = (ServiceInstaller)installer.Installers[1];
            Assert.Equal("LorlaVikMTTransporter", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another; this class is the only one shown
    /// in the "Stop" collection.
    /// </summary>
    [Collection("Stop")]
    public class StopTests
    {
        [Fact]
        public void OnStopClosesTheHostListenersSessionsAndCallbackThread()
        {
            int port = Sftp.Listen(new TestUser());
            Sftp.Client client = Sftp.SlowUpload(port);
            // Waiting for LoginUser makes sure a logged-in session with an upload in progress
            // exists before the stop.
            Engine.WaitFor<NotifyLoginUser>(MessageCode.LoginUser);

            TransporterService service = new TransporterService();
            // Gives the new service instance the shared host through its private selfHost field,
            // so OnStop closes that host.
            typeof(TransporterService).GetField("selfHost", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, Engine.Host);
            typeof(TransporterService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);

            Assert.Equal(CommunicationState.Closed, Engine.Host.State);
            Assert.True(ServiceTests.Refused(port));
            client.Wait();
            Assert.NotEqual(0, client.Process.ExitCode);
            // Reads the service's private static callback thread and expects it to end within 10
            // seconds of the stop.
            Thread callbackThread = (Thread)typeof(MTTransporterSvc).GetField("s_CallbackThread", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.True(callbackThread.Join(10000));
        }
    }
}
