/*
 * Tests the providers that find their stores through the registry, which Mono reads from the
 * folder named by MONO_REGISTRY_PATH. The IMail test runs the tool as a child process with that
 * variable and, later, ODBCINI set. The MailEnable tests set the variable in this process and call
 * the shared ProviderFactory instance directly. Each test builds its store in temporary folders:
 * IMail's main.mbx and main.uid pair, or a MailEnable MAILROOT tree of .mai files with an optional
 * _index.xml holding flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Odbc;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Providers;
using Xunit;

namespace MailMigrator.Tests
{
    public class IMailTests
    {
        /// <summary>
        /// An .mbx file of the messages and its .uid index: the record count, then one record of
        /// recordSize bytes a message, with its offset at byte 4 and its flags at byte 20.
        /// </summary>
        static void Mailbox(string folder, int recordSize, params object[] flagsAndText)
        {
            Directory.CreateDirectory(folder);
            var mbx = new MemoryStream();
            var uid = new BinaryWriter(File.Create(Path.Combine(folder, "main.uid")));
            // The record count is an int from the number of pairs: four arguments give 2.
            uid.Write(flagsAndText.Length / 2);
            for (int i = 0; i < flagsAndText.Length; i += 2)
            {
                byte[] record = new byte[recordSize];
                // The offset is the length of main.mbx so far, in the machine's byte order. For
                // "Hello" the first record gets 0, and the second gets 24, the length of "Subject:
                // Hello\r\n\r\nbody\r\n".
                BitConverter.GetBytes((int)mbx.Length).CopyTo(record, 4);
                // The flags int is copied unchanged; the test expects 1 to come out as \Seen and 3
                // as "\Seen \Answered".
                BitConverter.GetBytes((int)flagsAndText[i]).CopyTo(record, 20);
                uid.Write(record);
                byte[] text = Encoding.ASCII.GetBytes("Subject: " + flagsAndText[i + 1] + "\r\n\r\nbody\r\n");
                mbx.Write(text, 0, text.Length);
            }
            uid.Close();
            File.WriteAllBytes(Path.Combine(folder, "main.mbx"), mbx.ToArray());
        }

        [Fact]
        public void BackupReadsTheMailboxFilesOfTheUser()
        {
            string dir = Tool.TempDir();
            // The domain's TopDir is the temporary folder itself, so alice's mailbox files sit
            // under users/alice in it.
            Tool.Registry(dir, @"SOFTWARE\Ipswitch\IMail\Domains\example.com", "TopDir", dir);
            Tool.Registry(dir, @"SOFTWARE\Ipswitch\IMail\Global", "Version", "11.5.2");
            Mailbox(Path.Combine(dir, "users", "alice"), 0x40, 1, "Hello", 3, "Replied");
            Mailbox(Path.Combine(dir, "users", "alice", "Work"), 0x40, 0, "Work item");
            var environment = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", dir } };
            var result = Tool.Run("backup --provider=imail --domain=example.com --mailname=alice --password=x", null, environment);
            Assert.True(0 == result.ExitCode, result.Error);
            Assert.Equal(new SortedDictionary<string, string> {
                { "Hello", "|\\Seen" }, { "Replied", "|\\Seen \\Answered" }, { "Work item", "Work|" } }, Tool.Messages(result.Output));
            // Without --provider and panel value, probing takes IMail, the first installed provider.
            Assert.Equal(result.Output, Tool.Run("backup --domain=example.com --mailname=alice --password=x", null, environment).Output);

            // Flags 32: the user's folder comes from the ODBC table, else from TopDir.
            Tool.Registry(dir, @"SOFTWARE\Ipswitch\IMail\Domains\example.net", "TopDir", dir, "Flags", "32", "AuthDatabaseDLL", "x*MailDsn");
            // odbc.ini defines the MailDsn data source over a SQLite3 file; ODBCINI below points
            // the child's ODBC driver manager at it.
            File.WriteAllText(Path.Combine(dir, "odbc.ini"), "[MailDsn]\nDriver=SQLite3\nDatabase=" + Path.Combine(dir, "users.db") + "\n");
            using (var connection = new OdbcConnection("Driver=SQLite3;Database=" + Path.Combine(dir, "users.db")))
            {
                connection.Open();
                // The table is named after the domain with "_" for the dot. alice's USERDIR is
                // NULL, so her folder comes from TopDir: two messages in users/alice plus one in
                // Work give the count of 3.
                new OdbcCommand("CREATE TABLE example_net (userid TEXT, password TEXT, mailaddr TEXT, USERDIR TEXT); " +
                    "INSERT INTO example_net VALUES ('bob', 'x', 'bob@example.net', '" + Path.Combine(dir, "users", "alice", "Work") + "'), " +
                    "('alice', 'x', 'alice@example.net', NULL)", connection).ExecuteNonQuery();
            }
            environment["ODBCINI"] = Path.Combine(dir, "odbc.ini");
            result = Tool.Run("backup --provider=imail --domain=example.net --mailname=alice --password=x", null, environment);
            Assert.True(0 == result.ExitCode, result.Error);
            Assert.Equal(3, Tool.Messages(result.Output).Count);
        }
    }

    /// <summary>
    /// A MailEnable store under a temporary folder, named by the registry that this process reads.
    /// </summary>
    public class MailEnableStore
    {
        public readonly string Root = Tool.TempDir();

        public MailEnableStore()
        {
            // The provider runs in this process, so the variable is set here rather than passed to
            // a child. Each test uses its own user so that their folders do not mix.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root);
            Tool.Registry(Root, @"SOFTWARE\Mail Enable\Mail Enable\connectors\sf", "Mail Root Directory", Root);
        }

        public string Folder(string user, string folder, params string[] files)
        {
            // Messages live under Root/example.com/MAILROOT/user/folder, and each file gets the
            // subject "Subject: " plus its own file name.
            string path = Path.Combine(Root, "example.com", "MAILROOT", user, folder);
            Directory.CreateDirectory(path);
            foreach (string file in files) File.WriteAllText(Path.Combine(path, file), "Subject: " + file + "\r\n\r\nbody\r\n");
            return path;
        }
    }

    /// <summary>
    /// MailEnable's Start needs COM, which Mono lacks, so its store is driven without it.
    /// </summary>
    public class MailEnableTests : IClassFixture<MailEnableStore>
    {
        readonly MailEnableStore m_store;

        public MailEnableTests(MailEnableStore store)
        {
            m_store = store;
        }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>
        /// The messages that a backup writes to standard output, caught in a file.
        /// </summary>
        static List<MailMessage> Backup(string user, MessageIDList exclude)
        {
            string file = Path.Combine(Tool.TempDir(), "dump");
            using (FileStream stream = File.Create(file))
            {
                // fd 1 is copied first, so the finally block can put standard output back and
                // close the copy even when the backup throws.
                int saved = dup(1);
                // Points fd 1 at the dump file while DoBackupMessages runs.
                dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    ProviderFactory.Provider_MailEnable.DoBackupMessages(new MailAccount(user, "x", "example.com"), new DumpWriter(), exclude);
                }
                finally
                {
                    dup2(saved, 1);
                    close(saved);
                }
            }
            // The dump is read back only after the stream is closed.
            var reader = new DumpReader(file);
            var messages = new List<MailMessage>();
            for (MailMessage message; (message = reader.ReadMessage()) != null;) messages.Add(message);
            reader.Close();
            return messages;
        }

        [Fact]
        public void BackupTakesEachFolderWithTheFlagsOfItsIndex()
        {
            string inbox = m_store.Folder("alice", "Inbox", "First.mai", "second.mai");
            File.WriteAllText(Path.Combine(inbox, "_index.xml"),
                "<MAILBOX><ELEMENT ID=\"First.mai\"><FLAGSTATUS>\\Seen \\Flagged</FLAGSTATUS></ELEMENT></MAILBOX>");
            m_store.Folder("alice", "Work", "third.mai");
            m_store.Folder("alice", "Contacts", "card.mai");
            var messages = Backup("alice", new MessageIDList());
            // UIDs are the lower-cased file names without .mai, so sorting puts first, second and
            // third in order. The Contacts folder must be left out entirely.
            messages.Sort((a, b) => string.CompareOrdinal(a.UID, b.UID));
            Assert.Equal(new[] { "first|Inbox|\\Seen \\Flagged", "second|Inbox|", "third|Work|" },
                messages.ConvertAll(m => m.UID + "|" + m.GetFolderName() + "|" + m.GetFlagsAsString()));
        }

        [Fact]
        public void RestoreWritesEachMessageAsAFileOfItsFolder()
        {
            string inbox = m_store.Folder("bob", "Inbox", "import1.mai");
            var bob = new MailAccount("bob", "x", "example.com");
            byte[] body = Encoding.ASCII.GetBytes("Subject: kept\r\n\r\nbody\r\n");
            // The delimiter token turns into the nested folder Work/Projects, and the id becomes
            // the file name id-1.mai.
            ProviderFactory.Provider_MailEnable.DoRestoreMessage(bob, new MailMessage("id-1", "Work<?FolderDelimiter?>Projects", IMAPFlags.Seen, body));
            // An empty id in INBOX, where import1.mai already exists, must be written as
            // import2.mai in Inbox.
            ProviderFactory.Provider_MailEnable.DoRestoreMessage(bob, new MailMessage("", "INBOX", IMAPFlags.None, body));
            ProviderFactory.Provider_MailEnable.DoRestoreMessage(bob, new MailMessage("id/3", "Work", IMAPFlags.None, body));
            // The test expects the id "id/3" to be stored as ida3.mai.
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(m_store.Root, "example.com", "MAILROOT", "bob", "Work", "ida3.mai")));
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(m_store.Root, "example.com", "MAILROOT", "bob", "Work", "Projects", "id-1.mai")));
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(inbox, "import2.mai")));
            // Restoring to a user with no folder must throw exactly Exception.
            Assert.Throws<Exception>(() => ProviderFactory.Provider_MailEnable.DoRestoreMessage(
                new MailAccount("nobody", "x", "example.com"), new MailMessage("id-2", "", IMAPFlags.None, body)));
        }

        [Fact]
        public void ListedIdsAreLeftOutOfTheBackup()
        {
            m_store.Folder("carol", "Inbox", "One.mai");
            m_store.Folder("carol", "Work", "two.mai");
            m_store.Folder("carol", "Contacts", "card.mai");
            var ids = new MessageIDList();
            ProviderFactory.Provider_MailEnable.ListMessageIds(new MailAccount("carol", "x", "example.com"), ids);
            // IDs are the lower-cased file names, so One.mai lists as "one", and Contacts' card is
            // not listed. Excluding both listed IDs then leaves the backup empty.
            Assert.True(ids.ContainsId("one") && ids.ContainsId("two") && !ids.ContainsId("card"));
            Assert.Empty(Backup("carol", ids));
        }
    }
}
