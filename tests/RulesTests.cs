using System.IO;
using System.Text;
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
            var parser = new CmdArgsParser(new[] { "--password=a=b", "--flag" });
            Assert.Equal("a=b", parser["--password"]);
            Assert.Null(parser["--flag"]);
            Assert.Throws<CommandLineArgumentException>(() => parser["--domain"]);
        }

        [Fact]
        public void DumpReaderEndsCleanlyOnlyBetweenRecords()
        {
            string dir = Tool.TempDir();
            byte[] dump = Tool.Dump("id", "Work<?FolderDelimiter?>Projects", (int)IMAPFlags.Answered, "body");
            File.WriteAllBytes(Path.Combine(dir, "whole"), dump);
            var reader = new DumpReader(Path.Combine(dir, "whole"));
            MailMessage message = reader.ReadMessage();
            Assert.Equal("Work\\Projects", message.GetFolderName());
            Assert.Equal(IMAPFlags.Answered, message.MailMessageFlags);
            Assert.Equal("body", Encoding.ASCII.GetString(message.BodyContent));
            Assert.Null(reader.ReadMessage());

            File.WriteAllBytes(Path.Combine(dir, "cut"), new MemoryStream(dump, 0, dump.Length - 2).ToArray());
            Assert.Throws<EndOfStreamException>(() => new DumpReader(Path.Combine(dir, "cut")).ReadMessage());
        }

        [Fact]
        public void ImapFlagsGoToAndFromStrings()
        {
            IMAPFlags all = IMAPFlags.Seen | IMAPFlags.Answered | IMAPFlags.Flagged | IMAPFlags.Draft |
                IMAPFlags.Deleted | IMAPFlags.Forwarded | IMAPFlags.MDNSent;
            Assert.Equal("\\Seen \\Answered \\Flagged \\Draft \\Deleted $Forwarded $MDNSent", IMAPFlagsUtils.FlagsToString(all));
            Assert.Equal("", IMAPFlagsUtils.FlagsToString(IMAPFlags.None));
            Assert.Equal(IMAPFlags.Flagged | IMAPFlags.Seen, IMAPFlagsUtils.FlagsFromString("(\\FLAGGED \\Recent \\seen)"));
            Assert.Equal(IMAPFlags.None, IMAPFlagsUtils.FlagsFromString("()"));
        }

        [Fact]
        public void FolderNamesArePackedWithTheDelimiterMarker()
        {
            Assert.Equal("Work<?FolderDelimiter?>Projects", MailMessageFolderUtils.Pack("Work.Projects", "."));
            Assert.Equal("Work/Projects", MailMessageFolderUtils.Unpack("Work<?FolderDelimiter?>Projects", "/"));
            Assert.Equal("Work<?FolderDelimiter?>Projects", MailMessageFolderUtils.Pack("Work\\Projects"));
            Assert.Equal("Work.Projects", MailMessageFolderUtils.Pack("Work.Projects", ""));
            Assert.Null(MailMessageFolderUtils.Unpack(null, "/"));
        }

        [Fact]
        public void HeadersAreUnfoldedAndEndAtTheBlankLine()
        {
            var reader = new RFC822Reader(Encoding.ASCII.GetBytes(
                "\r\nSubject: long\r\n\tsubject\r\nFrom: Ann <ann@example.com>\r\n\r\nDate: in the body\r\n"));
            Assert.StartsWith("long", reader.Subject);
            Assert.EndsWith("\tsubject", reader.Subject);
            Assert.Equal("Ann <ann@example.com>", reader.From);
            Assert.Equal("", reader.Date);
        }
    }
}
