using MailMigrator.Core.Provider;

namespace MailMigrator.Detectors
{
    internal interface IRestoreProviderDetector
    {
        bool IsApplicable();

        /// <summary>
        /// Returns the started provider.
        /// </summary>
        IRestoreProvider Detect();
    }
}
