// Stand-in for the SecureBlackbox library (namespace SBSSHCommon): not the real library, only the
// members MTTransporter calls. See README.md.
using System;
using System.IO;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SBSSHCommon
{
    /// <summary>
    /// One SSH channel on which a subsystem runs; its data flows through Stream.
    /// </summary>
    public class TElSSHTunnelConnection
    {
        internal TElSSHTunnelConnection(SshChannel Channel, Action Ended)
        {
            Stream = new SshStream(Channel);
            this.Ended = Ended;
        }

        internal Stream Stream { get; }

        /// <summary>
        /// Called once the subsystem served on this channel has ended.
        /// </summary>
        internal Action Ended { get; }

        public void Close()
        {
            Stream.Dispose();
        }
    }

    /// <summary>
    /// An RSA host key read from a PEM private key file (PKCS#1 or PKCS#8, encrypted or not).
    /// </summary>
    public class TElSSHKey
    {
        internal IKeyPair KeyPair { get; private set; }

        /// <summary>
        /// Returns 0 on success; 1 when the file cannot be read; 2 when the passphrase is wrong or
        /// the file holds no RSA private key.
        /// </summary>
        public int LoadPrivateKey(string FileName, string Passphrase)
        {
            string pem;
            try
            {
                pem = File.ReadAllText(FileName);
            }
            catch (Exception)
            {
                return 1;
            }
            try
            {
                object key = new PemReader(new StringReader(pem), new PasswordFinder(Passphrase)).ReadObject();
                if (key is AsymmetricCipherKeyPair)
                    key = ((AsymmetricCipherKeyPair)key).Private;
                Rsa.KeyPair keyPair = new Rsa.KeyPair();
                keyPair.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key));
                KeyPair = keyPair;
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        private class PasswordFinder : IPasswordFinder
        {
            private readonly string m_Passphrase;

            public PasswordFinder(string Passphrase)
            {
                m_Passphrase = Passphrase ?? "";
            }

            public char[] GetPassword()
            {
                return m_Passphrase.ToCharArray();
            }
        }
    }
}
