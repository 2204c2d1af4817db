using System;
using System.Collections.Generic;
using System.IO;

namespace MailMigrator.Core.Entities
{
    public class MessageIDList
    {
        public MessageIDList()
        {
            // A HashSet drops duplicate IDs and checks case-sensitively. WriteToFile outputs them
            // in no set order.
            m_idsList = new HashSet<string>();
        }

        /// <summary>
        /// Add ID to the list
        /// </summary>
        public void AddId(string id)
        {
            m_idsList.Add(id);
        }

        /// <summary>
        /// Check if the list contains the message ID
        /// </summary>
        public bool ContainsId(string id)
        {
            return m_idsList.Contains(id);
        }

        /// <summary>
        /// Append content of the file with message ids to the list
        /// </summary>
        public void ReadFromFile(string filename)
        {
            using (StreamReader reader = new StreamReader(filename)) {
                while (true) {
                    string line = reader.ReadLine();
                    if (null == line) {
                        break;
                    }
                    // Lines are added as they are, without trimming, and blank lines are added as
                    // empty IDs.
                    AddId(line);
                }
            }
        }

        public void WriteToFile(string filename)
        {
            using (StreamWriter writer = new StreamWriter(filename)) {
                foreach (var messageId in m_idsList) {
                    writer.WriteLine(messageId);
                }
            }
        }

        HashSet<string> m_idsList;
    }
}
