/*
 * Runs end-to-end tests against the mail servers that the MailServer fixture starts once for the
 * class on a temporary folder of maildirs. The tests drive the backup, restore and
 * list-message-ids commands over IMAP on port 10143, POP3 on 10110 and SMTP on 10025. They compare
 * Tool.Messages of the resulting dumps, which the expected values map from subject to folder and
 * flags joined by "|". alice and carol are only read, while bob and erin each receive one restore.
 * dave is restored into by SmtpRestoreDeliversEachMessage. Two more tests use in-process TCP
 * peers: an SMTP server that cannot verify users, and a check of TCPClient's buffered reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MailMigrator.Core.Entities;
using MailMigrator.Providers.TCP;
using Xunit;

namespace MailMigrator.Tests
{
    /// <summary>
    /// Dovecot and the SMTP stand-in, started by stubs/mailserver/mailserver on a folder of accounts.
    /// </summary>
    public class MailServer : IDisposable
    {
        public readonly string Dir = Tool.TempDir();

        public MailServer()
        {
            File.WriteAllText(Path.Combine(Dir, "passwd"), string.Join("\n",
                new[] { "alice", "bob", "carol", "dave", "erin" }.Select(name => name + "@example.com:{PLAIN}" + name + "-secret")) + "\n");
            Seed("alice", "", "S", "Hello", "m1");
            // alice's Message-ID here has no angle brackets. carol's copy below folds the same ID
            // onto a continuation line, yet ListedMessagesAreLeftOutOfTheBackup expects the two to
            // match.
            Seed("alice", "", "", "Second", "m2", " m2@example.org");
            // ".Work" and ".Work.Projects" are maildir subfolders that the backup reports as Work
            // and Work\Projects.
            Seed("alice", ".Work", "FS", "Work item", "m3");
            Seed("alice", ".Work.Projects", "R", "Project", "m4");
            Seed("carol", "", "", "Hello", "m1");
            Seed("carol", "", "", "Second", "m2", "\n m2@example.org");
            // The servers must be up before any test runs; a nonzero exit of the start script
            // fails the fixture.
            Assert.Equal(0, Script("start"));
        }

        /// <summary>
        /// Writes one message into cur/, with its maildir flags after ":2,": S is Seen, F is
        /// Flagged and R is Answered. The ".leading dot line" in the body checks that dot-stuffing
        /// on the wire is undone on both ends.
        /// </summary>
        void Seed(string account, string folder, string flags, string subject, string id, string messageId = null)
        {
            string maildir = Path.Combine(Dir, "mail", account + "@example.com", folder);
            foreach (string sub in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(maildir, sub));
            // With a messageId given, the header gets no space after the colon, so the argument
            // carries its own leading whitespace or fold.
            File.WriteAllText(Path.Combine(maildir, "cur", id + ".M1.test:2," + flags),
                "From: Ann <ann@example.org>\nSubject: " + subject + "\nMessage-ID:" + (messageId ?? " <" + id + "@example.org>") + "\n\nbody of " + id + "\n.leading dot line\n");
        }

        int Script(string command)
        {
            // Runs stubs/mailserver/mailserver with the command and the account folder as
            // arguments, waits for it to finish and returns its exit code.
            using (Process process = Process.Start(Path.Combine(Tool.Root(), "stubs", "mailserver", "mailserver"), command + " " + Dir))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            Script("stop");
        }
    }

    public class MailServerTests : IClassFixture<MailServer>
    {
        const string Alice = "--domain=example.com --mailname=alice --password=alice-secret";
        readonly MailServer m_server;

        public MailServerTests(MailServer server)
        {
            m_server = server;
        }

        static Tool.Result Ok(Tool.Result result)
        {
            // The message is the tool's error output, so a failing run shows why it failed.
            Assert.True(0 == result.ExitCode, result.Error);
            return result;
        }

        [Fact]
        public void ImapBackupKeepsFoldersAndFlags()
        {
            string account = Path.Combine(Tool.TempDir(), "account");
            // The account description file gives the domain, the mailname and the password, one
            // per line.
            File.WriteAllText(account, "example.com\r\nalice\r\nalice-secret\r\n");
            var result = Ok(Tool.Run("backup --provider=imap --host=localhost --port=10143 --timeout=30 --account-description-file=" + account));
            // S, FS and R from the seeds show up as \Seen, "\Seen \Flagged" and \Answered, and the
            // unflagged Second gives an empty flag string after "|".
            Assert.Equal(new SortedDictionary<string, string> {
                { "Hello", "INBOX|\\Seen" }, { "Second", "INBOX|" },
                { "Work item", "Work|\\Seen \\Flagged" }, { "Project", "Work\\Projects|\\Answered" } }, Tool.Messages(result.Output));
            // The LF line ends of the maildir file come back as CRLF in the dump, and the dot line
            // is not doubled.
            Assert.Contains("\r\nbody of m2\r\n.leading dot line\r\n", result.Text);
        }

        [Fact]
        public void ImapRestoreRecreatesFoldersAndFlags()
        {
            // All ids are empty. Sibling's Work is restored after Work\Projects already exists,
            // and "Bad/Name" holds a slash.
            byte[] dump = Tool.Dump(
                "", "INBOX", (int)IMAPFlags.Seen, "Subject: Kept\r\n\r\n.leading dot line\r\n",
                "", "Work<?FolderDelimiter?>Projects", (int)(IMAPFlags.Answered | IMAPFlags.Flagged), "Subject: Nested\r\n\r\nbody\r\n",
                "", "Work", 0, "Subject: Sibling\r\n\r\nbody\r\n",
                "", "Bad/Name", 0, "Subject: Refused\r\n\r\nbody\r\n");
            Ok(Tool.Run("restore --provider=imap --port=10143 --domain=example.com --mailname=bob --password=bob-secret", dump));
            // The nested IMAP folder exists on disk as the maildir subfolder .Work.Projects.
            Assert.True(Directory.Exists(Path.Combine(m_server.Dir, "mail", "bob@example.com", ".Work.Projects")));
            var backup = Ok(Tool.Run("backup --provider=imap --port=10143 --domain=example.com --mailname=bob --password=bob-secret"));
            // The refused folder name ends up in INBOX, and Answered|Flagged comes back in that
            // order.
            Assert.Equal(new SortedDictionary<string, string> {
                { "Kept", "INBOX|\\Seen" }, { "Nested", "Work\\Projects|\\Answered \\Flagged" },
                { "Sibling", "Work|" }, { "Refused", "INBOX|" } }, Tool.Messages(backup.Output));
            Assert.Contains("\r\n\r\n.leading dot line\r\n", backup.Text);
        }

        [Fact]
        public void ListedMessagesAreLeftOutOfTheBackup()
        {
            string ids = Path.Combine(Tool.TempDir(), "carol.ids");
            Ok(Tool.Run("list-message-ids --provider=imap --port=10143 --domain=example.com --mailname=carol --password=carol-secret --output-file=" + ids));
            // One ID line for each of carol's two messages.
            Assert.Equal(2, File.ReadAllLines(ids).Length);
            var result = Ok(Tool.Run("backup --provider=imap --port=10143 --exclude-message-ids-file=" + ids + " " + Alice));
            // carol's IDs match alice's Hello and Second, leaving two keys in ordinal order:
            // "Project" before "Work item".
            Assert.Equal(new[] { "Project", "Work item" }, Tool.Messages(result.Output).Keys);
        }

        [Fact]
        public void Pop3BackupTakesTheInboxMessages()
        {
            var result = Ok(Tool.Run("backup --provider=pop3 --port=10110 " + Alice));
            // POP3 reads only the inbox and has neither folders nor flags, so both sides of "|"
            // are empty and Work's messages are missing.
            Assert.Equal(new SortedDictionary<string, string> { { "Hello", "|" }, { "Second", "|" } }, Tool.Messages(result.Output));
            Assert.Contains("\r\nbody of m2\r\n.leading dot line\r\n", result.Text);
        }

        [Fact]
        public void SmtpRestoreDeliversEachMessage()
        {
            string dave = "--domain=example.com --mailname=dave --password=dave-secret";
            byte[] dump = Tool.Dump(
                "a", "", 0, "From: Ann <ann@example.org>\r\nSubject: One\r\n\r\n.dot\r\n",
                "b", "Work", 0, "Subject: Two\r\n\r\nbody\r\n");
            // SMTP delivers everything to the inbox, so message "b", with folder Work, comes back
            // below as INBOX and no flags.
            Ok(Tool.Run("restore --provider=smtp --port=10025 " + dave, dump));
            var backup = Ok(Tool.Run("backup --provider=imap --port=10143 " + dave));
            Assert.Equal(new SortedDictionary<string, string> { { "One", "INBOX|" }, { "Two", "INBOX|" } }, Tool.Messages(backup.Output));
            Assert.Contains("\r\n\r\n.dot\r\n", backup.Text);

            string ids = Path.Combine(Tool.TempDir(), "dave.ids");
            Ok(Tool.Run("list-message-ids --provider=smtp --port=10025 " + dave + " --output-file=" + ids));
            // list-message-ids over SMTP succeeds and writes an empty file, because SMTP gives no
            // way to list the mailbox.
            Assert.Equal("", File.ReadAllText(ids));
        }

        [Fact]
        public async Task SmtpRestoreGoesOnWhereTheServerCannotVerify()
        {
            // A server that answers VRFY with 252, as many do; it keeps the lines of each message.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new List<string>();
            // Ends through the outer catch when listener.Stop makes AcceptTcpClient throw. An
            // IOException from one client only ends that session.
            Task server = Task.Run(() => {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        try
                        {
                            var reader = new StreamReader(client.GetStream());
                            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            writer.WriteLine("220 ready");
                            bool data = false;
                            // The loop ends on QUIT or when the client closes, without a 221
                            // reply.
                            for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
                            {
                                if (data && line != ".") received.Add(line);
                                else writer.WriteLine(line.StartsWith("VRFY") ? "252 Cannot VRFY user" : line == "DATA" ? "354 Go on" : "250 OK");
                                // Traced for one message: "DATA" gets 354 and sets data. Then
                                // "Subject: Kept", "" and "body" are stored without replies. Then
                                // "." gets 250 and clears data.
                                data = line == "DATA" || (data && line != ".");
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            // The password x is never checked; what counts is that a 252 answer to VRFY does not
            // stop the restore.
            Ok(Tool.Run("restore --provider=smtp --port=" + port + " --domain=example.com --mailname=dave --password=x",
                Tool.Dump("a", "", 0, "Subject: Kept\r\n\r\nbody\r\n")));
            listener.Stop();
            await server;
            Assert.Equal(new[] { "Subject: Kept", "", "body" }, received);
        }

        [Fact]
        public async Task TcpClientReadsAFixedCountAcrossItsBuffer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The greeting line and the 3000 bytes after it are sent together, so part of the
            // bytes may already be buffered when ReadLine returns. ReadBytes must use the buffered
            // part first and then read the rest from the socket.
            byte[] sent = Encoding.ASCII.GetBytes("* greeting\r\n" + new string('x', 3000));
            Task server = Task.Run(() => {
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    peer.GetStream().Write(sent, 0, sent.Length);
                    // Keeps the peer's side open until the client closes, so the client never
                    // reads an early end of stream.
                    peer.GetStream().ReadByte();
                }
            });
            var client = new TCPClient();
            client.Connect("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.Equal("* greeting", client.ReadLine());
            byte[] rest = new byte[3000];
            client.ReadBytes(rest);
            Assert.Equal(new string('x', 3000), Encoding.ASCII.GetString(rest));
            client.Close();
            await server;
            listener.Stop();
        }

        [Fact]
        public void PanelRegistryValuePicksTheProvider()
        {
            string registry = Tool.TempDir();
            // Mono reads the registry from the folder named by MONO_REGISTRY_PATH, which is passed
            // only to the child processes.
            var environment = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry } };
            string key = @"SOFTWARE\PLESK\PSA Config\Config";
            Tool.Registry(registry, key, "MAIL_PROVIDERW_DLL", @"C:\Program Files\Mail\SmarterMailProvider.dll");
            // No --provider is given, so the panel value naming SmarterMailProvider.dll has to
            // pick IMAP. alice has four messages.
            var backup = Ok(Tool.Run("backup --port=10143 " + Alice, null, environment));
            Assert.Equal(4, Tool.Messages(backup.Output).Count);
            string erin = "--port=10143 --domain=example.com --mailname=erin --password=erin-secret";
            Ok(Tool.Run("restore " + erin, backup.Output, environment));
            // Restoring alice's dump to erin and backing erin up again must give the same
            // subjects, folders and flags.
            Assert.Equal(Tool.Messages(backup.Output), Tool.Messages(Ok(Tool.Run("backup --provider=imap " + erin)).Output));

            Tool.Registry(registry, key, "MAIL_PROVIDERW_DLL", @"C:\Program Files\Mail\ExchangeProvider.dll");
            var unknown = Tool.Run("backup --port=10143 " + Alice, null, environment);
            Assert.Equal(2, unknown.ExitCode);
            // An unknown DLL name gives 2, and the message carries the name in lower case:
            // ExchangeProvider.dll becomes exchangeprovider.dll.
            Assert.Contains("Mail backup is not implemented for Plesk mail provider exchangeprovider.dll", unknown.Error);
        }

        [Fact]
        public void WrongPasswordExitsWithTwoAndTheServerAnswer()
        {
            var result = Tool.Run("backup --provider=imap --port=10143 --domain=example.com --mailname=alice --password=wrong");
            Assert.Equal(2, result.ExitCode);
            // The error output must include the IMAP server's tagged NO answer.
            Assert.Contains("Login failed. Server answer ABCD_2 NO [AUTHENTICATIONFAILED]", result.Error);
        }
    }
}
