/*
 * Represents an SSH user for the transporter service, together with the mailbox mappings that user
 * is given. GetUser asks MTTransporterSvc whether a name is known and receives a text list of
 * allowed authentication methods. The private constructor turns that list into TElSSHServer auth
 * flags. LoginUser then passes the credentials to the same service, which fills the root path,
 * file permissions and mailbox list through ref fields. Any exception from the service is logged
 * and returned as null or false instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using SBSSHServer;
namespace LorlaVik.MTTransporter
{
	/// <summary>
	/// One mapping entry, pairing a disk name with a client name and its read, write and hide
	/// flags.
	/// </summary>
	public class MailboxMapping
	{
		private string m_DiskName;
		public string DiskName
		{
			set { m_DiskName = value; }
			get { return m_DiskName; }
		}
		private string m_ClientName;
		public string ClientName
		{
			set { m_ClientName = value; }
			get { return m_ClientName; }
		}
		private bool m_CanRead;
		public bool CanRead
		{
			set { m_CanRead = value; }
			get { return m_CanRead; }
		}
		private bool m_CanWrite;
		public bool CanWrite
		{
			set { m_CanWrite = value; }
			get { return m_CanWrite; }
		}
		private bool m_Hide;
		public bool Hide
		{
			set { m_Hide = value; }
			get { return m_Hide; }
		}
		public MailboxMapping(string inDiskName, string inClientName, bool inCanRead, bool inCanWrite, bool inHide)
		{
			m_DiskName = inDiskName;
			m_ClientName = inClientName;
			m_CanRead = inCanRead;
			m_CanWrite = inCanWrite;
			m_Hide = inHide;
		}
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MailboxMapping));
	}
	public class UserInfo
	{
		private UserInfo(string inName, string inAuths)
		{
			log.Debug("UserInfo(): inName=" + inName + ", inAuths=" + inAuths);
			Name = inName;
			// Matching is by plain substring, so "password publickey all" sets two flags and
			// RequireAllAuth, and a string with no known word leaves AuthTypes at 0.
			if (inAuths.IndexOf("password") >= 0)
				AuthTypes |= TElSSHServer.SSH_AUTH_TYPE_PASSWORD;
			if (inAuths.IndexOf("publickey") >= 0)
				AuthTypes |= TElSSHServer.SSH_AUTH_TYPE_PUBLICKEY;
			if (inAuths.IndexOf("keyboard") >= 0)
				AuthTypes |= TElSSHServer.SSH_AUTH_TYPE_KEYBOARD;
			// The leading space means "all" at the very start of the string does not count.
			RequireAllAuth = inAuths.IndexOf(" all") >= 0;
			ValidatedAuthTypes = 0;
		}

		private string m_Name = "";
		public string Name
		{
			set { m_Name = value; }
			get { return m_Name; }
		}
		private int m_AuthTypes = 0;
		public int AuthTypes
		{
			set { m_AuthTypes = value; }
			get { return m_AuthTypes; }
		}
		private bool m_RequireAllAuth = false;
		public bool RequireAllAuth
		{
			set { m_RequireAllAuth = value; }
			get { return m_RequireAllAuth; }
		}
		private int m_ValidatedAuthTypes = 0;
		public int ValidatedAuthTypes
		{
			set { m_ValidatedAuthTypes = value; }
			get { return m_ValidatedAuthTypes; }
		}
		
		/// <summary>
		/// These fields have no setters; LoginUser fills them by passing them as ref arguments to
		/// the service.
		/// </summary>
		private string m_RootPath = "";
		public string RootPath
		{
			get { return m_RootPath; }
		}
		private bool m_CanSendFiles = false;
		public bool CanSendFiles
		{
			get { return m_CanSendFiles; }
		}
		private bool m_CanReceiveFiles = false;
		public bool CanReceiveFiles
		{
			get { return m_CanReceiveFiles; }
		}
		private bool m_CanReplaceFiles = false;
		public bool CanReplaceFiles
		{
			get { return m_CanReplaceFiles; }
		}
		private bool m_MapMailboxes = false;
		public bool MapMailboxes
		{
			get { return m_MapMailboxes; }
		}
		private List<MailboxMapping> m_MailboxMap = new List<MailboxMapping>();
		public List<MailboxMapping> MailboxMapping 
		{
		    get { return m_MailboxMap; }
		}

		/// <summary>
		/// Returns null both when the service reports the name as unknown and when the lookup
		/// throws.
		/// </summary>
		public static UserInfo GetUser(SSHSession inSession, string inName)
		{
			UserInfo user = null;
			log.Debug("GetUser: " + inName);

			try {
				string auths = "";
				if (MTTransporterSvc.GetUserInfo(inSession, inName, ref auths))
					user = new UserInfo(inName, auths);
			} catch (Exception exc) {
				log.Error("GetUser: user: " + inName + ", caught exception: " + exc.Message);
			}
			return user;
		}
		/// <summary>
		/// Meant to be called on an instance from GetUser; the result is false if the service call
		/// throws.
		/// </summary>
		public bool LoginUser(SSHSession inSession, string inPassword, string inPublicKey, ref bool outForceDisconnect)
		{
			bool bResult = false;
			log.Debug("LoginUser");
			
			try {
				bResult = MTTransporterSvc.LoginUser(inSession, this.Name, inPassword, inPublicKey, ref m_RootPath, ref m_CanSendFiles, ref m_CanReceiveFiles, ref m_CanReplaceFiles, ref m_MapMailboxes, ref m_MailboxMap, ref outForceDisconnect);
			} catch (Exception exc) {
				log.Error("LoginUser: Caught exception, user: " + this.Name + ", exception: " + exc.Message);
			}
			return bResult;
		}
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UserInfo));
	}
}
