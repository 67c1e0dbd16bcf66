using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Rete isolata dalla logica di prompt: <see cref="HttpRatingSender"/> nel plugin,
    /// altre implementazioni nei test.
    /// </summary>
    public interface IRatingSender
    {
        /// <summary>
        /// False su risposta non riuscita o qualunque errore di rete:
        /// chi chiama resta sul modulo com'era e non deve perdere quello che ha scritto.
        /// </summary>
        Task<bool> SendAsync(RatingRequest request, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Validate returns only the first failure found, in the order stars, name and role, email.
    /// </summary>
    public enum RatingValidationError
    {
        None,

        /// <summary>Nessuna stella: il voto è l'unico campo sempre obbligatorio.</summary>
        StarsRequired,

        /// <summary>
        /// Chi sceglie di farsi citare deve indicare nome e ruolo.
        /// </summary>
        NameAndRoleRequired,

        EmailInvalid
    }
}
