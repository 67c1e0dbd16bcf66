/*
 * Supplies every user-visible text of the SSMS extension in Italian or English, as static
 * read-only properties and a few formatting methods grouped by screen: settings, info page, rating
 * window, update toast, the destructive-query warning and the Tools menu caption. Each member asks
 * IsIt on every read and returns the matching literal, so callers always get text in the language
 * reported at that moment and nothing is cached. The package's BeforeQueryStatus handler reads
 * MenuCaption on each menu query, and the other members are read by the windows that show them.
 * Members that take arguments build their text by concatenation or string.Format, with the
 * argument in the same position in both languages.
 */
using System;

namespace SqlGuard.Ssms
{
    internal static class Strings
    {
        /// <summary>
        /// The flag is re-read on each access instead of being stored in a field, so a change to
        /// UiLanguage.IsItalian shows up on the next property read without reloading the package.
        /// </summary>
        private static bool IsIt => SqlGuard.Core.Localization.UiLanguage.IsItalian;

        public static string SettingsTitle => IsIt ? "SQL Guard - Impostazioni" : "SQL Guard - Settings";

        /// <summary>
        /// Short labels for the settings window; each pair must keep the same meaning in both
        /// languages, since the language choice is the only difference between branches.
        /// </summary>
        public static string SettingsActiveRules            => IsIt ? "Regole attive"   : "Active rules";
        public static string SettingsDangerousProcs         => IsIt ? "Stored procedure pericolose (una per riga, es. dbo.sp_ArchiveData)" : "Dangerous stored procedures (one per line, e.g. dbo.sp_ArchiveData)";
        public static string SettingsTableWhitelist         => IsIt ? "Whitelist tabelle" : "Table whitelist";
        public static string SettingsTableNameHint          => IsIt ? "Nome tabella (es. orders o dbo.customers):" : "Table name (e.g. orders or dbo.customers):";
        public static string SettingsIgnoreRulesHint        => IsIt ? "Regole da ignorare per questa tabella:" : "Rules to ignore for this table:";
        public static string SettingsAddEntry               => IsIt ? "+ Aggiungi voce" : "+ Add entry";
        public static string SettingsAddEntryTitle          => IsIt ? "Aggiungi voce"   : "Add entry";
        public static string SettingsEditEntryTitle         => IsIt ? "Modifica voce"   : "Edit entry";
        public static string SettingsUpdateEntry            => IsIt ? "Aggiorna voce"   : "Update entry";
        public static string SettingsCancelEdit             => IsIt ? "Annulla modifica": "Cancel edit";
        public static string SettingsSelectAllRules         => IsIt ? "Tutte"           : "All";
        public static string SettingsSelectNoRules          => IsIt ? "Nessuna"         : "None";
        public static string SettingsWhitelistHint          => IsIt ? "Clicca una voce per modificarla." : "Click an entry to edit it.";

        /// <summary>
        /// The subtitles are longer explanatory lines shown under each settings section, one per
        /// section: active rules, dangerous procedures, table whitelist.
        /// </summary>
        public static string SettingsActiveRulesSubtitle => IsIt ? "Disattiva una regola solo se sai davvero cosa stai facendo: ogni regola qui sotto blocca un'operazione potenzialmente distruttiva." : "Turn a rule off only if you really know what you're doing: each rule below stops a potentially destructive operation.";
        public static string SettingsDangerousProcsSubtitle => IsIt ? "Una per riga, es. dbo.sp_ArchiveData — l'esecuzione di una di queste procedure attiva un avviso (regola \"EXEC di stored procedure pericolosa\" qui sopra)." : "One per line, e.g. dbo.sp_ArchiveData — running any of these procedures triggers a warning (rule \"EXEC of a dangerous stored procedure\" above).";
        public static string SettingsTableWhitelistSubtitle => IsIt ? "Per tabelle su cui alcune regole danno troppi falsi positivi (es. una tabella di log che viene sempre svuotata per intero)." : "For tables where some rules raise too many false positives (e.g. a log table that is always emptied in full).";
        public static string SettingsCancel                 => IsIt ? "Annulla"         : "Cancel";
        public static string SettingsSave                   => IsIt ? "Salva"           : "Save";

        public static string SettingsErrorReporting => IsIt ? "Invia segnalazioni di errore anonime" : "Send anonymous error reports";
        /// <summary>
        /// Describes what the opt-in error reporting sends; the package passes the
        /// ErrorReportingEnabled setting to SentryService.Init at startup, so this note sits beside
        /// the checkbox that controls that flag.
        /// </summary>
        public static string SettingsErrorReportingNote => IsIt
            ? "In caso di errore interno, SQL Guard invia a Sentry (EU) il tipo di eccezione, il messaggio e lo stack trace. Nessun testo SQL, credenziale o dato personale viene trasmesso."
            : "On internal errors, SQL Guard sends to Sentry (EU) the exception type, message and stack trace. No SQL text, credentials or personal data are transmitted.";
        /// <summary>
        /// Validation messages for the whitelist entry form: one when the table name is empty, one
        /// when no rule to ignore was ticked.
        /// </summary>
        public static string SettingsMsgNoTable             => IsIt ? "Inserisci il nome della tabella." : "Please enter the table name.";
        public static string SettingsMsgNoRules             => IsIt ? "Seleziona almeno una regola da ignorare per questa tabella." : "Select at least one rule to ignore for this table.";

        // Pagina Info
        public static string SettingsVersionLabel           => IsIt ? "Versione"        : "Version";
        /// <summary>
        /// Status lines for the info page's update check, one per outcome: in progress, already
        /// current, failed, or a newer version found.
        /// </summary>
        public static string SettingsCheckingForUpdates     => IsIt ? "Controllo aggiornamenti in corso..." : "Checking for updates...";
        public static string SettingsUpToDate               => IsIt ? "Hai già la versione più recente." : "You already have the latest version.";
        public static string SettingsUpdateCheckFailed      => IsIt ? "Impossibile verificare la presenza di aggiornamenti (nessuna connessione?)." : "Could not check for updates (no connection?).";
        /// <summary>
        /// The version is concatenated as given, so "2.1.0" yields "Version 2.1.0 is available."; a
        /// null version leaves an empty gap, since string concatenation treats null as empty.
        /// </summary>
        public static string SettingsUpdateAvailable(string version) => IsIt ? "È disponibile la versione " + version + "." : "Version " + version + " is available.";
        public static string SettingsCheckUpdates           => IsIt ? "Controlla aggiornamenti" : "Check for updates";
        public static string SettingsDownload               => IsIt ? "Scarica"         : "Download";
        public static string SettingsCloseSsmsBeforeInstall => IsIt ? "⚠ Chiudi SSMS prima di eseguire il programma di installazione." : "⚠ Close SSMS before running the installer.";

        // Finestra di valutazione
        public static string RatingPromptText       => IsIt ? "SQL Guard ti è utile? Lascia un voto, ci vuole un minuto." : "Is SQL Guard useful to you? Leave a rating, it takes a minute.";
        /// <summary>
        /// Three answers to the rating prompt: rate now, postpone, or stop asking.
        /// </summary>
        public static string RatingVote             => IsIt ? "Vota"           : "Rate";
        public static string RatingLater            => IsIt ? "Più tardi"      : "Later";
        public static string RatingNever            => IsIt ? "Non chiedere più" : "Don't ask again";

        public static string RatingWindowTitle      => IsIt ? "SQL Guard - Valuta SQL Guard" : "SQL Guard - Rate SQL Guard";
        public static string RatingQuestion         => IsIt ? "Quanto ti è utile SQL Guard?" : "How useful is SQL Guard to you?";
        /// <summary>
        /// Only n == 1 takes the singular, so 1 gives "1 star", 3 gives "3 stars", and 0 or any
        /// other value also gives the plural form, e.g. "0 stars".
        /// </summary>
        public static string RatingStarTooltip(int n) => IsIt
            ? (n == 1 ? "1 stella" : n + " stelle")
            : (n == 1 ? "1 star" : n + " stars");
        public static string RatingCommentLabel     => IsIt ? "Commento (facoltativo)" : "Comment (optional)";
        public static string RatingWhatsWrong       => IsIt ? "Cosa non va?"   : "What's wrong?";
        public static string RatingEmailLabel       => IsIt ? "Email (facoltativa, se vuoi essere ricontattato)" : "Email (optional, if you'd like a reply)";
        public static string RatingPublishLabel     => IsIt ? "Puoi pubblicare la mia recensione sul sito di SQL Guard" : "You can publish my review on the SQL Guard website";
        public static string RatingPublishNote      => IsIt ? "Compare con nome e ruolo solo dopo l'approvazione. L'email non viene mai pubblicata." : "It appears with your name and role only after approval. Your email is never published.";
        public static string RatingPrivacyLink      => IsIt ? "Informativa privacy" : "Privacy policy";
        public static string RatingNameLabel        => IsIt ? "Nome"           : "Name";
        public static string RatingRoleLabel        => IsIt ? "Ruolo"          : "Role";
        public static string RatingSend             => IsIt ? "Invia"          : "Send";
        public static string RatingCancel           => IsIt ? "Annulla"        : "Cancel";
        public static string RatingClose            => IsIt ? "Chiudi"         : "Close";
        public static string RatingSending          => IsIt ? "Invio in corso..." : "Sending...";
        /// <summary>
        /// Error texts for the rating form's checks: star count outside 1–5, missing name or role
        /// when publishing is ticked, and a malformed email.
        /// </summary>
        public static string RatingErrStars         => IsIt ? "Scegli da 1 a 5 stelle." : "Pick 1 to 5 stars.";
        public static string RatingErrNameRole      => IsIt ? "Per pubblicare la recensione inserisci nome e ruolo." : "Enter your name and role to publish the review.";
        public static string RatingErrEmail         => IsIt ? "L'indirizzo email non sembra valido." : "That email address doesn't look right.";
        public static string RatingSendFailed       => IsIt ? "Non è stato possibile inviare, riprova più tardi." : "Couldn't send your rating. Try again later.";
        public static string RatingThanksTitle      => IsIt ? "Grazie!"        : "Thank you!";
        public static string RatingThanksBody       => IsIt ? "Il tuo voto è arrivato. Serve davvero a migliorare SQL Guard." : "Your rating arrived. It really helps make SQL Guard better.";

        // Strumenti -> SQL Guard: link alla finestra di valutazione dalle Impostazioni
        public static string SettingsRateLink       => IsIt ? "Valuta SQL Guard" : "Rate SQL Guard";

        /// <summary>
        /// The version appears inside parentheses in the toast title, e.g. "1.4.0" gives "An update
        /// to SQL Guard (1.4.0) is available!".
        /// </summary>
        public static string ToastUpdateTitle(string version) => IsIt
            ? "È disponibile un aggiornamento di SQL Guard (" + version + ")!"
            : "An update to SQL Guard (" + version + ") is available!";
        public static string ToastUpdateBody                  => IsIt ? "Clicca qui per scaricarlo. Chiudi SSMS prima di installarlo." : "Click here to download. Close SSMS before installing.";

        /// <summary>
        /// Texts for the warning dialog shown before a risky query runs; the button labels
        /// distinguish cancelling, running once, and running while ignoring for the session.
        /// </summary>
        public static string WarnTitle      => IsIt ? "Query potenzialmente distruttiva"                 : "Potentially destructive query";
        public static string WarnSubtitle   => IsIt ? "SQL Guard ha rilevato operazioni ad alto impatto" : "SQL Guard detected high-impact operations";
        public static string WarnBody       => IsIt ? "La query che stai per eseguire potrebbe modificare o eliminare un numero elevato di record in modo irreversibile. Rivedi i rischi rilevati prima di procedere." : "The query you are about to run may modify or permanently delete a large number of records. Review the detected risks before proceeding.";
        public static string WarnRisksLabel => IsIt ? "RISCHI RILEVATI"               : "DETECTED RISKS";
        public static string WarnAffectedObject => IsIt ? "Oggetto:" : "Object:";
        public static string WarnSettings   => IsIt ? "Impostazioni" : "Settings";
        public static string WarnCancel     => IsIt ? "Annulla"    : "Cancel";
        public static string WarnRunAndIgnore => IsIt ? "Esegui e ignora (sessione)" : "Run and ignore (session)";
        public static string WarnRunAnyway  => IsIt ? "Esegui comunque"             : "Run anyway";
        /// <summary>
        /// The object name is appended at the very end, so the text the user has to type is the
        /// last thing on the prompt line.
        /// </summary>
        public static string WarnConfirmPrompt(string objectName)
            => IsIt ? "Operazione critica. Per confermare, digita il nome dell'oggetto: " + objectName
                    : "Critical operation. To confirm, type the object name: " + objectName;

        /// <summary>
        /// Variant for several objects where each name must be typed; only the count is embedded,
        /// the names themselves are shown elsewhere.
        /// </summary>
        public static string WarnConfirmPromptMany(int count)
            => IsIt ? string.Format("Operazione critica su {0} oggetti. Per confermare, digita il nome di ciascuno:", count)
                    : string.Format("Critical operation on {0} objects. To confirm, type each object name:", count);

        /// <summary>
        /// Builds the confirmation phrase for count-based confirmation: 3 gives "CONFIRM 3" in
        /// English and "CONFERMA 3" in Italian, so the expected phrase changes with the UI
        /// language.
        /// </summary>
        public static string WarnConfirmCountPhrase(int count)
            => IsIt ? string.Format("CONFERMA {0}", count) : string.Format("CONFIRM {0}", count);

        /// <summary>
        /// Reuses WarnConfirmCountPhrase so the phrase shown in the prompt is built by the same
        /// code that produces the phrase itself; for 4 objects in English this gives "Critical
        /// operation on 4 objects. To confirm, type: CONFIRM 4".
        /// </summary>
        public static string WarnConfirmPromptCount(int count)
            => IsIt ? string.Format("Operazione critica su {0} oggetti. Per confermare, digita: {1}", count, WarnConfirmCountPhrase(count))
                    : string.Format("Critical operation on {0} objects. To confirm, type: {1}", count, WarnConfirmCountPhrase(count));
        /// <summary>
        /// The database name is inserted verbatim before the colon, e.g. "Estimated rows in
        /// Sales:".
        /// </summary>
        public static string WarnRowCountLabel(string database) => IsIt ? "Righe stimate in " + database + ":" : "Estimated rows in " + database + ":";
        public static string WarnRowCountLoading             => IsIt ? "Calcolo…" : "Calculating…";
        /// <summary>
        /// Formats with N0 (thousands separators, no decimals) using a culture chosen per call:
        /// 1234567 becomes "1.234.567" under it-IT and "1,234,567" under en-US; a new CultureInfo
        /// is created on every call.
        /// </summary>
        public static string WarnRowCountValue(long count) => count.ToString("N0", new System.Globalization.CultureInfo(IsIt ? "it-IT" : "en-US"));
        /// <summary>
        /// Severity badges; INFO needs no translation, so SeverityInfo returns the same text in
        /// both languages.
        /// </summary>
        public static string SeverityCritical => IsIt ? "CRITICO" : "CRITICAL";
        public static string SeverityWarning  => IsIt ? "AVVISO"  : "WARNING";
        public static string SeverityInfo     => "INFO";
        /// <summary>
        /// Read by the package's BeforeQueryStatus handler each time the Tools menu command is
        /// queried, so the menu caption follows the current language rather than the one active at
        /// startup.
        /// </summary>
        public static string MenuCaption                     => IsIt ? "SQL Guard - Impostazioni..." : "SQL Guard - Settings...";
    }
}
