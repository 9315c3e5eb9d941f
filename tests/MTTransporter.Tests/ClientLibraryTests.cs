/*
 * Tests the client library against the service that Harness hosts. Each test first starts a
 * listener for a new TestUser through Sftp.Listen, which also clears the recorded notifications.
 * The first test faults the channel behind the proxy, checks that the container drops its client,
 * and then reconnects. The second checks the reply to a RetrieveProgress request. The third waits
 * out the engine timeout to see pings counted, not recorded, then runs an sftp session and waits
 * for its IncomingCall notification.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using LorlaVik.MTTransporter.Json;
using Xunit;

namespace LorlaVik.MTTransporter.Tests
{
    /// <summary>
    /// The engine-side library, MTTransporter.
    /// </summary>
    public class ClientLibraryTests
    {
        [Fact]
        public void AFaultedClientIsDroppedUntilReconnect()
        {
            Sftp.Listen(new TestUser());
            MTTransporterClient client = MTTransporterClientContainer.GetClientInstance();
            // Mono's channel does not fault when the link breaks (a call just times out), so the
            // channel behind the proxy is faulted directly. Mono's channel then complains that
            // its own OnFaulted skips the base class, after raising Faulted.
            object proxy = RemotingServices.GetRealProxy(client.InnerChannel);
            // The channel is taken to be the first private field of the proxy whose value is a
            // CommunicationObject.
            object channel = proxy.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(f => f.GetValue(proxy)).First(v => v is CommunicationObject);
            try
            {
                // Fault is not public on CommunicationObject, so it is called by reflection, which
                // wraps the exception it throws in TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => typeof(CommunicationObject).GetMethod("Fault", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(channel, null));
                Assert.Null(MTTransporterClientContainer.GetClientInstance());
            }
            finally
            {
                // Reconnect runs in finally, so the later tests get a working client even when an
                // assert above fails.
                Assert.True(Engine.Connect(MTTransporterClientContainer.Reconnect));
            }
            Assert.Contains("\"success\":true", Engine.Invoke(Serializer<RetrieveProgressRequest>.ToJson(new RetrieveProgressRequest())));
        }

        [Fact]
        public void InvokeReturnsTheServiceResponse()
        {
            Sftp.Listen(new TestUser());
            string response = "";
            Assert.True(MTTransporterClientContainer.GetClientInstance().Invoke(Serializer<RetrieveProgressRequest>.ToJson(new RetrieveProgressRequest()), ref response));
            RetrieveProgressResponse progress = Serializer<RetrieveProgressResponse>.FromJson(response);
            Assert.True(progress.success);
            Assert.Empty(progress.session_progress);
        }

        [Fact]
        public void NotificationsReachTheHandlerAndPingsGoToPing()
        {
            int port = Sftp.Listen(new TestUser());
            int pings = Engine.Pings;
            // With Timeout at 5, this sleeps 6 seconds, so the service should ping the engine at
            // least once before the check.
            Thread.Sleep((Service.Timeout + 1) * 1000);
            Assert.True(Engine.Pings > pings);
            Assert.Empty(Engine.All<NotifyPing>(MessageCode.Ping));

            // Run waits for sftp to exit, and WaitFor also scans notifications recorded before it
            // is called, so the IncomingCall from this session is found.
            Sftp.Run(port, "pwd");
            Assert.NotNull(Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall));
        }
    }
}
