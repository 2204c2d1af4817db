/*
 * Unit tests that call the core classes in-process: command-line parsing, reading binary dumps,
 * account keys, IMAP flag strings, folder-name packing and RFC 822 header parsing. Only the dump
 * test touches the disk, through Tool.TempDir and Tool.Dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Utils;
using Xunit;

namespace MailMigrator.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CmdArgsParserSplitsAtTheFirstEqualsSign()
        {
            // "--password=a=b" yields "a=b", so the value starts after the first '=' only. A bare
            // "--flag" is present with a null value, while asking for a name that never appeared
            // throws.
            var parser = new CmdArgsParser(new[] { "--password=a=b", "--flag" });
            Assert.Equal("a=b", parser["--password"]);
            Assert.Null(parser["--flag"]);
            Assert.Throws<CommandLineArgumentException>(() => parser["--domain"]);

            var named = new CmdArgsParser(new[] { "--log-file=x", "account.dump" });
            // SetNames gives the unnamed "account.dump" the name "--dump-file".
            // CheckUnusedArguments must not throw once both arguments have been read, or the test
            // fails.
            named.SetNames(new[] { "--dump-file" });
            Assert.Equal("x", named["--log-file"]);
            Assert.Equal("account.dump", named["--dump-file"]);
            named.CheckUnusedArguments();
        }

        [Fact]
        public void DumpReaderEndsCleanlyOnlyBetweenRecords()
        {
            string dir = Tool.TempDir();
            // One record: ID "id", a folder packed with the delimiter marker, the Answered flag
            // and a four-byte body.
            byte[] dump = Tool.Dump("id", "Work<?FolderDelimiter?>Projects", (int)IMAPFlags.Answered, "body");
            File.WriteAllBytes(Path.Combine(dir, "whole"), dump);
            var reader = new DumpReader(Path.Combine(dir, "whole"));
            MailMessage message = reader.ReadMessage();
            // The marker comes back as a backslash, so the reader's folder name is Work\Projects.
            Assert.Equal("Work\\Projects", message.GetFolderName());
            Assert.Equal(IMAPFlags.Answered, message.MailMessageFlags);
            Assert.Equal("body", Encoding.ASCII.GetString(message.BodyContent));
            // A second read at the exact end of the file returns null rather than throwing.
            Assert.Null(reader.ReadMessage());

            // Dropping the last two bytes cuts the body short, and a record broken inside its body
            // must throw.
            File.WriteAllBytes(Path.Combine(dir, "cut"), new MemoryStream(dump, 0, dump.Length - 2).ToArray());
            Assert.Throws<EndOfStreamException>(() => new DumpReader(Path.Combine(dir, "cut")).ReadMessage());
            // Four bytes of length prefix plus the two bytes of "id" leave only the ID field.
            // Running out right after it still counts as a broken record, not a clean end.
            File.WriteAllBytes(Path.Combine(dir, "uid only"), new MemoryStream(dump, 0, 4 + 2).ToArray());
            Assert.Throws<EndOfStreamException>(() => new DumpReader(Path.Combine(dir, "uid only")).ReadMessage());
        }

        [Fact]
        public void AccountsDifferingInCaseAreOneKey()
        {
            // Contains succeeds even though the name's case and the second argument both differ.
            // So equality and hashing depend on neither.
            var accounts = new HashSet<MailAccount> { new MailAccount("Alice", "x", "example.com") };
            Assert.Contains(new MailAccount("alice", "y", "example.com"), accounts);
        }

        [Fact]
        public void ImapFlagsGoToAndFromStrings()
        {
            IMAPFlags all = IMAPFlags.Seen | IMAPFlags.Answered | IMAPFlags.Flagged | IMAPFlags.Draft |
                IMAPFlags.Deleted | IMAPFlags.Forwarded | IMAPFlags.MDNSent;
            // Output order is fixed, and system flags take a backslash while Forwarded and MDNSent
            // take a dollar sign.
            Assert.Equal("\\Seen \\Answered \\Flagged \\Draft \\Deleted $Forwarded $MDNSent", IMAPFlagsUtils.FlagsToString(all));
            Assert.Equal("", IMAPFlagsUtils.FlagsToString(IMAPFlags.None));
            // Parsing ignores case and the parentheses, and drops \Recent, which has no IMAPFlags
            // member.
            Assert.Equal(IMAPFlags.Flagged | IMAPFlags.Seen, IMAPFlagsUtils.FlagsFromString("(\\FLAGGED \\Recent \\seen)"));
            Assert.Equal(IMAPFlags.None, IMAPFlagsUtils.FlagsFromString("()"));
        }

        [Fact]
        public void FolderNamesArePackedWithTheDelimiterMarker()
        {
            Assert.Equal("Work<?FolderDelimiter?>Projects", MailMessageFolderUtils.Pack("Work.Projects", "."));
            Assert.Equal("Work/Projects", MailMessageFolderUtils.Unpack("Work<?FolderDelimiter?>Projects", "/"));
            Assert.Equal("Work<?FolderDelimiter?>Projects", MailMessageFolderUtils.Pack("Work\\Projects"));
            // An empty delimiter leaves the name unpacked.
            Assert.Equal("Work.Projects", MailMessageFolderUtils.Pack("Work.Projects", ""));
            Assert.Null(MailMessageFolderUtils.Unpack(null, "/"));
        }

        [Fact]
        public void HeadersAreUnfoldedAndEndAtTheBlankLine()
        {
            // The text starts with CRLF, yet Subject is still found, so that first empty line does
            // not end the headers. The later blank line does, which puts "Date:" in the body.
            var reader = new RFC822Reader(Encoding.ASCII.GetBytes(
                "\r\nSubject: long\r\n\tsubject\r\nFrom: Ann <ann@example.com>\r\n\r\nDate: in the body\r\n"));
            Assert.StartsWith("long", reader.Subject);
            // Unfolding removes the CRLF before the continuation line but keeps its tab:
            // "long\tsubject".
            Assert.EndsWith("\tsubject", reader.Subject);
            Assert.Equal("Ann <ann@example.com>", reader.From);
            Assert.Equal("", reader.Date);

            // English names and the Gregorian year, whatever the culture of the machine.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                DateTime? date = new RFC822Reader(Encoding.ASCII.GetBytes("Date: Thu, 11 Oct 2001 10:00:00 +0000\r\n\r\n")).DateAsDateTime;
                // The +0000 offset makes the instant 10:00 UTC. Converting to universal time makes
                // the check independent of the machine's time zone.
                Assert.Equal(new DateTime(2001, 10, 11, 10, 0, 0, DateTimeKind.Utc), date.Value.ToUniversalTime());
            }
            finally
            {
                // Restores the thread's culture so that later tests running on the same thread see
                // the original one.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
