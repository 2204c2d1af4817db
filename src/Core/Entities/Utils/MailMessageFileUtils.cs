using System.IO;

namespace MailMigrator.Core.Entities.Utils
{
    public class MailMessageFileUtils
    {
        /// <summary>
        /// Replaces the characters that a file name may not hold in the UID with 'a'; a message
        /// without a UID gives an empty string.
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
                // The backslash too, as MONO_IOMAP makes it a folder separator under Mono.
                foreach (char c in new string(Path.GetInvalidFileNameChars()) + "\\")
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
