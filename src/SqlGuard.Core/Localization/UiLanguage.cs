using System.Globalization;

namespace SqlGuard.Core.Localization
{
    /// <summary>
    /// Lingua corrente dell'interfaccia: italiano quando la cultura dell'interfaccia di
    /// Windows è italiana, altrimenti inglese.
    /// </summary>
    public static class UiLanguage
    {
        /// <summary>
        /// Read once when the type is initialised; a culture change later in the process is not
        /// picked up.
        /// </summary>
        public static readonly bool IsItalian =
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                .Equals("it", System.StringComparison.OrdinalIgnoreCase);
    }
}
