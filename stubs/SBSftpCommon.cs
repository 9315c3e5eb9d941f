// Stand-in for the SecureBlackbox library (namespace SBSftpCommon): not the real library, only the
// members MTTransporter calls. See README.md.
using System;

namespace SBSftpCommon
{
    public enum TSBSftpFileType
    {
        ftFile,
        ftDirectory
    }

    public enum TSBSftpRealpathControl
    {
        rcNoCheck
    }

    /// <summary>
    /// File attributes as the SFTP server sends them: size, permissions and times.
    /// </summary>
    public class TElSftpFileAttributes
    {
        public long Size { get; set; }
        public bool Directory { get; set; }
        public TSBSftpFileType FileType { get; set; }
        public DateTime MTime { get; set; }
        public DateTime ATime { get; set; }
        public DateTime CTime { get; set; }
        public bool UserRead { get; set; }
        public bool UserWrite { get; set; }
        public bool UserExecute { get; set; }
        public bool GroupRead { get; set; }
        public bool GroupWrite { get; set; }
        public bool GroupExecute { get; set; }
        public bool OtherRead { get; set; }
        public bool OtherWrite { get; set; }
        public bool OtherExecute { get; set; }
        public int IncludedAttributes { get; set; }

        /// <summary>
        /// The POSIX mode: file type and the nine rwx bits.
        /// </summary>
        internal uint Permissions
        {
            get
            {
                bool[] bits = { OtherExecute, OtherWrite, OtherRead, GroupExecute, GroupWrite, GroupRead, UserExecute, UserWrite, UserRead };
                uint mode = FileType == TSBSftpFileType.ftDirectory ? 0x4000u : 0x8000u;
                for (int i = 0; i < bits.Length; i++)
                    if (bits[i])
                        mode |= 1u << i;
                return mode;
            }
        }
    }

    /// <summary>
    /// One directory entry: its name, its "ls -l" line and its attributes.
    /// </summary>
    public class TElSftpFileInfo
    {
        public string Name { get; set; } = "";
        public string LongName { get; set; } = "";
        public TElSftpFileAttributes Attributes { get; } = new TElSftpFileAttributes();
    }
}
