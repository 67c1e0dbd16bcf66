namespace SqlGuard.Core.Configuration
{
    /// <summary>
    /// Astrazione sopra la persistence JSON di <see cref="SqlGuardSettings" />.
    /// Se il file è corrotto o vuoto al load, il backend JSON fa swallow dell'eccezione
    /// e ritorna un set nuovo di defaults.
    /// </summary>
    public interface ISettingsManager
    {
        /// <summary>
        /// Never throws for a corrupt file; returns defaults instead.
        /// </summary>
        SqlGuardSettings Load();
        void Save(SqlGuardSettings settings);
    }
}
