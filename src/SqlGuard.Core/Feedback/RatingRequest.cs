using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Modello e validazione del modulo di voto.
    /// </summary>
    public class RatingRequest
    {
        public const int MaxCommentLength = 2000;
        public const int MaxNameLength = 60;
        public const int MaxRoleLength = 60;
        public const int MaxStarsForEmail = 2;

        private static readonly Regex EmailPattern =
            new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$");

        public int Stars { get; set; }
        public string Comment { get; set; }

        /// <summary>Inviata solo se Stars &lt;= 2 e l'utente l'ha lasciata: nessun dato di contatto obbligatorio.</summary>
        public string Email { get; set; }

        /// <summary>Consenso esplicito alla citazione: se falso Name e Role vengono ignorati.</summary>
        public bool Publish { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }

        /// <summary>"it" o "en".</summary>
        public string Lang { get; set; }

        // Versioni lette dal plugin.
        public string SqlGuardVersion { get; set; }
        public string SsmsVersion { get; set; }

        public RatingValidationError Validate()
        {
            // Checked first, so a missing vote hides every other error.
            if (Stars < 1 || Stars > 5) return RatingValidationError.StarsRequired;

            // Con il consenso alla citazione, nome e ruolo sono obbligatori.
            if (Publish && (Clean(Name, MaxNameLength) == null || Clean(Role, MaxRoleLength) == null))
                return RatingValidationError.NameAndRoleRequired;

            // Email is only validated at two stars or fewer; above that it is neither checked nor
            // sent, and an empty value is accepted.
            var email = Clean(Email, 254);
            if (Stars <= MaxStarsForEmail && email != null && !EmailPattern.IsMatch(email))
                return RatingValidationError.EmailInvalid;

            return RatingValidationError.None;
        }

        public string ToJson()
        {
            // The payload applies the same gating as Validate: email only at low stars, name and
            // role only with Publish.
            var payload = new
            {
                stars = Stars,
                comment = Clean(Comment, MaxCommentLength),
                email = Stars <= MaxStarsForEmail ? Clean(Email, 254) : null,
                publish = Publish,
                name = Publish ? Clean(Name, MaxNameLength) : null,
                role = Publish ? Clean(Role, MaxRoleLength) : null,
                lang = Lang,
                sqlguardVersion = SqlGuardVersion,
                ssmsVersion = SsmsVersion
            };
            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Returns null for null, blank or trimmed-away text, so optional fields serialise as null
        /// rather than "".
        /// </summary>
        private static string Clean(string value, int max)
        {
            var s = value?.Trim();
            if (string.IsNullOrEmpty(s)) return null;

            // Il testo oltre il tetto viene troncato prima dell'invio.
            if (s.Length > max)
            {
                // Non spezzare una coppia surrogata: il testo sarebbe inviato corrotto.
                int cut = char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
                // Example with max 60: a high surrogate at index 59 cuts at 59, keeping the pair
                // out; trailing spaces left by the cut are trimmed.
                s = s.Substring(0, cut).TrimEnd();
            }

            return s.Length == 0 ? null : s;
        }
    }
}
