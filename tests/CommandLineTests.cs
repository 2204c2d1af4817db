/*
 * Runs the tool with command-line input only and checks its exit codes and its standard output and
 * error text. Help must list the providers in a fixed order together with their parameters. Each
 * usage error must exit with 1 and a message, and a failure found only at run time must exit with
 * 2. print-dump-contents must print each message of a dump that is built in memory.
 */
using System.IO;
using MailMigrator.Core.Entities;
using Xunit;

namespace MailMigrator.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpListsProvidersAndTheirParameters()
        {
            var result = Tool.Run("/?");
            Assert.Equal(0, result.ExitCode);
            // These substrings fix both the "- id (title)" format and the order of the list. IMail
            // then MailEnable heads the backup list, as in ProviderFactory.GetAllBackupProviders.
            Assert.Contains("Available providers for backup:\n- imail (IMail)\n- mailenable (MailEnable)", result.Text);
            // hmail4 must be followed directly by imap, then pop3, then the restore heading, so
            // reordering the tail of the backup array breaks this check.
            Assert.Contains("- hmail4 (hMail 4 and later)\n- imap (IMAP)\n- pop3 (POP3)\nAvailable providers for restore:", result.Text);
            Assert.Contains("- imap (IMAP)\n- smtp (SMTP)", result.Text);
            Assert.Contains("Provider 'hmail4'\n--hmail-login: Administrator login of hMail server", result.Text);
            Assert.Contains("Provider 'pop3'\n--host: Host to connect to\n--port: TCP port to connect to", result.Text);
        }

        /// <summary>
        /// Each row gives an argument string and a substring expected on standard error. pop3 fails
        /// for restore because it is backup-only. smtp is accepted by list-message-ids, so the
        /// missing output file is what gets reported.
        /// </summary>
        [Theory]
        [InlineData("", "no commands were specified")]
        [InlineData("copy", "invalid command was specified")]
        [InlineData("backup --provider=imap", "Information about account was not specified")]
        [InlineData("backup --provider=exchange --domain=d --mailname=m --password=p", "Invalid backup provider was specified")]
        [InlineData("restore --provider=pop3 --domain=d --mailname=m --password=p", "Invalid restore provider was specified")]
        [InlineData("list-message-ids --provider=smtp --domain=d --mailname=m --password=p", "Output file is not specified")]
        [InlineData("print-dump-contents", "Dump file is not specified")]
        [InlineData("print-dump-contents --dump-file=a --dump-file=b", "Duplicate parameter --dump-file")]
        [InlineData("print-dump-contents --dump-file=a --verbose", "Unknown argument --verbose")]
        public void UsageErrorsExitWithOne(string arguments, string message)
        {
            var result = Tool.Run(arguments);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains(message, result.Error);
        }

        [Fact]
        public void OtherFailuresExitWithTwo()
        {
            // The arguments parse cleanly and the named file does not exist in a fresh temporary
            // folder, so the failure comes when the file is read and gives 2, not 1.
            var result = Tool.Run("print-dump-contents --dump-file=" + Path.Combine(Tool.TempDir(), "missing.dump"));
            Assert.Equal(2, result.ExitCode);
            Assert.Contains("Error: ", result.Error);
        }

        [Fact]
        public void PrintDumpContentsShowsEachMessage()
        {
            string dump = Path.Combine(Tool.TempDir(), "two.dump");
            // Tool.Dump takes groups of four: message id, folder, flags as int, text. The second
            // group's flags are Seen|Flagged, that is 1|4 = 5.
            File.WriteAllBytes(dump, Tool.Dump(
                "id-one", "", (int)IMAPFlags.None, "Subject: one\r\n\r\nfirst body\r\n",
                "id-two", "Work<?FolderDelimiter?>Projects", (int)(IMAPFlags.Seen | IMAPFlags.Flagged), "Subject: two\r\n\r\nsecond body\r\n"));
            var result = Tool.Run("print-dump-contents --dump-file=" + dump);
            Assert.Equal(0, result.ExitCode);
            // Numbering starts at 1, IMAPFlags.None prints as an empty flag string, and an empty
            // folder prints as nothing.
            Assert.Contains("Number: 1\nMessage ID: id-one\nIMAP Folder: \nIMAP Flags: \n", result.Text);
            Assert.Contains("first body", result.Text);
            // The folder delimiter token prints as a backslash, and flag 5 prints as "\Seen
            // \Flagged".
            Assert.Contains("Number: 2\nMessage ID: id-two\nIMAP Folder: Work\\Projects\nIMAP Flags: \\Seen \\Flagged\n", result.Text);
            Assert.Contains("second body", result.Text);
            // EndsWith also proves that nothing is printed after the total.
            Assert.EndsWith("Total messages: 2\n", result.Text);
        }
    }
}
