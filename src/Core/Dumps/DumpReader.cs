/*
 * Reads the record stream that DumpWriter produces, from standard input or a file, and turns each
 * record into a MailMessage. A record holds a UID string, a folder string, a flags int and a byte
 * block, and each string or block is preceded by its 4-byte length in the machine's byte order.
 */
using System;
using System.IO;
using System.Text;
using MailMigrator.Core.Entities;
using MailMigrator.Utils;
namespace MailMigrator.Core.Dumps
{
    class DumpReader
    {
        System.IO.Stream inStream;

        public DumpReader()
        {
            inStream = Console.OpenStandardInput();
        }

        public DumpReader(string filename)
        {
            inStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public MailMessage ReadMessage()
        {
            string uid = ReadString();
            // If the UID length cannot be read, the stream ended between records, so null marks
            // the end of the dump.
            if (uid == null) return null;
            string folder = ReadString();
            int flags = ReadInt();
            byte[] data = ReadBytes();
            // A stream that ends after the UID but before the folder or data is a cut-off record,
            // so it throws instead of ending quietly.
            if (folder == null || data == null) throw new EndOfStreamException();
            MailMessage message = new MailMessage(uid, folder, (IMAPFlags)flags, data);
            return message;
        }

        public void Close()
        {
            inStream.Close();
        }

        private int ReadInt()
        {
            try
            {
                byte[] bytes = StreamUtils.ReadExactly(inStream, 4);
                return BitConverter.ToInt32(bytes, 0);
            }
            catch (EndOfStreamException)
            {
                // A short or missing length comes back as -1, which ReadString and ReadBytes turn
                // into null.
                return -1;
            }
        }

        private string ReadString()
        {
            int size = ReadInt();
            if (size == -1)
            {
                return null;
            }
            byte[] bytes = StreamUtils.ReadExactly(inStream, size);
            return Encoding.UTF8.GetString(bytes, 0, size);
        }

        private byte[] ReadBytes()
        {
            int size = ReadInt();
            if (size == -1)
            {
                return null;
            }
            byte[] bytes = StreamUtils.ReadExactly(inStream, size);
            return bytes;
        }
    }
}
