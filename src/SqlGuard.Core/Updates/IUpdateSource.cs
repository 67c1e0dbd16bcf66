using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Core.Updates
{
    /// <summary>
    /// Fonte del manifest versioni. L'HTTP è dietro questa interfaccia perché
    /// nessun test deve toccare la rete.
    /// </summary>
    public interface IUpdateSource
    {
        /// <summary>JSON grezzo del manifest. Non lancia mai: rete giù o 404 restituiscono null.</summary>
        Task<string> FetchLatestJsonAsync(CancellationToken cancellationToken);
    }
}
