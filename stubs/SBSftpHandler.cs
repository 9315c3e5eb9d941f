// Stand-in for the SecureBlackbox library (namespace SBSftpHandler): not the real library, only the
// members MTTransporter calls. The SFTP protocol, version 3, is implemented here: each request is
// handed to the matching event, and the event's ErrorCode and Comment become the status reply.
// See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.DevTunnels.Ssh.IO;
using SBSftpCommon;
using SBSSHCommon;
using SBSSHHandlers;
using SBStringList;
using SshBuffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace SBSftpHandler
{
    public delegate void TSBSftpNotifyEvent(object Sender);
    public delegate void TSBSftpDataEvent(object Sender, object Data, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpPathEvent(object Sender, string Path, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpCreateDirectoryEvent(object Sender, string Path, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpErrorEvent(object Sender, int ErrorCode, string Comment);
    public delegate void TSBSftpFindFirstEvent(object Sender, string Path, ref object Data, TElSftpFileInfo Info, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpFindNextEvent(object Sender, object Data, TElSftpFileInfo Info, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpOpenFileEvent(object Sender, string Path, int Modes, int Access, uint DesiredAccess, TElSftpFileAttributes Attributes, ref object Data, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpReadEvent(object Sender, object Data, long Offset, ref byte[] Buffer, int BufferOffset, int Count, ref int Read, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpWriteEvent(object Sender, object Data, long Offset, byte[] Buffer, int BufferOffset, int Count, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpRenameEvent(object Sender, string OldPath, string NewPath, int Flags, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpAbsolutePathEvent(object Sender, string Path, ref string AbsolutePath, TSBSftpRealpathControl Control, TElStringList ComposePath, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpAttributesEvent(object Sender, string Path, bool FollowSymLinks, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment);
    public delegate void TSBSftpHandleAttributesEvent(object Sender, object Data, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment);

    public class TElSFTPSSHSubsystemHandler : TElCustomSSHSubsystemHandler
    {
        public TElSFTPSSHSubsystemHandler(TElSSHTunnelConnection Connection, bool CloseConnection) : base(Connection, CloseConnection)
        {
        }

        public TElSFTPServer Server { get; } = new TElSFTPServer();

        protected override void Serve()
        {
            Server.Serve(Connection.Stream);
        }
    }

    /// <summary>
    /// An SFTP version 3 server on one stream.
    /// </summary>
    public class TElSFTPServer
    {
        private const int StatusEOF = 1, StatusFailure = 4, StatusBadMessage = 5, StatusConnectionLost = 7, StatusOpUnsupported = 8;

        private readonly Dictionary<string, object> m_Handles = new Dictionary<string, object>();
        private int m_NextHandle;
        private Stream m_Stream;

        /// <summary>
        /// The protocol versions allowed, one bit each; only version 3 is spoken.
        /// </summary>
        public int Versions { get; set; }

        public event TSBSftpNotifyEvent OnOpen;
        public event TSBSftpNotifyEvent OnClose;
        public event TSBSftpErrorEvent OnError;
        public event TSBSftpOpenFileEvent OnOpenFile;
        public event TSBSftpReadEvent OnReadFile;
        public event TSBSftpWriteEvent OnWriteFile;
        public event TSBSftpDataEvent OnCloseHandle;
        public event TSBSftpFindFirstEvent OnFindFirst;
        public event TSBSftpFindNextEvent OnFindNext;
        public event TSBSftpDataEvent OnFindClose;
        public event TSBSftpCreateDirectoryEvent OnCreateDirectory;
        public event TSBSftpPathEvent OnRemove;
        public event TSBSftpRenameEvent OnRenameFile;
        public event TSBSftpAbsolutePathEvent OnRequestAbsolutePath;
        public event TSBSftpAttributesEvent OnRequestAttributes;
        public event TSBSftpHandleAttributesEvent OnRequestAttributes2;

        /// <summary>
        /// An open directory listing: the handler's Data and the entry FindFirst returned.
        /// </summary>
        private class DirectoryHandle
        {
            public object Data;
            public TElSftpFileInfo First;
            public bool Done;
        }

        /// <summary>
        /// Answers requests until the client closes the channel, then raises OnClose; open handles
        /// are left to the OnClose handler.
        /// </summary>
        internal void Serve(Stream stream)
        {
            m_Stream = stream;
            int failure = StatusConnectionLost;
            try
            {
                byte[] length;
                while ((length = ReadExactly(4)) != null)
                {
                    byte[] packet = ReadExactly((length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
                    if (packet == null)
                        break;
                    failure = StatusBadMessage;
                    Dispatch(new SshDataReader(SshBuffer.From(packet)));
                    failure = StatusConnectionLost;
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, failure, e.Message);
            }
            OnClose?.Invoke(this);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, read; done < count; done += read)
                if ((read = m_Stream.Read(buffer, done, count - done)) == 0)
                    return null;
            return buffer;
        }

        private void Dispatch(SshDataReader request)
        {
            byte type = request.ReadByte();
            if (type == 1)
            {
                // SSH_FXP_INIT: the reply is SSH_FXP_VERSION 3, with no extensions.
                OnOpen?.Invoke(this);
                // The reply always names version 3 and sends no extensions, whatever Versions
                // holds and whatever version the client offers; the real server negotiates a
                // version from Versions, which can include later SFTP versions.
                Send(2, 3, (ref SshDataWriter w) => { });
                return;
            }
            uint id = request.ReadUInt32();
            int code = 0;
            string comment = "";
            object data = null;
            TElSftpFileAttributes attributes = new TElSftpFileAttributes();
            switch (type)
            {
                case 3: // SSH_FXP_OPEN: path, pflags, attrs
                    string openPath = ReadString(ref request);
                    // The attrs that end an OPEN request are never read, so the handler always
                    // gets an empty attribute set; the real server decodes the attributes the
                    // client sends.
                    OnOpenFile?.Invoke(this, openPath, (int)request.ReadUInt32(), 0, 0, attributes, ref data, ref code, ref comment);
                    if (code == 0)
                    {
                        SendHandle(id, data);
                        return;
                    }
                    break;
                case 4: // SSH_FXP_CLOSE
                    if (!TryTakeHandle(ref request, true, out data, ref code, ref comment))
                        break;
                    if (data is DirectoryHandle)
                        OnFindClose?.Invoke(this, ((DirectoryHandle)data).Data, ref code, ref comment);
                    else
                        OnCloseHandle?.Invoke(this, data, ref code, ref comment);
                    break;
                case 5: // SSH_FXP_READ: handle, offset, length
                    if (!TryTakeHandle(ref request, false, out data, ref code, ref comment))
                        break;
                    long readOffset = (long)request.ReadUInt64();
                    byte[] buffer = new byte[Math.Min(request.ReadUInt32(), 256 * 1024)];
                    int read = 0;
                    OnReadFile?.Invoke(this, data, readOffset, ref buffer, 0, buffer.Length, ref read, ref code, ref comment);
                    if (code == 0)
                    {
                        Send(103, id, (ref SshDataWriter w) => w.WriteBinary(SshBuffer.From(buffer, 0, read)));
                        return;
                    }
                    break;
                case 6: // SSH_FXP_WRITE: handle, offset, data
                    if (!TryTakeHandle(ref request, false, out data, ref code, ref comment))
                        break;
                    long writeOffset = (long)request.ReadUInt64();
                    SshBuffer bytes = request.ReadBinary();
                    OnWriteFile?.Invoke(this, data, writeOffset, bytes.Array, bytes.Offset, bytes.Count, ref code, ref comment);
                    break;
                case 7: // SSH_FXP_LSTAT
                case 17: // SSH_FXP_STAT
                    OnRequestAttributes?.Invoke(this, ReadString(ref request), type == 17, attributes, ref code, ref comment);
                    if (code == 0)
                    {
                        Send(105, id, (ref SshDataWriter w) => WriteAttributes(ref w, attributes));
                        return;
                    }
                    break;
                case 8: // SSH_FXP_FSTAT
                    if (!TryTakeHandle(ref request, false, out data, ref code, ref comment))
                        break;
                    OnRequestAttributes2?.Invoke(this, data, attributes, ref code, ref comment);
                    if (code == 0)
                    {
                        Send(105, id, (ref SshDataWriter w) => WriteAttributes(ref w, attributes));
                        return;
                    }
                    break;
                case 11: // SSH_FXP_OPENDIR
                    DirectoryHandle directory = new DirectoryHandle { First = new TElSftpFileInfo() };
                    OnFindFirst?.Invoke(this, ReadString(ref request), ref directory.Data, directory.First, ref code, ref comment);
                    if (code == 0 || code == StatusEOF)
                    {
                        directory.Done = code == StatusEOF;
                        SendHandle(id, directory);
                        return;
                    }
                    break;
                case 12: // SSH_FXP_READDIR
                    if (!TryTakeHandle(ref request, false, out data, ref code, ref comment))
                        break;
                    if (ReadDirectory(id, data as DirectoryHandle, ref code, ref comment))
                        return;
                    break;
                case 13: // SSH_FXP_REMOVE
                case 15: // SSH_FXP_RMDIR
                    OnRemove?.Invoke(this, ReadString(ref request), ref code, ref comment);
                    break;
                case 14: // SSH_FXP_MKDIR: path, attrs
                    // As with OPEN, the attrs sent with MKDIR are not parsed, so the handler gets
                    // an empty attribute set instead of the decoded client attributes.
                    OnCreateDirectory?.Invoke(this, ReadString(ref request), attributes, ref code, ref comment);
                    break;
                case 16: // SSH_FXP_REALPATH
                    string absolutePath = "";
                    OnRequestAbsolutePath?.Invoke(this, ReadString(ref request), ref absolutePath, TSBSftpRealpathControl.rcNoCheck, new TElStringList(), ref code, ref comment);
                    if (code == 0)
                    {
                        Send(104, id, (ref SshDataWriter w) =>
                        {
                            w.Write(1u);
                            w.Write(absolutePath, Encoding.UTF8);
                            w.Write(absolutePath, Encoding.UTF8);
                            w.Write(0u);
                        });
                        return;
                    }
                    break;
                case 18: // SSH_FXP_RENAME
                    string oldPath = ReadString(ref request);
                    OnRenameFile?.Invoke(this, oldPath, ReadString(ref request), 0, ref code, ref comment);
                    break;
                default:
                    code = StatusOpUnsupported;
                    comment = "Unsupported request";
                    break;
            }
            Send(101, id, (ref SshDataWriter w) =>
            {
                w.Write((uint)code);
                w.Write(comment ?? "", Encoding.UTF8);
                w.Write("", Encoding.ASCII);
            });
        }

        /// <summary>
        /// Sends the entry FindFirst returned, then as many as FindNext gives up to a batch; false
        /// (with the code) once the listing is used up or fails.
        /// </summary>
        private bool ReadDirectory(uint id, DirectoryHandle directory, ref int code, ref string comment)
        {
            if (directory == null)
            {
                code = StatusFailure;
                comment = "Not a directory handle";
                return false;
            }
            List<TElSftpFileInfo> entries = new List<TElSftpFileInfo>();
            if (directory.First != null && !directory.Done)
                entries.Add(directory.First);
            directory.First = null;
            while (!directory.Done && entries.Count < 100)
            {
                TElSftpFileInfo info = new TElSftpFileInfo();
                OnFindNext?.Invoke(this, directory.Data, info, ref code, ref comment);
                directory.Done = code != 0;
                if (code == 0)
                    entries.Add(info);
            }
            if (entries.Count == 0)
            {
                if (code == 0)
                    code = StatusEOF;
                return false;
            }
            Send(104, id, (ref SshDataWriter w) =>
            {
                w.Write((uint)entries.Count);
                foreach (TElSftpFileInfo entry in entries)
                {
                    w.Write(entry.Name, Encoding.UTF8);
                    w.Write(entry.LongName, Encoding.UTF8);
                    WriteAttributes(ref w, entry.Attributes);
                }
            });
            return true;
        }

        private static string ReadString(ref SshDataReader reader)
        {
            return reader.ReadString(Encoding.UTF8);
        }

        private void SendHandle(uint id, object data)
        {
            string handle = (m_NextHandle++).ToString();
            m_Handles[handle] = data;
            Send(102, id, (ref SshDataWriter w) => w.Write(handle, Encoding.ASCII));
        }

        private bool TryTakeHandle(ref SshDataReader reader, bool remove, out object data, ref int code, ref string comment)
        {
            string handle = reader.ReadString(Encoding.ASCII);
            if (!m_Handles.TryGetValue(handle, out data))
            {
                code = StatusFailure;
                comment = "Invalid handle";
                return false;
            }
            if (remove)
                m_Handles.Remove(handle);
            return true;
        }

        private static void WriteAttributes(ref SshDataWriter writer, TElSftpFileAttributes attributes)
        {
            // SIZE | PERMISSIONS | ACMODTIME
            writer.Write(1u | 4u | 8u);
            writer.Write((ulong)attributes.Size);
            writer.Write(attributes.Permissions);
            writer.Write(UnixTime(attributes.ATime));
            writer.Write(UnixTime(attributes.MTime));
        }

        private static uint UnixTime(DateTime time)
        {
            return time == default(DateTime) ? 0 : (uint)new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        private delegate void BodyWriter(ref SshDataWriter writer);

        private void Send(byte type, uint id, BodyWriter body)
        {
            SshDataWriter writer = new SshDataWriter(new SshBuffer(256));
            writer.Write(0u);
            writer.Write(type);
            writer.Write(id);
            body(ref writer);
            SshBuffer packet = writer.ToBuffer();
            int length = packet.Count - 4;
            packet[0] = (byte)(length >> 24);
            packet[1] = (byte)(length >> 16);
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            m_Stream.Write(packet.Array, packet.Offset, packet.Count);
        }
    }
}
