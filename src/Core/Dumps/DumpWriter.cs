/*
 * Writes mail messages to standard output in the record layout DumpReader reads: message ID,
 * packed folder name, flags, then the message bytes. Each string or byte block is written as a
 * 4-byte length followed by its bytes, and a null is written as length 0. The three Dump methods
 * differ only in where the body comes from and how a missing ID is filled in, which is an MD5 hex
 * hash of the body.
 */
using System;
using System.IO;
using System.Text;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Utils;
namespace MailMigrator.Core.Dumps
{
    public class DumpWriter
    {
        System.IO.Stream outStream;

        public DumpWriter()
        {
            outStream = Console.OpenStandardOutput();
        }

        public void DumpFromFile(string messageId, string folder, IMAPFlags flags, string filename)
        {
            // A null or empty ID is replaced by the hash of the file, so the file is read once for
            // the hash and again for the body.
            WriteString(GetMessageIdForFile(messageId, filename));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);

            FileInfo info = new FileInfo(filename);
            long size = info.Length;
            // The file size stands in for the length prefix that WriteBytes would write, because
            // the body is copied as a stream instead of being loaded into memory.
            WriteInt((int)size);

            WriteFileContents(filename);
        }

        public void DumpFromContents(string messageId, string folder, IMAPFlags flags, string contents)
        {
            WriteString(GetMessageId(messageId, contents));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);
            // The body is stored as its UTF-8 bytes, and the prefix is their byte count, not the
            // character count.
            WriteString(contents);
        }

        public void DumpFromContents(string messageId, string folder, IMAPFlags flags, byte[] contents)
        {
            WriteString(GetMessageId(messageId, contents));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);
            WriteBytes(contents);
        }

        public void Close()
        {
            outStream.Close();
        }

        private void WriteInt(int value)
        {
            // BitConverter uses the machine's byte order, and DumpReader decodes the value the
            // same way.
            byte[] bytes = BitConverter.GetBytes(value);
            outStream.Write(bytes, 0, bytes.Length);
        }

        private void WriteString(string value)
        {
            if (value != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                WriteInt(bytes.Length);
                outStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                // A null is written as length 0, so DumpReader sees an empty value, not the -1 it
                // treats as missing.
                WriteInt(0);
            }
        }

        private void WriteBytes(byte[] value)
        {
            if (value != null)
            {
                WriteInt(value.Length);
                outStream.Write(value, 0, value.Length);
            }
            else
            {
                WriteInt(0);
            }
        }

        private void WriteFileContents(string filename)
        {
            // FileShare.ReadWrite lets the copy go ahead while another process still has the file
            // open for writing.
            using (FileStream st = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                st.CopyTo(outStream);
            }
        }

        private string GetMessageId(string messageId, byte[] contents)
        {
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHash(contents);
            }
            else
            {
                return messageId;
            }
        }

        private string GetMessageId(string messageId, string contents)
        {
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHash(contents);
            }
            else
            {
                return messageId;
            }
        }

        private string GetMessageIdForFile(string messageId, string filename)
        {
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHashForFile(filename);
            }
            else
            {
                return messageId;
            }
        }
    }
}
