/*
 * Helpers shared by the tests. Run starts MailMigrator.exe under mono as a child process, feeds it
 * standard input and collects its exit code, raw output and error text. Dump builds dump bytes in
 * the same layout the tests read back. Messages writes such bytes to a fresh TempDir and parses
 * what print-dump-contents prints. Registry lays out Mono's file-based registry for a run. Test
 * parallelization is switched off for the whole assembly, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailMigrator.Tests
{
    /// <summary>
    /// Runs the built MailMigrator.exe under mono, as a user runs it.
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// Output stays raw bytes so that binary output can be compared byte for byte. Text decodes
        /// it as UTF-8 only when asked.
        /// </summary>
        public class Result
        {
            public int ExitCode;
            public byte[] Output;
            public string Error;
            public string Text { get { return Encoding.UTF8.GetString(Output); } }
        }

        public static Result Run(string arguments, byte[] input = null, IDictionary<string, string> environment = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailMigrator.exe");
            // Only the exe path is quoted. The caller must quote any argument that contains
            // spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // MONO_IOMAP=all makes Mono map backslashes and ignore case in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (environment != null)
            {
                foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (Process process = Process.Start(info))
            {
                // Both output pipes are drained asynchronously before input is written. Otherwise
                // a child that fills a pipe buffer while the test is still writing or waiting
                // would block both sides.
                var error = process.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                // Closing standard input sends end-of-file, so a child that reads input until the
                // end can finish.
                process.StandardInput.Close();
                // Allows 120000 ms, which is two minutes, before failing the test.
                Assert.True(process.WaitForExit(120000), "MailMigrator.exe did not end: " + arguments);
                // WaitForExit can return before the copy task has moved the last bytes, so the
                // test waits for the copy before reading the stream.
                copy.Wait();
                return new Result { ExitCode = process.ExitCode, Output = output.ToArray(), Error = error.Result };
            }
        }

        /// <summary>
        /// A dump as DumpWriter writes it: ID, packed folder, flags and body of each message.
        /// </summary>
        public static byte[] Dump(params object[] idFolderFlagsBody)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Arguments come in groups of four, one group per message. Each string field gets an
            // Int32 length prefix followed by its bytes. For "id" that is 02 00 00 00 'i' 'd',
            // little-endian from BinaryWriter.
            for (int i = 0; i < idFolderFlagsBody.Length; i += 4)
            {
                foreach (object field in new[] { idFolderFlagsBody[i], idFolderFlagsBody[i + 1] })
                {
                    byte[] text = Encoding.UTF8.GetBytes((string)field);
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                // Flags go in as one plain Int32, so callers pass an int cast of IMAPFlags.
                writer.Write((int)idFolderFlagsBody[i + 2]);
                byte[] body = Encoding.ASCII.GetBytes((string)idFolderFlagsBody[i + 3]);
                writer.Write(body.Length);
                writer.Write(body);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// The checkout's root folder, the one that holds MailMigrator.sln.
        /// </summary>
        public static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MailMigrator.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Subject, then folder and flags, of each message in the dump, as print-dump-contents
        /// shows them.
        /// </summary>
        public static SortedDictionary<string, string> Messages(byte[] dump)
        {
            string file = Path.Combine(TempDir(), "messages.dump");
            File.WriteAllBytes(file, dump);
            var result = Run("print-dump-contents --dump-file=" + file);
            // A non-zero exit fails here, before any parsing.
            Assert.Equal(0, result.ExitCode);
            var messages = new SortedDictionary<string, string>();
            // Skip(1) drops whatever is printed before the first message.
            foreach (string block in result.Text.Split(new[] { "MESSAGE BEGIN" }, StringSplitOptions.None).Skip(1))
            {
                // Matches a "Name:" line, an optional space, then the rest of the line without its
                // CR. A missing field yields "", because a failed match's group value is empty.
                Func<string, string> field = name => Regex.Match(block, "\n" + Regex.Escape(name) + ": ?(.*?)\r?\n").Groups[1].Value;
                // Messages are keyed by subject, so two messages with the same subject make Add
                // throw. The value reads "folder|flags".
                messages.Add(field("Subject"), field("IMAP Folder") + "|" + field("IMAP Flags"));
            }
            return messages;
        }

        /// <summary>
        /// Writes values of an HKLM key, a whole number as an int and the rest as strings, as Mono's
        /// file-backed registry keeps them under the folder that MONO_REGISTRY_PATH names.
        /// </summary>
        public static void Registry(string root, string key, params string[] nameValue)
        {
            // The key "SOFTWARE\Foo" becomes root/LocalMachine/software/foo, because path segments
            // are lowercased.
            string dir = Path.Combine(new[] { root, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            var xml = new StringBuilder("<values>\n");
            for (int i = 0; i < nameValue.Length; i += 2)
            {
                int number;
                // Format slots run name, escaped value, type. Only the value is escaped, and "25"
                // is typed int while "host.example.com" is typed string.
                xml.AppendFormat("<value name=\"{0}\" type=\"{2}\">{1}</value>\n", nameValue[i], SecurityElement.Escape(nameValue[i + 1]),
                    int.TryParse(nameValue[i + 1], out number) ? "int" : "string");
            }
            // Replaces any values.xml already in that folder.
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml + "</values>\n");
        }

        public static string TempDir()
        {
            // Format "N" gives 32 hex digits with no dashes, so each call makes a new folder.
            // Nothing here deletes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "mm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
