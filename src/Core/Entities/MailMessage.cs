/*
 * Carries one mail message between the dump and the providers: its UID, IMAP folder, IMAP flags
 * and raw body bytes. The folder is kept in the form MailMessageFolderUtils.Pack produces, and
 * GetFolderName hands it back through Unpack, so callers get the unpacked name. Flags are stored
 * as IMAPFlags and turned into text by IMAPFlagsUtils on request.
 */
using System;
using MailMigrator.Core.Entities.Utils;

namespace MailMigrator.Core.Entities
{
    public class MailMessage
    {
        public MailMessage(string messageUID)
        {
            m_messageId = messageUID;
        }

        /// <summary>
        /// Unlike SetFolderName, this stores the folder without passing it through Pack, and
        /// GetFolderName will still hand it to Unpack as it stands.
        /// </summary>
        public MailMessage(string messageUID, string folder, IMAPFlags flags, byte[] body)
        {
            m_messageId = messageUID;
            m_folderName = folder;
            m_msgFlags = flags;
            m_bodyContent = body;
        }

        public string UID
        {
            get { return m_messageId; }
            set { m_messageId = value; }
        }

        public byte[] BodyContent
        {
            get { return m_bodyContent; }
            set { m_bodyContent = value; }
        }

        public IMAPFlags MailMessageFlags
        {
            get { return m_msgFlags; }
            set { m_msgFlags = value; }
        }

        /// <summary>
        /// False for both null and the empty string; the restore command records flags only for
        /// messages where this is true.
        /// </summary>
        public bool HasUID { get { return !String.IsNullOrEmpty(UID); } }

        private string m_messageId;
        private string m_folderName;
        private IMAPFlags m_msgFlags;
        private byte[] m_bodyContent;

        public string GetFlagsAsString()
        {
            return IMAPFlagsUtils.FlagsToString(m_msgFlags);
        }

        public void SetFolderName(string FolderName, string Delimiter)
        {
            m_folderName = MailMessageFolderUtils.Pack(FolderName, Delimiter);
        }

        public void SetFolderName(string FolderName)
        {
            m_folderName = MailMessageFolderUtils.Pack(FolderName);
        }

        public string GetFolderName(string Delimiter)
        {
            return MailMessageFolderUtils.Unpack(m_folderName, Delimiter);
        }

        public string GetFolderName()
        {
            return MailMessageFolderUtils.Unpack(m_folderName);
        }

    }
}
