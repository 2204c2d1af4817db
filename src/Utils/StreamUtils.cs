using System.IO;

namespace MailMigrator.Utils
{
    class StreamUtils
    {
        /// <summary>
        /// Reads exactly count bytes; throws EndOfStreamException when the stream ends first.
        /// </summary>
        public static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] result = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(result, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return result;
        }
    }
}
