/*
 * Converts between the IMAPFlags bit set and IMAP flag text: system flags take a backslash and the
 * two keywords take a dollar sign. FlagsToString writes flags in a fixed order, while
 * FlagsFromString only searches for each name, so order, spacing and case in the input do not
 * matter.
 */
using System;
namespace MailMigrator.Core.Entities.Utils
{
    public class IMAPFlagsUtils
    {
        public static string FlagsToString(IMAPFlags flags)
        {
            string result = string.Empty;
            if ((flags & IMAPFlags.Seen) > 0) result += " \\Seen";
            if ((flags & IMAPFlags.Answered) > 0) result += " \\Answered";
            if ((flags & IMAPFlags.Flagged) > 0) result += " \\Flagged";
            if ((flags & IMAPFlags.Draft) > 0) result += " \\Draft";
            if ((flags & IMAPFlags.Deleted) > 0) result += " \\Deleted";
            if ((flags & IMAPFlags.Forwarded) > 0) result += " $Forwarded";
            if ((flags & IMAPFlags.MDNSent) > 0) result += " $MDNSent";
            // Trim drops the leading space that each name adds, so Seen|Flagged gives "\Seen
            // \Flagged" and no flags give an empty string.
            return result.Trim();
        }

        public static IMAPFlags FlagsFromString(string flags)
        {
            if (flags == null) throw new ArgumentNullException("flags");
            IMAPFlags result = IMAPFlags.None;
            // Matching is by substring, so any text that contains a name sets its flag, and
            // unknown flags are ignored.
            if (flags.IndexOf("\\Seen", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Seen;
            if (flags.IndexOf("\\Answered", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Answered;
            if (flags.IndexOf("\\Flagged", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Flagged;
            if (flags.IndexOf("\\Draft", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Draft;
            if (flags.IndexOf("\\Deleted", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Deleted;
            if (flags.IndexOf("$Forwarded", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.Forwarded;
            if (flags.IndexOf("$MDNSent", StringComparison.OrdinalIgnoreCase) >= 0) result = result | IMAPFlags.MDNSent;
            return result;
        }
    }
}
