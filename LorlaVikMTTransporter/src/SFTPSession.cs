/*
 * Runs one SFTP subsystem over an SSH tunnel connection and answers each client request (list,
 * open, read, write, rename, remove, attributes) with local file I/O under a root folder. The
 * constructor attaches private handlers to the SSH library's server events and resumes the
 * subsystem thread; after that, the library calls the handlers as requests arrive. Client paths go
 * through CanonicalizePath and then HasReadPermissions or HasWritePermissions, which combine the
 * session's send, receive and replace flags with optional mailbox mappings. An open file is an
 * SFTPFileInfo kept in m_OpenFileHandles from OnOpenFile until OnCloseHandle, where its byte
 * counters decide whether FileSent or FileReceived fires, and ".filepart" uploads wait in
 * m_PendingResumeables for a rename. Directory listings are staged by OnFindFirst in instance
 * fields and handed out one entry per call by FillNextFileInfo, and failures become SFTP status
 * codes that OnSFTPError subscribers see as warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using LorlaVik.MTTransporter;
using SBSftpCommon;
using SBSftpHandler;
using SBSSHCommon;
using SBSSHHandlers;
using SBStringList;
using SBUtils;
using log4net;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// One instance serves one connection. The listing cursor (m_dirList, m_fileList, indexes and
    /// counts) lives in instance fields rather than in the search handle, so a new OnFindFirst
    /// resets whatever listing was in progress.
    /// </summary>
    public class SFTPSession : IDisposable
    {
        /// <summary>
        /// Raised from OnCloseHandle when more bytes were read from the file than written to it,
        /// that is, after the client downloaded it.
        /// </summary>
        public delegate void FileSentHandler(SFTPSession sender, SFTPFileInfo fileInfo);

        /// <summary>
        /// Backing delegate for FileSent. The handlers check it for null and then invoke it
        /// directly.
        /// </summary>
        private FileSentHandler m_OnFileSent;

        /// <summary>
        /// Raised when more bytes were written than read. A ".filepart" upload raises it only after
        /// it is renamed, with the suffix removed from Path.
        /// </summary>
        public delegate void FileReceivedHandler(SFTPSession sender, SFTPFileInfo fileInfo);

        /// <summary>
        /// Backing delegate for FileReceived, invoked from OnCloseHandle or OnRenameFile.
        /// </summary>
        private FileReceivedHandler m_OnFileReceived;

        /// <summary>
        /// WarningOnly is false for errors the library reports through Server_OnSFTPError and true
        /// for the warnings that FireSFTPWarning raises from this class's own checks.
        /// </summary>
        public delegate void OnSFTPErrorHandler(SFTPSession sender, int ErrorCode, string ErrorMessage, bool WarningOnly);

        /// <summary>
        /// Backing delegate for OnSFTPError, shared by Server_OnSFTPError and FireSFTPWarning.
        /// </summary>
        private OnSFTPErrorHandler m_OnSFTPError;

        /// <summary>
        /// Receives the client-side path as the client sent it, not the local disk path.
        /// </summary>
        public delegate void DirectoryCreatedHandler(SFTPSession sender, string path);

        /// <summary>
        /// Backing delegate for DirectoryCreated, invoked only after Directory.CreateDirectory
        /// returns.
        /// </summary>
        private DirectoryCreatedHandler m_OnDirectoryCreated;

        /// <summary>
        /// Raised after a file or an empty directory is deleted. The path is the client's form.
        /// </summary>
        public delegate void FileDirectoryDeletedHandler(SFTPSession sender, string path);

        /// <summary>
        /// Backing delegate for FileDirectoryDeleted.
        /// </summary>
        private FileDirectoryDeletedHandler m_OnFileDirectoryDeleted;

        /// <summary>
        /// Raised for plain renames of files and directories, with both client paths. Renames of
        /// ".filepart" files do not raise it.
        /// </summary>
        public delegate void FileDirectoryRenamedHandler(SFTPSession sender, string oldpath, string newpath);

        /// <summary>
        /// Backing delegate for FileDirectoryRenamed.
        /// </summary>
        private FileDirectoryRenamedHandler m_OnFileDirectoryRenamed;

        /// <summary>
        /// Subsystem thread that owns the SFTP handler. It is created and resumed in the
        /// constructor, and its Handler is cast back to reach the server events.
        /// </summary>
        private TElSSHSubsystemThread m_thread;

        /// <summary>
        /// Session identifier, included in every log line and exposed through ID.
        /// </summary>
        private string m_ID;

        /// <summary>
        /// Full directory paths staged by OnFindFirst, preceded by "." and "..". Only the first
        /// m_dirCount slots are filled.
        /// </summary>
        private string[] m_dirList;

        /// <summary>
        /// Full file paths staged by OnFindFirst. Invisible files are skipped, so only the first
        /// m_fileCount slots are filled.
        /// </summary>
        private string[] m_fileList;

        /// <summary>
        /// Next directory entry FillNextFileInfo will return. Directories are handed out before any
        /// file.
        /// </summary>
        private int m_dirIndex;

        /// <summary>
        /// Number of filled slots in m_dirList.
        /// </summary>
        private int m_dirCount;

        /// <summary>
        /// Next file entry to return once m_dirIndex has reached m_dirCount.
        /// </summary>
        private int m_fileIndex;

        /// <summary>
        /// Number of filled slots in m_fileList. Reaching it ends the listing with code 1.
        /// </summary>
        private int m_fileCount;

        /// <summary>
        /// Local root prefix. CanonicalizePath appends the first segment to it with no separator,
        /// and permission checks strip exactly this many characters to get a mailbox-relative path.
        /// </summary>
        private string m_RootPath = "";

        /// <summary>
        /// True when the last listed directory was exactly m_RootPath. At that level mapped
        /// mailboxes are shown under their client names and files are not listed.
        /// </summary>
        private bool m_dirListIsRootLevel;

        /// <summary>
        /// Read flag applied to every entry of the current listing. Top-level mailbox entries
        /// override it with their mapping's CanRead.
        /// </summary>
        private bool m_dirListCanRead;

        /// <summary>
        /// Write flag for the current listing, overridden per mailbox at root level in the same
        /// way.
        /// </summary>
        private bool m_dirListCanWrite;

        /// <summary>
        /// Session-wide permission for the client to download. When false, HasReadPermissions
        /// refuses every path.
        /// </summary>
        private bool m_CanSendFiles;

        /// <summary>
        /// Session-wide permission for the client to upload, create, rename or delete. When false,
        /// HasWritePermissions refuses every path.
        /// </summary>
        private bool m_CanReceiveFiles;

        /// <summary>
        /// When false, writes to an existing file and every remove are refused, even where write
        /// permission holds.
        /// </summary>
        private bool m_CanReplaceFiles;

        /// <summary>
        /// Enables translation between mailbox client names and disk folder names, and restricts
        /// the root listing to mapped folders.
        /// </summary>
        private bool m_MapMailboxes;

        /// <summary>
        /// Mailbox mappings, searched in list order. The first entry whose name matches wins in
        /// every lookup.
        /// </summary>
        private List<MailboxMapping> m_MailboxMap;

        /// <summary>
        /// log4net logger shared by all sessions and set in the static constructor.
        /// </summary>
        private static readonly ILog log;

        /// <summary>
        /// Status-code texts shared by all sessions. It starts empty and SFTPErrorCodeToString
        /// fills it on first use.
        /// </summary>
        private static Dictionary<int, string> s_SFTPErrorMap;

        /// <summary>
        /// Uploaded ".filepart" files that have been closed but not yet renamed, keyed by their
        /// local path. A later close of the same path replaces the entry.
        /// </summary>
        private Dictionary<string, SFTPFileInfo> m_PendingResumeables = new Dictionary<string, SFTPFileInfo>();

        /// <summary>
        /// Files opened through OnOpenFile and not yet closed. Cleanup closes whatever is still
        /// here when the connection ends.
        /// </summary>
        private HashSet<SFTPFileInfo> m_OpenFileHandles = new HashSet<SFTPFileInfo>();

        /// <summary>
        /// File that last received written bytes. It is cleared when that file's handle closes.
        /// </summary>
        private SFTPFileInfo m_Progress_LastReceiveInfo;

        /// <summary>
        /// File that last had bytes read from it. It is cleared when that file's handle closes.
        /// </summary>
        private SFTPFileInfo m_Progress_LastSendInfo;

        /// <summary>
        /// Null when no upload is in progress or the last one has closed. Otherwise it holds live
        /// counters that the I/O handlers keep updating.
        /// </summary>
        public SFTPFileInfo ReceiveProgress => m_Progress_LastReceiveInfo;

        /// <summary>
        /// Null when no download is in progress or the last one has closed.
        /// </summary>
        public SFTPFileInfo SendProgress => m_Progress_LastSendInfo;

        /// <summary>
        /// Read-only view of the identifier given to the constructor.
        /// </summary>
        public string ID => m_ID;

        /// <summary>
        /// Synchronized accessors lock on the instance, so subscribers can be added or removed from
        /// other threads while the subsystem thread is running.
        /// </summary>
        public event FileSentHandler FileSent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnFileSent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnFileSent -= value;
            }
        }

        /// <summary>
        /// Same locking pattern as FileSent, applied to the received-file delegate.
        /// </summary>
        public event FileReceivedHandler FileReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnFileReceived += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnFileReceived -= value;
            }
        }

        /// <summary>
        /// Subscribers get both library-reported errors and this class's warnings through this one
        /// event, told apart by WarningOnly.
        /// </summary>
        public event OnSFTPErrorHandler OnSFTPError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnSFTPError += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnSFTPError -= value;
            }
        }

        /// <summary>
        /// Uses the same instance lock for add and remove as the other events.
        /// </summary>
        public event DirectoryCreatedHandler DirectoryCreated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnDirectoryCreated += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnDirectoryCreated -= value;
            }
        }

        /// <summary>
        /// Uses the same instance lock for add and remove as the other events.
        /// </summary>
        public event FileDirectoryDeletedHandler FileDirectoryDeleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnFileDirectoryDeleted += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnFileDirectoryDeleted -= value;
            }
        }

        /// <summary>
        /// Uses the same instance lock for add and remove as the other events.
        /// </summary>
        public event FileDirectoryRenamedHandler FileDirectoryRenamed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnFileDirectoryRenamed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnFileDirectoryRenamed -= value;
            }
        }

        /// <summary>
        /// Stores the permission flags and mappings, builds the SFTP handler on the given
        /// connection, and attaches every server event before m_thread.Resume(), so all handlers
        /// are in place when the thread starts serving requests. inMailboxMapping is only read when
        /// inMapMailboxes is true.
        /// </summary>
        public SFTPSession(TElSSHTunnelConnection conn, string inID, string inRootPath, bool inCanSendFiles, bool inCanReceiveFiles, bool inCanReplaceFiles, bool inMapMailboxes, List<MailboxMapping> inMailboxMapping)
        {
            log.Debug("SFTPSession() (" + inID + "), root path: " + inRootPath + ", map mailboxes: " + inMapMailboxes);
            m_ID = inID;
            m_RootPath = inRootPath;
            m_CanSendFiles = inCanSendFiles;
            m_CanReceiveFiles = inCanReceiveFiles;
            m_CanReplaceFiles = inCanReplaceFiles;
            m_MapMailboxes = inMapMailboxes;
            m_MailboxMap = inMailboxMapping;
            m_thread = new TElSSHSubsystemThread(new TElSFTPSSHSubsystemHandler(conn, true), conn, true);
            // The handler passed to the thread is fetched back through m_thread.Handler to reach
            // its Server object.
            TElSFTPSSHSubsystemHandler handler = (TElSFTPSSHSubsystemHandler)m_thread.Handler;
            handler.Server.OnClose += Server_OnClose;
            handler.Server.OnCloseHandle += Server_OnCloseHandle;
            handler.Server.OnCreateDirectory += Server_OnCreateDirectory;
            handler.Server.OnError += Server_OnSFTPError;
            handler.Server.OnFindClose += Server_OnFindClose;
            handler.Server.OnFindFirst += Server_OnFindFirst;
            handler.Server.OnFindNext += Server_OnFindNext;
            handler.Server.OnOpen += Server_OnOpen;
            handler.Server.OnOpenFile += Server_OnOpenFile;
            handler.Server.OnReadFile += Server_OnReadFile;
            handler.Server.OnRemove += Server_OnRemove;
            handler.Server.OnRenameFile += Server_OnRenameFile;
            handler.Server.OnRequestAbsolutePath += Server_OnRequestAbsolutePath;
            handler.Server.OnRequestAttributes += Server_OnRequestAttributes;
            handler.Server.OnRequestAttributes2 += Server_OnRequestAttributes2;
            handler.Server.OnWriteFile += Server_OnWriteFile;
            handler.Server.Versions = 120;
            log.Info("SFTP server started (" + m_ID + ")");
            // Resume comes last so no request is handled while the event handlers are still being
            // attached.
            m_thread.Resume();
        }

        /// <summary>
        /// Closes every FileStream still tracked and empties the set. Because each File is set to
        /// null and the set is cleared, a second call does nothing. Pending resumeables are kept,
        /// and no sent or received events are raised for the closed files.
        /// </summary>
        public void Cleanup()
        {
            // Iterates the set directly, so nothing may add or remove handles while this loop
            // runs.
            foreach (SFTPFileInfo hFile in m_OpenFileHandles)
            {
                if (hFile.File != null)
                {
                    hFile.File.Close();
                    hFile.File = null;
                }
            }
            m_OpenFileHandles.Clear();
        }

        /// <summary>
        /// Called by the library when the SFTP channel closes. Releases any file the client left
        /// open.
        /// </summary>
        private void Server_OnClose(object Sender)
        {
            log.Info("SFTP connection closed (" + m_ID + ")");
            Cleanup();
        }

        /// <summary>
        /// Data is the SFTPFileInfo stored by OnOpenFile. The direction of the transfer is taken
        /// from the counters: a 1000-byte download leaves BytesRead 1000 and BytesWritten 0, so
        /// FileSent fires. A handle opened and closed without I/O has both at 0, and no event
        /// fires.
        /// </summary>
        private void Server_OnCloseHandle(object Sender, object Data, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnCloseHandle (" + m_ID + ")");
            try
            {
                ErrorCode = 0;
                Comment = "";
                SFTPFileInfo openFile = (SFTPFileInfo)Data;
                // CloseTime is stamped before the events fire, so subscribers can compute the
                // transfer duration from OpenTime.
                openFile.CloseTime = DateTime.Now;
                if (openFile.File != null)
                {
                    openFile.File.Close();
                    openFile.File = null;
                }
                m_OpenFileHandles.Remove(openFile);
                // Progress references are dropped so SendProgress and ReceiveProgress stop
                // reporting a finished file.
                if (m_Progress_LastSendInfo == openFile)
                {
                    m_Progress_LastSendInfo = null;
                }
                if (m_Progress_LastReceiveInfo == openFile)
                {
                    m_Progress_LastReceiveInfo = null;
                }
                if (openFile.BytesRead > openFile.BytesWritten)
                {
                    if (m_OnFileSent != null)
                    {
                        m_OnFileSent(this, openFile);
                    }
                }
                else if (openFile.BytesWritten > openFile.BytesRead)
                {
                    // A ".filepart" upload is parked instead of reported, because the client is
                    // expected to rename it to its final name afterwards.
                    if (IsResumeableFile(openFile.Path))
                    {
                        log.Debug("Server_OnCloseHandle (" + m_ID + "): Received resumeable file, wait for rename before firing received");
                        // Dictionary.Add throws on a duplicate key, so an older entry for the same
                        // path is removed first, and the latest close wins.
                        if (m_PendingResumeables.ContainsKey(openFile.Path))
                        {
                            m_PendingResumeables.Remove(openFile.Path);
                        }
                        m_PendingResumeables.Add(openFile.Path, openFile);
                    }
                    else if (m_OnFileReceived != null)
                    {
                        m_OnFileReceived(this, openFile);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Server_OnCloseHandle  (" + m_ID + ") caught exception: " + ex.Message);
                // ErrorCode is 0 when the exception was not raised by a deliberate check, so such
                // failures become code 4 ("Failure" in the error map) with one warning.
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = "SFTP server failed to close file handle";
                    FireSFTPWarning(ErrorCode, Comment, "");
                }
            }
        }

        /// <summary>
        /// Permission is checked on the mapped local path. Directory.CreateDirectory also creates
        /// missing parent folders and does not fail if the folder already exists.
        /// </summary>
        private void Server_OnCreateDirectory(object Sender, string Path, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnCreateDirectory (" + m_ID + ") Path: " + Path);
            string localPath = CanonicalizePath(Path, toLocal: true);
            try
            {
                ErrorCode = 0;
                Comment = "";
                if (!HasWritePermissions(localPath))
                {
                    // The code is set before throwing, so the catch below sees a non-zero
                    // ErrorCode and does not warn a second time.
                    ErrorCode = 3;
                    Comment = "SFTP Server failed to create directory: Permission denied";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                    throw new Exception(Comment);
                }
                // Only reached when HasWritePermissions allowed the path, which also requires
                // m_CanReceiveFiles.
                Directory.CreateDirectory(localPath);
                if (m_OnDirectoryCreated != null)
                {
                    m_OnDirectoryCreated(this, Path);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Server_OnCreateDirectory (" + m_ID + ") caught exception: " + ex.Message);
                // Any other failure, such as an I/O error, is also reported to the client as code
                // 3, permission denied.
                if (ErrorCode == 0)
                {
                    ErrorCode = 3;
                    Comment = "SFTP Server failed to create directory: Permission denied";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                }
            }
        }

        /// <summary>
        /// Errors raised by the library itself. The client's Comment is only logged, and
        /// subscribers receive the mapped text for the code.
        /// </summary>
        private void Server_OnSFTPError(object Sender, int ErrorCode, string Comment)
        {
            log.Warn("SFTP client error  (" + m_ID + "): " + ErrorCode + ", comment: " + Comment);
            string errorMessage = SFTPErrorCodeToString(ErrorCode);
            if (m_OnSFTPError != null)
            {
                m_OnSFTPError(this, ErrorCode, errorMessage, WarningOnly: false);
            }
        }

        /// <summary>
        /// Nothing is released here because OnFindFirst keeps the listing in instance fields and
        /// returns a null search handle.
        /// </summary>
        private void Server_OnFindClose(object Sender, object SearchRec, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnFindClose (" + m_ID + ")");
            ErrorCode = 0;
        }

        /// <summary>
        /// Client path can name a directory, which is listed with "." and "..", or a single visible
        /// file, which is listed alone. Any other path ends in code 2. The first entry is filled
        /// before returning.
        /// </summary>
        private void Server_OnFindFirst(object Sender, string Path, ref object Data, TElSftpFileInfo Info, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnFindFirst (" + m_ID + ") Path = " + Path);
            string localPath = CanonicalizePath(Path, toLocal: true);
            try
            {
                ErrorCode = 0;
                Comment = "";
                // A path naming a directory takes this branch even when a file check would also
                // match.
                if (Directory.Exists(localPath))
                {
                    string[] directories = Directory.GetDirectories(localPath);
                    int dirCount = 0;
                    int fileCount = 0;
                    // The root test works because CanonicalizePath returns m_RootPath unchanged
                    // for "/" or an empty path.
                    m_dirListIsRootLevel = localPath.CompareTo(m_RootPath) == 0;
                    // Below the root with mapping on, both flags start false and are set from the
                    // first mapping whose DiskName begins the root-relative path. Example: root
                    // "D:\mb\" and path "D:\mb\in\x" give "in\x", which a mapping with DiskName
                    // "in" matches.
                    if (m_MapMailboxes && !m_dirListIsRootLevel)
                    {
                        m_dirListCanRead = false;
                        m_dirListCanWrite = false;
                        // CanonicalizePath always builds local paths on m_RootPath, so removing
                        // its length leaves the root-relative part.
                        string relativePath = localPath.Remove(0, m_RootPath.Length);
                        foreach (MailboxMapping mapping in m_MailboxMap)
                        {
                            if (relativePath.StartsWith(mapping.DiskName))
                            {
                                // Access is granted only when both the mailbox and the session
                                // allow it.
                                m_dirListCanRead = mapping.CanRead && m_CanSendFiles;
                                m_dirListCanWrite = mapping.CanWrite && m_CanReceiveFiles;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Without mapping, or at the root itself, the session flags alone decide.
                        // Top-level mailbox entries are then refined in FillNextFileInfo.
                        m_dirListCanRead = m_CanSendFiles;
                        m_dirListCanWrite = m_CanReceiveFiles;
                    }
                    // Two extra slots hold "." and "..". Skipped mailboxes leave trailing nulls,
                    // so m_dirCount (dirCount), not the array length, bounds the walk.
                    m_dirList = new string[directories.Length + 2];
                    m_dirList[dirCount++] = ".";
                    m_dirList[dirCount++] = "..";
                    for (int i = 0; i < directories.Length; i++)
                    {
                        // At the root with mapping on, only folders that match a mapping and are
                        // not marked Hide are listed. The match requires a directory separator
                        // before the DiskName.
                        if (m_MapMailboxes && m_dirListIsRootLevel)
                        {
                            bool hidden = false;
                            bool mapped = false;
                            foreach (MailboxMapping mapping in m_MailboxMap)
                            {
                                if (directories[i].EndsWith(System.IO.Path.DirectorySeparatorChar + mapping.DiskName))
                                {
                                    mapped = true;
                                    hidden = mapping.Hide;
                                    break;
                                }
                            }
                            if (hidden || !mapped)
                            {
                                continue;
                            }
                        }
                        m_dirList[dirCount++] = directories[i];
                    }
                    // A mapped root shows only mailbox folders, never loose files.
                    if (m_MapMailboxes && m_dirListIsRootLevel)
                    {
                        m_fileList = new string[0];
                    }
                    else
                    {
                        // Hidden files and ".DS_Store" are dropped, and fileCount counts only the
                        // files that are kept.
                        string[] files = Directory.GetFiles(localPath);
                        m_fileList = new string[files.Length];
                        for (int j = 0; j < files.Length; j++)
                        {
                            if (IsVisibleFile(files[j]))
                            {
                                m_fileList[fileCount++] = files[j];
                                continue;
                            }
                            log.Debug("Server_OnFindFirst (" + m_ID + ") not returning 'invisible' file " + files[j]);
                        }
                    }
                    // Both cursors restart at 0, and the counts, not the array lengths, bound the
                    // listing.
                    m_fileIndex = 0;
                    m_dirIndex = 0;
                    m_dirCount = dirCount;
                    m_fileCount = fileCount;
                }
                else
                {
                    // A missing or invisible file is treated like a missing directory, and the
                    // catch turns it into code 2.
                    if (!File.Exists(localPath) || !IsVisibleFile(localPath))
                    {
                        throw new DirectoryNotFoundException("Directory not found: " + localPath);
                    }
                    // A single-file result has no directory entries, so FillNextFileInfo goes
                    // straight to the file. The read and write flags are left as they were.
                    m_dirList = new string[0];
                    m_dirIndex = 0;
                    m_dirCount = 0;
                    m_dirListIsRootLevel = false;
                    m_fileList = new string[1];
                    m_fileList[0] = localPath;
                    m_fileIndex = 0;
                    m_fileCount = 1;
                }
                // Returns "." (or the single file) immediately and sets ErrorCode to 0 on success.
                FillNextFileInfo(Info, ref ErrorCode);
                // The search handle carries no state. Later OnFindNext calls rely entirely on the
                // session fields.
                Data = null;
            }
            catch (Exception ex)
            {
                log.Warn("Server_OnFindFirst (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    // Code 2 is "No such file" in the error map and is used for every listing
                    // failure not already coded.
                    ErrorCode = 2;
                    Comment = "SFTP Server failed to list directory";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                }
            }
        }

        /// <summary>
        /// Hands out the next staged entry. ErrorCode becomes 1 ("End of file") once all
        /// directories and files are returned, which ends the listing.
        /// </summary>
        private void Server_OnFindNext(object Sender, object Data, TElSftpFileInfo Info, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnFindNext (" + m_ID + ")");
            FillNextFileInfo(Info, ref ErrorCode);
        }

        private void Server_OnOpen(object Sender)
        {
            log.Info("SFTP connection established (" + m_ID + ")");
        }

        /// <summary>
        /// Turns the client's open flags into a FileMode and a FileAccess, checks permissions,
        /// opens a FileStream and returns an SFTPFileInfo as the handle. Example: Modes 0x1A
        /// (2|8|0x10) gives FileMode.Create with FileAccess.Write, after write permission and, when
        /// replacing is not allowed, a check that the file does not already exist.
        /// </summary>
        private void Server_OnOpenFile(object Sender, string Path, int Modes, int Access, uint DesiredAccess, TElSftpFileAttributes Attributes, ref object Data, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnOpenFile (" + m_ID + ")Modes: " + Modes + " Access: " + Access + " Desired Access: " + DesiredAccess + "Attributes: " + Attributes + " Path: " + Path);
            ErrorCode = 0;
            Comment = "";
            try
            {
                string localPath = CanonicalizePath(Path, toLocal: true);
                FileMode mode;
                // Maps the client's open-mode bits to a FileMode. Bit 8 together with 0x10 creates
                // or truncates. Bit 8 together with 0x20 refuses an existing file with code 11
                // ("File already exists" in the error map). Bit 8 alone opens or creates without
                // truncating, as 0x80 does. Anything else opens an existing file only.
                if ((Modes & 8) == 8 && (Modes & 0x10) == 0x10)
                {
                    mode = FileMode.Create;
                }
                else if ((Modes & 8) == 8 && (Modes & 0x20) == 0x20)
                {
                    if (File.Exists(localPath))
                    {
                        log.Debug("Server_OnOpenFile (" + m_ID + ") cannot open file, already exists");
                        Comment = "SFTP Server failed to open file: Cannot open file";
                        ErrorCode = 11;
                        FireSFTPWarning(ErrorCode, Comment, Path);
                        throw new Exception(Comment);
                    }
                    mode = FileMode.Create;
                }
                else if ((Modes & 8) == 8)
                {
                    mode = FileMode.OpenOrCreate;
                }
                else if ((Modes & 0x80) == 0x80)
                {
                    mode = FileMode.OpenOrCreate;
                }
                else
                {
                    mode = FileMode.Open;
                }
                FileAccess access;
                // Bit 1 with bit 2 means read and write, bit 2 alone means write, and anything
                // else, including no bits, means read.
                if ((Modes & 1) == 1 && (Modes & 2) == 2)
                {
                    access = FileAccess.ReadWrite;
                }
                else if ((Modes & 2) == 2)
                {
                    access = FileAccess.Write;
                }
                else
                {
                    access = FileAccess.Read;
                }
                // Write access needs write permission. Then, if replacing is not allowed, an
                // existing file is refused in any create mode and FileMode.Open is refused
                // outright, since it only ever opens an existing file.
                if (access == FileAccess.ReadWrite || access == FileAccess.Write)
                {
                    if (!HasWritePermissions(localPath))
                    {
                        log.Debug("Server_OnOpenFile (" + m_ID + ") cannot open file, permission denied");
                        Comment = "SFTP Server failed to open file: Permission denied";
                        ErrorCode = 3;
                        FireSFTPWarning(ErrorCode, Comment, Path);
                        throw new Exception(Comment);
                    }
                    // Example with m_CanReplaceFiles false: Modes 8|2 on a new name gives
                    // OpenOrCreate on a missing file, which is allowed, while the same request on
                    // an existing file is refused with code 3.
                    if (!m_CanReplaceFiles && (((mode == FileMode.Create || mode == FileMode.OpenOrCreate) && File.Exists(localPath)) || mode == FileMode.Open))
                    {
                        log.Debug("Server_OnOpenFile (" + m_ID + ") cannot open file, permission denied");
                        Comment = "SFTP Server failed to open file: Permission denied - cannot replace files";
                        ErrorCode = 3;
                        FireSFTPWarning(ErrorCode, Comment, Path);
                        throw new Exception(Comment);
                    }
                }
                // ReadWrite has to pass both checks, which needs both the send and the receive
                // permission.
                if ((access == FileAccess.ReadWrite || access == FileAccess.Read) && !HasReadPermissions(localPath))
                {
                    log.Debug("Server_OnOpenFile (" + m_ID + ") cannot open file, permission denied");
                    Comment = "SFTP Server failed to open file: Permission denied";
                    ErrorCode = 3;
                    FireSFTPWarning(ErrorCode, Comment, Path);
                    throw new Exception(Comment);
                }
                SFTPFileInfo openFile = new SFTPFileInfo();
                // The stream is opened before the size is read, so after FileMode.Create
                // truncates, KnownFileSize starts at 0.
                openFile.File = new FileStream(localPath, mode, access);
                openFile.Path = localPath;
                openFile.OpenTime = DateTime.Now;
                // CanonicalizePath joins local segments with backslashes, so the name is taken
                // after the last one.
                int separator = localPath.LastIndexOf('\\');
                if (separator >= 0)
                {
                    openFile.FileName = localPath.Substring(separator + 1);
                }
                else
                {
                    openFile.FileName = localPath;
                }
                FileInfo fileInfo = new FileInfo(localPath);
                openFile.KnownFileSize = (ulong)fileInfo.Length;
                // Bit 4 places the stream at the end of the file. Reads and writes still seek to
                // the offset the client sends.
                if ((Modes & 4) == 4)
                {
                    openFile.File.Position = openFile.File.Length;
                }
                // The handle is tracked for Cleanup, and the library passes it back as Data to the
                // read, write, close and attribute handlers.
                m_OpenFileHandles.Add(openFile);
                Data = openFile;
            }
            catch (Exception ex)
            {
                log.Error("Server_OnOpenFile (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = "SFTP server failed to open file";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                }
            }
        }

        /// <summary>
        /// Each request seeks to Offset before reading, so out-of-order or repeated requests read
        /// the right bytes. Example: for a 1500-byte file a request at Offset 1500 reads 0 bytes
        /// and returns code 1, end of file.
        /// </summary>
        private void Server_OnReadFile(object Sender, object Data, long Offset, ref byte[] Buffer, int BufferOffset, int Count, ref int Read, ref int ErrorCode, ref string Comment)
        {
            ErrorCode = 0;
            Comment = "";
            string path = "";
            try
            {
                SFTPFileInfo openFile = (SFTPFileInfo)Data;
                openFile.File.Position = Offset;
                path = openFile.Path;
                Read = openFile.File.Read(Buffer, BufferOffset, Count);
                if (Read > 0)
                {
                    // Counts every byte served, including ranges read more than once.
                    // OnCloseHandle uses the total only to compare against BytesWritten.
                    openFile.BytesRead += (ulong)Read;
                    m_Progress_LastSendInfo = openFile;
                    return;
                }
                log.Debug("Server_OnReadFile (" + m_ID + "), EOF Error");
                Comment = "SFTP Server failed to read file: end of file error reading file";
                // Code 1 is set before throwing, so the catch neither overwrites it nor warns. End
                // of file is the normal end of a download.
                ErrorCode = 1;
                throw new Exception(Comment);
            }
            catch (Exception ex)
            {
                log.Error("Server_OnReadFile (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = "SFTP Server had an error reading a file";
                    FireSFTPWarning(ErrorCode, Comment, path);
                }
            }
        }

        /// <summary>
        /// Deletes a file or an empty directory. It needs both write permission and
        /// m_CanReplaceFiles. A directory with contents makes Directory.Delete throw, which becomes
        /// code 4.
        /// </summary>
        private void Server_OnRemove(object Sender, string Path, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnRemove (" + m_ID + "), Path: " + Path);
            bool removed = false;
            ErrorCode = 0;
            Comment = "";
            string localPath = CanonicalizePath(Path, toLocal: true);
            try
            {
                if (!HasWritePermissions(localPath) || !m_CanReplaceFiles)
                {
                    log.Debug("Server_OnRemove (" + m_ID + "), no replace permissions");
                    Comment = "SFTP Server failed to remove file: Permission denied";
                    ErrorCode = 3;
                    FireSFTPWarning(ErrorCode, Comment, Path);
                    throw new Exception(Comment);
                }
                // Directories are checked first. The removed flag stops a second delete attempt on
                // the same path.
                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath);
                    removed = true;
                }
                if (!removed && File.Exists(localPath))
                {
                    File.Delete(localPath);
                    removed = true;
                }
                if (!removed)
                {
                    // Code 2 tells the client that nothing existed at that path.
                    ErrorCode = 2;
                    Comment = "SFTP Server failed to remove file: File does not exist";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                    throw new Exception(Comment);
                }
                if (m_OnFileDirectoryDeleted != null)
                {
                    m_OnFileDirectoryDeleted(this, Path);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Server_OnRemove (" + m_ID + ") caught an exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = "SFTP Server could not remove file";
                    FireSFTPWarning(ErrorCode, Comment, Path);
                }
            }
        }

        /// <summary>
        /// Renames a file or directory. Both ends must be writable. File.Move throws when the
        /// target exists, which becomes code 4.
        /// </summary>
        private void Server_OnRenameFile(object Sender, string OldPath, string NewPath, int Flags, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnRenameFile (" + m_ID + ") from OldPath: " + OldPath + ", to NewPath: " + NewPath);
            bool renamed = false;
            ErrorCode = 0;
            Comment = "";
            try
            {
                string oldLocalPath = CanonicalizePath(OldPath, toLocal: true);
                string newLocalPath = CanonicalizePath(NewPath, toLocal: true);
                if (!HasWritePermissions(oldLocalPath) || !HasWritePermissions(newLocalPath))
                {
                    log.Debug("Server_OnRenameFile (" + m_ID + "), no replace permissions");
                    Comment = "SFTP Server failed to rename file: Permission denied";
                    ErrorCode = 3;
                    FireSFTPWarning(ErrorCode, Comment, OldPath);
                    throw new Exception(Comment);
                }
                if (File.Exists(oldLocalPath))
                {
                    File.Move(oldLocalPath, newLocalPath);
                    // A ".filepart" rename completes a parked upload. Example:
                    // "…\report.csv.filepart" closed earlier is reported through FileReceived with
                    // Path "…\report.csv". If nothing is parked for that path, no event fires.
                    if (IsResumeableFile(oldLocalPath))
                    {
                        if (m_PendingResumeables.TryGetValue(oldLocalPath, out SFTPFileInfo pending))
                        {
                            log.Debug("Server_OnRenameFile (" + m_ID + ") Detected rename of resumeable file, firing received notification");
                            m_PendingResumeables.Remove(oldLocalPath);
                            // The received path comes from stripping the suffix off the old path,
                            // not from newLocalPath, so a rename to a different name still reports
                            // the stripped name.
                            pending.Path = StripResumeableSuffix(pending.Path);
                            if (m_OnFileReceived != null)
                            {
                                m_OnFileReceived(this, pending);
                            }
                        }
                    }
                    else if (m_OnFileDirectoryRenamed != null)
                    {
                        m_OnFileDirectoryRenamed(this, OldPath, NewPath);
                    }
                    renamed = true;
                }
                // Directory renames are tried only when no file matched, and they always raise
                // FileDirectoryRenamed.
                if (!renamed && Directory.Exists(oldLocalPath))
                {
                    Directory.Move(oldLocalPath, newLocalPath);
                    renamed = true;
                    if (m_OnFileDirectoryRenamed != null)
                    {
                        m_OnFileDirectoryRenamed(this, OldPath, NewPath);
                    }
                }
                if (!renamed)
                {
                    ErrorCode = 2;
                    Comment = "SFTP Server failed to rename file: File does not exist";
                    FireSFTPWarning(ErrorCode, Comment, OldPath);
                    throw new Exception(Comment);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Server_OnRenameFile (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = "SFTP Server failed to rename file";
                    FireSFTPWarning(ErrorCode, Comment, OldPath);
                }
            }
        }

        /// <summary>
        /// Answers the client's request for an absolute path with the client-facing form: "/"
        /// followed by segments, with mailbox disk names swapped back to client names.
        /// </summary>
        private void Server_OnRequestAbsolutePath(object Sender, string Path, ref string AbsolutePath, TSBSftpRealpathControl Control, TElStringList ComposePath, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnRequestAbsolutePath (" + m_ID + ") Path: " + Path);
            AbsolutePath = CanonicalizePath(Path, toLocal: false);
            ErrorCode = 0;
        }

        /// <summary>
        /// Logs a warning, then tells subscribers with WarningOnly true, adding the path in
        /// parentheses when it is not empty. Path must not be null, because its Length is read.
        /// </summary>
        private void FireSFTPWarning(int ErrorCode, string Comment, string Path)
        {
            log.Warn("SFTP client warning  (" + m_ID + "): " + ErrorCode + ", comment: " + Comment + ", path: " + Path);
            if (m_OnSFTPError != null)
            {
                string message = Comment;
                if (Path.Length > 0)
                {
                    message = Comment + " (" + Path + ")";
                }
                m_OnSFTPError(this, ErrorCode, message, WarningOnly: true);
            }
        }

        /// <summary>
        /// Looks up the text for a status code, filling the shared map on first call. Codes not in
        /// the map return "Unknown Error".
        /// </summary>
        private static string SFTPErrorCodeToString(int ErrorCode)
        {
            // The Count check and the Adds run under the map's lock, so two sessions reporting
            // their first error at the same moment fill it once.
            lock (s_SFTPErrorMap)
            if (s_SFTPErrorMap.Count == 0)
            {
                s_SFTPErrorMap.Add(5, "SFTP: Bad message");
                s_SFTPErrorMap.Add(25, "SFTP: Byte range lock conflict");
                s_SFTPErrorMap.Add(26, "SFTP: Byte range lock refused");
                s_SFTPErrorMap.Add(106, "SFTP: Canceled by user");
                s_SFTPErrorMap.Add(22, "SFTP: Cannot delete");
                s_SFTPErrorMap.Add(103, "SFTP: Connection closed");
                s_SFTPErrorMap.Add(7, "SFTP: Connection lost");
                s_SFTPErrorMap.Add(27, "SFTP: Delete pending");
                s_SFTPErrorMap.Add(18, "SFTP: Directory not empty");
                s_SFTPErrorMap.Add(1, "SFTP: End of file");
                s_SFTPErrorMap.Add(4, "SFTP: Failure");
                s_SFTPErrorMap.Add(11, "SFTP: File already exists");
                s_SFTPErrorMap.Add(28, "SFTP: File is corrupt");
                s_SFTPErrorMap.Add(24, "SFTP: File is a directory");
                s_SFTPErrorMap.Add(30, "SFTP: Group invalid");
                s_SFTPErrorMap.Add(20, "SFTP: Invalid filename");
                s_SFTPErrorMap.Add(9, "SFTP: Invalid handle");
                s_SFTPErrorMap.Add(101, "SFTP: Invalid packet");
                s_SFTPErrorMap.Add(23, "SFTP: Invalid parameter");
                s_SFTPErrorMap.Add(21, "SFTP: Link loop");
                s_SFTPErrorMap.Add(17, "SFTP: Lock conflict");
                s_SFTPErrorMap.Add(6, "SFTP: No connection");
                s_SFTPErrorMap.Add(13, "SFTP: No media");
                s_SFTPErrorMap.Add(14, "SFTP: No space on file system");
                s_SFTPErrorMap.Add(2, "SFTP: No such file");
                s_SFTPErrorMap.Add(10, "SFTP: No such path");
                s_SFTPErrorMap.Add(19, "SFTP: Not a directory");
                s_SFTPErrorMap.Add(105, "SFTP: Not a text handle");
                s_SFTPErrorMap.Add(8, "SFTP: Unsupported operation");
                s_SFTPErrorMap.Add(29, "SFTP: Owner invalid");
                s_SFTPErrorMap.Add(3, "SFTP: Permission denied");
                s_SFTPErrorMap.Add(15, "SFTP: Quota exceeded");
                s_SFTPErrorMap.Add(102, "SFTP: Tunnel error");
                s_SFTPErrorMap.Add(16, "SFTP: Unknown principal");
                s_SFTPErrorMap.Add(104, "SFTP: Unsupported action");
                s_SFTPErrorMap.Add(100, "SFTP: Unsupported version");
                s_SFTPErrorMap.Add(12, "SFTP: Write protected");
                s_SFTPErrorMap.Add(-1, "SFTP: Wrong mode");
            }
            // The lookup runs after the lock is released, which works here because the map is
            // never changed once filled.
            if (!s_SFTPErrorMap.TryGetValue(ErrorCode, out string message))
            {
                message = "Unknown Error";
            }
            return message;
        }

        /// <summary>
        /// Case-sensitive check for the ".filepart" suffix used for resumable uploads.
        /// </summary>
        private static bool IsResumeableFile(string fileName)
        {
            return fileName.EndsWith(".filepart");
        }

        /// <summary>
        /// Hidden files and ".DS_Store" are invisible. So is any path whose attributes cannot be
        /// read, for example a file deleted after the directory was scanned.
        /// </summary>
        private static bool IsVisibleFile(string inPath)
        {
            bool result = true;
            try
            {
                FileAttributes attributes = File.GetAttributes(inPath);
                if ((attributes & FileAttributes.Hidden) != 0)
                {
                    result = false;
                }
                else if (inPath.EndsWith(".DS_Store"))
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes the suffix from its last occurrence to the end. Since IsResumeableFile already
        /// proved the name ends with it, the index is never negative here.
        /// </summary>
        private static string StripResumeableSuffix(string fileName)
        {
            if (IsResumeableFile(fileName))
            {
                int index = fileName.LastIndexOf(".filepart");
                if (index >= 0)
                {
                    fileName = fileName.Remove(index);
                }
            }
            return fileName;
        }

        /// <summary>
        /// Decides downloads from Path, a local path under m_RootPath. Without mapping, the session
        /// flag alone decides. With mapping, the first mapping whose DiskName begins the
        /// root-relative path gives CanRead, and a path matching no mapping is refused.
        /// </summary>
        private bool HasReadPermissions(string Path)
        {
            bool result;
            if (!m_CanSendFiles)
            {
                result = false;
            }
            else if (m_MapMailboxes)
            {
                result = false;
                string relativePath = Path.Remove(0, m_RootPath.Length);
                foreach (MailboxMapping mapping in m_MailboxMap)
                {
                    if (relativePath.StartsWith(mapping.DiskName))
                    {
                        result = mapping.CanRead;
                        break;
                    }
                }
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as HasReadPermissions, gated by m_CanReceiveFiles and returning the
        /// mapping's CanWrite. GetAttributes also uses it to set the write bits it reports.
        /// </summary>
        private bool HasWritePermissions(string Path)
        {
            bool result;
            if (!m_CanReceiveFiles)
            {
                result = false;
            }
            else if (m_MapMailboxes)
            {
                result = false;
                string relativePath = Path.Remove(0, m_RootPath.Length);
                foreach (MailboxMapping mapping in m_MailboxMap)
                {
                    if (relativePath.StartsWith(mapping.DiskName))
                    {
                        result = mapping.CanWrite;
                        break;
                    }
                }
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Fills Attributes for a local directory or file and throws when the path is neither.
        /// Callers catch the exception and report it. Read bits are always set, write bits follow
        /// HasWritePermissions, and execute bits are set only for directories.
        /// </summary>
        private void GetAttributes(string Path, TElSftpFileAttributes Attributes)
        {
            log.Debug("GetAttributes (" + m_ID + ") Path: " + Path);
            if (Directory.Exists(Path))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(Path);
                // Directories report size 0 whatever their contents.
                Attributes.Size = 0L;
                Attributes.Directory = true;
                Attributes.FileType = TSBSftpFileType.ftDirectory;
                Attributes.MTime = directoryInfo.LastWriteTime;
                Attributes.ATime = directoryInfo.LastAccessTime;
                Attributes.CTime = directoryInfo.CreationTime;
            }
            else
            {
                if (!File.Exists(Path))
                {
                    throw new Exception("File does not exist");
                }
                FileInfo fileInfo = new FileInfo(Path);
                Attributes.Size = fileInfo.Length;
                Attributes.Directory = false;
                Attributes.FileType = TSBSftpFileType.ftFile;
                Attributes.MTime = fileInfo.LastWriteTime;
                Attributes.ATime = fileInfo.LastAccessTime;
                Attributes.CTime = fileInfo.CreationTime;
            }
            Attributes.UserRead = Attributes.GroupRead = Attributes.OtherRead = true;
            Attributes.UserWrite = Attributes.GroupWrite = Attributes.OtherWrite = HasWritePermissions(Path);
            Attributes.UserExecute = Attributes.GroupExecute = Attributes.OtherExecute = Attributes.Directory;
            Attributes.IncludedAttributes = 481;
        }

        /// <summary>
        /// Returns attributes for a client path after mapping it to a local one. A missing path
        /// gets code 2 with no warning raised, while other failures get code 4 and a warning
        /// carrying the exception text.
        /// </summary>
        private void Server_OnRequestAttributes(object Sender, string Path, bool FollowSymLinks, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnRequestAttributes (" + m_ID + ") Path: " + Path);
            ErrorCode = 0;
            Comment = "";
            try
            {
                string localPath = CanonicalizePath(Path, toLocal: true);
                if (File.Exists(localPath) || Directory.Exists(localPath))
                {
                    GetAttributes(localPath, Attributes);
                    return;
                }
                log.Warn("Server_OnRequestAttributes (" + m_ID + ") No such file");
                ErrorCode = 2;
                Comment = "SFTP Server failed to retrieve attributes: No such file";
                throw new Exception(Comment);
            }
            catch (Exception ex)
            {
                log.Error("Server_OnRequestAttributes (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = ex.Message;
                    FireSFTPWarning(ErrorCode, Comment, Path);
                }
            }
        }

        /// <summary>
        /// Each chunk is written at the client's Offset, so out-of-order chunks land in place.
        /// KnownFileSize grows by Count on every write without checking the file's real length, so
        /// overwriting existing bytes still increases it.
        /// </summary>
        private void Server_OnWriteFile(object Sender, object Data, long Offset, byte[] Buffer, int BufferOffset, int Count, ref int ErrorCode, ref string Comment)
        {
            ErrorCode = 0;
            Comment = "";
            string path = "";
            try
            {
                SFTPFileInfo openFile = (SFTPFileInfo)Data;
                openFile.File.Position = Offset;
                path = openFile.Path;
                openFile.File.Write(Buffer, BufferOffset, Count);
                openFile.BytesWritten += (ulong)Count;
                openFile.KnownFileSize += (ulong)Count;
                // Records the latest uploading file so ReceiveProgress can show its counters while
                // the transfer runs.
                m_Progress_LastReceiveInfo = openFile;
            }
            catch (Exception ex)
            {
                log.Error("Server_OnWriteFile (" + m_ID + ") caught exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = ex.Message;
                    FireSFTPWarning(ErrorCode, Comment, path);
                }
            }
        }

        /// <summary>
        /// Attributes for an open handle. Data that is not an SFTPFileInfo returns success with
        /// Attributes left untouched. Otherwise the file's local path is passed to GetAttributes.
        /// </summary>
        private void Server_OnRequestAttributes2(object Sender, object Data, TElSftpFileAttributes Attributes, ref int ErrorCode, ref string Comment)
        {
            log.Debug("Server_OnRequestAttributes2 (" + m_ID + ")");
            ErrorCode = 0;
            Comment = "";
            string path = "";
            if (!(Data is SFTPFileInfo))
            {
                return;
            }
            try
            {
                SFTPFileInfo openFile = (SFTPFileInfo)Data;
                path = openFile.Path;
                GetAttributes(openFile.Path, Attributes);
            }
            catch (Exception ex)
            {
                log.Error("Server_OnRequestAttributes2 (" + m_ID + ") caught an exception: " + ex.Message);
                if (ErrorCode == 0)
                {
                    ErrorCode = 4;
                    Comment = ex.Message;
                    FireSFTPWarning(ErrorCode, Comment, path);
                }
            }
        }

        /// <summary>
        /// Turns a client path into either a local disk path (toLocal) or a client-facing absolute
        /// path. Backslashes become slashes, and the path is split at every slash. "." and empty
        /// segments are dropped. ".." pops the previous segment and is ignored at the
        /// top, so the result can never climb above the root. Example: "/a/../../b/./c" gives
        /// segments [b, c], which becomes m_RootPath + "b\c" locally or "/b/c" for the client. Only
        /// the first segment is swapped between a mailbox's client name and its disk name.
        /// </summary>
        private string CanonicalizePath(string relpath, bool toLocal)
        {
            // Each call is logged with the raw client path before it is split.
            log.Debug("CanonicalizePath (" + m_ID + "): " + relpath);
            string[] segments = relpath.Replace('\\', '/').Split('/');
            ArrayList parts = new ArrayList();
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (segment == "..")
                {
                    if (parts.Count > 0)
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }
                    continue;
                }
                if (segment == ".")
                {
                    continue;
                }
                if (segment == "")
                {
                    continue;
                }
                parts.Add(segment);
            }
            string result;
            string separator;
            if (toLocal)
            {
                result = m_RootPath;
                separator = "\\";
                // Only the first segment is checked, against ClientName, and the first matching
                // mapping wins.
                if (m_MapMailboxes && parts.Count != 0)
                {
                    foreach (MailboxMapping mapping in m_MailboxMap)
                    {
                        if (((string)parts[0]).CompareTo(mapping.ClientName) == 0)
                        {
                            parts[0] = mapping.DiskName;
                            break;
                        }
                    }
                }
            }
            else
            {
                result = "/";
                separator = "/";
                // The reverse direction matches the first segment against DiskName so clients
                // never see disk folder names.
                if (m_MapMailboxes && parts.Count != 0)
                {
                    foreach (MailboxMapping mapping in m_MailboxMap)
                    {
                        if (((string)parts[0]).CompareTo(mapping.DiskName) == 0)
                        {
                            parts[0] = mapping.ClientName;
                            break;
                        }
                    }
                }
            }
            // Segments are joined without a trailing separator. With no segments the result is
            // m_RootPath itself locally, or "/" for the client.
            for (int j = 0; j < parts.Count; j++)
            {
                result += (string)parts[j];
                if (j != parts.Count - 1)
                {
                    result += separator;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds an "ls -l" style line from the attributes: type and permission letters, fixed
        /// link count, owner and group text, the size right-aligned to at least 8 characters (1234
        /// becomes "    1234", longer sizes are kept whole), then the modification time and name.
        /// </summary>
        private string UnixLongName(TElSftpFileInfo info)
        {
            log.Debug("UnixLongName (" + m_ID + ")");
            string text = "";
            text += (info.Attributes.Directory ? "d" : "-");
            text += (info.Attributes.UserRead ? "r" : "-");
            text += (info.Attributes.UserWrite ? "w" : "-");
            text += (info.Attributes.UserExecute ? "x" : "-");
            text += (info.Attributes.GroupRead ? "r" : "-");
            text += (info.Attributes.GroupWrite ? "w" : "-");
            text += (info.Attributes.GroupExecute ? "x" : "-");
            text += (info.Attributes.OtherRead ? "r" : "-");
            text += (info.Attributes.OtherWrite ? "w" : "-");
            text += (info.Attributes.OtherExecute ? "x" : "-");
            text += "    1 user     group    ";
            string size = info.Attributes.Size.ToString();
            while (size.Length < 8)
            {
                size = " " + size;
            }
            text += size;
            // The date uses the "MMM dd HH:mm" format with the current culture's month names and
            // no year.
            text = text + " " + info.Attributes.MTime.ToString("MMM dd HH:mm") + " " + info.Name;
            return text;
        }

        /// <summary>
        /// Fills info with the next staged entry, returning all directories before any file. When
        /// both are exhausted it sets ErrorCode to 1 and leaves info as it was. Every entry it does
        /// fill gets a long name and code 0.
        /// </summary>
        private void FillNextFileInfo(TElSftpFileInfo info, ref int ErrorCode)
        {
            log.Debug("FillNextFileInfo (" + m_ID + ")");
            TElSftpFileAttributes attributes = info.Attributes;
            if (m_dirIndex < m_dirCount)
            {
                // Path.GetFileName keeps "." and ".." as they are, and reduces full paths to their
                // last component.
                info.Name = Path.GetFileName(m_dirList[m_dirIndex]);
                attributes.UserRead = attributes.GroupRead = attributes.OtherRead = m_dirListCanRead;
                attributes.UserWrite = attributes.GroupWrite = attributes.OtherWrite = m_dirListCanWrite;
                attributes.Directory = attributes.UserExecute = attributes.GroupExecute = attributes.OtherExecute = true;
                // At a mapped root, a folder whose name equals a DiskName is shown under its
                // ClientName with that mapping's own read and write flags.
                if (m_MapMailboxes && m_dirListIsRootLevel)
                {
                    foreach (MailboxMapping mapping in m_MailboxMap)
                    {
                        if (info.Name.CompareTo(mapping.DiskName) == 0)
                        {
                            log.Debug("FillNextFileInfo (" + m_ID + "): Mapping mailbox " + mapping.DiskName + " to " + mapping.ClientName);
                            info.Name = mapping.ClientName;
                            attributes.UserRead = attributes.GroupRead = attributes.OtherRead = mapping.CanRead;
                            attributes.UserWrite = attributes.GroupWrite = attributes.OtherWrite = mapping.CanWrite;
                            break;
                        }
                    }
                }
                // Times come from the disk entry stored in the list, not from the mapped display
                // name.
                attributes.CTime = Directory.GetCreationTime(m_dirList[m_dirIndex]);
                attributes.ATime = Directory.GetLastAccessTime(m_dirList[m_dirIndex]);
                attributes.MTime = Directory.GetLastWriteTime(m_dirList[m_dirIndex]);
                attributes.Size = 0L;
                attributes.FileType = TSBSftpFileType.ftDirectory;
                m_dirIndex++;
            }
            else
            {
                // Ends the listing after the last file, or at once when the listing held only
                // directories.
                if (m_fileIndex >= m_fileCount)
                {
                    ErrorCode = 1;
                    return;
                }
                info.Name = Path.GetFileName(m_fileList[m_fileIndex]);
                attributes.UserRead = attributes.GroupRead = attributes.OtherRead = m_dirListCanRead;
                attributes.UserWrite = attributes.GroupWrite = attributes.OtherWrite = m_dirListCanWrite;
                attributes.Directory = attributes.UserExecute = attributes.GroupExecute = attributes.OtherExecute = false;
                attributes.CTime = File.GetCreationTime(m_fileList[m_fileIndex]);
                attributes.ATime = File.GetLastAccessTime(m_fileList[m_fileIndex]);
                attributes.MTime = File.GetLastWriteTime(m_fileList[m_fileIndex]);
                // File size is read at listing time, so a file still being written shows its
                // current length.
                FileInfo fileInfo = new FileInfo(m_fileList[m_fileIndex]);
                attributes.Size = fileInfo.Length;
                attributes.FileType = TSBSftpFileType.ftFile;
                m_fileIndex++;
            }
            attributes.IncludedAttributes = 481;
            info.LongName = UnixLongName(info);
            ErrorCode = 0;
        }

        /// <summary>
        /// Releases open file streams through Cleanup. The subsystem thread and event subscriptions
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            log.Debug("Dispose (" + m_ID + ")");
            Cleanup();
        }

        /// <summary>
        /// Creates the shared logger and an empty error map, which SFTPErrorCodeToString fills on
        /// first use.
        /// </summary>
        static SFTPSession()
        {
            log = LogManager.GetLogger(typeof(SFTPSession));
            s_SFTPErrorMap = new Dictionary<int, string>();
        }
    }
}
