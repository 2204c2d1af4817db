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
                // Domains are compared ignoring case. When they differ only by case this test
                // passes, but the exact comparison below still returns false for them.
                if (m_domain != null && anotherAccount.m_domain != null &&
                    m_domain.ToLower() != anotherAccount.m_domain.ToLower()) {
                    return false;
                }
                if (m_domain != anotherAccount.m_domain) {
                    return false;
                }
                // User names are compared ignoring case with the current culture.
                return anotherAccount.UserName.ToLower() == UserName.ToLower();
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash is case-sensitive, while Equals ignores the case of the user name. Two
            // equal accounts may therefore hash differently.
            return UserNameWithDomain.GetHashCode();
        }
        
        private string m_userName;
        private string m_userPassword;
        private string m_domain;
    }
}
