namespace MailMigrator.Core.Provider
{
    /// <summary>
    /// A mail server kind, chosen by its id with --provider or found by detection.
    /// </summary>
    public interface IProvider
    {
        string GetProviderId();

        string GetShortTitle();

        string GetFullTitle();

        ProviderParameters GetParameters();

        void Start();

        void Shutdown();

        bool IsInstalled();
    }
}
