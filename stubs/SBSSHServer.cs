// Stand-in for the SecureBlackbox library (namespace SBSSHServer): not the real library, only the
// members MTTransporter calls. The SSH protocol itself is handed on to Microsoft.DevTunnels.Ssh;
// only the "sftp" subsystem is served. See README.md.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;
using SBSSHCommon;

namespace SBSSHServer
{
    /// <summary>
    /// AuthType is one of the TElSSHServer.SSH_AUTH_TYPE_* values; Credential is the password, the
    /// keyboard-interactive answer or the public key ("ssh-rsa AAAA..."), empty for "none".
    /// </summary>
    public delegate void TSSHAuthAttemptEvent(object Sender, string Username, int AuthType, string Credential, ref bool Accept);

    public delegate void TSSHOpenSubsystemEvent(object Sender, TElSSHTunnelConnection Connection, string Subsystem);

    public delegate void TSSHErrorEvent(object Sender, int ErrorCode, string ErrorMessage);

    public delegate void TSSHNotifyEvent(object Sender);

    /// <summary>
    /// The server side of one SSH connection.
    /// </summary>
    public class TElSSHServer
    {
        public const int SSH_AUTH_TYPE_NONE = 0;
        public const int SSH_AUTH_TYPE_PUBLICKEY = 2;
        public const int SSH_AUTH_TYPE_PASSWORD = 4;
        public const int SSH_AUTH_TYPE_KEYBOARD = 16;

        private static readonly MethodInfo s_SendMessage = typeof(SshSession).GetMethod("SendMessageAsync", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly SshSessionConfiguration m_Config = new SshSessionConfiguration();
        private SshServerSession m_Session;
        private Stream m_Transport;
        private int m_BannerSent;
        private int m_Closed;
        // The connection itself plus each subsystem still being served; OnCloseConnection follows
        // when all have ended, as a connection's channels close before it does.
        private int m_Open = 1;

        public TElSSHServer()
        {
            // The algorithms that work under Mono as well as on Windows.
            m_Config.KeyExchangeAlgorithms.Clear();
            m_Config.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup16Sha512);
            m_Config.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup14Sha256);
            m_Config.PublicKeyAlgorithms.Clear();
            m_Config.PublicKeyAlgorithms.Add(SshAlgorithms.PublicKey.RsaWithSha512);
            m_Config.PublicKeyAlgorithms.Add(SshAlgorithms.PublicKey.RsaWithSha256);
            foreach (string name in new[] { "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521" })
                m_Config.PublicKeyAlgorithms.Add(new UncheckedKeyAlgorithm(name));
            m_Config.EncryptionAlgorithms.Clear();
            m_Config.EncryptionAlgorithms.Add(SshAlgorithms.Encryption.Aes256Ctr);
            m_Config.EncryptionAlgorithms.Add(SshAlgorithms.Encryption.Aes256Cbc);
            m_Config.HmacAlgorithms.Clear();
            m_Config.HmacAlgorithms.Add(SshAlgorithms.Hmac.HmacSha512Etm);
            m_Config.HmacAlgorithms.Add(SshAlgorithms.Hmac.HmacSha256Etm);
            m_Config.HmacAlgorithms.Add(SshAlgorithms.Hmac.HmacSha512);
            m_Config.HmacAlgorithms.Add(SshAlgorithms.Hmac.HmacSha256);
            AuthTypes = SSH_AUTH_TYPE_PUBLICKEY | SSH_AUTH_TYPE_PASSWORD | SSH_AUTH_TYPE_KEYBOARD;
        }

        /// <summary>
        /// Text sent to the client before authentication.
        /// </summary>
        public string Banner { get; set; } = "";

        public TElSSHKey HostKey { get; set; }

        /// <summary>
        /// The authentication methods offered to the client; it may change while the client
        /// authenticates, and the next refusal lists the new set.
        /// </summary>
        public int AuthTypes
        {
            get
            {
                int result = 0;
                foreach (string method in m_Config.AuthenticationMethods)
                    result |= MethodToAuthType(method);
                return result;
            }
            set
            {
                // "none" stays listed, or the package refuses it without asking OnAuthAttempt.
                m_Config.AuthenticationMethods.Clear();
                m_Config.AuthenticationMethods.Add(AuthenticationMethods.None);
                foreach (string method in new[] { AuthenticationMethods.PublicKey, AuthenticationMethods.KeyboardInteractive, AuthenticationMethods.Password })
                    if ((value & MethodToAuthType(method)) != 0)
                        m_Config.AuthenticationMethods.Add(method);
            }
        }

        public event TSSHAuthAttemptEvent OnAuthAttempt;
        public event TSSHOpenSubsystemEvent OnOpenSubsystem;
        public event TSSHErrorEvent OnError;
        public event TSSHNotifyEvent OnCloseConnection;

        /// <summary>
        /// Starts the SSH server on a connected transport and returns at once; the connection
        /// runs until either side closes it, then OnCloseConnection is raised once.
        /// </summary>
        public void Open(Stream Transport)
        {
            m_Transport = Transport;
            m_Session = new SshServerSession(m_Config, new TraceSource("SSHServer"));
            m_Session.Credentials = HostKey == null ? new SshServerCredentials() : new SshServerCredentials(HostKey.KeyPair);
            m_Session.Authenticating += (sender, e) => e.AuthenticationTask = AuthenticateAsync(e);
            m_Session.ChannelOpening += (sender, e) => e.Channel.Request += Channel_Request;
            m_Session.Closed += (sender, e) =>
            {
                if (e.Reason != SshDisconnectReason.None && e.Reason != SshDisconnectReason.ByApplication)
                    OnError?.Invoke(this, (int)e.Reason, e.Message ?? e.Exception?.Message);
                Closed();
            };
            Task.Run(async () =>
            {
                try
                {
                    await m_Session.ConnectAsync(Transport);
                }
                catch (Exception e)
                {
                    if (m_Closed == 0)
                        OnError?.Invoke(this, (int)SshDisconnectReason.ConnectionLost, e.Message);
                    Closed();
                }
            });
        }

        /// <summary>
        /// Disconnects the client; OnCloseConnection follows.
        /// </summary>
        public void Close()
        {
            if (m_Session == null)
                Closed();
            else
                m_Session.CloseAsync(SshDisconnectReason.ByApplication, "Disconnected by server").ContinueWith(close => Closed());
        }

        private void Closed()
        {
            if (Interlocked.Exchange(ref m_Closed, 1) != 0)
                return;
            m_Transport?.Dispose();
            Release();
        }

        private void Release()
        {
            if (Interlocked.Decrement(ref m_Open) == 0)
                OnCloseConnection?.Invoke(this);
        }

        private static int MethodToAuthType(string Method)
        {
            if (Method == AuthenticationMethods.PublicKey)
                return SSH_AUTH_TYPE_PUBLICKEY;
            if (Method == AuthenticationMethods.Password)
                return SSH_AUTH_TYPE_PASSWORD;
            return Method == AuthenticationMethods.KeyboardInteractive ? SSH_AUTH_TYPE_KEYBOARD : 0;
        }

        private async Task<ClaimsPrincipal> AuthenticateAsync(SshAuthenticatingEventArgs e)
        {
            if (Interlocked.Exchange(ref m_BannerSent, 1) == 0 && !string.IsNullOrEmpty(Banner))
                await (Task)s_SendMessage.Invoke(m_Session, new object[] { new BannerMessage(Banner), CancellationToken.None });
            int authType;
            string credential;
            switch (e.AuthenticationType)
            {
                case SshAuthenticationType.ClientNone:
                    authType = SSH_AUTH_TYPE_NONE;
                    credential = "";
                    break;
                case SshAuthenticationType.ClientPassword:
                    authType = SSH_AUTH_TYPE_PASSWORD;
                    credential = e.Password;
                    break;
                case SshAuthenticationType.ClientPublicKeyQuery:
                    // Any key the package can check may go on to prove itself; it is checked once
                    // it comes signed.
                    return e.PublicKey is UncheckedKeyAlgorithm.KeyBytes ? null : new ClaimsPrincipal();
                case SshAuthenticationType.ClientPublicKey:
                    authType = SSH_AUTH_TYPE_PUBLICKEY;
                    credential = e.PublicKey.KeyAlgorithmName + " " + e.PublicKey.GetPublicKeyBytes(e.PublicKey.KeyAlgorithmName).ToBase64();
                    break;
                case SshAuthenticationType.ClientInteractive:
                    if (e.InfoResponse == null)
                    {
                        e.InfoRequest = new AuthenticationInfoRequestMessage();
                        e.InfoRequest.AddPrompt("Password: ", false);
                        return null;
                    }
                    authType = SSH_AUTH_TYPE_KEYBOARD;
                    credential = e.InfoResponse.Responses.Count > 0 ? e.InfoResponse.Responses[0] : "";
                    break;
                default:
                    return null;
            }
            // The handler may wait on a slow party, so it runs off the session's message loop.
            bool accept = await Task.Run(() =>
            {
                bool result = false;
                OnAuthAttempt?.Invoke(this, e.Username, authType, credential, ref result);
                return result;
            });
            return accept ? new ClaimsPrincipal(new ClaimsIdentity("ssh")) : null;
        }

        private void Channel_Request(object sender, SshRequestEventArgs<ChannelRequestMessage> e)
        {
            if (e.RequestType != "subsystem")
                return;
            string subsystem = e.Request.ConvertTo<SubsystemRequestMessage>().Subsystem;
            if (subsystem != "sftp")
                return;
            SshChannel channel = (SshChannel)sender;
            e.IsAuthorized = true;
            // The subsystem starts only once the success reply has gone out.
            e.ResponseContinuation = response =>
            {
                Interlocked.Increment(ref m_Open);
                OnOpenSubsystem?.Invoke(this, new TElSSHTunnelConnection(channel, Release), subsystem);
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// A client key type the package cannot check. Listed so that such a key is refused on its
        /// own and the client goes on to its next key or method: the package would otherwise end
        /// the connection. It only holds the key's bytes.
        /// </summary>
        private class UncheckedKeyAlgorithm : PublicKeyAlgorithm
        {
            public UncheckedKeyAlgorithm(string Name) : base(Name, Name, "SHA256")
            {
            }

            public override IKeyPair CreateKeyPair() => new KeyBytes(KeyAlgorithmName);

            public override IKeyPair GenerateKeyPair(int? keySizeInBits) => throw new NotSupportedException();

            public override ISigner CreateSigner(IKeyPair keyPair) => throw new NotSupportedException();

            public override IVerifier CreateVerifier(IKeyPair keyPair) => throw new NotSupportedException();

            public class KeyBytes : IKeyPair
            {
                private Microsoft.DevTunnels.Ssh.Buffer m_Bytes;

                public KeyBytes(string Name)
                {
                    KeyAlgorithmName = Name;
                }

                public string KeyAlgorithmName { get; }

                public bool HasPrivateKey => false;

                public string Comment { get; set; }

                public void SetPublicKeyBytes(Microsoft.DevTunnels.Ssh.Buffer keyBytes) => m_Bytes = keyBytes;

                public Microsoft.DevTunnels.Ssh.Buffer GetPublicKeyBytes(string algorithmName) => m_Bytes;

                public void Dispose()
                {
                }
            }
        }

        private class SubsystemRequestMessage : ChannelRequestMessage
        {
            public string Subsystem { get; private set; }

            protected override void OnRead(ref SshDataReader reader)
            {
                base.OnRead(ref reader);
                Subsystem = reader.ReadString(Encoding.UTF8);
            }
        }

        /// <summary>
        /// SSH_MSG_USERAUTH_BANNER, which the SSH package has no type for.
        /// </summary>
        private class BannerMessage : AuthenticationMessage
        {
            private readonly string m_Text;

            public BannerMessage(string Text)
            {
                m_Text = Text;
            }

            public override byte MessageType => 53;

            protected override void OnWrite(ref SshDataWriter writer)
            {
                writer.Write(m_Text, Encoding.UTF8);
                writer.Write("", Encoding.ASCII);
            }
        }
    }
}
