using System.IO;

namespace MailMigrator.Core.Entities.Utils
{
    public class MailMessageFileUtils
    {
        /// <summary>
        /// Replaces invalid path characters in the UID with 'a'; a message without a UID gives an
        /// empty string.
        /// </summary>
        public static string GetValidFileNameUID(MailMessage message)
        {
            return GetValidFileNameUID(message, 'a');
        }

        private static string GetValidFileNameUID(MailMessage message, char defaultChar)
        {
            if (message.HasUID)
            {
                string uid = message.UID;
                foreach (char c in Path.GetInvalidPathChars())
                {
                    if (uid.IndexOf(c) >= 0) uid = uid.Replace(c, defaultChar);
                }
                return uid;
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
