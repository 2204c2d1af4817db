/*
 * Reads header fields out of a raw RFC 822 message held as a byte array. A read cursor and a
 * nesting counter are shared by all methods: BeginRead moves the cursor to the start and returns
 * the old position, and EndRead puts it back, so a header lookup made in the middle of another
 * read leaves that read undisturbed. Lookups skip leading blank lines, read unfolded header lines
 * up to the first blank line and collect the values of lines starting with "Name:"; the date
 * properties then parse those values.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace MailMigrator.Utils
{
    public class RFC822Reader
    {
        public RFC822Reader(byte[] body)
        {
            if (null == body) {
                throw new ArgumentNullException("body");
            }
            m_body = body;
            // -1 marks that no read is active; CheckValidRead rejects any use of the cursor until
            // BeginRead is called.
            m_bodyPosition = -1;
            m_readCounter = 0;
        }

        protected void CheckValidRead()
        {
            if (m_bodyPosition < 0 || m_readCounter <= 0) {
                throw new Exception("Call BeginRead first!");
            }
        }

        public string Date { get { return GetHeaderValue("Date"); } }

        public DateTime? DateAsDateTime {
            get {
                string DateString = GetHeaderValue("Date");
                // A missing Date header gives null; a Date header that is present but cannot be
                // parsed makes ParseDate throw.
                if (string.Empty == DateString) {
                    return null;
                }
                return ParseDate(DateString);
            }
        }

        public string From { get { return GetHeaderValue("From"); } }

        public List<string> Received {
            get {
                return GetHeaderValues("Received");
            }
        }

        public List<string> ReceivedDate {
            get {
                List<string> Result = new List<string>();
                List<String> RecievePathList = GetHeaderValues("Received");
                foreach (var Item in RecievePathList) {
                    // The date is the text after the last ';' of each Received value; values
                    // without ';' are skipped, so this list can be shorter than Received.
                    int pos = Item.LastIndexOf(';');
                    if (-1 != pos) {
                        Result.Add(Item.Substring(pos + 1).Trim());
                    }
                }
                return Result;
            }
        }

        public List<DateTime> ReceivedDateAsDateTime {
            get {
                List<DateTime> Result = new List<DateTime>();
                List<string> ReceivedDateList = ReceivedDate;
                foreach (var Item in ReceivedDateList) {
                    // Any entry ParseDate cannot handle makes the whole getter throw.
                    Result.Add(ParseDate(Item));
                }
                return Result;
            }
        }

        public string Subject { get { return GetHeaderValue("Subject"); } }

        /// <summary>
        /// Calls nest: each BeginRead must be paired with an EndRead that gets the value it
        /// returned, as GetHeaderValues does in try/finally.
        /// </summary>
        public int BeginRead()
        {
            int Result = m_bodyPosition;
            m_bodyPosition = 0;
            ++m_readCounter;
            return Result;
        }

        public void EndRead(int SaveContext)
        {
            // An EndRead without a matching BeginRead throws, which keeps the counter from going
            // below zero.
            if (m_readCounter <= 0) {
                throw new Exception("BeginRead EndRead must be equal!");
            }
            m_bodyPosition = SaveContext;
            --m_readCounter;
        }

        public bool Eof()
        {
            CheckValidRead();
            // A final line without CR LF leaves the cursor two bytes past the end, hence >= rather
            // than ==.
            return m_bodyPosition >= m_body.Length;
        }

        public bool Bof()
        {
            CheckValidRead();
            return m_bodyPosition <= 0;
        }

        protected void SkipEmptyHeaderStrings()
        {
            while (!Eof()) {
                // Lines that are empty or only whitespace are peeked and then consumed; the first
                // line with text is left in place.
                string HeaderLine = ReadHeaderLine(true);
                if (string.Empty == HeaderLine) {
                    ReadHeaderLine(false);
                } else {
                    break;
                }
            }
        }

        protected string GetHeaderValue(string name)
        {
            List<string> Values = GetHeaderValues(name);
            if (Values.Count == 0)
                return string.Empty;
            return Values[0];
        }

        protected List<string> GetHeaderValues(string name)
        {
            List<string> HeaderValuesList = new List<string>();

            // Matching is case-sensitive and needs the colon right after the name, so "subject:"
            // or "Subject :" is not found.
            string Prefix = name + ":";

            // BeginRead makes every lookup scan from the start of the body, and finally restores
            // the caller's cursor even if parsing throws.
            int SaveResult = BeginRead();
            try {
                SkipEmptyHeaderStrings();
                while (!Eof()) {
                    string HeaderString = ReadHeaderLine(false);
                    if (HeaderString.StartsWith(Prefix)) {
                        HeaderValuesList.Add(HeaderString.Substring(Prefix.Length).TrimStart());
                    } else if (HeaderString == string.Empty) {
                        break;
                    }
                }
            } finally {
                EndRead(SaveResult);
            }
            return HeaderValuesList;
        }

        /// <summary>
        /// Read line in binary format at current position
        /// </summary>
        /// <param name="Peek">
        /// True - if we will not change current position
        /// </param>
        /// <param name="CheckEndPoint">
        /// This algorithm special for StreamReader,
        /// mark end of data by point ".", if CheckEndPoint = ture, 
        /// and founded ".", then read next symbol and return as result byte[] width "."
        /// </param>
        /// <param name="SkipCLRF">
        /// true - return result without end clrf, 
        /// </param>
        public byte[] ReadByteLine(bool CheckEndPoint, bool SkipCLRF, bool Peek)
        {
            CheckValidRead();
            if (!Eof()) {
                int Pos = m_bodyPosition;
                int ClrfPos = Pos;
                // Stops at the first CR LF. If there is none, the line runs to the end of the body
                // and the position moves 2 past the end.
                for (; ClrfPos < m_body.Length - 1; ++ClrfPos)
                    if (m_body[ClrfPos] == clrf[0] && m_body[ClrfPos + 1] == clrf[1])
                        break;
                if (ClrfPos == m_body.Length - 1)
                    ClrfPos = m_body.Length;
                if (!Peek)
                    m_bodyPosition = ClrfPos + 2;

                // Worked case for the body "AB\r\nC": at 0 the CR LF is at 2, so Count is 2 and
                // the cursor moves to 4, and with SkipCLRF false Count becomes 4 and the result is
                // "AB\r\n". At 4 no CR LF remains, ClrfPos becomes 5, the result is "C" and the
                // cursor moves to 7.
                int Count = ClrfPos - Pos;
                // With CheckEndPoint a line starting with '.' comes back with one extra leading
                // '.', so ".x" becomes "..x".
                if (CheckEndPoint && m_body[Pos] == '.')
                    ++Count;
                if (!SkipCLRF) {
                    Count += 2;
                }
                byte[] Result = new byte[Count];
                if (CheckEndPoint && m_body[Pos] == '.') {
                    Array.Copy(m_body, Pos, Result, 1, ClrfPos - Pos);
                    Result[0] = (byte)'.';
                } else {
                    Array.Copy(m_body, Pos, Result, 0, ClrfPos - Pos);
                }
                // CR LF is appended even to a final line that had none in the body.
                if (!SkipCLRF) {
                    Array.Copy(clrf, 0, Result, Result.Length - clrf.Length, clrf.Length);
                }
                return Result;
            } else {
                return null;
            }
        }

        protected string ReadHeaderLine(bool Peek)
        {
            // The start is saved so that a peek can put the cursor back in finally, even after the
            // unfolding loop has consumed continuation lines.
            int Save = m_bodyPosition;

            try {
                byte[] LineData = ReadByteLine(false, true, false);
                if (null == LineData) {
                    return string.Empty;
                }
                // Decoded as ASCII, so any byte above 127 becomes '?'; a line of only whitespace
                // counts as empty.
                string StrLine = System.Text.Encoding.ASCII.GetString(LineData);
                if (string.Empty == StrLine.Trim()) {
                    return string.Empty;
                }
                // Unfolding: each following line that starts with a space or tab and is not blank
                // is appended without the CR LF before it, continuation whitespace included, then
                // consumed.
                while ((LineData = ReadByteLine(false, true, true)) != null) {
                    //Check next symbol after CLRF, if it TAB or Space then concatenate with current line
                    string NewLine = System.Text.Encoding.ASCII.GetString(LineData);
                    if (0 == NewLine.IndexOfAny(new char[] {' ', '\t'}) && string.Empty != NewLine.Trim()) {
                        StrLine += NewLine;
                    } else {
                        break;
                    }
                    // A line is consumed only after it has been accepted as a continuation; a
                    // rejected line stays in place for the next call.
                    ReadByteLine(false, false, false);
                }
                // Whitespace from folding is kept inside and only the ends are trimmed, so
                // "Subject: a" followed by " b" gives "Subject: a b".
                return StrLine.Trim();
            } finally {
                if (Peek) {
                    m_bodyPosition = Save;
                }
            }
        }

        public DateTime ParseDate(string dateString)
        {
            try {
                // Parsing uses the invariant culture, so the result does not depend on the
                // machine's locale.
                return DateTime.Parse(dateString, CultureInfo.InvariantCulture);
            } catch (System.FormatException) {
                // Attempt removing cruft
                var badSuffix = new Regex(@"\s+\(.+\)$");
                // The pattern removes everything from the first whitespace run followed by '(' up
                // to a ')' that ends the string, such as a trailing " (UTC)".
                string NewDate = badSuffix.Replace(dateString, "");
                DateTime Result;
                // The retry is made only when the pattern removed something; otherwise, or when
                // the retry also fails, the original FormatException is rethrown.
                if (NewDate.Length != dateString.Length && DateTime.TryParse(NewDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out Result)) {
                    return Result;
                } else {
                    throw;
                }
            }
        }

        private byte[] m_body;
        private int m_bodyPosition;
        private int m_readCounter;
        static byte[] clrf = { 13, 10 };
    }
}
