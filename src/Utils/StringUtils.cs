using System.Text;

namespace MailMigrator.Utils
{
    class StringUtils
    {
        /// <summary>
        /// Inverse of IMAPProvider.QuoteString: "a\"b" gives a"b. A value that is not quoted is
        /// returned as it is.
        /// </summary>
        public static string UnQuoteString(string value)
        {
            if (value == null || value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"')
            {
                return value;
            }
            StringBuilder result = new StringBuilder();
            for (int i = 1; i < value.Length - 1; i++)
            {
                if (value[i] == '\\' && i < value.Length - 2)
                {
                    i++;
                }
                result.Append(value[i]);
            }
            return result.ToString();
        }
    }
}
