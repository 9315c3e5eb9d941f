/*
 * End-to-end tests of single SFTP sessions: each opens a listener for a TestUser, drives the
 * OpenSSH sftp client through Sftp.Run or SlowUpload, and then checks the client output, the files
 * under the user's root, and the notifications the engine recorded. Engine.WaitFor blocks for a
 * matching notification, and Engine.All returns the recorded ones; some tests first wait for
 * SessionDied so that the session's notifications are complete. The TestUser login answer (rights,
 * auth types, mappings, force_disconnect) is changed between runs on the same listener to show
 * that the engine decides each login.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using LorlaVik.MTTransporter.Json;
using Xunit;

namespace LorlaVik.MTTransporter.Tests
{
    /// <summary>
    /// SSH/SFTP sessions driven by OpenSSH's sftp client, with the engine answering through the
    /// 001 library.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// OpenSSH options: -i names the key file, IdentitiesOnly=yes limits the client to the keys
        /// given, and BatchMode=yes stops it prompting for a password.
        /// </summary>
        private const string KeyOnly = "-i {0} -oIdentitiesOnly=yes -oBatchMode=yes";

        /// <summary>
        /// Blocks until the session's SessionDied arrives and returns its reason; a plain pwd
        /// session is expected to end with an empty reason, and a dropped connection with a
        /// nonempty one.
        /// </summary>
        private static string Died(string sessionId)
        {
            return Engine.WaitFor<NotifySessionDied>(MessageCode.SessionDied, n => n.session_id == sessionId).reason;
        }

        [Fact]
        public void IncomingCallNamesTheSessionTheListenerAndBothEnds()
        {
            int port = Sftp.Listen(new TestUser());
            Sftp.Run(port, "pwd");
            NotifyIncomingCall call = Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall);
            Assert.Equal("listener" + port, call.listener_id);
            Assert.Equal("127.0.0.1", call.local_ip);
            // local_port is compared as text, while remote_port is only required to parse as a
            // positive number.
            Assert.Equal(port.ToString(), call.local_port);
            Assert.Equal("127.0.0.1", call.remote_ip);
            Assert.True(int.Parse(call.remote_port) > 0);
            Assert.Equal("", Died(call.session_id));
        }

        [Fact]
        public void PasswordLoginIsDecidedByTheEngine()
        {
            TestUser user = new TestUser();
            int port = Sftp.Listen(user);
            Assert.Contains("Remote working directory: /", Sftp.Run(port, "pwd"));
            NotifyUserInfo userInfo = Engine.WaitFor<NotifyUserInfo>(MessageCode.UserInfo);
            Assert.Equal("alice", userInfo.user_name);
            // Matches LoginUser to the UserInfo by session ID; a password login reports the
            // password and an empty public key.
            NotifyLoginUser login = Engine.WaitFor<NotifyLoginUser>(MessageCode.LoginUser, n => n.session_id == userInfo.session_id);
            Assert.Equal("pw1", login.password);
            Assert.Equal("", login.public_key);
        }

        [Fact]
        public void OnlyTheUsersMethodsAreOfferedAndAllMustPassWithAll()
        {
            // A key of a type the server cannot check (ed25519) is refused alone.
            string keyOnly = string.Format(KeyOnly, Keys.Ed25519Key + " -i " + Keys.UserKey);
            TestUser user = new TestUser { AuthTypes = "publickey" };
            int port = Sftp.Listen(user);
            Assert.Contains("Remote working directory", Sftp.Run(port, "pwd", null, keyOnly));
            // The LoginUser notification carries the public key the client logged in with.
            Assert.Equal(Keys.UserPublicKey, Engine.WaitFor<NotifyLoginUser>(MessageCode.LoginUser).public_key);
            // A password is never asked of a public-key user.
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd"));

            user.AuthTypes = "keyboard";
            Assert.Contains("Remote working directory", Sftp.Run(port, "pwd"));

            // With "all" added, a password alone is refused; the run passing both password pw1 and
            // the user key succeeds.
            user.AuthTypes = "password publickey all";
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd"));
            Assert.Contains("Remote working directory", Sftp.Run(port, "pwd", "pw1", "-i " + Keys.UserKey + " -oIdentitiesOnly=yes"));
        }

        [Fact]
        public void UnknownUserWrongPasswordForceDisconnectAndNoAnswerAreRefused()
        {
            TestUser user = new TestUser();
            int port = Sftp.Listen(user);
            // An unknown user name is refused before the engine gets any LoginUser, while a wrong
            // password reaches the engine and is then refused.
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd", user: "bob"));
            Assert.Empty(Engine.All<NotifyLoginUser>(MessageCode.LoginUser));
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd", "wrong"));
            Assert.Equal("wrong", Engine.WaitFor<NotifyLoginUser>(MessageCode.LoginUser).password);

            // force_disconnect refuses the login even with the right password.
            user.Login.force_disconnect = true;
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd"));

            // With the engine not answering, the refusal only comes after at least Service.Timeout
            // seconds.
            Engine.Silent = true;
            DateTime start = DateTime.Now;
            Assert.DoesNotContain("Remote working directory", Sftp.Run(port, "pwd"));
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(Service.Timeout));
        }

        [Fact]
        public void DownloadSendsFileSentWithPathTimeAndSize()
        {
            TestUser user = new TestUser();
            File.WriteAllText(user.Login.root_path + "a.txt", "download me");
            string local = Sftp.NewRoot() + "a.txt";
            int port = Sftp.Listen(user);
            Sftp.Run(port, "get a.txt " + local);
            Assert.Equal("download me", File.ReadAllText(local));
            NotifyFileSent sent = Engine.WaitFor<NotifyFileSent>(MessageCode.FileSent);
            Assert.Equal(user.Login.root_path + "a.txt", sent.file_path);
            // The 11 characters of "download me" give a bytesTotal of "11".
            Assert.Equal("11", sent.bytesTotal);
            Assert.True(decimal.Parse(sent.transfer_time) >= 0);
        }

        [Fact]
        public void UploadSendsFileReceived()
        {
            TestUser user = new TestUser();
            string local = Sftp.NewRoot() + "up.txt";
            File.WriteAllText(local, "upload me");
            int port = Sftp.Listen(user);
            Sftp.Run(port, "put " + local + " up.txt");
            Assert.Equal("upload me", File.ReadAllText(user.Login.root_path + "up.txt"));
            Assert.Equal(user.Login.root_path + "up.txt", Engine.WaitFor<NotifyFileReceived>(MessageCode.FileReceived).file_path);

            // A resumed upload opens the existing file without truncating it.
            File.WriteAllText(user.Login.root_path + "part.txt", "upload");
            // part.txt already holds the 6 bytes "upload"; reput continues from offset 6 and
            // writes " me", giving "upload me". A truncating open would leave only " me".
            Sftp.Run(port, "reput " + local + " part.txt");
            Assert.Equal("upload me", File.ReadAllText(user.Login.root_path + "part.txt"));
        }

        [Fact]
        public void FilepartUploadIsReceivedOnlyOnItsRename()
        {
            TestUser user = new TestUser();
            string local = Sftp.NewRoot() + "up.txt";
            File.WriteAllText(local, "in parts");
            int port = Sftp.Listen(user);
            Sftp.Run(port, "put " + local + " a.txt.filepart\nput " + local + " b.txt.filepart\nrename a.txt.filepart a.txt");
            NotifyIncomingCall call = Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall);
            // Waits for the session to end so that Engine.All below sees every notification the
            // session produced.
            Died(call.session_id);
            // Only a.txt, under its final name, is reported as received: b.txt.filepart is never
            // renamed, and the rename of a.txt.filepart is not reported as a rename.
            Assert.Equal(new[] { user.Login.root_path + "a.txt" }, Engine.All<NotifyFileReceived>(MessageCode.FileReceived).Select(n => n.file_path));
            Assert.Empty(Engine.All<NotifyFileDirectoryRenamed>(MessageCode.FileDirectoryRenamed));
        }

        [Fact]
        public void ListingShowsDotsFoldersAndVisibleFiles()
        {
            TestUser user = new TestUser();
            Directory.CreateDirectory(user.Login.root_path + "sub");
            File.WriteAllText(user.Login.root_path + "a.txt", "");
            File.WriteAllText(user.Login.root_path + ".DS_Store", "");
            int port = Sftp.Listen(user);
            string[] names = Sftp.Run(port, "ls -a").Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Takes the words after the echoed "-a" up to the next "sftp>" prompt and sorts them
            // ordinally; .DS_Store is expected to be hidden, while "." and ".." stay.
            Assert.Equal(new[] { ".", "..", "a.txt", "sub" }, names.SkipWhile(n => n != "-a").Skip(1).TakeWhile(n => n != "sftp>").OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void MappedRootShowsOnlyVisibleMailboxesUnderClientNamesWithTheirRights()
        {
            TestUser user = new TestUser();
            string root = user.Login.root_path;
            foreach (string folder in new[] { "out", "sent", "in", "fwd", "bad", "other" })
                Directory.CreateDirectory(root + folder);
            File.WriteAllText(root + "out/ready.txt", "to send");
            File.WriteAllText(root + "root.txt", "");
            user.Login.map_mailboxes = true;
            // Each row pairs a folder on disk with the name the client sees; the rows match the
            // order of targets below. "other" has no mapping.
            string[,] mappings = { { "out", "ToSend" }, { "sent", "Sent" }, { "in", "Received" }, { "fwd", "ToBeForwarded" }, { "bad", "CannotBeSent" } };
            FolderMapping[] targets = { user.Login.to_send_mapping, user.Login.sent_mapping, user.Login.received_mapping, user.Login.to_be_forwarded_mapping, user.Login.cannot_be_sent_mapping };
            for (int i = 0; i < targets.Length; i++)
            {
                targets[i].disk_name = mappings[i, 0];
                targets[i].client_name = mappings[i, 1];
            }
            string local = Sftp.NewRoot();
            File.WriteAllText(local + "new.txt", "new");
            int port = Sftp.Listen(user);
            string output = Sftp.Run(port, "ls -l\nget ToSend/ready.txt " + local + "ready.txt\nput " + local + "new.txt Received/new.txt\nput " + local + "new.txt ToSend/new.txt");
            // Cuts the output at the echoed get command so only the ls -l listing is checked.
            string listing = output.Substring(0, output.IndexOf("sftp> get"));
            Assert.Matches("dr-xr-xr-x .* ToSend", listing);
            Assert.Matches("drwxrwxrwx .* Received", listing);
            // Neither the unmapped folders and root file nor the CannotBeSent folder appear. The
            // leading space in " out" matches only a whole name in a listing column.
            foreach (string hidden in new[] { "CannotBeSent", "bad", "other", "root.txt", " out" })
                Assert.DoesNotContain(hidden, listing);
            Assert.Equal("to send", File.ReadAllText(local + "ready.txt"));
            Assert.True(File.Exists(root + "in/new.txt"));
            // The put into ToSend is refused, while the put into Received lands in the "in" folder
            // on disk.
            Assert.False(File.Exists(root + "out/new.txt"));
        }

        [Fact]
        public void MkdirRemoveAndRenameAreNotified()
        {
            TestUser user = new TestUser();
            File.WriteAllText(user.Login.root_path + "a.txt", "");
            int port = Sftp.Listen(user);
            Sftp.Run(port, "mkdir d1\nrename a.txt d1/b.txt\nrm d1/b.txt\nrmdir d1");
            // Notified paths are relative to the user's root and begin with "/".
            Assert.Equal("/d1", Engine.WaitFor<NotifyDirectoryCreated>(MessageCode.DirectoryCreated).file_path);
            NotifyFileDirectoryRenamed renamed = Engine.WaitFor<NotifyFileDirectoryRenamed>(MessageCode.FileDirectoryRenamed);
            Assert.Equal("/a.txt", renamed.old_path);
            Assert.Equal("/d1/b.txt", renamed.new_path);
            // The two deletions are awaited in order, the file before its folder, and the root
            // must be empty at the end.
            Assert.Equal("/d1/b.txt", Engine.WaitFor<NotifyFileDirectoryDeleted>(MessageCode.FileDirectoryDeleted).file_path);
            Assert.Equal("/d1", Engine.WaitFor<NotifyFileDirectoryDeleted>(MessageCode.FileDirectoryDeleted).file_path);
            Assert.Empty(Directory.GetFileSystemEntries(user.Login.root_path));
        }

        [Fact]
        public void StatAndRealpathNeverClimbAboveTheRoot()
        {
            TestUser user = new TestUser();
            Directory.CreateDirectory(user.Login.root_path + "sub");
            File.WriteAllText(user.Login.root_path + "sub/a.txt", "12345");
            // Puts a file in the parent of the user's root, so the get of "../" plus its name
            // below tries to leave the root.
            string secret = Path.GetDirectoryName(user.Login.root_path.TrimEnd('/')) + "/secret-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(secret, "outside");
            int port = Sftp.Listen(user);
            // Runs in one session: a listing with a 5-byte size, a cd into a file, a cd above the
            // root that should stop at "/", a get of the outside file, and a cd through 1100
            // slashes that should still reach /sub.
            string output = Sftp.Run(port, "cd sub\nls -l a.txt\ncd a.txt\ncd ../../..\npwd\nget ../" + Path.GetFileName(secret) + " " + Sftp.NewRoot() + "x\ncd " + new string('/', 1100) + "sub\npwd");
            Assert.Matches("-rw-rw-rw- .* 5 .*a.txt", output);
            Assert.Contains("is not a directory", output);
            Assert.Contains("Remote working directory: /\n", output);
            Assert.Contains("Remote working directory: /sub\n", output);
            Assert.Contains("not found", output);
            // The outside file is not found, and no FileSent is notified.
            Assert.Empty(Engine.All<NotifyFileSent>(MessageCode.FileSent));
        }

        [Fact]
        public void RefusedDownloadReachesClientAndEngine()
        {
            TestUser user = new TestUser(send: false);
            File.WriteAllText(user.Login.root_path + "a.txt", "");
            int port = Sftp.Listen(user);
            Assert.Contains("Permission denied", Sftp.Run(port, "get a.txt " + Sftp.NewRoot() + "a.txt"));
            // A download refused for lack of the send right is reported to the engine as a
            // file-transfer TransportError that is only a warning.
            NotifyError error = Engine.WaitFor<NotifyError>(MessageCode.TransportError);
            Assert.Contains("Permission denied", error.error_msg);
            Assert.True(error.filetransfer_related);
            Assert.True(error.warning_only);
        }

        [Fact]
        public void ReceiveAndReplaceRightsGuardUploadsAndRemoval()
        {
            string local = Sftp.NewRoot() + "a.txt";
            File.WriteAllText(local, "new");
            TestUser user = new TestUser(receive: false);
            int port = Sftp.Listen(user);
            Assert.Contains("Permission denied", Sftp.Run(port, "put " + local + " a.txt"));
            Assert.False(File.Exists(user.Login.root_path + "a.txt"));

            // Without the replace right, overwriting old.txt and removing it give two denials, but
            // a new file can still be uploaded.
            user = new TestUser(replace: false);
            File.WriteAllText(user.Login.root_path + "old.txt", "old");
            port = Sftp.Listen(user);
            string output = Sftp.Run(port, "put " + local + " old.txt\nrm old.txt\nput " + local + " a.txt");
            Assert.Equal(2, output.Split(new[] { "Permission denied" }, StringSplitOptions.None).Length - 1);
            Assert.Equal("old", File.ReadAllText(user.Login.root_path + "old.txt"));
            Assert.Equal("new", File.ReadAllText(user.Login.root_path + "a.txt"));
        }

        [Fact]
        public void RetrieveProgressAndDisconnectSessionWorkOnALiveTransfer()
        {
            TestUser user = new TestUser();
            int port = Sftp.Listen(user);
            Sftp.Client client = Sftp.SlowUpload(port);
            string sessionId = Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall).session_id;
            SessionProgress progress = null;
            // Polls RetrieveProgress up to 100 times, 200 ms apart (about 20 seconds), until the
            // session shows receive progress.
            for (int i = 0; i < 100 && progress == null; i++, Thread.Sleep(200))
                progress = Serializer<RetrieveProgressResponse>.FromJson(Engine.Invoke(Serializer<RetrieveProgressRequest>.ToJson(new RetrieveProgressRequest())))
                    .session_progress.FirstOrDefault(p => p.session_id == sessionId && p.has_receive_progress);
            Assert.NotNull(progress);
            Assert.Equal(user.Login.root_path + "big.bin", progress.receive_file_name);
            Assert.True(long.Parse(progress.receive_file_position) > 0);
            Assert.True(decimal.Parse(progress.receive_elapsed_time_seconds) > 0);

            DisconnectSessionRequest disconnect = new DisconnectSessionRequest();
            disconnect.session_id = sessionId;
            Assert.Contains("\"success\":true", Engine.Invoke(Serializer<DisconnectSessionRequest>.ToJson(disconnect)));
            Died(sessionId);
            client.Wait();
            Assert.NotEqual(0, client.Process.ExitCode);
            // Once the session is gone, disconnecting the same ID again fails.
            Assert.Contains("\"success\":false", Engine.Invoke(Serializer<DisconnectSessionRequest>.ToJson(disconnect)));
        }

        [Fact]
        public void ADeadClientEndsItsSessionWithTheReason()
        {
            int port = Sftp.Listen(new TestUser());
            // Opens a raw TCP connection, reads one byte from the server and then closes it, so no
            // SSH session ever gets past its start.
            using (TcpClient tcp = new TcpClient("127.0.0.1", port))
                tcp.GetStream().ReadByte();
            string sessionId = Engine.WaitFor<NotifyIncomingCall>(MessageCode.IncomingCall).session_id;
            Assert.NotEqual("", Died(sessionId));
            // The session dies with a nonempty reason, and its TransportError is not marked as
            // file-transfer related.
            Assert.False(Engine.WaitFor<NotifyError>(MessageCode.TransportError, n => n.session_id == sessionId).filetransfer_related);
        }
    }
}
