/*
 * Converts folder paths between a provider's hierarchy delimiter and a fixed marker string stored
 * in dump files. Pack replaces the delimiter with the marker and Unpack does the reverse; the
 * one-argument forms use a backslash as the delimiter.
 */
using System;

namespace MailMigrator.Core.Entities.Utils
{
    public class MailMessageFolderUtils
    {
        public const string DumpFolderDelimiter = "<?FolderDelimiter?>";
        public const string DefaultDelimeterUsedInProviders = "\\";

        public static string Pack(string FolderName, string Delimiter)
        {
            // A null or empty name or delimiter returns the name unchanged; for example,
            // Pack("Inbox\Work") gives "Inbox<?FolderDelimiter?>Work".
            if (!string.IsNullOrEmpty(FolderName) && !string.IsNullOrEmpty(Delimiter))
            {
                return FolderName.Replace(Delimiter, DumpFolderDelimiter);
            }
            else
            {
                return FolderName;
            }
        }

        public static string Pack(string FolderName)
        {
            return Pack(FolderName, DefaultDelimeterUsedInProviders);
        }

        public static string Unpack(string FolderName, string Delimiter)
        {
            if (!String.IsNullOrEmpty(FolderName) && !String.IsNullOrEmpty(Delimiter))
            {
                return FolderName.Replace(DumpFolderDelimiter, Delimiter);
            }
            else
            {
                return FolderName;
            }
        }

        public static string Unpack(string FolderName)
        {
            return Unpack(FolderName, DefaultDelimeterUsedInProviders);
        }
    }
}
