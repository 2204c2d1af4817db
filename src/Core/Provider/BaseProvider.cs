/*
 * Base class for providers, with empty Start and Shutdown hooks and a parameter set that starts
 * out empty; subclasses may override GetParameters to declare their own.
 */
namespace MailMigrator.Core.Provider
{
    public abstract class BaseProvider
    {
        private ProviderParameters m_parameters = new ProviderParameters();

        protected BaseProvider()
        {
        }

        public virtual void Start()
        {
        }

        public virtual void Shutdown()
        {
        }

        public virtual ProviderParameters GetParameters()
        {
            return m_parameters;
        }
    }
}
