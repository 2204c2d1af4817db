using System;

namespace MailMigrator.Core.Entities
{
    /// <summary>
    /// Class containing account-related information (email, password, domain)
    /// </summary>
    public class MailAccount
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="UserName">
        /// Username part of email, everything before '@'
        /// </param>
        /// <param name="UserPassword">
        /// Password to connect to mail provider
        /// </param>
        /// <param name="Domain">
        /// Domain part of email, everything after '@'
        /// </param>
        public MailAccount(string UserName, string UserPassword, string Domain)
        {
            // Domain may be null, so UserNameWithDomain can end with a bare '@'.
            if (null == UserName) {
                throw new ArgumentNullException("UserName");
            }
            if (null == UserPassword) {
                throw new ArgumentNullException("UserPassword");
            }
            m_userName = UserName;
            m_userPassword = UserPassword;
            m_domain = Domain;
        }

        /// <summary>
        /// Get account username (before @ symbol)
        /// </summary>
        public string  UserName
        {
            get { return m_userName; }
        }

        /// <summary>
        /// Get account password
        /// </summary>
        public string UserPassword
        {
            get { return m_userPassword; }
        }

        /// <summary>
        /// Get account domain name (after @ symbol)
        /// </summary>
        public string DomainName
        {
            get { return m_domain; }
        }

        /// <summary>
        /// Get account name in username@domain format
        /// </summary>
        public string UserNameWithDomain
        {
            get { return UserName + '@' + DomainName; }
        }

        /// <summary>
        /// Compare two accounts
        /// </summary>
        /// <param name="obj">
        /// Object to compare with
        /// </param>
        /// <returns>
        /// True if Accounts are equal
        /// </returns>
        public override bool Equals(object obj)
        {
            MailAccount anotherAccount = obj as MailAccount;
            if (null != anotherAccount) {
                // Domains are compared ignoring case; a null domain equals only a null domain.
                if (m_domain != null && anotherAccount.m_domain != null &&
                    m_domain.ToLower() != anotherAccount.m_domain.ToLower()) {
                    return false;
                }
                if ((m_domain == null) != (anotherAccount.m_domain == null)) {
                    return false;
                }
                // User names are compared ignoring case with the current culture.
                return anotherAccount.UserName.ToLower() == UserName.ToLower();
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Lower case, as Equals ignores the case of the user name and the domain.
            return UserNameWithDomain.ToLower().GetHashCode();
        }
        
        private string m_userName;
        private string m_userPassword;
        private string m_domain;
    }
}
