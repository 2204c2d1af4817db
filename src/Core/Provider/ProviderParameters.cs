/*
 * Holds a provider's array of parameters and reads or writes their values by exact, case-sensitive
 * name. HasParameter lets callers test a name first, since getting or setting an unknown name
 * throws.
 */
namespace MailMigrator.Core.Provider
{
    public class ProviderParameters
    {
        private ProviderParameter[] m_parameters;

        public ProviderParameters()
        {
            m_parameters = new ProviderParameter[0];
        }

        public ProviderParameters(ProviderParameter[] parameters)
        {
            // The array reference is kept as given, so GetParametersArray returns the same array.
            m_parameters = parameters;
        }

        public ProviderParameter[] GetParametersArray()
        {
            return m_parameters;
        }

        public void SetParameterValue(string name, string value)
        {
            FindParameter(name).Value = value;
        }

        public bool HasParameter(string name)
        {
            foreach (ProviderParameter p in m_parameters)
            {
                if (p.Name == name) return true;
            }
            return false;
        }

        public string GetParameterValue(string name)
        {
            return FindParameter(name).Value;
        }

        private ProviderParameter FindParameter(string name)
        {
            foreach (ProviderParameter p in m_parameters)
            {
                // When names repeat, the first match wins.
                if (p.Name == name) return p;
            }
            throw new System.Exception(string.Format("Parameter {0} was not found", name));
        }
    }
}
