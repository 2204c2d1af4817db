/*
 * A named provider setting whose description is fixed at construction. Its value starts as null
 * and is set later, for example from the command line by the detectors.
 */
namespace MailMigrator.Core.Provider
{
    public class ProviderParameter
    {
        private string m_name;
        private string m_value;
        private string m_description;

        public ProviderParameter(string name, string description)
        {
            m_name = name;
            m_description = description;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }
}
