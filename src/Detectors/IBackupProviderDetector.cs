using MailMigrator.Core.Provider;

namespace MailMigrator.Detectors
{
    internal interface IBackupProviderDetector
    {
        bool IsApplicable();

        /// <summary>
        /// Returns the started provider.
        /// </summary>
        IBackupProvider Detect();
    }
}
