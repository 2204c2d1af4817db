using System;

namespace MailMigrator.Core.Entities
{
    /// <summary>
    /// IMAP flags of a message, stored in the dump as an int.
    /// </summary>
    [Flags]
    public enum IMAPFlags
    {
        None = 0,
        Seen = 1,
        Answered = 2,
        Flagged = 4,
        Draft = 8,
        Deleted = 16,
        Forwarded = 32,
        MDNSent = 64
    }
}
