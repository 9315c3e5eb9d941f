/*
 * Holds the state of one SFTP file transfer: its path and name, the open FileStream, open and
 * close timestamps, read and written byte counters, and a known file size. The type does no I/O of
 * its own; callers set the properties and read back the two timing helpers.
 */
using System;
using System.IO;
using log4net;

namespace LorlaVik.MTTransporter
{
    public class SFTPFileInfo
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SFTPFileInfo));
        private string m_Path;
        public string Path
        {
            get { return m_Path; }
            set { m_Path = value; }
        }
        private string m_FileName;
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }
        private FileStream m_File;
        public FileStream File
        {
            get { return m_File; }
            set { m_File = value; }
        }
        private DateTime m_OpenTime;
        public DateTime OpenTime
        {
            get { return m_OpenTime; }
            set { m_OpenTime = value; }
        }
        private DateTime m_CloseTime;
        public DateTime CloseTime
        {
            get { return m_CloseTime; }
            set { m_CloseTime = value; }
        }
        //
        private UInt64 m_BytesWritten;
        public UInt64 BytesWritten
        {
            get { return m_BytesWritten; }
            set { m_BytesWritten = value; }
        }
        //
        private UInt64 m_BytesRead = 0;
        public UInt64 BytesRead
        {
            get { return m_BytesRead; }
            set { m_BytesRead = value; }
        }
        //
        private UInt64 m_KnownFileSize;
        public UInt64 KnownFileSize
        {
            get { return m_KnownFileSize; }
            set { m_KnownFileSize = value; }
        }

        /// <summary>
        /// Seconds from OpenTime to CloseTime, keeping the millisecond fraction; for example, 2500
        /// ms gives 2.5. If CloseTime was never set, it is DateTime.MinValue and the result is
        /// negative.
        /// </summary>
        public decimal TransferTime()
        {
             TimeSpan ts = m_CloseTime.Subtract(m_OpenTime);
            return (decimal)ts.TotalMilliseconds / 1000;
        }
        /// <summary>
        /// Same unit as TransferTime, but measured up to DateTime.Now, so OpenTime must be in local
        /// time for the figure to be right.
        /// </summary>
        public decimal ElapsedTime()
        {
            TimeSpan tsCurrent = DateTime.Now.Subtract(m_OpenTime);
            return (decimal)tsCurrent.TotalMilliseconds / 1000;
        }
    }
}
