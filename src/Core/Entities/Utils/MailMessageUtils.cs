/*
 * Derives a comparable key for a message from its Message-ID header. The key comes from the first
 * line starting with "message-id: " in any case, with whitespace and angle brackets removed,
 * MD5-hashed and lowercased. The text, file and byte-array forms all scan line by line and share
 * NormalizeMessageID, and they give null when no such line exists.
 */
using System.IO;
using System.Text;
using MailMigrator.Utils;
namespace MailMigrator.Core.Entities.Utils
{
    internal class MailMessageUtils
    {
        public static string NormalizeMessageID(string messageId)
        {
            if (messageId == null) return null;
            messageId = messageId.Trim();
            // Brackets are removed after the whitespace, so " <a@b> " and "a@b" give the same
            // hash.
            messageId = messageId.Trim(new char[2] { '>', '<' });
            messageId = HashUtils.CalculateHash(messageId);
            messageId = messageId.ToLower();
            return messageId;
        }

        public static string GetNormalizedMessageID(string messageText)
        {
            using (StringReader reader = new StringReader(messageText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The header name must be followed by a space and at least one character, so
                    // "Message-ID:<x>" without the space is not matched.
                    if (line.ToLower().StartsWith("message-id: ") && line.Length > "message-id: ".Length)
                    {
                        return NormalizeMessageID(line.Substring("message-id: ".Length));
                    }
                }
            }
            return null;
        }

        public static string GetNormalizedMessageIDFromFile(string filename)
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.ToLower().StartsWith("message-id: ") && line.Length > "message-id: ".Length)
                    {
                        return NormalizeMessageID(line.Substring("message-id: ".Length));
                    }
                }
            }
            return null;
        }

        public static string GetNormalizedMessageID(byte[] messageText)
        {
            // ASCII decoding turns bytes above 127 into '?', which leaves an ASCII header line
            // unchanged.
            string text = Encoding.ASCII.GetString(messageText);
            return GetNormalizedMessageID(text);
        }

        public static string NormalizeFilename(string filename)
        {
            // Keeps the name without its folder or extension, lowercased; for example,
            // "C:\Mail\ABC.eml" gives "abc".
            string name = Path.GetFileNameWithoutExtension(filename);
            name = name.ToLower();
            return name;
        }

    }
}
